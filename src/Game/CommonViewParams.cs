using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Serialization;

using Lib.Engine.Params;

namespace Game
{
    /// <summary>
    /// Tunable view settings grouped by area; each nested class is serializable so its fields can
    /// be edited and stored as data.
    /// </summary>
    public class CommonViewParams : ParamsBase
    {
        [System.Serializable]
        public class ClearColorParams
        {
            /// <summary>
            /// Six entries by default; the meaning of each index is decided by the code that reads
            /// this array, not here.
            /// </summary>
            public Color[] Colors = new Color[6];
        }
        
        [System.Serializable]
        public class SingleHudParams
        {
            public string Name;
            public string Mesh;
            public string AnimationActive;
            public float Scale;
            public string ViewportName;
        }

        [System.Serializable]
        public class DepthLinesParams
        {
            //the intensity and color of the lines
            public Color LineColor;
            
            //distance at which fading lines begins. 
            public float FadeStart = 0.3f;
            
            //distance at which fading lines ends. 
            public float FadeEnd = 1.3f;
            
            //minimum intensity of the lines (from 0 to 1).
            public float MinLength = 0.1f;
            
            //intensity range from 0 to 1. dictates how fast the lines fade in/out.
            public float LengthRange = 0.6f;
        }

        /// <summary>
        /// Timings that control how the HUD reacts to camera movement and settles again once the
        /// camera stops.
        /// </summary>
        [System.Serializable]
        public class HudBehaviourParams
        {
            //time it takes until the lines animate back in after movement has stopped.
            public float EndMovementDelay = 0.3f;

            //This is the minimum speed of the camera before the hud shakes back
            public float MovementTreshhold = 0.01f;

            //the speed of the hud shake while the camera is moving.
            public float MovementAnimSpeed = 2.5f;
        }

        [System.Serializable]
        public class HudParams
        {
            public List<SingleHudParams> Huds;
            public DepthLinesParams DepthLines;
            public HudBehaviourParams Behaviour;
        }

        [System.Serializable]
        public class LightParams
        {
            public Vector2 EulerAngles = Vector2.zero;
            /// <summary>
            /// Sized to six like the clear and tint colour arrays, so the same index can select a
            /// matching entry in each.
            /// </summary>
            public Color[] Colors = new Color[6];
        }

        [System.Serializable]
        public class CameraParams
        {
            /// <summary>
            /// ZoomMinMultiplier scales the lower zoom bound, while ZoomMax is an absolute value.
            /// </summary>
            public float ZoomMax = 1000.0f;
            public float ZoomMinMultiplier = 1.0f;

            /// <summary>
            /// Field of view stays within its min and max; background and foreground keep separate
            /// ranges, but the defaults match.
            /// </summary>
            public float BackgroundFieldOfViewMin = 40.0f;
            public float BackgroundFieldOfViewMax = 70.0f;

            public float ForegroundFieldOfViewMin = 40.0f;
            public float ForegroundFieldOfViewMax = 70.0f;
            
            /// <summary>
            /// Lens flare scale runs from Near to Far, so by default the flare doubles at the far
            /// end.
            /// </summary>
            public float LensFlareScaleNear = 1.0f;
            public float LensFlareScaleFar = 2.0f;
        }

        [System.Serializable]
        public class ForegroundParams
        {
            /// <summary>
            /// Shadow and highlight tints are per-index arrays of six, in step with the other
            /// colour arrays.
            /// </summary>
            public Color[] TintShadow = new Color[6];
            public Color[] TintHighlight = new Color[6];
        }

        public CameraParams GameCamera;
        public HudParams HUD;
        public ClearColorParams ClearColors;
        public ParametricCurvesParams ParametricCurves;
    }
}
