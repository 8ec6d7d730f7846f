using System;

using UnityEngine;

using Lib.Core.Utils;
using Lib.Engine.Params;

[Serializable]
public class FxPlacementParams {
	
	public FxPlacementParams() {
	}
	
	// _____________________________________________________________________
	
	public void Init() {
		mAngleSet = false;
		// The direction is precomputed only at play time and only for angles above 0.01 degrees;
		// otherwise AngleSet is false and DirX and DirY keep their old values.
		if (Application.isPlaying && Mathf.Abs(Angle) > 0.01f) {
			mAngleSet = true;
			// For example, an Angle of 90 gives a direction of about (0, 1).
			float r = Angle * Mathf.Deg2Rad;
			mDirX = Mathf.Cos(r);
			mDirY = Mathf.Sin(r);
		}
	}

	// _____________________________________________________________________

	float				mDirX;
	float				mDirY;

	bool				mAngleSet;
	float				mAngle;

	// _____________________________________________________________________

	public float		DirX	{ get { return mDirX; }}
	public float		DirY	{ get { return mDirY; }}

	public bool			AngleSet{ get { return mAngleSet; }}

	// _____________________________________________________________________

	public string		State;

	public string		ActionState;

	public string		Skin;

	[FxObjectName]
	public string		Fx;

	public string		Slot;

	public Vector2		Offset;
	public Vector2		Dimension;

	public float		Angle;

	public bool			DynamicScale;
	public bool			TimeZeroOnHover;

	public bool			UseAoESize;
	
	public float		Scale = 1f;
	
	public bool			TimeBased = true;

	//Add flag to effect system to control in terms of different zoom views.
	public ViewFlag		DisplayInView;

	public bool			OverrideLocalSpaceFX;
	
	public bool			UtilisePlanetTextOffset;
	
	// _____________________________________________________________________

	[Flags]
	public enum ViewFlag {
		All = 0,
		SectorOnly = 1,
		PlanetOnly = 2,
		Both = All,
		Sector = SectorOnly,
		Local = PlanetOnly
	}

	public static FxPlacementParams Create() {
		return new FxPlacementParams();
	}
}

#if false // repeats FxCollectionParams, which src/FxCollectionParams.cs builds
public class FxCollectionParams : MonoBehaviour {
	public FxPlacementParams[] FxPlacements;
}
#endif

public class MetaObjectParams : VisualParams {

	public string					StaticUrl;

	public float					StaticUrlZoomCutOff	= 99999f;
	public bool						StaticUrlTextScreenSize	= true;

	public GameObject				InheritedFxPlacements;
	public FxPlacementParams[]		FxPlacements;
	private FxCollectionParams		mSpecialFxPlacements;

	public TextParamsData			GameText;
	public TextParamsData			TimerText;
	
	public Game.Params.MetaStatusFxParams	MetaStatusFXParams;
	
	public FxCollectionParams	SpecialFxPlacements{ get{ return mSpecialFxPlacements; }}

	public override void		OnInit() {
		// _____________________________________________________

		base.OnInit();

		// FxPlacements must not be null here, even though the merge below allows for null.
		for (int i=0; i<FxPlacements.Length; ++i)
			FxPlacements[i].Init();

		if (Application.isPlaying && InheritedFxPlacements != null) {
			FxCollectionParams fxCollection = InheritedFxPlacements.GetComponent<FxCollectionParams>();

			if (fxCollection != null) {
				if (FxPlacements == null) {
					FxPlacements = fxCollection.FxPlacements;
				}
				else {
					// Inherited placements are appended after the local ones, and the joined
					// array is passed through Init again.
					FxPlacements = ArrayUtils.Join(FxPlacements, fxCollection.FxPlacements);
					for (int i=0; i<FxPlacements.Length; ++i)
						FxPlacements[i].Init();
				}
			}
			
			mSpecialFxPlacements = fxCollection;
			// Clearing the reference stops a second OnInit from merging the same placements again.
			InheritedFxPlacements = null;
		}
	}
}
