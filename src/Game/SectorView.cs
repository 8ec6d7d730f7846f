/*
 * Drives the rendering and interaction of a sector map on top of MetaView. Init loads
 * SectorViewParams from a realtime prefab and sets up the scroll camera. InitGfx moves the
 * solar-system viewport onto the background-planet render pass, and InitPostGfx adds HUDs, the
 * per-sector background and a directional light; DoneGfx and Dispose tear these down. Each frame
 * OnUpdate refreshes orbit-ring alphas from zoom, while UpdateCameraBackground tilts both
 * background cameras around the point under the game camera. Screen and game positions convert
 * through that tilted camera and the z=0 GamePlane, and the bookmark and find helpers select map
 * entities and move the camera.
 */
using UnityEngine;
using Game.Controllers;
using Game.Controllers.Meta.Sector;
using Game.Controllers.Meta;
using Game.Entity.Meta;
using Lib.Core.Logging;
using Lib.Core.Worker;
using Lib.Engine.Comms;
using Lib.Engine.Graphics;
using Lib.Engine.UIManagement;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Workers.Meta;
using Game.Utils;
using Lib.Core.Data;
using Game.Params;
using Lib.Engine;
using Game.Entity;
using System;
using Game.UIControllers;
using Game.Visual;
using Lib.Engine.Entity;
using Game.UIControllers.BaseEncounterEvent;

namespace Game
{
	public class SectorView : MetaView
	{
			private static Logger log = Log.GetLoggerForClass(typeof(PlanetView));
			private RealtimeParameters<SectorViewParams> mSectorViewParams;
			private GameObject mMainDirectionalLight;
			protected int mSectorIndex = -1;
			/// <summary>
			/// Game positions lie on z = 0 with a +Z normal; FromDisplayPos3 intersects screen rays
			/// with this plane.
			/// </summary>
			public static Plane GamePlane = new Plane(new Vector3(0f, 0f, 1f), 0f);

			public SectorView(MetaConnectionHandle handle, MetaInitParams initParams)
				: base(handle, initParams)
			{
			}

			public override CommonViewParams CommonViewParams()
			{
				// SectorViewParams derives from CommonViewParams, so the cast only yields null
				// when Data is null; both accessors throw if called before Init creates
				// mSectorViewParams.
				return this.mSectorViewParams.Data as CommonViewParams;
			}

			public SectorViewParams.OrbitsParams OrbitParams()
			{
				return this.mSectorViewParams.Data.Orbits;
			}

			public int SectorIndex {
				get {
					return this.mSectorIndex;
				}
			}

			public override void DestroySelf()
			{
				// Graphics and background parameters are released before the base teardown runs.
				this.Dispose();
				base.DestroySelf();
			}

			public override void Dispose()
			{
				this.DoneGfx();
				// The reload handler is detached before disposal so a later reload notification
				// cannot call ReloadBackground on a disposed view, and the field is nulled so
				// LoadBackground would build a fresh instance.
				if (this.mBackgroundViewParams != null) {
					this.mBackgroundViewParams.OnReloaded -= this.OnBackgroundReloaded;
					this.mBackgroundViewParams.Dispose();
					this.mBackgroundViewParams = null;
				}
				base.Dispose();
			}

			public override void Clear()
			{
			}

			public SectorController GetSectorController {
				get {
					return this.mController as SectorController;
				}
			}

			public override void Init(GlobalParams.ViewParams viewParams, GameController controller, IWorker viewSwitchWorker)
			{
				// Loaded before base.Init and before the camera setup below, which reads its
				// GameCamera data.
				this.mSectorViewParams = new RealtimeParameters<SectorViewParams>("GameAssets/Settings/SectorViewParamsPrefab");
				base.Init(viewParams, controller, viewSwitchWorker);
				this.mScrollCamera = mGameCamera.gameObject.GetComponent<ScrollCamera>();
				this.mScrollCamera.Init(this, this.mBackgroundPlanetCamera, 1f, -1f, this.GetMetaController, 2500f,
									   this.mParams.ZoomLevelSettingsPath, true);
				CommonView.UpdateCameraParameters(this.mScrollCamera, mSectorViewParams.Data.GameCamera);

				// Camera shakes from the effects manager are routed to this view's scroll camera;
				// the assignment replaces any callback set earlier.
				Gfx.Inst.FxManager.CameraShakeCallbackFunction = Call<FxObjectEventParams>.Make(
					new Delegate<FxObjectEventParams>(this.mScrollCamera.CameraShakeCallback));

				log.Info("Sector view init complete. Controller data loaded: ", this.GetMetaController.InitialDataLoaded);
				// Runs the data-loaded handling here when the controller already finished loading
				// before this view initialised.
				if (this.GetMetaController.InitialDataLoaded)
					OnControllerDataLoaded();

			}

