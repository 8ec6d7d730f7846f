/*
 * Defines serializable keyframe data and the keyframer that applies it to targets. A GfxKeyframer
 * loads a set of targets by animation name. On each Update it stores the current game time in the
 * GameTime interpolator slot. For each target it resets one static Result, applies that target's
 * entries in array order, and hands the result to the target. Each entry's component is either a
 * constant or a curve evaluated at the interpolator its type selects. Result is static and shared
 * by every keyframer and every target, so ApplyKeyframerResult must copy what it needs before
 * returning.
 */
using System;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.Params;
using System;
using UnityEngine;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Params;


namespace Lib.Engine.Graphics.Keyframer
{
    //-------------------------------------------------------------------------
    [Serializable]
    public class GfxKeyframeData
	{
		//-------------------------------------------------------------------------
		public enum ComponentType
		{
			/// <summary>
			/// Entries are applied in array order. When two entries write the same field, the later
			/// one wins.
			/// </summary>
			PosCurveX,
			PosValueX,
			PosCurveY,
			PosValueY,
			RotValue,
			RotCurve,
			ScaleValue,
			ScaleCurve,
			ColorCurveR,
			ColorValueR,
			ColorCurveG,
			ColorValueG,
			ColorCurveB,
			ColorValueB,
			ColorCurveA,
			ColorValueA,
			ColorCurveIntensity,
			ColorValueIntensity,
		};

		//-------------------------------------------------------------------------
		public enum InterpolatorType
		{
			/// <summary>
			/// The three aliases share values, so there are six distinct indices, 0 to 5.
			/// Enum.GetNames still returns all nine names, which is why the default interpolator
			/// array has nine slots.
			/// </summary>
			GameTime,
			Zoom,
			CameraMovement,
			CameraMovementAndZoom,
			CameraMovementHold,
			CameraMovementAndZoomHold,
			CameraMovementZoom = CameraMovementAndZoom,
			CameraAutoHold = CameraMovementHold,
			CameraAutoHoldZoom = CameraMovementAndZoomHold
		};

		//-------------------------------------------------------------------------
		public InterpolatorType	Interpolator;
		public ComponentType	Component;
		/// <summary>
		/// Value is read only by the *Value components and Curve only by the *Curve components.
		/// </summary>
		public float			Value;
		public AnimationCurve   Curve;

		//-------------------------------------------------------------------------
		public GfxKeyframeData()
		{
			Value			= 0;
			Component		= ComponentType.PosValueX;
			Interpolator	= InterpolatorType.GameTime;
		}
	}
	
	//-------------------------------------------------------------------------
	[Serializable]
    public class GfxKeyframeSet : ParamsBase
	{
		//-------------------------------------------------------------------------
		public GfxKeyframeTarget[] Targets;

		public GfxKeyframeSet() : base() { }
	}

	//-------------------------------------------------------------------------
	[Serializable]
	public class GfxKeyframeTarget
	{
		public string						TargetName;
        public int                          BoneIndex;
		public bool							EdgeDock;
		public GfxKeyframeData[]			Data;
	}

	//-------------------------------------------------------------------------
	public class GfxKeyframer : Disposable
	{
		//-------------------------------------------------------------------------
		public class Result
		{
			public Vector3     Pos 			= new Vector3(0,0,0);
			public bool        PosDirty 	= false;
			public float       Rot 			= 0;
			public bool        RotDirty 	= false;
			/// <summary>
			/// Scale has no initializer, so it is 0 until Reset sets it to 1.
			/// </summary>
			public float       Scale;
			public bool        ScaleDirty 	= false;
			public Color       Color 		= new Color(0,0,0,0);
			private bool       mColorDirty 	= false;

			private static Color AdditiveBlack 	= new Color(0,0,0,0);
			private static Color AdditiveWhite 	= new Color(1,1,1,0);

			/// <summary>
			/// The first assignment while not dirty clears Color to (0,0,0,0), so channels that no
			/// entry sets end up 0 rather than Reset's (1,1,1,0). For example, a lone ColorValueR
			/// of 0.5 yields (0.5,0,0,0). Once the flag is true, further assignments are ignored
			/// until Reset.
			/// </summary>
			public bool ColorDirty
			{
				get
				{
					return mColorDirty;
				}
				set
				{
					if (!mColorDirty)
					{
						mColorDirty	= value;
						Color 		= AdditiveBlack;
					}
				}
			}

			/// <summary>
			/// Reset leaves neutral values: no offset or rotation, scale 1, and a white color with
			/// zero alpha.
			/// </summary>
			public void Reset()
			{
				PosDirty 	= false;
				RotDirty 	= false;
				ScaleDirty 	= false;
				mColorDirty = false;

				Pos 	= Vector3.zero;
				Rot 	= 0;
				Scale 	= 1;
				Color 	= AdditiveWhite;
			}
		};

        //-------------------------------------------------------------------------
        RealtimeParameters<GfxKeyframeSet>	mKeyframeSet;
		/// <summary>
		/// An array supplied by the caller is kept by reference, so values the caller writes to the
		/// non-GameTime slots later are seen by Update.
		/// </summary>
		float[]							mHudKeyframeInterpolators	= null;
		/// <summary>
		/// Static, so one instance is shared by all keyframers. Update is therefore not reentrant
		/// across keyframers.
		/// </summary>
		static Result					mResult						= new Result();
		
