/*
 * Holds settings for a visual test scene: spacing, camera angle, scale, rotation speed and the
 * time between animations, plus a flat list of visual and skin pairs and named sets of such pairs
 * that can each be switched on or off.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.Params;

namespace Game.Params
{
    public class VisualTestParams : ParamsBase
    {
        [System.Serializable]
        public class Test
        {
            public string VisualName;
            public string Skin;
        }

        [System.Serializable]
        public class TestSet
        {
            public string Name;
            public bool Enabled;
            public List<Test> Tests = new List<Test>();
        }

        public bool Enabled;
        public float Spacing = 400;
        public float CameraAngle;
        public float Scale = 1f;
        public float RotationSpeed = 1f;
        public float TimeBetweenAnimations = 10.0f;

        public List<Test> Tests = new List<Test>();
        public List<TestSet> Sets = new List<TestSet>();

        /// <summary>
        /// Hidden from the inspector but still a public field that other code can read and change.
        /// </summary>
        [HideInInspector]
        public int UpdateIndex = 0;
    }
}