			public override void InitGfx()
			{
				base.InitGfx();

				// The solar-system viewport is taken off the game render pass and recreated on the
				// background-planet pass with the GfxSolarSystem culling layer, so those objects
				// are drawn by the tilted background-planet camera.
				mGameRenderAction.RemoveViewport(mViewportSolarSystemNeg1);
				mViewportSolarSystemNeg1 = mBackgroundPlanetRenderAction.CreateViewport("solarsystem-1", (int)CullingLayer.GfxSolarSystem);

				// Orbit lines in the background-planet viewport use this shadowed arc material.
				Material orbitMat = new Material(Gfx.Inst.GetMaterialTemplate("MaterialTemplates/ShapeArcSkinnedPlanetOrbitShadow"));
				DebugUtils.Assert(orbitMat != null, "orbitMat is null");
				mViewportBackgroundPlanetNeg1.ShapeLineMat = orbitMat;
			}

			protected override void OnControllerDataLoaded()
			{
				base.OnControllerDataLoaded();

				// Reads the remaining warp-gate close counter from the context tree; a missing
				// value reads as 0, which counts as closed. HandleOnWarpGateClosed only acts in
				// alien sectors, so elsewhere this has no effect.
				int closeCounter = Context.Root.GetValueOrElse("/instances.base.BaseEncounterEvent.warpGateCloseCounter.rem", 0);
				if (closeCounter <= 0)
				{
					HandleOnWarpGateClosed();
				}
			}

			public override void ReloadBackground()
			{
				// Detaching and nulling the parameters makes LoadBackground create a fresh
				// RealtimeParameters for the current sector index, and the old backgrounds are
				// disposed before InitBackground builds new ones.
				if (this.mBackgroundViewParams != null) {
					this.mBackgroundViewParams.OnReloaded -= this.OnBackgroundReloaded;
					this.mBackgroundViewParams.Dispose();
					this.mBackgroundViewParams = null;
				}

				if (this.mBackgrounds != null) {
					this.mBackgrounds.Dispose();
				}
				this.LoadBackground();
			}

			public void OnBackgroundReloaded(RealtimeParameters<BackgroundParams> data)
			{
				// Any live edit of the background parameters triggers a full rebuild through
				// ReloadBackground.
				this.ReloadBackground();
			}
			protected override Color GetBackgroundClearColor()
			{
				int index = GetSectorIndex();
				// Sectors whose index is at or above the player sector count get a fixed colour:
				// with a count of 3, indices 0 to 2 use the base colour and index 3 gets the fixed
				// one. A missing count defaults to 0, so every non-negative index takes the fixed
				// colour.
				int playerSectorCount = Context.Root.GetValueOrElse("/global.vars.playerSectorCount", 0);
				// background color for exploration sector (alien sector)
				if (index > (playerSectorCount - 1))
				{
					// Byte-style components divided by 255 give Unity's 0 to 1 colour range.
					return new Color(11f, 22f, 12f) / 255f;
				}

				return base.GetBackgroundClearColor();
			}

