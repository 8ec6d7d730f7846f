/*
 * A sector-map planet that adds orbit ring shapes, a volume-shadow effect and an owner label to
 * the celestial base. When the controller has an orbit, either through OnOrbitSet or through an
 * OrbitSet flag seen in UpdateController, the old rings are disposed and new shapes are requested
 * from the factory for the param entries whose OrbitIndex matches the planet id. Each loaded shape
 * arrives in OnOrbitShapeLoaded, which places it and stores it in mOrbitShapes. OnUpdate then
 * recolours those shapes from fade curves, and angle updates rotate them. GfxUpdate runs every
 * frame: it parks visuals off-screen when the planet leaves the view frustum and aims the shadow
 * effect away from the orbit point.
 */
using System;
using System.Collections.Generic;
using Game.Controllers;
using Game.Controllers.Alliance;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Sector;
using Game.Params;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using UnityEngine;

namespace Game.Entity.Meta
{
	public class MetaPlanet : MetaCelestial
	{
		public const string FX_VIPICON = "fx-vipicon";
		
		protected GfxDisplay mOwnerLabelVisual;

		private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(MetaPlanet));

		/// <summary>
		/// Internal id of the volume-shadow effect, where 0 means none. Dispose and
		/// OnPlanetOrbitSet check for 0 before disposing it.
		/// </summary>
		private uint mVolumeShadowFxId;

		/// <summary>
		/// Pairs each loaded orbit shape with the params it was built from. OnOrbitShapeLoaded adds
		/// to it, and ClearOrbit disposes the shapes and empties it.
		/// </summary>
		private List<KeyValuePair<GfxShape, SectorViewParams.OrbitParams>> mOrbitShapes = new List<KeyValuePair<GfxShape, SectorViewParams.OrbitParams>>();
		
		/// <summary>
		/// Looked up on the first PlaySelectAudio call and reused after that.
		/// </summary>
		private SoundInitParams mSoundInitParams_Select;

        #region planet selection

        private static string PLANET_SELECTION_EFFECT_SMALL = "fxsystem/hud/meta_planet_01";
        private static string PLANET_SELECTION_EFFECT_LARGE = "fxsystem/hud/meta_planet_02";

		private static string HOME_PLANET_SELECTION_EFFECT_SMALL = "fxsystem/hud/meta_planet_home_01";
        private static string HOME_PLANET_SELECTION_EFFECT_LARGE = "fxsystem/hud/meta_planet_home_02";

		#endregion

		protected SectorPlanetController PlanetController
		{
			get
			{
				return mController as SectorPlanetController;
			}
		}

		public override string CurrentState
		{
			// Returns "player" for the local player's own planet and the base normal state for any
			// other planet.
			get { return PlanetController.IsPlayerPlanet ? "player" : STATE_NORMAL; }
		}
		
		protected override string SelectedEffectUrl
		{
			get 
			{
				// Every branch below overwrites this default. For example, a player planet with
				// mMeshScale 60 gets the large home effect, and another planet at scale 30 gets
				// the small one. The test is strict, so a scale of exactly 50 picks the large
				// effect.
				string effectUrl = PLANET_SELECTION_EFFECT_SMALL;
				
				if(PlanetController != null && PlanetController.IsPlayerPlanet)
				{
					if(mMeshScale < 50.0f)
					{
						effectUrl = HOME_PLANET_SELECTION_EFFECT_SMALL;
					}
					else
					{
						effectUrl = HOME_PLANET_SELECTION_EFFECT_LARGE;
					}
				}
				else
				{
					if(mMeshScale < 50.0f)
					{
						effectUrl = PLANET_SELECTION_EFFECT_SMALL;
					}
					else
					{
						effectUrl = PLANET_SELECTION_EFFECT_LARGE;
					}
				}
				
				return effectUrl;
			}
		}

		public override void Init()
		{
			base.Init();
			
			SetupLocalEffectsInSectorView();
			
			
			ViewFrustumRadiusScale = 2.5f;
		}

