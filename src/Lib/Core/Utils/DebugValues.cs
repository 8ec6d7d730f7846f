/*
 * Component of loose debug floats; its constructor publishes the most recently constructed
 * instance in the static DV field.
 */
using Lib.Core;
using Lib.Core.Components;
using UnityEngine;

namespace Lib.Core.Utils
{
    public class DebugValues : TaldevexBehaviour
    {
        public static DebugValues DV;
        public float Ax = 0;
        public float Ay = 0;
        public float Ox = 0;
        public float Oy = 0;
        public float Ow = 0;
        public float Oh = 0;

        public DebugValues()
        {
            DV = this;
        }
    }
}