			public void LoadBackground()
			{
				int sectorIndex = this.GetSectorIndex();
				if (this.mBackgroundViewParams == null) {
					// The path is keyed by sector index, e.g. index 2 loads
					// GameAssets/Background/Params/sector_2; existing parameters are reused until
					// ReloadBackground or Dispose nulls them.
					this.mBackgroundViewParams = new RealtimeParameters<BackgroundParams>("GameAssets/Background/Params/sector_" + sectorIndex);
					this.mBackgroundViewParams.OnReloaded += this.OnBackgroundReloaded;
				}
				BackgroundParams bgParams = mBackgroundViewParams.Data;


				// Create and initialize background
				bgParams.Init();

				// Only handling one background for now.

				BackgroundViewportsParams sectorBackgroundParams = bgParams.Backgrounds[0];
				// Only the first entry of Backgrounds is built, after bgParams.Init has run on the
				// whole set.
				this.InitBackground(sectorBackgroundParams, false);
			}

			public override void InitPostGfx()
			{
				base.InitPostGfx();

				this.CreateHuds();

				this.LoadBackground();
				this.Init3DEnvironment();
			}

			private void Init3DEnvironment()
			{
				// A directional light with default settings; DoneGfx destroys it through
				// SafeDisposeGameObject.
				this.mMainDirectionalLight = new GameObject();
				this.mMainDirectionalLight.name = "MainDirectionalLight";
				Light light = this.mMainDirectionalLight.AddComponent<Light>();
				light.type = LightType.Directional;

			}

			protected override void RegisterToController()
			{
				base.RegisterToController();

				// Both subscriptions are undone in ClearControllerEvents, which null-checks each
				// source before unsubscribing.
				this.GetSectorController.OnMetaSizeChanged += this.OnMetaSizeChanged;
				RootView.Inst.BaseControl.OnWarpGateClosed += HandleOnWarpGateClosed;
			}
			protected override void ClearControllerEvents()
			{
				base.ClearControllerEvents();

				if (GetSectorController != null)
					GetSectorController.OnMetaSizeChanged -= this.OnMetaSizeChanged;
				if (RootView.Inst.BaseControl != null)
					RootView.Inst.BaseControl.OnWarpGateClosed -= HandleOnWarpGateClosed;
			}

			public void OnMetaSizeChanged(Rect bounds)
			{
			}
			
			void HandleOnWarpGateClosed()
			{
				// Only alien sectors queue the encounter HUD dialog; the same handler runs from
				// OnControllerDataLoaded and from the base control's warp-gate-closed event.
				if (RootView.IsAlienSector(this.MapId))
				{
					Singleton<UIManager>.Inst.QueueDialog(new BaseEncounterHUDInitData((SectorView)this));
				}
			}
			

			public override void DoneGfx()
			{
				// Also called from Dispose, so the view parameters, base graphics and the light
				// object are released on either teardown path.
				this.mSectorViewParams.Dispose();
				base.DoneGfx();
				Lib.Core.Process.Disposable.SafeDisposeGameObject(ref this.mMainDirectionalLight);
			}

			private MetaObject mHomePlanet;
			private bool mHomePlanetNotFound;
			/// <summary>
			/// Returns the cached home planet, scanning the sector's planets for PlanetId equal to
			/// RootView.Inst.HomePlanet only until one is found. A failed scan sets
			/// mHomePlanetNotFound, and nothing here clears it, so later calls return null without
			/// scanning again.
			/// </summary>
			public MetaObject GetHomePlanet()
			{
				if (mHomePlanet != null)
					return mHomePlanet;

				if (!this.mHomePlanetNotFound)
				{
					int playerPlanetId = RootView.Inst.HomePlanet;
	
					foreach (SectorPlanetController sectorPlanet in GetSectorController.FindAllObjectsOf<SectorPlanetController>())
					{
						if (sectorPlanet.PlanetId  == playerPlanetId)
						{
							mHomePlanet = base.GetEntityFromController(sectorPlanet) as MetaObject;		
							break;
						}
					}
					
					if (mHomePlanet == null)
					{
						this.mHomePlanetNotFound = true;
					}
					else
					{
						return mHomePlanet;
					}
				}
				return null;
			}

			public override Vector2 FromUserCoords(Vector2 userCoord)
			{
				if (this.GetSectorController == null)
				{
					log.Error("Unable to convert user coordinate as sector controller has not been initialised.");
					// Without a controller there are no bounds to convert with, so the input comes
					// back unchanged after logging.
					return userCoord;
				}
				return MetaUtils.UserToSectorCoord(userCoord, this.GetSectorController.Bounds.width, this.GetSectorController.Bounds.height);
			}

