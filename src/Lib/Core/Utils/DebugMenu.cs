/*
 * Component that carries one DebugMenuItem in its This field.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Components;

namespace Lib.Core.Utils
{
    public class DebugMenu : TaldevexBehaviour
    {
        public DebugMenuItem This;
    }
}
