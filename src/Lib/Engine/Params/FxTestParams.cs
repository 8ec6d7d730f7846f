/*
 * Serialized list of effect tests, with a switch for the whole set. Each entry names an effect
 * object and gives a spawn count, retarget time and direction choice, an offset, and lifetime and
 * target radius as a base value plus a range.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.Utils;
using Lib.Core.Math;

namespace Lib.Engine.Params
{
    public class FxTestParams : ParamsBase
    {
        public enum DirectionType
        {
            Random,
            Left,
            Right,
            Up,
            Down,
            None
        }

        [Serializable]
        public class Test
        {
            [FxObjectName]
            public string FxObjectName;
            public int Count;
            public float RetargetTime;
            public DirectionType Direction;

            public Vector2 Offset;
            public float LifeTime = 5.0f;
            public float LifeTimeRange = 3.0f;
            public float TargetRadius = 1000.0f;
            public float TargetRadiusRange = 500.0f;
            public float Intensity = 1.0f;
        }

        public bool Enabled = true;
        public List<Test> Tests = new List<Test>();
    }
}