			/// <summary>
			/// A single scalar that changes whenever the game camera pans along x or y.
			/// </summary>
			protected override float GetCameraMovementForHud()
			{
				return base.mGameCamera.transform.position.x + base.mGameCamera.transform.position.y;
			}


			public override void UpdateCameraBackground(float dt)
			{
				base.UpdateCameraBackground(dt);
	
				SectorViewParams.SectorCamera3DParam p = this.mSectorViewParams.Data.Camera3D;
	
				float zoom = ScrollCamera.GetZoom();
				
				Vector3 backgroundCenter = mGameCamera.transform.position;
				backgroundCenter.z = 0;
	
				Vector3 camPos = mGameCamera.transform.position;
				// Camera distance grows with zoom: zoom 0 gives z = -675, zoom 1 gives -5000, zoom
				// 0.5 gives -2837.5. Because camPos shares x and y with backgroundCenter, veqPos
				// is (0, 0, z), a straight offset along the view axis.
				camPos.z = Mathf.Lerp(-675f, -5000f, zoom);
	
				Vector3 veqPos = camPos - backgroundCenter;
	
				float angleScalar = Mathf.Clamp01(zoom * 1f);
				// SmoothStep eases the tilt so it changes slowly near full zoom-in and full
				// zoom-out; 0.5 stays 0.5.
				angleScalar = Mathf.SmoothStep(0, 1, angleScalar);
				
				
				{
					float angle = Mathf.Lerp(p.AngleZoomIn, p.AngleZoomOut, angleScalar); 
		
					// Rotating (0, 0, -d) about the x axis by angle a gives (0, d·sin a, -d·cos
					// a): with the default 55 degrees at zoom 0 and d = 675, the camera moves
					// about 553 units along +y and sits 387 back along z, at the same distance
					// from the centre.
					Quaternion r = Quaternion.AngleAxis(angle, Vector3.right);
		
					Vector3 newvec = r * veqPos;
		
					camPos = backgroundCenter + newvec;
					mBackgroundPlanetCamera.transform.position = camPos;
		
					// LookAt keeps the tilted camera aimed at the point on z = 0 under the game
					// camera, so panning moves it along with the game camera.
					mBackgroundPlanetCamera.transform.LookAt(backgroundCenter, Vector3.up);
				}
				
				
				{
					// Same tilt for the backdrop camera with its own angles (default 20 at full
					// zoom-in), so backdrop and planet layer can tilt by different amounts.
					float angle = Mathf.Lerp(p.BackgroundAngleZoomIn, p.BackgroundAngleZoomOut, angleScalar); 
		
					Quaternion r = Quaternion.AngleAxis(angle, Vector3.right);
		
					Vector3 newvec = r * veqPos;
		
					camPos = backgroundCenter + newvec;
					mBackgroundCamera.transform.position = camPos;
		
					mBackgroundCamera.transform.LookAt(backgroundCenter, Vector3.up);
				}
				
				// Set every update so backdrop scenery up to that distance from the tilted camera
				// is not clipped.
				mBackgroundCamera.farClipPlane = 100000;
			}

			public override void ToDisplayPos(float x, float y, out float displayX, out float displayY)
			{
				Vector3 world = new Vector3(x, y, 0);
				// Maps a game point through the tilted background-planet camera to the screen,
				// scales by the inverse backdrop multiplier into game-camera screen space, then
				// unprojects with the game camera; FromDisplayPos3 works the other way.
				Vector3 viewPort = mBackgroundPlanetCamera.WorldToScreenPoint(world);
				viewPort *= mBackdropSizeMultiplierInv;
	
				Vector3 poss = mGameCamera.ScreenToWorldPoint(viewPort);
	
	
	
				displayX = poss.x;
				displayY = poss.y;
			}

			public Vector3 FromDisplayPos3(Vector2 screenPos)
			{
				Vector3 s = new Vector3(screenPos.x, screenPos.y,0);
				// Screen position is scaled by the backdrop multiplier, cast as a ray from the
				// background-planet camera and intersected with GamePlane, so a hit lands on z =
				// 0.
				s *= mBackdropSizeMultiplier;
				Ray ray = mBackgroundPlanetCamera.ScreenPointToRay(s);
	
				float dist;
				GamePlane.Raycast(ray, out dist);
				return ray.GetPoint(dist);
			}

