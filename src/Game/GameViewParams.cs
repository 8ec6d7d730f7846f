/*
 * Holds serialized view settings for the game scene, grouping camera, combat HUD, background,
 * foreground and light parameters; the nested background class gives its speed and scale values
 * defaults.
 */
using UnityEngine;
using System;
namespace Game
{
    public class GameViewParams : CommonViewParams 
    {
        public CommonViewParams.CameraParams CombatCamera;
        public CommonViewParams.HudParams HUDCombat;
        public BackgroundParams Background;
        public CommonViewParams.ForegroundParams Foreground;
        public CommonViewParams.LightParams GameLight;

        [System.Serializable]
        public class BackgroundParams
        {
            public CommonViewParams.LightParams MainLight;
            public float RingScaleMultiplier = 1.2f;
            public float RotationSpeed = 1.0f;
            public float ScrollSpeed = 0.1f;
            /// <summary>
            /// Separate scroll rate for combat, defaulting to ten times ScrollSpeed.
            /// </summary>
            public float ScrollSpeedCombat = 1.0f;
            public float PlanetRotationSpeed = 0.005f;
        }
    }
}