		public override void Dispose()
		{
			base.Dispose();

			if(mOwnerLabelVisual != null)
			{
				mOwnerLabelVisual.Dispose();
				mOwnerLabelVisual = null;
			}

			// Disposes any ring shapes that are still held. Shapes that load after disposal are
			// handled in OnOrbitShapeLoaded.
			ClearOrbit();

			if(mVolumeShadowFxId != 0)
			{
				Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mVolumeShadowFxId);
				mVolumeShadowFxId = 0;
			}
		}

		protected override void RegisterForControllerEvents()
		{
			base.RegisterForControllerEvents();
			// ClearControllerEvents removes these same two handlers, so the two methods have to
			// stay in step.
			PlanetController.OnPlanetOrbitAngleUpdated += OnPlanetOrbitAngleUpdated;
			PlanetController.OnOrbitSet += OnPlanetOrbitSet;
		}

		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();
			PlanetController.OnPlanetOrbitAngleUpdated -= OnPlanetOrbitAngleUpdated;
			PlanetController.OnOrbitSet -= OnPlanetOrbitSet;
		}

		protected override void UpdateController()
		{
			// The null check comes before the base call because PlanetController is dereferenced
			// below.
			if(mController == null)
				return;

			base.UpdateController();

			// Replays the orbit setup when the controller already had its orbit before this entity
			// subscribed, so the rings are not missed. Shapes that load later still read
			// OrbitAngle themselves.
			if(PlanetController.OrbitSet)
			{
				OnPlanetOrbitSet();
				OnPlanetOrbitAngleUpdated(PlanetController.OrbitAngle);
			}
		}

		public override bool OnUpdate(float dt)
		{
			if(mOrbitShapes != null)
			{
				// The count is cached before the loop. A negative FadeCurve means the ring does
				// not fade and keeps its colour. A value of 0 or more indexes the view's shared
				// RingFades colours.
				for(int i = mOrbitShapes.Count, j = 0; j < i; ++j)
				{
					int fadeCurve = mOrbitShapes[j].Value.FadeCurve;
					if(fadeCurve >= 0)
					{
						mOrbitShapes[j].Key.ShapeAtlasInstance.MaterialColor = SectorView.RingFades[fadeCurve];
					}
				}
			}

			return false;
		}

		void OnPlanetOrbitAngleUpdated(float orbitAngle)
		{
			// Only the start angle changes. Each shape keeps the sweep set when it loaded, via
			// AngleRange.
			float orbitRadians = orbitAngle * MathUtils.DegreestoRadians;
			for(int i = 0; i < mOrbitShapes.Count; ++i)
			{
				UpdateOrbitCircle(mOrbitShapes[i].Key, orbitRadians);
			}
		}

		void OnPlanetOrbitSet()
		{
			// Clears the old rings first, so repeated orbit events never stack duplicate shapes.
			ClearOrbit();

			if(mView is SectorView)
			{
				// Determine the orbit index from our unique id
				int orbitIndex = 0;
				if(mController is SectorPlanetController)
				{
					int planetId = (mController as SectorPlanetController).PlanetId;
					// Maps the id onto ring slots 0 to 4. Id 7 gives 7 % 5 = 2, then 1 after the
					// decrement. Id 10 gives 0, which becomes 5, then 4. If the controller is not
					// a SectorPlanetController, the index stays 0.
					orbitIndex = planetId % 5;
					if(orbitIndex == 0)
					{
						orbitIndex = 5;
					}
					--orbitIndex;
				}
				log.Info("Creating orbit shapes, controller: ", mController, ", orbitIndex: ", orbitIndex);

				SectorView sectorView = mView as SectorView;
				SectorViewParams.OrbitsParams p = sectorView.OrbitParams();
				for(int i = 0; i < p.Shapes.Length; ++i)
				{
					SectorViewParams.OrbitParams s = p.Shapes[i];
					if(s.OrbitIndex == orbitIndex)
					{
						log.Info("  matching shape: ", s.Name);

						// A FadeCurve of -1 requests 0 fade curves and FadeCurve 2 requests 3.
						// Faded rings use the "backgroundPlanet-1" material and unfaded rings use
						// "solarsystem-1".
						int numFadeCurves = s.FadeCurve < 0 ? 0 : s.FadeCurve + 1;
						bool hasFade = s.FadeCurve >= 0;

						// The shape is delivered later through OnOrbitShapeLoaded, together with
						// the params entry s that produced it.
						Singleton<GameFactory>.Inst.CreateShape(s.Shape, hasFade ? "backgroundPlanet-1" : "solarsystem-1", Call<GfxShape>.Make<SectorViewParams.OrbitParams>(OnOrbitShapeLoaded, s), numFadeCurves);
					}
				}
			}

			// Any previous shadow effect is disposed before a new one is created, even when the
			// view is not a SectorView.
			if(mVolumeShadowFxId != 0)
			{
				Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mVolumeShadowFxId);
				mVolumeShadowFxId = 0;
			}
			mVolumeShadowFxId = Singleton<Gfx>.Inst.FxManager.CreateFxObjectInternal("fxsystem/lensflares/volume_shadow_planet", 0.0f, 0.0f, Lib.Engine.Graphics.Fx.FxObject.Flag.None);
		}

		void OnOrbitShapeLoaded(GfxShape shape, SectorViewParams.OrbitParams p)
		{
			// A shape that arrives after this entity is disposed has no owner to release it, so it
			// is disposed here.
			if(IsDisposed)
			{
				shape.Dispose();
				return;
			}

			mOrbitShapes.Add(new KeyValuePair<GfxShape, SectorViewParams.OrbitParams>(shape, p));

			bool isHome = (mController as SectorPlanetController).IsPlayerPlanet;

			// For example, with OrbitRadius 100, OrbitOffset 5 and Width 4 on a non-fixed offset,
			// the ring runs from radius 103 to 107 around OrbitPoint. Home planets use WidthHome
			// and ColorHome instead.
			float halfWidth = (isHome ? p.WidthHome : p.Width) * 0.5f;

			Vector2 pos = PlanetController.OrbitPoint;
			float orbitOffset = p.OrbitOffset;
			if(!p.OrbitOffsetFixed)
			{
				orbitOffset += PlanetController.OrbitRadius;
			}

			shape.SetArcPosition(pos.x, pos.y);
			shape.SetArcRadiuses(orbitOffset - halfWidth, orbitOffset - halfWidth, orbitOffset + halfWidth, orbitOffset + halfWidth);
			shape.Color = isHome ? p.ColorHome : p.Color;

			// The ring starts at the current orbit angle and sweeps a negative fraction of a full
			// turn. An ArcAngle of 0.25 gives -π/2.
			shape.SetArcAngles(PlanetController.OrbitAngle * MathUtils.DegreestoRadians, -MathUtils.TwoPi * p.ArcAngle);

			shape.NumQuads = p.NumQuads;
			shape.TexCoordRepeat = p.TexCoordRepeat;

			// Registering for update makes OnUpdate apply the fade colours to the stored shapes.
			RegisterForUpdate();

			bool hasFade = p.FadeCurve >= 0;
			if(hasFade)
			{
				// Faded rings are also handed to the view as shadow shapes.
				mView.AddShadowShape(shape);
			}
		}

		protected override void OnConstDataLoaded(MetaObjectController obj)
		{
			base.OnConstDataLoaded(obj);
			// Recomputes the state once const data has loaded, since CurrentState depends on the
			// controller's player-planet flag.
			UpdateState();
		}

		void ClearOrbit()
		{
			if(mOrbitShapes != null)
			{
				for(int i = 0; i < mOrbitShapes.Count; ++i)
				{
					if(mOrbitShapes[i].Key != null)
					{
						mOrbitShapes[i].Key.Dispose();
					}
				}

				mOrbitShapes.Clear();
			}
		}

		void UpdateOrbitCircle(GfxShape shape, float orbitRadians)
		{
			if(shape != null)
			{
				shape.SetArcAngles(orbitRadians, shape.AngleRange);
			}
		}

		protected override void InitVisual()
		{
			base.InitVisual();

			MetaPlanetParams metaPlanetParams = mParams as MetaPlanetParams;
			// The label, and the VIP icon with it, is only created when the params are
			// MetaPlanetParams and the owner text is non-empty.
			if(metaPlanetParams != null && !string.IsNullOrEmpty(metaPlanetParams.OwnerText.Text))
			{
				mOwnerLabelVisual = Singleton<Gfx>.Inst.CreateText(metaPlanetParams.OwnerText);
				mOwnerLabelVisual.SetContext(CurrentContext);
				VisualChanged();

				// VIPMark
				string vipLevel = string.Empty;
				// The VIP icon needs all of these: VIP incentives present and enabled, the
				// "vip_mark_display" feature turned on, and a non-empty value in the context under
				// the OwnerVIPLevel key. The effect name is FX_VIPICON followed by the rank, for
				// example "fx-vipicon3".
				if(Singleton<RootView>.Inst.BaseControl.VIPIncentives != null &&
					Singleton<RootView>.Inst.BaseControl.VIPIncentives.VIPEnabled &&
					Singleton<RootView>.Inst.IsFeatureEnabled("vip_mark_display") &&
					CurrentContext.TryGetValue(metaPlanetParams.OwnerVIPLevel, out vipLevel) &&
					!string.IsNullOrEmpty(vipLevel))
				{
					string name = Singleton<RootView>.Inst.BaseControl.VIPIncentives.GetVIPLevelRank(vipLevel).ToString();
					if(!string.IsNullOrEmpty(name))
					{
						this.EffectsCreateForState(FX_VIPICON + name, metaPlanetParams.FxPlacements, mEffects);
					}
				}
			}
		}

		public override void GfxUpdate(float posX, float posY)
		{
			// Local position is the parent offset plus this planet's own position. The shadow
			// effect below uses these local coordinates, not display coordinates.
			mLocalPosX = posX + Pos.x;
			mLocalPosY = posY + Pos.y;

			float x, y;
			Singleton<RootView>.Inst.CurrentView.ToDisplayPos(mLocalPosX, mLocalPosY, out x, out y);

			AudioPositionUpdate(x, y);

			// Visuals are parked only on the frame the planet leaves the frustum. On that frame
			// they, and each child, are moved to far-off coordinates. While the planet stays
			// outside, nothing is rendered except RenderText.
			bool wasInViewFrustum = mInViewFrustum;
			mInViewFrustum = IsInViewFrustum(x, y);

			if((Singleton<Gfx>.Inst.DebugRendering & Gfx.DebugRender.BoundingBoxEntity) != 0)
			{
				mView.mGameRenderAction.Debug.AddBox2D(x - Area.width * 0.5f, y - Area.height * 0.5f, Area.width, Area.height, mInViewFrustum ? Color32Utils.DeepPink : Color32Utils.Pink);
			}

			if(wasInViewFrustum && !mInViewFrustum)
			{
				HideEffects(mEffects);
				HideEffects(mSpecialEffects);

				if(mCurrentDisplay != null)
				{
					mCurrentDisplay.SetPosition(999999.0f, 99999.0f);
				}

				if(mCurrentDisplay3D != null)
				{
					mCurrentDisplay3D.SetTransform(new Vector3(999999.0f, 99999.0f, 0), Vector3.zero, Quaternion.identity);
				}

				if(mStaticVisual != null)
				{
					mStaticVisual.SetPosition(999999.0f, 99999.0f);
				}

				if(mOwnerLabelVisual != null)
				{
					mOwnerLabelVisual.SetPosition(999999.0f, 99999.0f);
				}				

				for(int i = mChildren.Count, j = 0; j < i; ++j)
				{
					mChildren[j].GfxUpdate(999999.0f, 99999.0f);
				}
			}

			if(mInViewFrustum)
			{
				Render(x, y);

				for(int i = mChildren.Count, j = 0; j < i; ++j)
				{
					mChildren[j].GfxUpdate(x, y);
				}
			}

			// Runs every frame whether or not the planet is in the frustum. RenderText decides the
			// label's visibility itself.
			RenderText(x, y);

			if(mVolumeShadowFxId != 0)
			{
				FxObject fxObj = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId(mVolumeShadowFxId);
				if(fxObj != null)
				{
					fxObj.PosX = mLocalPosX;
					fxObj.PosY = mLocalPosY;

					// The effect's direction points from the orbit point toward the planet and is
					// scaled to length 0.001. Its intensity follows the entity radius.
					Vector2 dir = (PlanetController.Pos - PlanetController.OrbitPoint).normalized * 0.001f;
					fxObj.DirX = dir.x;
					fxObj.DirY = dir.y;
					fxObj.Intensity = mEntityRadius;
				}
			}
		}

		void LabelVisualOffset(float posX, float posY, out float offsetPosX, out float offsetPosY)
		{
			offsetPosX = posX + GetPlanetTextOffsetX();
			// The vertical offset grows with zoom, so a zoom of 2 moves the label by 60 units.
			offsetPosY = posY + mView.ScrollCamera.GetZoom() * 30.0f;
		}

		public override void RenderText(float posX, float posY)
		{
			base.RenderText(posX, posY);

			if(mOwnerLabelVisual != null)
			{
				float x = 0.0f;
				float y = 0.0f;
				LabelVisualOffset(posX, posY, out x, out y);
				mOwnerLabelVisual.SetPosition(x, y);
				mOwnerLabelVisual.SetScale(mView.ScrollCamera.CurrentZoomSizeMultiplier);

				// The label is shown only when the 3D display is visible, the planet is neither
				// hidden nor sector-hidden, and the view's fleet-text toggle is on. For colour,
				// ownership and alliance checks take precedence over the relation stance.
				mOwnerLabelVisual.Visible = mCurrentDisplay3D != null && mCurrentDisplay3D.Visible && !IsHidden && IsSectorObjectVisible;
				mOwnerLabelVisual.Visible = mOwnerLabelVisual.Visible && mView.FleetTextVisible;


				// color coding
				if(GetMetaObjectController.IsOwnedByLocalPlayer)
				{
					mOwnerLabelVisual.Color = mView.FleetTextColorPlayer;
				}
				else if(GetMetaObjectController.IsAlliedWithLocalPlayer)
				{
					mOwnerLabelVisual.Color = mView.FleetTextColorAllied;
				}
				else if(PlanetController.Relation == AllianceRelationsController.Stances.FRIENDLY)
				{
					mOwnerLabelVisual.Color = mView.FleetTextColorFriendly;
				}
				else if(PlanetController.Relation == AllianceRelationsController.Stances.AT_WAR)
				{
					mOwnerLabelVisual.Color = mView.FleetTextColorWar;
				}
				else if(PlanetController.Relation == AllianceRelationsController.Stances.ON_ALERT)
				{
					mOwnerLabelVisual.Color = mView.FleetTextColorAlert;
				}
				else
				{
					mOwnerLabelVisual.Color = mView.FleetTextColor;
				}
			}
		}

		public override void Render(float posX, float posY)
		{
			base.Render(posX, posY);

			// FX is placed using the same label offset that RenderText uses.
			if(mInViewFrustum)
			{
				float textX = 0.0f;
				float textY = 0.0f;
				LabelVisualOffset(posX, posY, out textX, out textY);

				RenderFx(posX, posY, textX, textY);
			}
		}

		public override void UpdateVisualPosition()
		{
			base.UpdateVisualPosition();
			// Only visuals inside the frustum are repositioned, so parked visuals stay off-screen.
			if(mInViewFrustum)
			{
				if(mCurrentDisplay != null)
				{
					mCurrentDisplay.SetPosition(mArea.x, mArea.y);
				}
				if(mStaticVisual != null)
				{
					mStaticVisual.SetPosition(mArea.x, mArea.y);
				}
				if(mOwnerLabelVisual != null)
				{
					mOwnerLabelVisual.SetPosition(mArea.x, mArea.y);
				}
			}
		}
		
		protected override void PlaySelectAudio()
		{
			if(mSoundInitParams_Select == null)
			{
				mSoundInitParams_Select = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectplanet", null);
			}
			
			mSoundInitParams_Select.SetPos(Pos.ToVector3());
			Singleton<AudioEngine>.Inst.Play(mSoundInitParams_Select);
		}
	}
}