			public override void FromDisplayPos(float x, float y, float screenX, float screenY,
													  out float gameX, out float gameY)
			{
				Vector3 pos = FromDisplayPos3(new Vector2(screenX, screenY));
				gameX = pos.x;
				gameY = pos.y;
			}

			/// <summary>
			/// Static, so every reader shares one array: one colour per fade curve, white with an
			/// alpha that UpdateOrbitsFade sets each frame. Stays null until the parameters hold at
			/// least one curve.
			/// </summary>
			public static Color[] RingFades = null;

			private void UpdateOrbitsFade()
			{
				SectorViewParams.OrbitsParams @params = this.mSectorViewParams.Data.Orbits;

				if (@params.FadeCurves != null && @params.FadeCurves.Count > 0)
				{
					// Reallocated only when the curve count changes; new entries start opaque
					// white, and only alpha is rewritten below.
					if (RingFades == null || RingFades.Length != @params.FadeCurves.Count)
					{
						RingFades = new Color[@params.FadeCurves.Count];

						for (int i = 0; i < RingFades.Length; ++i)
						{
							RingFades[i] = Color.white;
						}
					}
					
					float zoom = this.mScrollCamera.GetZoom();
					for (int count = @params.FadeCurves.Count, i = 0;
						 i < count;
						 i++)
					{
						// Alpha follows curve i at the current zoom, e.g. a curve passing 0.25 at
						// zoom 0.6 gives ring colour i an alpha of 0.25 at that zoom.
						RingFades[i].a = @params.FadeCurves[i].Curve.Evaluate(zoom);
					}
				}
			}
	
			public override bool OnUpdate(float dt)
			{
				base.OnUpdate(dt);
				
				// Update visible status
				SetupRenderActionVisibility(mBackgroundPlanetRenderAction);
	
				UpdateOrbitsFade();
	
				return false;
			}
	
			public void ScrollToHomePlanet(float time = 0.0f)
			{
				// Does nothing when GetHomePlanet finds no home planet.
				MetaObject target = GetHomePlanet();
	
				if (target != null)
					ScrollToMetaObject(target, time);
			}

			public bool IsBookmarkableAt(Vector2 location)
			{
				
				// Only planets and both warp gate kinds count as bookmarkable; an empty spot
				// returns false.
				Lib.Engine.Entity.Entity entity = RootEntity.FindAt(location.x,location.y);
				if (entity == null)
				{
					return false;
				}

				return entity is MetaPlanet || entity is WarpGate || entity is AlienWarpGate;
			}
			
