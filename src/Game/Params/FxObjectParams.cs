/*
 * Serializable parameters for effect objects: FxObjectParams holds a list of descriptors, each
 * descriptor holds ordered Events and WorldEvents, and each event holds one data block per kind of
 * event plus a Type. FxObjectParams.OnInit calls Init on every descriptor. Descriptor Init turns
 * the serialized bools into runtime Flags, numbers all events with ids that are unique within the
 * descriptor, resolves each event's target flags and sprite data, and sorts Events by Time. Reset
 * walks both event lists and resets the sprite and trail data of each event.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Params;
using Lib.Engine.Audio;
using Game;

namespace Game.Params {
	// ________________________________


	[Serializable]
	public struct FxObjectEventFxObjectParams {

		/// <summary>
		/// Bit flags built at runtime from Target; TargetsMask covers all three target bits so Init
		/// can clear them before setting exactly one.
		/// </summary>
		[Flags]
		public enum Flag {
			None		= 0,
			TargetParent= 1 << 0,
			TargetRandom= 1 << 1,
			TargetFollow= 1 << 2,
			TargetsMask	= TargetParent | TargetRandom | TargetFollow,
		};

		// _________

		public enum TargetType {
			/// <summary>
			/// Serialized single choice of target; Init maps it to Flag case by case rather than by
			/// casting.
			/// </summary>
			None		= 0,
			TargetParent= 1,
			TargetRandom= 2,
			TargetFollow= 4,
		}

		// _________

		[NonSerialized]
		public Flag				Flags;

		/// <summary>
		/// Alias that reads and writes FxObjectName.
		/// </summary>
		public string			FxObject {
									get { return FxObjectName; }
									set { FxObjectName = value; }
		}

		[FxObjectName]
		public string			FxObjectName;

		public float			LifeTime;
		public float			LifeTimeRange;
		public int				Count;

		public float			TargetRadius;
		public float			SourceRadius;

		public TargetType		Target;

		// _____________________________________________________________________

		public static FxObjectEventFxObjectParams Create() {
			// new on a struct zero-fills every field, so only the non-zero defaults need setting:
			// follow the target, lifetime 1, one instance, target radius 1.
			FxObjectEventFxObjectParams res = new FxObjectEventFxObjectParams();
			res.Flags			= Flag.TargetFollow;
			res.Target			= TargetType.TargetFollow;
			res.LifeTime		= 1.0f;
			res.LifeTimeRange	= 0.0f;
			res.Count			= 1;
			res.TargetRadius	= 1.0f;
			res.SourceRadius	= 0.0f;
			return res;
		}

		// _____________________________________________________________________

		public void Init() {

			// Clearing only the target bits means exactly one target bit is set after Init,
			// whatever Flags held before.
			Flags &= ~Flag.TargetsMask;

			switch (Target) {
			case TargetType.TargetParent:
				Flags |= Flag.TargetParent;
				break;
			case TargetType.TargetRandom:
				Flags |= Flag.TargetRandom;
				break;
			// TargetFollow, None and any unlisted value all land here; for example, a Target of
			// None still ends up with the TargetFollow flag.
			default:
				Flags |= Flag.TargetFollow;
				break;
			}
		}
	}


	// ________________________________


	[Serializable]
	public class FxObjectEventParams {

		// _________

		public enum EventType {
			None				= 0,
			Sprite				= 1,
			FxObject			= 2,
			CameraShake			= 3,
			TimeAdjust			= 4,
			Trail				= 5,
			Swarm				= 6,
			UnityParticleSystem	= 7,
			Boid				= 8,
		}

		// _________

		public string			Url;

		/// <summary>
		/// Returns Url unchanged.
		/// </summary>
		public string			AtlasKey {
									get { return Url; }
		}

		public string			AtlasUrl {
									get { 
										// Looks the atlas up through the loader singleton on every
										// read; a null or empty Url gives null without touching
										// the loader.
										if (!string.IsNullOrEmpty(Url))
											return Lib.Core.Utils.Singleton<Lib.Core.Data.AtlasManifestLoader>.Inst.GetAtlas(Url);
										else return null;
									}
		}

		public EventType		Type;

		/// <summary>
		/// Assigned by FxObjectDescrParams.Init; numbering runs across Events and then WorldEvents
		/// of the same descriptor.
		/// </summary>
		[NonSerialized]
		public int				UniqueParamId;

		/// <summary>
		/// Defaults to the Low quality level.
		/// </summary>
		public Lib.Engine.Graphics.GfxQualitySettings.Level				Quality = Lib.Engine.Graphics.GfxQualitySettings.Level.Low;

		public Vector2			Offset;
		public float			Time;

		/// <summary>
		/// Every event carries a data block for each kind of event, alongside Type.
		/// </summary>
		public FxObjectEventFxObjectParams							FxObjectData;
		public FxObjectEventSpriteParams							SpriteData;
		public FxObjectEventTrailParams								TrailData;
		public FxObjectEventCameraShakeParams						CameraShakeData;
		public FxObjectEventSwarmParams								SwarmData;
		public FxObjectEventBoidParams								BoidData;
		public FxObjectEventTimeAdjustParams						TimeAdjustData;
		public FxUnityParticleSystemParams							UnityParticleSystemData;

		// _____________________________________________________________________

		public static FxObjectEventParams Create() {
			// Every data block is built through its own Create except UnityParticleSystemData,
			// which keeps its default value.
			return new FxObjectEventParams {
				FxObjectData		= FxObjectEventFxObjectParams.Create(),
				SpriteData			= FxObjectEventSpriteParams.Create(),
				TrailData			= FxObjectEventTrailParams.Create(),
				CameraShakeData		= FxObjectEventCameraShakeParams.Create(),
				SwarmData			= FxObjectEventSwarmParams.Create(),
				BoidData			= FxObjectEventBoidParams.Create(),
				TimeAdjustData		= FxObjectEventTimeAdjustParams.Create(),
			};
		}

		// _____________________________________________________________________

		public void Reset() {
			// Only sprite and trail data are reset; the other data blocks keep their state.
			SpriteData.Reset();
			TrailData.Reset();
		}
	}

	// ________________________________

	[Serializable]
	public class FxObjectDescrParams {

		// _____________________________________________________________________

		public float CurvatureHalf	{ get { return Curvature * 0.5f; } }
		/// <summary>
		/// Both derived values scale Curvature; for example, a Curvature of 2 gives a half of 1 and
		/// a quarter of 0.5.
		/// </summary>
		public float CurvatureQuarter{ get { return Curvature * 0.25f; } }

		// _____________________________________________________________________

		[NonSerialized]
		public string 								Name;

		public float								EventsTime;

		/// <summary>
		/// Either list may be null; Init only sorts and initializes the data of Events, while
		/// WorldEvents only receive ids.
		/// </summary>
		public List<FxObjectEventParams>			Events;
		public List<FxObjectEventParams>			WorldEvents;

		/// <summary>
		/// Hit and Miss hold names of other effect objects.
		/// </summary>
		[FxObjectName]
		public string								Hit;

		[FxObjectName]
		public string								Miss;

		public float								EmissionRate;

		public float								Curvature;

		/// <summary>
		/// Runtime flags, rebuilt by Init from LensFlare and ShowWhenParentDead.
		/// </summary>
		[NonSerialized]
		public FxObject.Flag 						Flags;

		/// <summary>
		/// The three sound settings are not serialized and are not filled in here.
		/// </summary>
		[NonSerialized]
		public SoundInitParams 						SoundInitParams_Hit;

		[NonSerialized]
		public SoundInitParams 						SoundInitParams_Ricochet;

		[NonSerialized]
		public SoundInitParams 						SoundInitParams_Flying;

		public bool								ShowWhenParentDead;
		public bool								LensFlare;
	
		// _____________________________________________________________________

		public static FxObjectDescrParams Create() {
			// Event lists stay null; Flags starts empty and EmissionRate starts at 1.
			FxObjectDescrParams res = new FxObjectDescrParams();
			res.Flags				= FxObject.Flag.None;
			res.EmissionRate		= 1f;
			return res;
		}

		// _____________________________________________________________________

		public void Reset() {
			// Null lists are skipped.
			if (Events != null) {
				for (int i=0; i<Events.Count; ++i)
					Events[i].Reset();
			}
			if (WorldEvents != null) {
				for (int i=0; i<WorldEvents.Count; ++i)
					WorldEvents[i].Reset();
			}
		}
		
		// _____________________________________________________________________

		public void Init() {

			// LensFlare only ever adds its flag, while ShowWhenParentDead sets or clears its flag
			// to match the bool.
			if (LensFlare)
				Flags													|= FxObject.Flag.LensFlare;

			if (ShowWhenParentDead)
					Flags													|= FxObject.Flag.ShowWhenParentDead;
				else Flags													&=~FxObject.Flag.ShowWhenParentDead;
			
			// With 3 Events and 2 WorldEvents, Events receive ids 0, 1 and 2 and WorldEvents
			// receive 3 and 4.
			int uniqueParamId = 0;

			if (Events != null) {
				for (int i=0; i<Events.Count; ++i) {
					FxObjectEventParams e								= Events[i];
					e.UniqueParamId											= uniqueParamId++;
					// Each event's target flags and sprite data are resolved before the sort.
					e.FxObjectData.Init();
					e.SpriteData.Init();
				}
				// Sorts ascending by Time. List.Sort is not stable, so events with equal Time may
				// swap places, and ids given before the sort no longer match list positions.
				Events.Sort(( FxObjectEventParams e1, FxObjectEventParams e2 ) => {
					return e1.Time.CompareTo( e2.Time );
				});
			}

			// WorldEvents keep their serialized order and get no data Init.
			if (WorldEvents != null) {
				for (int i=0; i<WorldEvents.Count; ++i) {	
					FxObjectEventParams e								= WorldEvents[i];
					e.UniqueParamId											= uniqueParamId++;
				}
			}
		}
	}

	// ________________________________

	public class FxObjectParams : ParamsBase {

		// _____________________________________________________________________

		public FxObjectParams() {
		}

		// _____________________________________________________________________

		public override void OnInit() {

			// FxObjects must be non-null here, because foreach over null throws.
			foreach (FxObjectDescrParams descr in FxObjects) {
				descr.Init();	
			}
		}

		// _____________________________________________________________________

		public List<FxObjectDescrParams> FxObjects;
	}
}
