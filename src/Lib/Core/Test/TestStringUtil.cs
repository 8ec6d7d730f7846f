/*
 * String utility test entry; calls to Run compile only when UNITY_EDITOR is defined.
 */
using Lib.Core;


using System.Diagnostics;

namespace Lib.Core.Test
{
    class TestStringUtil : Testing
    {
        [Conditional("UNITY_EDITOR")]
        static public void Run()
        {
        }
    }

}