			public override void BookmarkObject(Lib.Engine.Entity.Entity target)
			{
				string name = string.Empty;
				int x = 0;
				int y = 0;
				string guid = string.Empty;
	
				// The stored position is the game position rounded with Mathf.RoundToInt, which
				// rounds halves to even: 12.5 gives 12, 13.5 gives 14.
				x = Mathf.RoundToInt(target.Pos.x);
				y = Mathf.RoundToInt(target.Pos.y);

				if (target is MetaPlanet)
				{		
					name = "[/s.object_empty]";
				}
				else if (target is MetaFleet)
				{
					name = "[/s.object_empty]";
				}
				else if (target is WarpGate)
				{
					WarpGate warpGate = target as WarpGate;
					MetaObjectController controller = warpGate.GetMetaObjectController;
					// A DestId of -1 marks a gate with no destination and gets the locked name;
					// otherwise the id goes into scratch slot s0 for the bookmark template to
					// include.
					string destSectorId = (controller as SectorWarpGateController).DestId.ToString();
					if (destSectorId == "-1")
					{
						name = "[/s.object_locked_wormhole]";
					}
					else
					{
						Context.Scratch["s0"] = destSectorId;
						name = Context.Scratch.Process("[/s.wormhole_bookmark]");
					}
				}
				else if (target is AlienWarpGate)
				{
					AlienWarpGate awarpGate = target as AlienWarpGate;
					MetaObjectController controller = awarpGate.GetMetaObjectController;
					string destSectorId = (controller as SectorWarpGateController).DestId.ToString();
					if (destSectorId == "-1")
					{
						name = "[/s.object_locked_wormhole]";
					}
					else
					{
						Context.Scratch["s0"] = destSectorId;
						name = Context.Scratch.Process("[/s.wormhole_bookmark]");
					}
				}
				else
				{
					name = "Entity " + target.Id;
				}
				// Resolves the bracketed tokens through the root context, then unsanitises the
				// text and replaces profane characters with spaces.
				name = Context.Root.Process(name);
				name = Singleton<ProfanityFilter>.Inst.ReplaceProfaneBookmarkCharacters(StringUtil.UnsanitiseString(name), " ");

				Vector2 userCoords = ToUserCoords(target.Pos);
				// The duplicate key is map id plus user coordinates, e.g. map 4 at user (10, 20)
				// gives "4,10,20"; an existing key shows an error dialog and sends no bookmark
				// request.
				guid = StringUtil.EmptyStringBuilder.Append(this.MapId).Append(',')
						.Append(userCoords.x).Append(',').Append(userCoords.y).ToString();

				if (this.BookmarkExists(guid))
				{
					this.SpawnDuplicateBookmarkErrorDialog(guid);
					return;
				}

				Singleton<RootView>.Inst.BaseComms.Bookmark(name, this.MapId, x, y, guid);
			}
	
			public override Vector2 ToChatClientCoords(float x, float y)
			{
				Rect bounds = GetSectorController.Bounds;
	
				// Positions are clamped to the sector bounds first: with width 1000, x = 1200
				// converts as 1000.
				return MetaUtils.SectorToUserCoord(new Vector2(Mathf.Clamp(x, 0, bounds.width), Mathf.Clamp(y, 0, bounds.height)),
												 bounds.width, bounds.height);
			}
	
			public override Vector2 ToUserCoords(Vector2 userCoord)
			{
				Rect bounds = GetSectorController.Bounds;
	
				// Converts a sector-space position to user coordinates using the current sector's
				// width and height.
				return MetaUtils.SectorToUserCoord(userCoord, bounds.width, bounds.height);
			}

