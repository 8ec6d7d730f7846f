/*
 * Presents one planet as a wrapped band of game space drawn around a planet in the background,
 * with a 3D planet mesh, the nearest star as a sun with lens flare, grid arcs, bookmarks and fleet
 * targeting. Game x maps to a polar angle and game y to a distance from the planet centre;
 * SetScrollPos sets that angle, and ToDisplayPos, FromDisplayPos and the camera updates all read
 * it. Init wires a scroll camera and an entity layer for the planet visuals. Controller events
 * then feed OnMetaSizeChanged, which derives the conversion factors, and OnSectorDataComplete,
 * which unlocks LoadPlanets. OnUpdate polls LoadPlanets each frame, and that starts the
 * asynchronous chain main planet, then background, then sun.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Lib.Engine.Entity;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Core.Process;


using Game;
using Game.Utils;

using Game.Params;
using Game.Entity;
using Game.Entity.Meta;
using Game.Controllers;
using Game.Visual;
using Game.Workers.Meta;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Controllers.Meta.Sector;
using Lib.Core.Math;
using System.Collections;

// The below makes this complex easier to work with.
//
// There are two reference frames to the planet, the "camera" on the surface, and the "display".
//
//            Sky
//      Object |
//              /
//             /
//            /Camera position
//    Planet
//
// The whole scene is rotated so that the the camera projects it forward, so the "display" is rotated, such that the
// camera is looking in the same direction as the display X axis. This display frame must be used for game
// interactions such as dragging and unprojecting nto game coords.
//
// The camera position is used for culling calculations to adjust for the parallax effect.


namespace Game
{
    public class PlanetView : MetaView
    {
        static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(global::Game.PlanetView));
        /// <summary>
        /// One full turn in radians, used by NormaliseAngle and FromDisplayPos.
        /// </summary>
        private static readonly float PI_2 = Mathf.PI * 2f;

        #region 3D Environment
        /// <summary>
        /// Subtracted from the game camera's y in UpdateCameraBackground to place the background
        /// planet camera below the play area.
        /// </summary>
        private const float MainPlanetOffsetY = 13000.0f;
        /// <summary>
        /// Applied to all three axes of the main planet entity's Scale3 once it has loaded.
        /// </summary>
        private const float MainPlanetScale = 10000f;
        #endregion

        #region View Params
        /// <summary>
        /// Created in Init before base.Init runs, read each frame for lighting, rings and rotation
        /// speeds, and disposed in Dispose.
        /// </summary>
        private RealtimeParameters<PlanetViewParams> mPlanetViewParams;
        #endregion

        #region Planet controller
        public PlanetController GetPlanetController
        {
            get
            {
                // The as cast yields null when the base controller is not a PlanetController.
                return mController as PlanetController;
            }
        }
        #endregion
        #region Sector/Planet Connections

        /// <summary>
        /// Start and end angles in radians handed to both grid arcs in UpdateBoundsGfx.
        /// </summary>
        private const float mPolarAngleStartArc = 3.7699115f;
        private const float mPolarAngleEndArc = 1.8849558f;

        /// <summary>
        /// Set by LoadPlanets to the sector planet whose PlanetId equals this planet's MapId and
        /// which has a "type.meshPlanet" context entry; otherwise it stays null, and no sun is
        /// chosen.
        /// </summary>
        private SectorPlanetController mMainPlanetController;
        EntityPlanet mMainPlanetEntity;

        /// <summary>
        /// The star nearest to mMainPlanetController, picked in LoadPlanets and ticked by
        /// UpdateBackgroundPlanets.
        /// </summary>
        private SectorStarController mMainSunController;
        private EntityPlanet mSunPlanetEntity;
        /// <summary>
        /// Holds the main planet and sun visuals and renders them through
        /// mBackgroundPlanetRenderAction rather than the simulation layers.
        /// </summary>
        private Lib.Engine.Entity.Layer mPlanetEntityLayer;

        private GameObject mMainDirectionalLight;
        /// <summary>
        /// Passed to the constructor and disposed at the end of Dispose, after which
        /// GetSectorController returns null.
        /// </summary>
        private MetaConnectionHandle mSectorConnectionHandle;
        public SectorController GetSectorController
        {
            get
            {
                // Null when the handle is gone or its controller is not a SectorController.
                return mSectorConnectionHandle != null ? mSectorConnectionHandle.Controller as SectorController : null;
            }
        }
        #endregion

        // Current position of the view in planet centric polar coordinates (polar angle, and height above the planet)
        private float mPlanetAngle;
        /// <summary>
        /// The scroll angle before wrapping; mPlanetAngle is this value normalised, while
        /// UpdateCamera uses this one for the planet texture offset.
        /// </summary>
        private float mPlanetAngleComplete;
        /// <summary>
        /// Grows by dt times MainPlanetRotationSpeed in every UpdateCamera call, so the planet
        /// texture keeps turning even when the view is not scrolled.
        /// </summary>
        private float mPlanetRotationVisual;

        // The "camera" on the surface is actually rotated upside down so the the planet is "below" the horizon.

        #region Camera Values
        private UnityEngine.Transform mCameraTransform;

        /// <summary>
        /// The planet connection goes to the base view and the sector connection is kept for the
        /// sector lookups.
        /// </summary>
        public PlanetView(MetaConnectionHandle planetConnection, MetaConnectionHandle sectorConnection, MetaInitParams initParams) : base(planetConnection, initParams)
        {
            this.mSectorConnectionHandle = sectorConnection;
        }

        public override CommonViewParams CommonViewParams()
        {
            return mPlanetViewParams.Data;
        }

        /// <summary>
        /// The steps run in order: the params are created, base.Init runs, the scroll camera is set
        /// up, and the planet entity layer is attached. If the controller has already finished
        /// loading, OnControllerDataLoaded is called straight away.
        /// </summary>
        public override void Init(GlobalParams.ViewParams viewParams, GameController controller, IWorker viewSwitchWorker)
        {
            mPlanetViewParams = new RealtimeParameters<PlanetViewParams>("GameAssets/Settings/PlanetViewParamsPrefab");

            base.Init(viewParams, controller, viewSwitchWorker);

            // Expects a ScrollCamera component on the game camera's object; GetComponent returns
            // null without one.
            mScrollCamera = mGameCamera.gameObject.GetComponent<ScrollCamera>();
            mScrollCamera.Init(this, mGameCamera, -1f, 1f, GetMetaController, 1600f, mParams.ZoomLevelSettingsPath, true);
            CommonView.UpdateCameraParameters(mScrollCamera, mPlanetViewParams.Data.GameCamera);
            // Camera shake events raised by the FX manager are passed to the scroll camera.
            Gfx.Inst.FxManager.CameraShakeCallbackFunction = Call<global::Game.Params.FxObjectEventParams>.Make(mScrollCamera.CameraShakeCallback);

            mPlanetEntityLayer = new Lib.Engine.Entity.Layer("PlanetEntityLayer", true);
            mPlanetEntityLayer.Init();
            mRootEntity.AddChild(mPlanetEntityLayer);
            // The layer sits under the root entity but draws with the background planet render
            // action.
            mPlanetEntityLayer.RenderAction = mBackgroundPlanetRenderAction;

            log.Info($"Planet view init complete. Controller data loaded: {GetMetaController.InitialDataLoaded}");
            if (GetMetaController.InitialDataLoaded)
            {
                OnControllerDataLoaded();
            }
        }

        /// <summary>
        /// After base.UpdateController, replays the state each controller has already reached, so
        /// handlers run even if their events fired before this view subscribed.
        /// </summary>
        protected override void UpdateController()
        {
            base.UpdateController();
            if (GetSectorController.IsConnected)
            {
                OnSectorDataReady(GetSectorController.Bounds);
            }
            if (GetSectorController.InitialDataLoaded)
            {
                OnSectorDataComplete();
            }

            if (GetPlanetController.IsConnected)
            {
                OnMetaSizeChanged(GetPlanetController.Bounds);
            }
        }

        /// <summary>
        /// The subscriptions made here are removed in ClearControllerEvents.
        /// </summary>
        protected override void RegisterToController()
        {
            base.RegisterToController();
            GetPlanetController.OnMetaSizeChanged += OnMetaSizeChanged;
           
            GetSectorController.OnMetaViewReady += OnSectorDataReady;
            GetSectorController.OnInitialDataLoaded += OnSectorDataComplete;
        }

        /// <summary>
        /// Unsubscribes only from controllers that still exist and are not disposed.
        /// </summary>
        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();
            if (!Disposable.IsNullOrDisposed(GetPlanetController))
            {
                GetPlanetController.OnMetaSizeChanged -= OnMetaSizeChanged;
            }
            if (!Disposable.IsNullOrDisposed(GetSectorController))
            {
                GetSectorController.OnMetaViewReady -= OnSectorDataReady;
                GetSectorController.OnInitialDataLoaded -= OnSectorDataComplete;
            }
        }

        public override void DestroySelf()
        {
            Dispose();

            base.DestroySelf();
        }

        /// <summary>
        /// Releases things in this order: the layer, then graphics via DoneGfx (planet, sun, lines,
        /// light), then base state, then both params objects with their reload hook, and finally
        /// the sector handle.
        /// </summary>
        public override void Dispose()
        {
            Disposable.SafeDispose(ref mPlanetEntityLayer);

            DoneGfx();
            base.Dispose();

            mPlanetViewParams.Dispose();

            if (mBackgroundViewParams != null)
            {
                // The reload hook is removed before disposing so the old params object cannot
                // trigger ReloadBackground.
                mBackgroundViewParams.OnReloaded -= OnBackgroundReloaded;
                mBackgroundViewParams.Dispose();
                mBackgroundViewParams = null;
            }

            if(mPlanetEntityLayer != null)
            {
                mPlanetEntityLayer.RemoveAllChildren();
                mPlanetEntityLayer.Unlink();
            }

            Disposable.SafeDispose(ref this.mSectorConnectionHandle);
        }
        #endregion

        #region Override Base functions
        /// <summary>
        /// Nothing to clear in this view.
        /// </summary>
        public override void Clear()
        {
            
        }
        #endregion

        #region Player Base methods

        /// <summary>
        /// Returns the cached base if one was found. Otherwise, and only if no earlier search has
        /// failed, it scans the PlanetBaseControllers for the first one owned by the local player.
        /// A failed search sets mPlayerBaseNotFound, and this class never resets that flag, so
        /// later calls return null without scanning.
        /// </summary>
        public MetaObject GetPlayerBase()
        {
            if (this.mPlayerBase != null)
            {
                return this.mPlayerBase;
            }
            if (!this.mPlayerBaseNotFound)
            {
                foreach (PlanetBaseController planetBaseController in this.mController.FindAllObjectsOf<PlanetBaseController>())
                {
                    if (planetBaseController.IsOwnedByLocalPlayer)
                    {
                        // The as cast leaves mPlayerBase null when the entity is not a MetaObject,
                        // and that counts as not found.
                        this.mPlayerBase = (this.GetEntityFromController(planetBaseController) as MetaObject);
                        break;
                    }
                }
                if (this.mPlayerBase == null)
                {
                    this.mPlayerBaseNotFound = true;
                }
                else
                {
                    return this.mPlayerBase;
                }
            }
            return null;
        }

        #endregion

        #region Graphics
        /// <summary>
        /// Cache for GetPlayerBase.
        /// </summary>
        private MetaObject mPlayerBase;
        /// <summary>
        /// Latched by a failed GetPlayerBase search.
        /// </summary>
        private bool mPlayerBaseNotFound;

        /// <summary>
        /// Created in InitMovementLines and hidden again on every OnUpdate.
        /// </summary>
        public SegmentedShapeLine MovementLine;
        public SegmentedShapeLine TargetLine;

        /// <summary>
        /// Calls base.InitGfx first, then starts loading the grid arc shape and creates the
        /// movement lines, and finally asks Unity to unload assets nothing references.
        /// </summary>
        public override void InitGfx()
        {
            base.InitGfx();
            InitGridBounds();
            InitMovementLines();
            Resources.UnloadUnusedAssets();
        }

        private void InitMovementLines()
        {
            // Each line is created with 100 shapes.
            int numberOfShapes = 100;
            this.MovementLine = new SegmentedShapeLine("fleetmovement/moving", "solarsystem-1", numberOfShapes);
            this.TargetLine = new SegmentedShapeLine("fleetmovement/target", "solarsystem-1", numberOfShapes);
        }

        /// <summary>
        /// Creates a directional light on the background planet culling layer, then applies the
        /// main light settings for the current sector index and the foreground lighting.
        /// </summary>
        private void Init3DEnvironment()
        {
            mMainDirectionalLight = new GameObject();
            mMainDirectionalLight.name = "MainDirectionalLight";
            mMainDirectionalLight.layer = (int)CullingLayer.GfxBackgroundPlanet;
            Light mainLight = mMainDirectionalLight.AddComponent<Light>();
            mainLight.type = LightType.Directional;
            // 1 shifted by the layer index is a mask with only that layer set, so this light
            // affects only objects on the background planet layer.
            mainLight.cullingMask = 1 << (int)CullingLayer.GfxBackgroundPlanet;
            {
                CommonView.UpdateLight(mMainDirectionalLight, mPlanetViewParams.Data.Background.MainLight, GetSectorIndex());
                UpdateLighting(mPlanetViewParams.Data.Foreground);
            }
        }

        /// <summary>
        /// Marks the background viewport as ready, which is one of the conditions UpdateSun needs
        /// before it requests the sun.
        /// </summary>
        protected override void OnBackgroundInited()
        {
            mSunViewportCreated = true;
        }

        /// <summary>
        /// Cleared again by UpdateSun once the sun load is requested, so a single background init
        /// leads to at most one request.
        /// </summary>
        private bool mSunViewportCreated = false;

        /// <summary>
        /// The sun's 3D distance runs from this start value upward by
        /// BackgroundPlanetDistanceRange3D times the planet-to-star displacement.
        /// </summary>
        private float BackgroundPlanetDistanceStart3D = 12000f;
        private float BackgroundPlanetDistanceRange3D = 40000f;

        /// <summary>
        /// Set from the nearest star's "type.type" context entry in LoadPlanets; while it is empty
        /// or null, no sun is loaded.
        /// </summary>
        private string mSunSkin = string.Empty;

        /// <summary>
        /// Has two parts: the first requests the sun entity once its conditions hold, and the
        /// second places the loaded sun every frame from the planet-to-star distance.
        /// </summary>
        private void UpdateSun()
        {
            if (mSunPlanetEntity == null && !string.IsNullOrEmpty(mSunSkin) && mSunViewportCreated)
            {
                string path = "GameAssets/MetaObjects/Prefabs/BaseSun/params.prefab";
                EntityManager.Inst.LoadParams(path, Call<Lib.Engine.Entity.Entity>.Make(OnSunLoaded, mSunSkin), string.Empty);
                // Clearing the flag stops repeated requests while the asynchronous load is still
                // pending.
                mSunViewportCreated = false;
            }

            if (mSunPlanetEntity != null && mMainPlanetController != null && mMainSunController != null)
            {
                float distanceToSun = (mMainSunController.Pos - mMainPlanetController.Pos).magnitude;
                float maxDistance = 1500f;
                // Displacement is the distance divided by 1500; for example, a distance of 750
                // gives 0.5.
                float displacement = distanceToSun / maxDistance;

                float maxStrengthLens = 1.0f;
                float minStrengthLens = 0.1f;
                // Mathf.Lerp clamps t to the range 0 to 1, so 0.5 gives a strength of 0.55, and
                // any distance of 1500 or more gives 0.1.
                float lensFlareStrength = Mathf.Lerp(maxStrengthLens, minStrengthLens, displacement);

                mSunPlanetEntity.UpdateLensFlare(this, mBackgroundCamera, mGameCamera, lensFlareStrength, mBackdropSizeMultiplierInv, mMetaObjectEntityContainer);

                // Position it in the distance
                float max3DDistance = 5f;
                // This value is not clamped; a displacement of 0.5 gives 12000 + 40000 × 0.5 =
                // 32000.
                float distanceIn3D = BackgroundPlanetDistanceStart3D + BackgroundPlanetDistanceRange3D * displacement;
                // max3DDistance is used here as an angle of 5 degrees about the up axis, which
                // turns the forward direction toward negative x before it is scaled by
                // distanceIn3D.
                var rotation = Quaternion.AngleAxis(-max3DDistance, Vector3.up);
                Vector3 pos = rotation * Vector3.forward;
                mSunPlanetEntity.Pos3 = pos * distanceIn3D;

                float scale3D = 100;
                mSunPlanetEntity.Scale3 = new Vector3(scale3D, scale3D, scale3D);
            }
        }

        /// <summary>
        /// Runs when the asynchronous sun load finishes. It does nothing if the view was disposed
        /// in the meantime. A Visual gets the skin and joins the planet layer. An EntityPlanet
        /// becomes the sun, and if its params have a PlanetData entry named after the skin with a
        /// lens flare FX, that flare is set up. Init runs on every entity that reaches the end.
        /// </summary>
        protected void OnSunLoaded(Lib.Engine.Entity.Entity entity, string skin)
        {
            if (IsDisposed)
            {
                return;
            }
            // Add visual to entity layer (it has no link to game simulation)
            if (entity is Lib.Engine.Entity.Visual)
            {
                Lib.Engine.Entity.Visual visual = entity as Lib.Engine.Entity.Visual;

                visual.Skin = skin;

                mPlanetEntityLayer.AddChild(visual);
            }

            EntityPlanet planet = entity as EntityPlanet;
            if(planet != null)
            {
                mSunPlanetEntity = planet;
                var sunParams = mSunPlanetEntity.Params as BasePlanetParams;
                if (sunParams != null)
                {
                    // Find lens flare FX
                    var renderData = sunParams.PlanetData.Find((a) => { return a.Name == skin; });
                    if (renderData != null && !string.IsNullOrEmpty(renderData.LensFlareFx))
                    {
                        mSunPlanetEntity.InitLensFlare(renderData.LensFlareFx);
                    }
                }
            }

            entity.Init();
        }

        /// <summary>
        /// Only the sun's controller is ticked; the main planet controller is not updated here.
        /// </summary>
        private void UpdateBackgroundPlanets(float dt)
        {
            if (mMainSunController != null)
            {
                mMainSunController.OnUpdate(dt);
            }
        }

        /// <summary>
        /// Drops the current background params and backgrounds, then rebuilds them through
        /// LoadBackground, which creates fresh params and subscribes to their reloads again.
        /// </summary>
        public override void ReloadBackground()
        {
            if(mBackgroundViewParams != null)
            {
                mBackgroundViewParams.OnReloaded -= OnBackgroundReloaded;
                mBackgroundViewParams.Dispose();
                mBackgroundViewParams = null;
            }

            mBackgrounds?.Dispose();
            LoadBackground();
        }

        /// <summary>
        /// Any reload of the background params asset rebuilds the whole background.
        /// </summary>
        public void OnBackgroundReloaded(RealtimeParameters<BackgroundParams> data)
        {
            ReloadBackground();
        }

        /// <summary>
        /// Chooses the params asset by sector index (index 3 reads ".../planet_3") and initialises
        /// only the first viewport entry. It is called from OnEntityPlanetLoaded, so the background
        /// waits for the main planet.
        /// </summary>
        public void LoadBackground()
        {
            int listIndex = GetSectorIndex();

            if (mBackgroundViewParams == null)
            {
                mBackgroundViewParams = new RealtimeParameters<BackgroundParams>("GameAssets/Background/Params/planet_" + listIndex);
                mBackgroundViewParams.OnReloaded += OnBackgroundReloaded;
            }

            BackgroundParams backgroundParams = mBackgroundViewParams.Data;
            backgroundParams.Init();

            BackgroundViewportsParams viewportParams = backgroundParams.Backgrounds[0];
            InitBackground(viewportParams, false);
        }

        /// <summary>
        /// HUDs are created before the 3D environment, and both come after the base post-graphics
        /// setup.
        /// </summary>
        public override void InitPostGfx()
        {
            base.InitPostGfx();
            CreateHuds();
            Init3DEnvironment();
        }

        #region Grid colour
        // Grid Bounds
        private GfxShape mArc;
        /// <summary>
        /// A clone of mArc, drawn at the lower edge of the band.
        /// </summary>
        private GfxShape mArcBottom;

        /// <summary>
        /// Radians per game x unit and display units per game y unit, both set in
        /// OnMetaSizeChanged.
        /// </summary>
        private float mPosXToAngle;
        private float mPosYToHeight;

        private void InitGridBounds()
        {
            // The shape loads asynchronously and arrives in OnGridBoundsLoaded.
            GameFactory.Inst.CreateShape("planetbounds", "solarsystem", Call<Lib.Engine.Graphics.Display.GfxShape>.Make(OnGridBoundsLoaded));
        }

        /// <summary>
        /// If the sector controller is missing, the error is logged and the input comes back
        /// unchanged; otherwise the conversion uses the planet controller's bounds.
        /// </summary>
        public override Vector2 FromUserCoords(Vector2 userCoord)
        {
            if (GetSectorController == null)
            {
                log.Error("Unable to convert user coordinate as sector controller has not been initialised.");
                return userCoord;
            }

            return MetaUtils.UserToPlanetCoord(userCoord, GetPlanetController.Bounds.width, GetPlanetController.Bounds.height);
        }

        /// <summary>
        /// Converts in the other direction from FromUserCoords, with the same fallback.
        /// </summary>
        public override Vector2 ToUserCoords(Vector2 userCoord)
        {
            if (GetSectorController == null)
            {
                log.Error("Unable to convert user coordinate as sector controller has not been initialised.");
                return userCoord;
            }

            return MetaUtils.PlanetToUserCoord(userCoord, GetPlanetController.Bounds.width, GetPlanetController.Bounds.height);
        }

        // Grid "Arc" shape to be used to give additonal handles
        protected void OnGridBoundsLoaded(GfxShape shape)
        {
            mArc = shape;
            // The clone gives the lower arc its own shape, so the two arcs can get different
            // radii.
            mArcBottom = shape.Clone();

            // OnMetaSizeChanged() called by SectorController before OnInitialDataLoaded() event, so we need to reset if the values we used at the time are incorrect.
            if (GetPlanetController != null && GetPlanetController.IsConnected)
            {
                UpdateBoundsGfx();
            }
        }

        /// <summary>
        /// Has no body, but UpdateController and the sector's OnMetaViewReady event both still call
        /// it.
        /// </summary>
        protected void OnSectorDataReady(Rect bounds)
        {
        }

        /// <summary>
        /// Follows the same pattern as OnSunLoaded for the main planet mesh. It also marks the
        /// planet type, applies the main planet scale, and then starts loading the background.
        /// </summary>
        protected void OnEntityPlanetLoaded(Lib.Engine.Entity.Entity entity, string skin)
        {
            log.Info($"OnEntityPlanetLoaded: {entity}, skin: {skin}");

            if (IsDisposed)
            {
                return;
            }
            // Add visual to entity layer (it has no link to game simulation)
            if (entity is Lib.Engine.Entity.Visual)
            {
                Lib.Engine.Entity.Visual visual = entity as Lib.Engine.Entity.Visual;
                visual.Skin = skin;
                mPlanetEntityLayer.AddChild(visual);
            }

            EntityPlanet planet = entity as EntityPlanet;
            if(planet != null)
            {
                planet.PlanetType = EntityPlanet.EntityPlanetType.PlanetPlanet;
                mMainPlanetEntity = planet;

                mMainPlanetEntity.Scale3 = new Vector3(MainPlanetScale, MainPlanetScale, MainPlanetScale);

                LoadBackground();
            }

            entity.Init();
        }

        /// <summary>
        /// Moves one way only: WaitingForData, then ReceivedData in OnSectorDataComplete, then
        /// Loading in LoadPlanets. No shown code moves it back, so planets are searched once.
        /// </summary>
        private enum PlanetLoadingState
        {
            WaitingForData, ReceivedData, Loading
        }
        private PlanetLoadingState mPlanetLoadingState = PlanetLoadingState.WaitingForData;

        /// <summary>
        /// Polled from every OnUpdate, but it only does work on the single frame where the state is
        /// ReceivedData.
        /// </summary>
        private void LoadPlanets()
        {
            if (mPlanetLoadingState == PlanetLoadingState.ReceivedData)
            {
                mPlanetLoadingState = PlanetLoadingState.Loading;
                mMainPlanetController = null;

                // Load the planets
                IEnumerable<SectorPlanetController> planets = GetSectorController.FindAllObjectsOf<SectorPlanetController>();
                foreach (SectorPlanetController planet in planets)
                {
                    log.Info($"  planet: {planet.PlanetId}");

                    // The loop stops at the first planet whose id matches, even when it has no
                    // "type.meshPlanet" entry; in that case mMainPlanetController stays null.
                    if (planet.PlanetId == GetPlanetController.MapId)
                    {
                        if (planet.CurrentContext.TryGetValue("type.meshPlanet", out string skin))
                        {
                            mMainPlanetController = planet;
                            log.Info($"  found, loading mesh: {skin}");

                            // The controller is kept even for an empty skin, but then no mesh is
                            // loaded.
                            if (!string.IsNullOrEmpty(skin))
                            {
                                LoadMainPlanet(skin);
                            }
                        }
                        break;
                    }
                }

                if(mMainPlanetController != null)
                {
                    // Starting at MaxValue lets the first star win. The strict less-than keeps the
                    // earlier star when two are equally close.
                    float distanceBetween = Single.MaxValue;

                    // Find the closest star
                    IEnumerable<SectorStarController> stars = GetSectorController.FindAllObjectsOf<SectorStarController>();
                    foreach (SectorStarController star in stars)
                    {
                        float starDistanceBetween = (mMainPlanetController.Pos - star.Pos).magnitude;
                        if (starDistanceBetween < distanceBetween)
                        {
                            distanceBetween = starDistanceBetween;
                            mMainSunController = star;
                            // The as cast gives null for a non-string entry, and UpdateSun then
                            // never loads a sun.
                            mSunSkin = mMainSunController.CurrentContext["type.type"] as string;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes itself so it reacts once, and only advances the state from WaitingForData;
        /// a later call through UpdateController changes nothing.
        /// </summary>
        protected void OnSectorDataComplete()
        {
            GetSectorController.OnInitialDataLoaded -= OnSectorDataComplete;

            if (mPlanetLoadingState == PlanetLoadingState.WaitingForData)
            {
                mPlanetLoadingState = PlanetLoadingState.ReceivedData;
            }
        }

        /// <summary>
        /// Does nothing in this view.
        /// </summary>
        public override void ReloadMainPlanet()
        {
        }

        /// <summary>
        /// The skin is carried through the load callback to OnEntityPlanetLoaded.
        /// </summary>
        public void LoadMainPlanet(string skin)
        {
            // Create the entity template options
            string Path = "GameAssets/MetaObjects/Prefabs/PlanetPlanet/params.prefab";

            log.Info("  loading main planet " + Path + " with skin: " + skin);

            EntityManager.Inst.LoadParams(Path, Call<Lib.Engine.Entity.Entity>.Make(OnEntityPlanetLoaded, skin), string.Empty);
        }

        /// <summary>
        /// For bounds 2000 × 1000 and PlanetRadius 5000, the aspect is 0.5 and PlanetHeight is 2π ×
        /// 5000 × 0.5 ≈ 15708. mPosYToHeight is then ≈ 15.71 and mPosXToAngle is 2π / 2000 ≈
        /// 0.00314. One x unit at the planet radius spans 5000 × 0.00314 ≈ 15.71, so the surface is
        /// scaled equally in both axes.
        /// </summary>
        public void OnMetaSizeChanged(Rect bounds)
        {
            float screenAspectRatio = bounds.height / bounds.width;
            PlanetHeight = (2 * Mathf.PI * PlanetRadius) * screenAspectRatio;

            mPosYToHeight = PlanetHeight / bounds.height * 1;
            mPosXToAngle = 1 / bounds.width * Mathf.PI * 2;
            UpdateBoundsGfx();
        }

        /// <summary>
        /// SetScrollPos keeps y between 15% and 85% of the bounds height; for a height of 1000 that
        /// is 150 to 850.
        /// </summary>
        private float mBoundsClampMultiplier = 0.85f;
        /// <summary>
        /// Does nothing until mArc has loaded, which is why OnGridBoundsLoaded calls it again. Both
        /// arcs are one arc-shape width thick, made of 128 quads, and span the same angles about
        /// the origin; the first starts at PlanetRadius and the second at PlanetRadius +
        /// PlanetHeight.
        /// </summary>
        private void UpdateBoundsGfx()
        {
            if (mArc != null)
            {
                // Set the outer arc
                float arcsize = mArc.Descr.Width;
                float arcRadius = PlanetRadius;
                mArc.SetWidth(arcsize);
                mArc.NumQuads = 128;
                mArc.SetArcRadiuses(arcRadius, arcRadius, arcRadius + arcsize, arcRadius + arcsize);
                mArc.SetArcAngles(mPolarAngleStartArc, mPolarAngleEndArc);
                mArc.SetArcPosition(0f, 0f);

                // Set the inner lower arc to the same size but one planet height lower.
                arcRadius = PlanetRadius + PlanetHeight;
                if (mArcBottom != null)
                {
                    mArcBottom.SetWidth(arcsize);
                    mArcBottom.NumQuads = 128;
                    mArcBottom.SetArcRadiuses(arcRadius, arcRadius, arcRadius + arcsize, arcRadius + arcsize);
                    mArcBottom.SetArcAngles(mPolarAngleStartArc, mPolarAngleEndArc);
                    mArcBottom.SetArcPosition(0f, 0f);
                }
            }
        }
        #endregion


        /// <summary>
        /// Disposes the planet and sun entities and the movement lines, then runs base.DoneGfx, and
        /// only then destroys the directional light object.
        /// </summary>
        public override void DoneGfx()
        {
            Disposable.SafeDispose(ref mMainPlanetEntity);
            Disposable.SafeDispose(ref mSunPlanetEntity);

            Disposable.SafeDispose(ref this.MovementLine);
            Disposable.SafeDispose(ref this.TargetLine);

            base.DoneGfx();

            Disposable.SafeDisposeGameObject(ref mMainDirectionalLight);
        }
        #endregion

        #region Base Fleets

        /// <summary>
        /// Adds the entity to the root entity and initialises it before setting its position.
        /// </summary>
        private void OnObjLoaded(Lib.Engine.Entity.Entity e, float x, float y)
        {
            //Display in root layer as planet controllers are not linked in simulation
            mRootEntity.AddChild(e);
            e.Init();
            e.Pos = new Vector2(x, y);
        }
        #endregion



        #region Accessible data

        /// <summary>
        /// Always the normalised angle written by SetScrollPos.
        /// </summary>
        public float PlanetAngle
        {
            get { return mPlanetAngle; }
        }

        /// <summary>
        /// Maximum height 
        /// </summary>
        public float PlanetHeight;

        /// <summary>
        /// The radius of the planet surface in display units; every coordinate conversion and
        /// camera placement is built on it.
        /// </summary>
        public float PlanetRadius = 5000.0f;

        #endregion

        #region Camera functions

        /// <summary>
        /// The last scroll position after clamping, stored by SetScrollPos; UpdateCamera reads its
        /// y value.
        /// </summary>
        Vector2 mScrollPos = new Vector2(0,0);

        /// <summary>
        /// Resets the scroll position and keeps the transform that UpdateCamera moves each frame.
        /// </summary>
        public override void InitCameraPosition(Transform cameraTransform)
        {
            mScrollPos.x = 0;
            mScrollPos.y = 0;
            mCameraTransform = cameraTransform;
        }

        /// <summary>
        /// Wraps by whole turns: -1 becomes 5.283 and 7 becomes 0.717. Exactly 2π is kept, because
        /// the test is greater-than. The loop count grows with the size of the input. An infinite
        /// angle would never leave the loops, and NaN fails both comparisons and comes straight
        /// back.
        /// </summary>
        private float NormaliseAngle(float angle)
        {
            Lib.Core.Utils.DebugUtils.Assert(!(float.IsInfinity(angle) || float.IsNegativeInfinity(angle)), "NormaliseAngle: Angle is infinate");
            Lib.Core.Utils.DebugUtils.Assert(!float.IsNaN(angle), "NormaliseAngle: Angle is not a number");
            while (angle < 0) angle += PI_2;
            while (angle > PI_2) angle -= PI_2;
            return angle;
        }

        #endregion



        #region Update
        /// <summary>
        /// True only when the main planet entity exists, has a display, and the background has
        /// loaded.
        /// </summary>
        public override bool IsLoaded
        {
            get
            {
                return mMainPlanetEntity != null && mMainPlanetEntity.HasDisplay && IsBackgroundLoaded();
            }
        }
        /// <summary>
        /// Scratch vectors rewritten by UpdateCamera for the LookAt call.
        /// </summary>
        Vector3 mUp = new Vector3(0, 0, 0);
        Vector3 mCamPos = new Vector3(0, 0, 0);

        /// <summary>
        /// Applies lighting first, then the base update, then the planet search, then planet, sun
        /// and star updates. It ends by hiding both movement lines and always returns false.
        /// </summary>
        public override bool OnUpdate(float dt)
        {
            // Update the background settings
            UpdateLighting(mPlanetViewParams.Data.Foreground);

            base.OnUpdate(dt);
            LoadPlanets();

            if (mMainPlanetEntity != null)
            {
                mMainPlanetEntity.Update(mBackgroundPlanetCamera, mPlanetViewParams.Data.Background.RingScaleMultiplier);
            }
            UpdateSun();

            UpdateBackgroundPlanets(dt);

            // View has just finished loading
            if (IsLoaded && mWaitForVisualsToLoaded)
            {
                // Clearing the flag means the loading screen is dismissed only once per wait.
                mWaitForVisualsToLoaded = false;
                RootView.Inst.DisableLoadingScreen();
            }

            MovementLine.Visible = false;
            TargetLine.Visible = false;

            return false;
        }

        /// <summary>
        /// The HUD follows the planet angle rather than a screen offset.
        /// </summary>
        protected override float GetCameraMovementForHud()
        {
            return mPlanetAngle;
        }

        #region Camera update
        /// <summary>
        /// Positions the background planet camera, the background camera and the foreground camera
        /// from the game camera, the zoom and the planet angle.
        /// </summary>
        public override void UpdateCameraBackground(float dt)
        {
            base.UpdateCameraBackground(dt);

            // Background planet position
            var posPlanet = mGameCamera.transform.position;
            posPlanet.y -= MainPlanetOffsetY;

            // Together with the offset this puts the camera at the game camera y minus 12500.
            posPlanet.y += 500f;
            // Mathf.Lerp clamps the zoom, so a zoom of 0.5 gives -600, and after the next line the
            // z position is -5600.
            posPlanet.z = Mathf.Lerp(0f, -1200f, mScrollCamera.GetZoom());
            posPlanet.z -= 5000f;
            mBackgroundPlanetCamera.transform.position = posPlanet;

            mForegroundRenderAction.DebuggingGameObject.transform.position = new Vector3(0f, 0f, 5000f);

            // Background rotation
            mBackgroundCamera.transform.rotation = Quaternion.AngleAxis(-mPlanetAngle * Mathf.Rad2Deg, new Vector3(0, 0, 1));

            // Background camera position
            float maxBackgroundMovementDist = -5392f;
            float maxBackgroundMovementSpaceShown = 393f;
            // For a camera y of -5392 this gives 0, and for -4999 it gives 1; the value is not
            // clamped, so it can fall outside that range.
            float percentBackgroundMoved = (mGameCamera.transform.position.y - maxBackgroundMovementDist) / maxBackgroundMovementSpaceShown;
            var offset = mPlanetViewParams.Data.Background.BackgroundMovementRange * percentBackgroundMoved * mBackgroundCamera.transform.up;
            // Moves along the background camera's rotated up direction, then shifts down by the
            // centre y of the controller bounds.
            mBackgroundCamera.transform.position = offset + new Vector3(0, -Controller.Bounds.center.y, 0);

            // Foreground camera
            mForegroundCamera.transform.position = posPlanet;
            mForegroundCamera.transform.rotation = mBackgroundPlanetCamera.transform.rotation;
            mForegroundCamera.fieldOfView = mBackgroundPlanetCamera.fieldOfView;
            mForegroundRenderAction.DebuggingGameObject.transform.rotation = Quaternion.Euler(0f, 0f, mPlanetAngle * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Returns early when the bounds height is zero or less, since the scroll fraction divides
        /// by it. Otherwise it places the camera at x 0 and y -(PlanetRadius + scroll fraction ×
        /// PlanetHeight), then points it along +z with up toward the planet centre.
        /// </summary>
        public override void UpdateCamera(float dt)
        {
            base.UpdateCamera(dt);

            if (Controller.Bounds.height <= 0)
                return;


            float yscroll = this.mScrollPos.y / Controller.Bounds.height;
            // Scroll y 500 of height 1000 with PlanetHeight 15708 gives 7854, which puts the
            // camera at y -12854.
            float ydisp = yscroll * (this.PlanetHeight);
            Vector3 pos = this.mCameraTransform.position;
            pos.x = 0;
            pos.y = -(this.PlanetRadius + ydisp);
            this.mCameraTransform.position = pos;
            mUp = -pos;
            mUp.z = 0;
            mUp.Normalize();

            mCamPos = pos;
            mCamPos.z = 1000;
            
            this.mCameraTransform.LookAt(mCamPos, mUp);

            // Main planet rotation
            if (mMainPlanetEntity != null)
            {
                mPlanetRotationVisual += dt * mPlanetViewParams.Data.Background.MainPlanetRotationSpeed;
                // The division binds before the multiplication, so x is 2 × angle / π; an angle
                // sum of π/4 gives x = 0.5 and a texture offset of 1.0.
                float x = (mPlanetAngleComplete + mPlanetRotationVisual) / Mathf.PI * 2;
                float planetOffsetX = Lib.Core.Math.MathUtils.Frac(x) * 2;

                // The vertical texture offset follows the scroll fraction scaled by the roll
                // speed.
                float planetRotationY = yscroll * mPlanetViewParams.Data.Background.MainPlanetRollSpeed;
                mMainPlanetEntity.SetSphereTextureOffset("_MainTex", new Vector2(planetOffsetX, planetRotationY));
            }
        }
        #endregion

        #region Coordinate mapping
        /// <summary>
        /// Mirrors both axes inside the bounds; with width 2000, x 300 becomes 1700.
        /// </summary>
        public override void GameToScrollPos(Vector2 pos, ref Vector2 outPos)
        {
            Rect max = this.Controller.Bounds;
            outPos.x = max.width - pos.x;
            outPos.y = max.height - pos.y;
        }

        public override void SetScrollPos(ref float x, ref float y, Transform cameraTransform)
        {

            // Clamp the scroll and set the planet position
            // This is important as you don't want to cross the middle of the "comet-tail"
            y = Mathf.Clamp(y, Controller.Bounds.height * (1f - mBoundsClampMultiplier), Controller.Bounds.height * mBoundsClampMultiplier);

            // With width 2000, x 1000 gives π - π/2 = π/2, and x 0 gives -π/2, which normalises to
            // 3π/2.
            mPlanetAngleComplete = (x * this.mPosXToAngle) - (Mathf.PI / 2);
            mPlanetAngle = NormaliseAngle(mPlanetAngleComplete);

            mScrollPos.x = x;
            mScrollPos.y = y;
        }

        /// <summary>
        /// Turns game coordinates into Cartesian display coordinates around the planet centre. The
        /// angle is the current planet angle plus x turned into radians. The radius is PlanetRadius
        /// + PlanetHeight at y = 0 and falls to PlanetRadius at y equal to the bounds height.
        /// </summary>
        public override void ToDisplayPos(float x, float y, out float displayX, out float displayY)
        {
            float a = mPlanetAngle + x * this.mPosXToAngle;
            float h = this.PlanetRadius + (PlanetHeight - this.mPosYToHeight * y);

            displayX = h * Mathf.Cos(a);
            displayY = h * Mathf.Sin(a);
        }

        // This computes relative to the current camera orientation.
        public override void FromDisplayPos(float x, float y, float screenX, float screenY, out float gameX, out float gameY)
        {
            // Reverses ToDisplayPos: the distance from the centre gives gameY and the angle gives
            // gameX. For example, a point at angle PlanetAngle + π/2 with width 2000 gives gameX
            // 500. A distance of PlanetRadius + PlanetHeight gives gameY 0.
            float mag = Mathf.Sqrt(x * x + y * y);
            float heightFromTop = mag - PlanetRadius;

            gameY = (1 - (heightFromTop)/PlanetHeight) * Controller.Bounds.height;

            // The angle is measured from the current planet angle and wrapped into one turn, so
            // gameX falls between 0 and the bounds width.
            float planetRadians =  NormaliseAngle(Mathf.Atan2(y, x) - PlanetAngle);
            gameX = planetRadians / PI_2 * Controller.Bounds.width;
        }
        #endregion
        #endregion
        #region Focusing
        /// <summary>
        /// Does nothing when the player has no base on this planet.
        /// </summary>
        public void ScrollToBase(float time = 0f)
        {
            var target = GetPlayerBase();
            if (target != null)
            {
                ScrollToMetaObject(target, time);
            }
        }

        /// <summary>
        /// Returns early if the camera is already following the target. Otherwise the target x is
        /// shifted by the screen centre offset at the current zoom. The camera then moves to its
        /// current x minus the dx that CalculateClosestVectorX returns.
        /// </summary>
        public override void ScrollToMetaObject(MetaObject target, float time = 0.25f)
        {
            if (mScrollCamera != null)
            {
                if (mScrollCamera.FollowTarget == target)
                {
                    return;
                }

                Vector2 pos = target.Pos;

                // Center the selected object
                pos.x -= RootView.Inst.CenterOffset() * mScrollCamera.CurrentZoomSizeMultiplier * Screen.width;

                float dx = CalculateClosestVectorX(mScrollCamera.CurrentGamePos.x, pos.x);
                pos.x = mScrollCamera.CurrentGamePos.x - dx;

                mScrollCamera.LerpTo(pos, time);
            }
        }

        /// <summary>
        /// Only bases, complexes, artifacts and meta objects driven by an asteroid controller can
        /// be bookmarked; an empty spot cannot.
        /// </summary>
        public bool IsBookmarkableAt(Vector2 location)
        {
            Lib.Engine.Entity.Entity entityAtPosition = RootEntity.FindAt(location.x, location.y);
            if (entityAtPosition == null)
            {
                return false;
            }
            return entityAtPosition is MetaBase || entityAtPosition is PlanetComplex || entityAtPosition is PlanetArtifact || (entityAtPosition as MetaObject)?.Controller is PlanetAsteroidController;
        }

        /// <summary>
        /// Builds a display name from the target's type, with named bases and asteroid fields
        /// inserted into a template through Context.Scratch "s0". The name goes through the root
        /// context, is unsanitised and has profane characters replaced with spaces. The duplicate
        /// key uses user coordinates, but the x and y sent with the bookmark are the rounded game
        /// position.
        /// </summary>
        public override void BookmarkObject(Lib.Engine.Entity.Entity target)
        {
            string name = string.Empty;
            int x = 0;
            int y = 0;
            string bookmarkKey = string.Empty;
            Context currentContext = target.CurrentContext;

            x = Mathf.RoundToInt(target.Pos.x);
            y = Mathf.RoundToInt(target.Pos.y);
            if (target is MetaBase)
            {
                MetaBase b = target as MetaBase;
                b.CurrentContext.TryGetValue("name", out name);
                Context.Scratch["s0"] = name;
                name = Context.Scratch.Process("[/s.base_bookmark]");
            }
            else if (target is MetaFleet)
            {
                name = "[/s.object_empty]";
            }
            else if ((target as MetaObject)?.Controller is PlanetAsteroidController)
            {
                currentContext.TryGetValue("type.name", out name);
                name = currentContext.Process(name);
                Context.Scratch["s0"] = name;
                name = Context.Scratch.Process("[/s.field_bookmark]");
            }
            else if (target is PlanetComplex)
            {
                name = "[/s.object_complex]";
            }
            else if (target is PlanetArtifact)
            {
                name = "[/s.object_artifact]";
            }
            else
            {
                name = "[/s.object_empty]";
            }
            name = Context.Root.Process(name);
            name = ProfanityFilter.Inst.ReplaceProfaneBookmarkCharacters(StringUtil.UnsanitiseString(name), " ");
            Vector2 v2 = ToUserCoords(target.Pos);
            // For MapId 7 at user coordinates (12, 34) the key reads "7,12,34".
            bookmarkKey = StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append(v2.x).Append(',').Append(v2.y).ToString();
            if (BookmarkExists(bookmarkKey))
            {
                SpawnDuplicateBookmarkErrorDialog(bookmarkKey);
            }
            else
            {
                RootView.Inst.BaseComms.Bookmark(name, MapId, x, y, bookmarkKey);
            }
        }

        /// <summary>
        /// Converts with the planet controller's bounds into the same user coordinates that
        /// bookmarks use.
        /// </summary>
        public override Vector2 ToChatClientCoords(float x, float y)
        {
            var hostBounds = GetPlanetController.Bounds;
            return MetaUtils.PlanetToUserCoord(new Vector2(x, y), hostBounds.width, hostBounds.height);
        }

        /// <summary>
        /// For a MissionKey type that contains "!" anywhere, the first two characters are cut, so
        /// "!!fleet" becomes "fleet". Template and specific-fleet lookups search fleet templates,
        /// and mission keys search fleets near the player base. A found fleet is followed and
        /// selected, and the method returns true even if no MetaObject entity is found. A miss
        /// reports an error unless a specific fleet was asked for.
        /// </summary>
        public override bool FindTargetClosestToHome(FindFleetTargetWorker.FleetLocationType locationType, int fleetLevel, string type, string missionId)
        {
            if (locationType == FindFleetTargetWorker.FleetLocationType.MissionKey && type.Contains("!"))
            {
                type = type.Substring(2);
            }

            if (GetMetaController != null && GetMetaController.PlayerBaseController != null)
            {
                MetaFleetController fleetController = null;
                switch (locationType)
                {
                    case FindFleetTargetWorker.FleetLocationType.FleetTemplate:
                    case FindFleetTargetWorker.FleetLocationType.SpecificFleet:
                        fleetController = GetMetaController.FindClosestFleetTemplate(GetMetaController.PlayerBaseController, fleetLevel, type);
                        break;
                    case FindFleetTargetWorker.FleetLocationType.MissionKey:
                        fleetController = GetMetaController.FindClosestFleetToObject(GetMetaController.PlayerBaseController, fleetLevel, type);
                        break;
                }
                if (fleetController != null)
                {
                    if (GetEntityFromController(fleetController) is MetaObject metaObject)
                    {
                        metaObject.FollowObject(0.8f);
                        // If the context menu already targets this fleet, deselecting and
                        // selecting again refreshes its selection.
                        if (RootView.Inst.ContextMenu.IsCurrentContextTarget(fleetController))
                        {
                            metaObject.Deselect();
                            metaObject.Select();
                        }
                        else
                        {
                            metaObject.MetaObjectSelect();
                        }
                    }

                    return true;
                }
                else
                {
                    if (locationType != FindFleetTargetWorker.FleetLocationType.SpecificFleet)
                    {
                        RootView.Inst.DisplayErrorIfFleetNotFound(false, fleetLevel, type, locationType, missionId);
                    }
                    return false;
                }
            }

            // No meta controller or no player base gives false without any error shown.
            return false;
        }

        #endregion
    }

}