		//-------------------------------------------------------------------------
		public GfxKeyframer(string anim, float[] interpolators = null)
		{
			mKeyframeSet	= new RealtimeParameters<GfxKeyframeSet>(anim);
			mHudKeyframeInterpolators	= interpolators;
			if (mHudKeyframeInterpolators == null)
			{
				mHudKeyframeInterpolators	= new float[System.Enum.GetNames(typeof(GfxKeyframeData.InterpolatorType)).Length];
			}
        }

		//-------------------------------------------------------------------------
		public override void Dispose()
		{
			SafeDispose(ref mKeyframeSet);
			base.Dispose();
        }

		//-------------------------------------------------------------------------
		public void Update(IKeyframeTarget target)
		{
			GfxKeyframeSet		set = mKeyframeSet.Data;

			int					targetsCount = set.Targets.Length;
			if(targetsCount > 0)
			{
				// Only the GameTime slot is filled here, and only when the set has targets. Every
				// other slot stays 0 unless the caller writes it.
				mHudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.GameTime] = TimeManager.GetGameTimeSeconds();

				for(int t = 0; t < targetsCount; t++)
				{
					GfxKeyframeTarget	theTarget	= set.Targets[t];
					
					mResult.Reset();

					int	dataCount	= theTarget.Data.Length;
					for(int d = 0; d < dataCount; d++)
					{
						GfxKeyframeData	data	    = theTarget.Data[d];
						// The interpolator is read even for *Value components, which ignore it.
						float			interpolator= mHudKeyframeInterpolators[(int)data.Interpolator];

						switch(data.Component)
						{
							case GfxKeyframeData.ComponentType.PosValueX:
								mResult.Pos.x  	= data.Value;
								mResult.PosDirty = true;
								break;

							case GfxKeyframeData.ComponentType.PosValueY:
								mResult.Pos.y  	= data.Value;
								mResult.PosDirty = true;
								break;

							case GfxKeyframeData.ComponentType.PosCurveX:
								mResult.Pos.x  	= data.Curve.Evaluate(interpolator);							
								mResult.PosDirty = true;
								break;

							case GfxKeyframeData.ComponentType.PosCurveY:
								mResult.Pos.y  	= data.Curve.Evaluate(interpolator);
								mResult.PosDirty = true;
								break;

							case GfxKeyframeData.ComponentType.RotValue:
								mResult.Rot 	= data.Value;
								mResult.RotDirty = true;
								break;

							case GfxKeyframeData.ComponentType.RotCurve:
								// Curve output is treated as turns. A curve value of 0.25 gives 90
								// degrees.
								mResult.Rot 	= data.Curve.Evaluate(interpolator) * 360.0f;
								mResult.RotDirty = true;
								break;

                            // The flag is set before the channel is written because setting it the
                            // first time clears Color. The reverse order would wipe the value just
                            // written.
                            case GfxKeyframeData.ComponentType.ScaleValue:
								mResult.Scale   = data.Value;
								mResult.ScaleDirty = true;
								break;

							case GfxKeyframeData.ComponentType.ScaleCurve:
								mResult.Scale	= data.Curve.Evaluate(interpolator);							
								mResult.ScaleDirty = true;
								break;

							// colors
							case GfxKeyframeData.ComponentType.ColorValueR:
								mResult.ColorDirty = true;
								mResult.Color.r		= data.Value;
								break;

							case GfxKeyframeData.ComponentType.ColorCurveR:
								mResult.ColorDirty = true;
								mResult.Color.r		= data.Curve.Evaluate(interpolator);
								break;
							
							case GfxKeyframeData.ComponentType.ColorValueG:
								mResult.ColorDirty = true;
								mResult.Color.g		= data.Value;
								break;
							
							case GfxKeyframeData.ComponentType.ColorCurveG:
								mResult.ColorDirty = true;
								mResult.Color.g		= data.Curve.Evaluate(interpolator);
								break;
							
							case GfxKeyframeData.ComponentType.ColorValueB:
								mResult.ColorDirty = true;
								mResult.Color.b		= data.Value;
								break;
							
							case GfxKeyframeData.ComponentType.ColorCurveB:
								mResult.ColorDirty = true;
								mResult.Color.b		= data.Curve.Evaluate(interpolator);
								break;
							
							case GfxKeyframeData.ComponentType.ColorValueA:
								mResult.ColorDirty = true;
								mResult.Color.a		= data.Value;
								break;
							
							case GfxKeyframeData.ComponentType.ColorCurveA:
								mResult.ColorDirty = true;
								mResult.Color.a		= data.Curve.Evaluate(interpolator);
								break;

							case GfxKeyframeData.ComponentType.ColorValueIntensity:
								// Intensity writes the same value to red, green and blue but
								// leaves alpha unchanged.
								mResult.ColorDirty = true;
								mResult.Color.r		= data.Value;
								mResult.Color.g		= data.Value;
								mResult.Color.b		= data.Value;
								break;
							
							case GfxKeyframeData.ComponentType.ColorCurveIntensity:
								mResult.ColorDirty = true;
								float intensity		= data.Curve.Evaluate(interpolator);
								mResult.Color.r		= intensity;
								mResult.Color.g		= intensity;
								mResult.Color.b		= intensity;
								break;
						}
					}

					// The target receives its own description along with the shared result. The
					// result is reset before the next target, so its values must not be kept by
					// reference.
					target.ApplyKeyframerResult(theTarget, mResult);
				}
			}
		}
	};
}
