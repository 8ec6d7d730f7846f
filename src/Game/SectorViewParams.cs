/*
 * Serializable settings for the sector view: orbit ring shapes and fade curves, plus the
 * zoom-dependent tilt angles that SectorView applies to its background cameras.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game
{

	public class SectorViewParams : CommonViewParams
	{
		[Serializable]
		public class OrbitParams
		{
			public string Name;
			public int OrbitIndex;
			public string Shape;
			public Color32 Color;
			public Color32 ColorHome;

			public bool OrbitOffsetFixed;
			public float OrbitOffset;

			public int FadeCurve = -1;

			public float Width = 10;
			public float WidthHome = 10;

			public int NumQuads = 50;
			public float ArcAngle = 0.5f;

			public Vector2 TexCoordRepeat = new Vector2(1, 1);
		}

		[Serializable]
		public class AnimCurveParam
		{
			public AnimationCurve Curve;
		}

		[Serializable]
		public class OrbitsParams
		{
			public OrbitParams[] Shapes;
			/// <summary>
			/// SectorView keeps one RingFades colour per entry and sets its alpha from the curve at
			/// the current zoom; an empty list leaves RingFades untouched.
			/// </summary>
			public List<AnimCurveParam> FadeCurves = new List<AnimCurveParam>();
		}
		
		[Serializable]
		public class SectorCamera3DParam
		{
			public float AngleZoomOut;
			public float BackgroundAngleZoomOut;
			/// <summary>
			/// Tilt in degrees at zoom 0; the ZoomOut angles apply at zoom 1, with smoothstep in
			/// between.
			/// </summary>
			public float AngleZoomIn = 55f;
			public float BackgroundAngleZoomIn = 20f;
		}
		
		public OrbitsParams Orbits;
		public SectorCamera3DParam Camera3D;		
	}
}