			public override bool FindTargetClosestToHome(FindFleetTargetWorker.FleetLocationType locationType, int fleetLevel, string type, string missionId)
			{
		
				// Mission-key types containing '!' lose their first two characters wherever the
				// '!' sits, e.g. "m!123" becomes "123".
				if (locationType == FindFleetTargetWorker.FleetLocationType.MissionKey && type.Contains("!"))
				{
					type = type.Substring(2);		
				}
				
				if(this.GetMetaController != null)
				{
					MetaFleetController widget = null;
					switch(locationType)
					{
						case FindFleetTargetWorker.FleetLocationType.FleetTemplate:
						case FindFleetTargetWorker.FleetLocationType.SpecificFleet:
							// The search origin is the player planet when one exists; in an alien
							// sector without it, the origin is the warp gate whose destination is
							// the home sector. Otherwise widget stays null.
							if(((SectorController)this.GetMetaController).PlayerPlanetController != null)
							{
								widget = this.GetMetaController.FindClosestFleetTemplate(((SectorController)this.GetMetaController).PlayerPlanetController,fleetLevel,type);
							} else if (RootView.IsAlienSector(GetMetaController.MapId))
							{
								widget = this.GetMetaController.FindClosestFleetTemplate(this.GetMetaController.FindObj<SectorWarpGateController>(
									wg => wg.DestId == RootView.Inst.HomeSector), fleetLevel, type);
							}
							break;

						case FindFleetTargetWorker.FleetLocationType.MissionKey:
							if(((SectorController)this.GetMetaController).PlayerPlanetController != null)
							{
								widget = this.GetMetaController.FindClosestFleetToObject(((SectorController)this.GetMetaController).PlayerPlanetController,fleetLevel,type);
							} else if (RootView.IsAlienSector(GetMetaController.MapId))
							{
								widget = this.GetMetaController.FindClosestFleetToObject(this.GetMetaController.FindObj<SectorWarpGateController>(
									wg => wg.DestId == RootView.Inst.HomeSector), fleetLevel, type);
							}
							break;
					}	
					
					if(widget != null)
					{
						MetaObject entity = GetEntityFromController(widget) as MetaObject;
						// A found fleet counts as success even if its entity is gone; when alive
						// the camera follows it, a fresh selection is made and logged, and an
						// already targeted fleet is deselected and reselected.
						if (!Disposable.IsNullOrDisposed(entity) && !Disposable.IsNullOrDisposed(entity.Controller))
						{
							entity.FollowObject(0.8f);
							if(!Singleton<RootView>.Inst.ContextMenu.IsCurrentContextTarget(widget))
							{
								entity.MetaObjectSelect();
								
								LogLocateMissionFleetEvent(missionId, entity.Controller.Id);
							}
							else
							{
								entity.Deselect();
								entity.Select();
							}
						}
						return true;
					}
					else
					{
						// A missing specific fleet fails without a message; other location types
						// show an error.
						if(locationType != FindFleetTargetWorker.FleetLocationType.SpecificFleet)
						{
							Singleton<RootView>.Inst.DisplayErrorIfFleetNotFound(false,fleetLevel,type,locationType,missionId);
						}
					}
					return false;
				}
				return false;
			}
			public void FindWarpgateSpawnerClosestToHome()
			{
				
				float distance = 0;
				SectorWarpGateController widget = null;
				// Requires a player planet; the last planet flagged IsPlayerPlanet supplies the
				// reference position.
				if(this.GetMetaController != null && ((SectorController)this.GetMetaController).PlayerPlanetController != null)
				{
					Vector2 planetPos = Vector2.zero;
					var spc = ((SectorController)this.GetMetaController).FindAllObjectsOfAsList<SectorPlanetController>();
					foreach(SectorPlanetController player in spc)
					{
						if(player.IsPlayerPlanet)
						{
							planetPos = player.Pos;
						}
					}
					
					var wspc = this.GetMetaController.FindAllObjectsOfAsList<SectorWarpGateController>();
					foreach(SectorWarpGateController spawners in wspc)
					{
						float dist = Vector2.Distance(planetPos,spawners.Pos);
						
						// A distance of 0 means no candidate yet, so the first gate is always
						// taken and later gates replace it only when closer.
						if(distance == 0 || dist< distance)
						{
							widget = spawners;
							distance = dist;
						}
					}
					
					// If no warp gate exists, widget stays null and there is nothing to select.
					if(widget == null)
						return;
					// Selection mirrors FindTargetClosestToHome: a fresh select, or deselect and
					// reselect when the gate is already the context-menu target; then the camera
					// glides to it over 1.5.
					MetaObject entity = GetEntityFromController(widget) as MetaObject;
					
					if(!Singleton<RootView>.Inst.ContextMenu.IsCurrentContextTarget(widget))
					{
						entity.MetaObjectSelect();
					}
					else
					{
						entity.Deselect();
						entity.Select();
					}
					
					this.mScrollCamera.LerpTo(widget.Pos, 1.5f, null);
				}
			}
			
			
			public void FindHomePlanet()
			{
				// Same selection and camera move as FindWarpgateSpawnerClosestToHome, aimed at the
				// last planet flagged IsPlayerPlanet.
				if(this.GetMetaController != null && ((SectorController)this.GetMetaController).PlayerPlanetController != null)
				{
					var spc = ((SectorController)this.GetMetaController).FindAllObjectsOfAsList<SectorPlanetController>();
					SectorPlanetController widget = null;
					
					foreach(SectorPlanetController player in spc)
					{
						if(player.IsPlayerPlanet)
						{
							widget = player;
						}
					}
					
					MetaObject entity = GetEntityFromController(widget) as MetaObject;
					if(!Singleton<RootView>.Inst.ContextMenu.IsCurrentContextTarget(widget))
					{
						entity.MetaObjectSelect();
					}
					else
					{
						entity.Deselect();
						entity.Select();
					}
					
					this.mScrollCamera.LerpTo(widget.Pos, 1.5f, null);
				}
			}
	}
}
