/*
 * Serializable set of animation curves, each tagged with a CurveName and the input that drives it.
 * Zoom is the only parameter value, and None is the default name.
 */
using System;
using UnityEngine;

namespace Lib.Engine.Params
{
    [Serializable]
    public class ParametricCurvesParams
    {
        public enum CurveName
        {
            None,
            DetailTextFade,
            BaseNameTextFade
        }

        public enum CurveParameter
        {
            Zoom
        }

        [Serializable]
        public class ParametricCurveParams
        {
            public CurveName Name = CurveName.None;
            public CurveParameter Parameter = CurveParameter.Zoom;
            public AnimationCurve Curve;
        }

        public ParametricCurveParams[] Curves;
    }
}
