/*
 * Provides a static Test hook whose call sites compile only when UNITY_EDITOR is defined.
 */
using System.Diagnostics;
using Lib.Core.Test;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Test
{
    public class TestContext : Testing
    {
        [Conditional("UNITY_EDITOR")]
        public static void Test()
        {
        } 
    }
}
