/*
 * Builds and runs the isometric game scene for the base and for combat. Init creates the isometric
 * transform, the viewport stack, the lights, the scroll camera, two entity layers and the power
 * grid, and then asks EntityManager to load an entity for each controller object. Load callbacks
 * place each result in the modules, bonus-node or ship list. Those lists drive draw ordering,
 * power-line refreshes, targeting-range checks and projectile hits. OnUpdate polls until every
 * visual is loaded, then drives the sun, the planet, lighting, shields and the power grid each
 * frame. Dispose unhooks and drops the ships, nulls the lists so late callbacks return early, and
 * releases graphics through DoneGfx.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Lib.Engine;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Debug;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Combat;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Combat;
using Game.Controllers.Interfaces;
using Game.Data;
using Game.Params;
using Game.Script;
using Game.Visual;

namespace Game
{
    public class GameView : CommonView
    {
        /// <summary>
        /// Used only by GetParamsUrl, to log ship prefab loads.
        /// </summary>
        private static Logger log = Log.GetLoggerForClass(typeof(GameView));

        /// <summary>
        /// Created at the start of Init and read every frame for lighting, background rotation and
        /// camera settings. DoneGfx disposes it.
        /// </summary>
        protected Lib.Core.Data.RealtimeParameters<GameViewParams> mGameViewParams;
        /// <summary>
        /// Init requires the ViewParams passed in to be a GameViewParams, because it reads
        /// TileSize, ViewAngle and Cells from this field straight away.
        /// </summary>
        private GlobalParams.GameViewParams mGameViewInitParams;
        /// <summary>
        /// Remembered so that grid-bound shapes loading later still pick up the last visibility
        /// requested through SetGridBoundsVisible.
        /// </summary>
        private bool mGridBoundsVisible = false;
        /// <summary>
        /// Set only in SetHomePlanetContext and never cleared in this class. Once a planet load
        /// starts, no second load is started, and IsLoaded waits for that planet to have a display.
        /// </summary>
        private bool mLoadingPlanetMesh = false;
        /// <summary>
        /// Set by InitGfx after the base graphics are initialised.
        /// </summary>
        protected bool mReadyForPlanetMesh = false;
        /// <summary>
        /// Stays null until the base-planet load callback runs. IsPlanetMeshLoadAttempted therefore
        /// also checks mLoadingPlanetMesh.
        /// </summary>
        private EntityPlanet mMainPlanetEntity;
        /// <summary>
        /// Created lazily in InitLights and destroyed in DoneGfx.
        /// </summary>
        private GameObject mMainDirectionalLight;
        private GameObject mGameLight;
        /// <summary>
        /// Replaced each time InitSun runs. The previous sun is disposed first.
        /// </summary>
        private EntityPlanet mSunPlanetEntity;

        /// <summary>
        /// The shield cameras render into quarter-size temporary textures. UpdateShieldRendering
        /// recreates these every combat frame and ReleaseShieldRTs frees them.
        /// </summary>
        protected GfxRenderAction mShieldBuildingRenderAction;
        protected GfxRenderAction mShieldShipRenderAction;
        protected Camera mShieldBuildingCamera;
        protected Camera mShieldShipCamera;
        protected GfxViewport mViewportShieldBuilding;
        protected GfxViewport mViewportShieldShip;
        protected RenderTexture mRTShieldBuilding;
        protected RenderTexture mRTShieldShip;

        /// <summary>
        /// Created in InitGfx on the "buildingstop4" viewport. It receives the building shield
        /// texture every frame while dynamic shields are active.
        /// </summary>
        public ShieldMesh mShieldMesh;

        /// <summary>
        /// Tinted sprite material that InitGfx hands to the building viewports it creates with a
        /// non-zero depth range.
        /// </summary>
        public Material mModuleMaterial;

        /// <summary>
        /// Returns the live data of the realtime params, so a reload of the prefab shows up here
        /// without a new call to Init.
        /// </summary>
        public override CommonViewParams CommonViewParams()
        {
            return mGameViewParams.Data;
        }

        /// <summary>
        /// The texture behind this property is released and replaced each frame
        /// UpdateShieldRendering runs. Callers should read it afresh rather than keep a reference.
        /// </summary>
        public RenderTexture RTShieldShip { get { return mRTShieldShip; } }
        private bool mAllowModuleDragMoveCamera = true;
        private bool mAllowModuleSelect = true;
        private bool mAllowModuleMove = true;

        // Layers
        private Layer mModuleEntityLayer;

        /// <summary>
        /// Holds modules, bonus nodes and generic visuals. Grid objects are inserted in the order
        /// given by CompareBuildingDrawOrder.
        /// </summary>
        public Layer ModuleEntityLayer { get { return mModuleEntityLayer; } }
        private Layer mShipEntityLayer;

        /// <summary>
        /// Filled in OnGridObjectLoaded and trimmed in OnBaseObjectDisposing. Dispose sets it to
        /// null.
        /// </summary>
        protected List<Module> mModules = new List<Module>();
        public List<Module> Modules { get { return mModules; } }
        /// <summary>
        /// Filled in OnWorldPositionableObjectLoaded and trimmed through the OnDisposing hook.
        /// Dispose sets it to null after disposing every ship.
        /// </summary>
        protected List<Ship> mAllShips = new List<Ship>();
        public List<Ship> Ships { get { return mAllShips; } }
        protected List<BonusNode> mBonusNodes = new List<BonusNode>();
        public List<BonusNode> BonusNodes { get { return mBonusNodes; } }

        // Viewport objects.  IMPORTANT: Setting culling layers in InitGfx()

        protected GfxViewport mViewportBackgroundTop;
        /// <summary>
        /// InitGfx assigns each viewport under a name string. Shape requests such as
        /// CreateShape("…", "buildingsbot-1", …) use that string to pick the viewport.
        /// </summary>
        protected GfxViewport mViewportBuildingsBotMinus1;
        protected GfxViewport mViewportBuildingsBot;
        protected GfxViewport mViewportBuildingsMinus1;
        protected GfxViewport mViewportBuildings;
        protected GfxViewport mViewportBuildingsTop;
        protected GfxViewport mViewportBuildingsTopD1;
        protected GfxViewport mViewportBuildingsTopD2;
        protected GfxViewport mViewportBuildingsTopD3;
        protected GfxViewport mViewportBuildingsTopD4;
        protected GfxViewport mViewportBuildingsTopD5;
        protected GfxViewport mViewportBuildingsTop1;
        protected GfxViewport mViewportBuildingsTop2;
        protected GfxViewport mViewportBuildingsTop3;
        protected GfxViewport mViewportBuildingsTop4;
        protected GfxViewport mViewportBuildingsTop0;
        protected GfxViewport mViewportShipsBot;
        protected GfxViewport mViewportShips;
        protected GfxViewport mViewportShipsTop;
        protected GfxViewport mViewportShipsHealthBarBox;
        protected GfxViewport mViewportShipsHealthBarBg;
        protected GfxViewport mViewportShipsHealthBar;
        protected GfxViewport mViewportFXBB5lerp;
        protected GfxViewport mViewportFXBT5lerp;
        protected GfxViewport mViewportFXSB5lerp;
        protected GfxViewport mViewportFXST5lerp;
        protected GfxViewport mViewportFXBB5add;
        protected GfxViewport mViewportFXSB5add;
        protected GfxViewport mViewportFXBT5add;
        protected GfxViewport mViewportFXST5add;
        protected GfxViewport mViewportFXFlareAdd;
        protected GfxViewport mViewportFXShipsAdd;
        protected GfxViewport mViewportFX0;
        protected GfxViewport mViewportUI;
        protected GfxViewport mViewportUI1;
        protected GfxViewport mViewportUI2;

        /// <summary>
        /// Created in Init from tile size and view angle and shared with FxManager. It maps
        /// cartesian grid positions to isometric screen positions for the whole view.
        /// </summary>
        private IsoCartXForms mIso;
        public IsoCartXForms Iso { get { return mIso; } }

        /// <summary>
        /// Four line shapes outlining the base footprint, built in OnGridBoundsLoaded.
        /// </summary>
        protected GfxShape[] mGridBounds;
        /// <summary>
        /// Eight slots, one for each direction and active state pairing, indexed by
        /// GetMiningArmIndex.
        /// </summary>
        protected GfxShape[] mMiningArms;

        protected PowerGrid mPowerGrid;

        /// <summary>
        /// Counts ship load callbacks that got past the disposal checks. Ships that were already
        /// dead when they loaded are counted too.
        /// </summary>
        protected int mNumShipsLoadedIn;

        /// <summary>
        /// Isometric corners of the base square, computed by CalculateBaseExtents.
        /// OnGridBoundsLoaded joins them into an outline.
        /// </summary>
        protected Vector2 mCoord00;
        protected Vector2 mCoord0e;
        protected Vector2 mCoordee;
        protected Vector2 mCoorde0;
        protected GfxShape shape0;
        protected GfxShape shape1;
        protected GfxShape shapeLine;
        protected bool shapeRequested;
        protected float shapeoffset;
        /// <summary>
        /// When true, DisplayGrid adds debug grid lines every frame.
        /// </summary>
        public bool DrawGrid
        {
            get;
            set;
        }
        public bool AllowModuleDragMoveCamera
        {
            get { return mAllowModuleDragMoveCamera; }
            set { mAllowModuleDragMoveCamera = value; }
        }
        
        public bool AllowModuleSelect
        {
            get { return mAllowModuleSelect; }
            set { mAllowModuleSelect = value; }
        }
        
        public bool AllowModuleMove
        {
            get { return mAllowModuleMove; }
            set { mAllowModuleMove = value; }
        }

        /// <summary>
        /// Disposes this view's own resources before the base class destroys itself.
        /// </summary>
        public override void DestroySelf()
        {
            Dispose();
            base.DestroySelf();
        }

        /// <summary>
        /// Empties both entity layers and unlinks them from their parent. The layer objects and the
        /// tracking lists are left as they are.
        /// </summary>
        public override void Clear()
        {
            mModuleEntityLayer.RemoveAllChildren();
            mModuleEntityLayer.Unlink();
            mShipEntityLayer.RemoveAllChildren();
            mShipEntityLayer.Unlink();
        }

        /// <summary>
        /// Controller events are cleared first, so no new loads are started while teardown is under
        /// way.
        /// </summary>
        public override void Dispose()
        {
            ClearControllerEvents();
            if (mAllShips != null)
            {
                for (int i = 0; i < mAllShips.Count; ++i)
                {
                    // Unhooked before Dispose. Otherwise OnShipDisposed would remove the ship from
                    // mAllShips while this loop still indexes into it, and every other ship would
                    // be skipped.
                    mAllShips[i].OnDisposing -= OnShipDisposed;
                    mAllShips[i].Dispose();
                }
                // With the lists null, any OnShipDisposed or OnBaseObjectDisposing call that
                // arrives later returns without touching them.
                mAllShips = null;
            }
            mModules = null;
            mBonusNodes = null;
            Disposable.SafeDispose(ref mModuleEntityLayer);
            Disposable.SafeDispose(ref mShipEntityLayer);
            Disposable.SafeDispose(ref mPowerGrid);
            // Releases the shapes, planets, lights, shield cameras and render textures.
            DoneGfx();
            // Unhooked before disposal so that a pending reload cannot call back into a disposed
            // view.
            if (mBackgroundViewParams != null)
            {
                mBackgroundViewParams.OnReloaded -= OnBackgroundReloaded;
                mBackgroundViewParams.Dispose();
                mBackgroundViewParams = null;
            }
            base.Dispose();
        }

        /// <summary>
        /// Hooks for subclasses to subscribe to and unsubscribe from controller events. Init calls
        /// the first before replaying existing objects; Dispose calls the second first.
        /// </summary>
        protected virtual void RegisterForControllerEvents() { }
        protected virtual void ClearControllerEvents() { }

        /// <summary>
        /// Drops the params and the background list. InitBackground then builds a fresh params
        /// object, so the reloaded asset is read again. Unsubscribing first stops the handler from
        /// being registered twice.
        /// </summary>
        public override void ReloadBackground()
        {
            if (mBackgroundViewParams != null)
            {
                mBackgroundViewParams.OnReloaded -= OnBackgroundReloaded;
                mBackgroundViewParams.Dispose();
                mBackgroundViewParams = null;
            }
            Disposable.SafeDispose(ref mBackgrounds);
            InitBackground();
        }

        /// <summary>
        /// True from the moment a main-planet load starts, even before the entity exists.
        /// </summary>
        public bool IsPlanetMeshLoadAttempted()
        {
             return mLoadingPlanetMesh || mMainPlanetEntity != null;
        }

        public void OnBackgroundReloaded(RealtimeParameters<BackgroundParams> data)
        {
            ReloadBackground();
        }

        /// <summary>
        /// The sector index picks the asset; for example, sector 3 reads "base_3". Only the first
        /// entry of Backgrounds is used, and its Init() runs on every call.
        /// </summary>
        public virtual void InitBackground()
        {
            int sectorIndex = GetSectorIndex();
            if (mBackgroundViewParams == null)
            {
                mBackgroundViewParams = new RealtimeParameters<BackgroundParams>(
                    "GameAssets/Background/Params/base_" + sectorIndex);
                mBackgroundViewParams.OnReloaded += OnBackgroundReloaded;
            }
            BackgroundParams bgParams = mBackgroundViewParams.Data;
            bgParams.Init();

            BackgroundViewportsParams screenParams = bgParams.Backgrounds[0];

            InitBackground(screenParams, false);
        }

        /// <summary>
        /// Creates two directional lights, and only those that do not exist yet. Each light sits on
        /// one culling layer and its mask is 1 &lt;&lt; that layer. The background light therefore
        /// lights only the background planet, and the game light lights only ships.
        /// </summary>
        void InitLights()
        {
            if (mMainDirectionalLight == null)
            {
                mMainDirectionalLight = new GameObject();
                mMainDirectionalLight.name = "MainDirectionalLight";
                mMainDirectionalLight.layer = (int)CullingLayer.GfxBackgroundPlanet;
                Light mainLight = mMainDirectionalLight.AddComponent<Light>();

                mainLight.type = LightType.Directional;
                mainLight.cullingMask = (1 << (int)CullingLayer.GfxBackgroundPlanet);

                UpdateLight(mMainDirectionalLight, mGameViewParams.Data.Background.MainLight, GetSectorIndex());
            }

            if (mGameLight == null)
            {
                mGameLight = new GameObject();
                mGameLight.name = "GameDirectionalLight";
                mGameLight.layer = (int)CullingLayer.GfxShip;
                Light gameLight = mGameLight.AddComponent<Light>();

                gameLight.type = LightType.Directional;
                gameLight.cullingMask = (1 << (int)CullingLayer.GfxShip);

                UpdateLight(mGameLight, mGameViewParams.Data.GameLight, GetSectorIndex());
            }
        }

        /// <summary>
        /// The params object is created before base.Init, so CommonViewParams() has data to return
        /// from the start.
        /// </summary>
        public override void Init(GlobalParams.ViewParams viewParams, GameController controller, IWorker viewSwitchWorker)
        {
            mGameViewParams = new RealtimeParameters<GameViewParams>(
                "GameAssets/Settings/GameViewParamsPrefab");

            base.Init(viewParams, controller, viewSwitchWorker);

            mGameViewInitParams = viewParams as GlobalParams.GameViewParams;

            // mIso has to exist before CalculateBaseExtents, InitGfx and the grid loads, because
            // all of them convert coordinates through it.
            mIso = new IsoCartXForms(mGameViewInitParams.TileSize, mGameViewInitParams.ViewAngle);
            Singleton<Gfx>.Inst.FxManager.SetIso(mIso);

            // The corners have to be ready before InitGfx requests the grid-bounds shape, because
            // its callback reads them.
            CalculateBaseExtents();

            InitGfx();
            InitPostGfx();
            CalcBounds();

            // The game camera object must carry a ScrollCamera component. Its settings depend on
            // whether the root view is in combat.
            mScrollCamera = mGameCamera.gameObject.GetComponent<ScrollCamera>();
            mScrollCamera.Init(this, mGameCamera, 1.0f, -1.0f, Controller, 2000f, mParams.ZoomLevelSettingsPath);

            UpdateCameraParameters(mScrollCamera,
                (Singleton<RootView>.Inst.IsCombat()) ?
                    mGameViewParams.Data.CombatCamera : mGameViewParams.Data.GameCamera);
            // Routes Fx camera shakes to the scroll camera and projectile hits to
            // ProjectileHitCallback, which looks ships up by id.
            Singleton<Gfx>.Inst.FxManager.CameraShakeCallbackFunction = Call<FxObjectEventParams>.Make(mScrollCamera.CameraShakeCallback);
            Singleton<Gfx>.Inst.FxManager.ProjectileHitCallbackFunction = ProjectileHitCallback;

            // Both layers render through the game render action and are attached to the root
            // entity.
            mModuleEntityLayer = new Layer("ModuleEntityLayer");
            mModuleEntityLayer.Init();
            mModuleEntityLayer.RenderAction = mGameRenderAction;

            mShipEntityLayer = new Layer("ShipEntityLayer");
            mShipEntityLayer.Init();
            mShipEntityLayer.RenderAction = mGameRenderAction;

            // Add Layers to RootEntity
            mRootEntity.AddChild(mShipEntityLayer);
            mRootEntity.AddChild(mModuleEntityLayer);

            // Created before the replay below, because every grid object that loads calls
            // RefreshPowerLines, which uses this grid.
            mPowerGrid = new PowerGrid(mGameViewInitParams.TileSize, mGameViewInitParams.ViewAngle);
            SetHomePlanetContext(Singleton<RootView>.Inst.HomePlanetTypeContext);

            InitBackground();

            UpdateLighting(mGameViewParams.Data.Foreground);
            RegisterForControllerEvents();
            // Replays objects that already exist on the controller, so entities are loaded for
            // objects that were created before this view.
            List<ObjectController> allObjs = Controller.AllObjects;
            for (int i = 0, imax = allObjs.Count; i < imax; ++i)
            {
                OnCreateControllerObject(allObjs[i]);
            }

            // Set up module FireArcMesh
            ModuleFireArcMesh.InitData(mIso.mGlobalTileSize);
        }

        /// <summary>
        /// Each background initialisation reloads the sun. InitSun disposes any previous sun first.
        /// </summary>
        protected override void OnBackgroundInited()
        {
            InitSun();
        }

        /// <summary>
        /// Visuals that arrive after the view is disposed are dropped and not attached.
        /// </summary>
        public override void OnGenericVisualEntityLoad(Lib.Engine.Entity.Visual vis)
        {  
            if (IsDisposed)
            {
                return;
            }
            if (vis != null)
            {
                mModuleEntityLayer.AddChild(vis);
            }
        }

        /// <summary>
        /// Loads the planet only in the base menu or in a Fleet2Base battle, and only when the
        /// context has a non-empty "meshBase" skin. For example, in any other kind of combat it
        /// returns without loading. A load already in progress also blocks a new one.
        /// </summary>
        public void SetHomePlanetContext(Context context)
        {
            bool inBaseMenu = Singleton<RootView>.Inst.IsBase();
            CombatController combatController = mController as CombatController;
            bool isFleet2Base = combatController != null && combatController.BattleType == CombatType.Fleet2Base;
            if (mLoadingPlanetMesh || context == null || (!inBaseMenu && !isFleet2Base))
            {
                return;
            }
            string skin;
            if (context.TryGetValue("meshBase", out skin) && !string.IsNullOrEmpty(skin))
            {
                mLoadingPlanetMesh = true;
                LoadMainPlanet(skin);
            }
        }

        public override void ReloadMainPlanet()
        {
        }

        /// <summary>
        /// The skin and isPlanet=true travel through the callback, so OnPlanetLoaded treats the
        /// result as the main planet.
        /// </summary>
        void LoadMainPlanet(string skin)
        {
            // Only perform the LoadParams if mainPlanetEntity is null.
            if (mMainPlanetEntity == null)
            {
                // mainPlanetEntity may be null if it's still loading
                string url = "GameAssets/MetaObjects/Prefabs/BasePlanet/params.prefab";
                Singleton<EntityManager>.Inst.LoadParams(url, Call<Lib.Engine.Entity.Entity>.Make<string, bool>(OnPlanetLoaded, skin, true), string.Empty);
            }
        }

        /// <summary>
        /// Shared by the main planet and the sun, which isPlanet tells apart. Everything is
        /// configured first, and entity.Init() runs last. A result that arrives after the view is
        /// disposed is ignored.
        /// </summary>
        protected void OnPlanetLoaded(Lib.Engine.Entity.Entity entity, string skin, bool isPlanet)
        {
            if (IsDisposed)
            {
                return;
            }

            // A visual gets its skin and is attached to the module layer before any
            // planet-specific setup.
            if (entity is Lib.Engine.Entity.Visual)
            {
                Lib.Engine.Entity.Visual visual = entity as Lib.Engine.Entity.Visual;
                visual.Skin = skin;
                OnGenericVisualEntityLoad(visual);
            }

            EntityPlanet planetEntity = entity as EntityPlanet;
            if (planetEntity != null)
            {
                if (isPlanet)
                {
                    mMainPlanetEntity = planetEntity;
                    mMainPlanetEntity.PlanetType = EntityPlanet.EntityPlanetType.BasePlanet;
                    // The main planet gets a uniform scale of 5000 and a fixed position in
                    // background space.
                    float mainPlanetScale = 5000f;
                    planetEntity.Scale3 = new Vector3(mainPlanetScale, mainPlanetScale, mainPlanetScale);
                    planetEntity.Pos3 = new Vector3(8000, 4000, 10000);
                }
                else
                {
                    mSunPlanetEntity = planetEntity;
                    BasePlanetParams basePlanetParams = mSunPlanetEntity.Params as BasePlanetParams;
                    if (basePlanetParams != null)
                    {
                        // Takes the first render-data entry whose Name equals the skin, for
                        // example "Star01" from InitSun. A lens flare is set up only when that
                        // entry names one.
                        BasePlanetParams.PlanetRenderData renderData = basePlanetParams.PlanetData.Find((BasePlanetParams.PlanetRenderData a) =>
                        {
                            return a.Name == skin;
                        });
                        if (renderData != null && !string.IsNullOrEmpty(renderData.LensFlareFx))
                        {
                            mSunPlanetEntity.InitLensFlare(renderData.LensFlareFx);
                        }
                    }
                    float mainPlanetScale = 110f;
                    planetEntity.Scale3 = new Vector3(mainPlanetScale, mainPlanetScale, mainPlanetScale);
                    planetEntity.Pos3 = new Vector3(-4000, -2500, 35000);
                }
            }

            entity.Init();
        }

        /// <summary>
        /// Disposes the existing sun before the asynchronous load, so repeated background
        /// initialisations never leave two suns. The skin is always "Star01".
        /// </summary>
        void InitSun()
        {
            Disposable.SafeDispose(ref mSunPlanetEntity);

            string url = "GameAssets/MetaObjects/Prefabs/BaseSun/params.prefab";
            string skin = "Star01";
            Singleton<EntityManager>.Inst.LoadParams(url, Call<Lib.Engine.Entity.Entity>.Make<string, bool>(OnPlanetLoaded, skin, false), string.Empty);
        }

        /// <summary>
        /// Runs every frame. It passes both cameras, the root entity and the backdrop size factor
        /// so the lens flare can follow the sun's position on screen.
        /// </summary>
        private void UpdateSun()
        {
            if (mSunPlanetEntity != null)
            {
                float planetRotationSpeed = 1.0f;
                mSunPlanetEntity.UpdateLensFlare(this, mBackgroundCamera, mGameCamera, planetRotationSpeed, mBackdropSizeMultiplierInv, mRootEntity);
            }
        }

        /// <summary>
        /// The flare Fx viewport stays visible only for the Normal background style.
        /// </summary>
        public override void ToggleGreenScreen(CommonView.BackgroundStyle style)
        {
            base.ToggleGreenScreen(style);
            mViewportFXFlareAdd.SetFxVisibility(mBackgroundStyle == CommonView.BackgroundStyle.Normal);
        }

        /// <summary>
        /// Applies the base class's mHUDOverlay flag to the three UI viewports. Only "ui1" also
        /// toggles its Fx and font layers.
        /// </summary>
        public override void ToggleHUDOverlay(bool visible)
        {
            base.ToggleHUDOverlay(visible);
            mViewportUI.SetShapeVisibility(mHUDOverlay);
            mViewportUI1.SetShapeVisibility(mHUDOverlay);
            mViewportUI1.SetFxVisibility(mHUDOverlay);
            mViewportUI1.SetFontVisibility(mHUDOverlay);
            mViewportUI2.SetShapeVisibility(mHUDOverlay);
        }

        /// <summary>
        /// Sets up the two shield cameras and render actions first, then creates the game viewports
        /// in order, then requests the shapes and creates the shield mesh and lights.
        /// </summary>
        public override void InitGfx()
        {
            base.InitGfx();
            mReadyForPlanetMesh = true;

            GfxQualitySettings q = Singleton<Gfx>.Inst.QualitySettings;

            //Create render actions for the shield mesh
            SetupRenderAction("_ShieldBuildingCamera", out mShieldBuildingCamera, out mShieldBuildingRenderAction);
            SetupRenderAction("_ShieldShipCamera", out mShieldShipCamera, out mShieldShipRenderAction);

            // Create viewports for the shield mesh
            mViewportShieldBuilding = mShieldBuildingRenderAction.CreateViewport("shieldadd", 14, 0f, 0f, null, false, q.ViewportRefreshMedium);
            mViewportShieldShip = mShieldShipRenderAction.CreateViewport("shieldshipadd", 13, 0f, 0f, null, false, q.ViewportRefreshMedium);

            // The assert fires if the material template did not produce a material. Every building
            // viewport with a depth range below receives this material.
            mModuleMaterial = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/TexturedColorSpriteTint"));
            DebugUtils.Assert(mModuleMaterial != null, "mModuleMaterial is null");

            // IMPORTANT: Give the sprite renderers names, as they get disposed and recreated if the scene changes, and must find the same viewport they were created with.
            // If you add viewports here you need to properly order their creation such that scrolling works as expected.

            mViewportBackgroundTop = CreateGameViewport(true, "bgtop", CullingLayer.GfxFx, q.ViewportRefreshLow, 0f, 0f);
            mViewportFXBB5lerp = CreateGameViewport(true, "fxbb5lerp", CullingLayer.GfxFx, 1);
            mViewportFXBB5add = CreateGameViewport(true, "fxbb5add", CullingLayer.GfxFx, 1);

            mViewportBuildingsBotMinus1 = CreateGameViewport(true, "buildingsbot-1", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0f, 0f);
            mViewportBuildingsBot = CreateGameViewport(true, "buildingsbot", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0f, 0f);
            mViewportBuildingsMinus1 = CreateGameViewport(true, "buildings-1", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0f, 0f);
            mViewportBuildings = CreateGameViewport(true, "buildings", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTop = CreateGameViewport(true, "buildingstop", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD1 = CreateGameViewport(true, "buildingstopd1", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD2 = CreateGameViewport(true, "buildingstopd2", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD3 = CreateGameViewport(true, "buildingstopd3", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD4 = CreateGameViewport(true, "buildingstopd4", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD5 = CreateGameViewport(true, "buildingstopd5", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTop0 = CreateGameViewport(true, "buildingstop0", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0f, 0f);
            mViewportBuildingsTop1 = CreateGameViewport(true, "buildingstop1", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0f, 0f);
            mViewportBuildingsTop2 = CreateGameViewport(true, "buildingstop2", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0f, 0f);
            mViewportBuildingsTop3 = CreateGameViewport(true, "buildingstop3", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0f, 0f);
            mViewportBuildingsTop4 = CreateGameViewport(true, "buildingstop4", CullingLayer.GfxBuilding, q.ViewportRefreshLow, 0f, 0f);
            mViewportFXBT5lerp = CreateGameViewport(false, "fxbt5lerp", CullingLayer.GfxFx, 1);
            mViewportFXBT5add = CreateGameViewport(false, "fxbt5add", CullingLayer.GfxFx, 1);

            mViewportFXSB5lerp = CreateGameViewport(false, "fxsb5lerp", CullingLayer.GfxFx, 1);
            mViewportFXSB5add = CreateGameViewport(false, "fxsb5add", CullingLayer.GfxFx, 1);
            mViewportShipsBot = CreateGameViewport(false, "shipsbot", CullingLayer.GfxShip, q.ViewportRefreshHigh, -500.0f, -400.0f);
            mViewportShips = CreateGameViewport(false, "ships", CullingLayer.GfxShip, q.ViewportRefreshHigh, -500.0f, -400.0f);
            mViewportShipsTop = CreateGameViewport(false, "shipstop", CullingLayer.GfxShip, q.ViewportRefreshHigh, -500.0f, -400.0f);
            mViewportFXShipsAdd = CreateGameViewport(false, "fxshipsadd", CullingLayer.GfxFx, 1);
            // Additive ship Fx pass the depth test only where they are at or in front of what is
            // already drawn.
            mViewportFXShipsAdd.RenderProperties.FxDepthCompare = UnityEngine.Rendering.CompareFunction.LessEqual;
            mViewportFXST5lerp = CreateGameViewport(false, "fxst5lerp", CullingLayer.GfxFx, 1);
            mViewportFXST5add = CreateGameViewport(false, "fxst5add", CullingLayer.GfxFx, 1);
            mViewportFXFlareAdd = CreateGameViewport(false, "fxflareadd", CullingLayer.GfxFx, 1);
            mViewportFX0 = CreateGameViewport(false, "fx0", CullingLayer.GfxFx, 1);

            mViewportUI = CreateGameViewport(false, "ui", CullingLayer.GfxFx, 1);
            mViewportUI1 = CreateGameViewport(false, "ui1", CullingLayer.GfxFx, 1);
            mViewportUI2 = CreateGameViewport(false, "ui2", CullingLayer.GfxFx, 1);

            // The loaded shape goes to the "buildingsbot-1" viewport. Its callback turns it into
            // the four-edge outline.
            Singleton<GameFactory>.Inst.CreateShape("basegridbounds", "buildingsbot-1",
                Call<GfxShape>.Make(OnGridBoundsLoaded), 0);

            // Each direction requests an active and an inactive shape. The left-top and right-top
            // arms use the same shape asset for both states.
            mMiningArms = new GfxShape[8];
            Singleton<GameFactory>.Inst.CreateShape("miningarms/lb_green", "buildingstop1", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.LeftBottom, true)), 0);
            Singleton<GameFactory>.Inst.CreateShape("miningarms/lb_red", "buildingstop1", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.LeftBottom, false)), 0);
            Singleton<GameFactory>.Inst.CreateShape("miningarms/lt", "buildings", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.LeftTop, true)), 0);
            Singleton<GameFactory>.Inst.CreateShape("miningarms/lt", "buildings", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.LeftTop, false)), 0);
            Singleton<GameFactory>.Inst.CreateShape("miningarms/rb_green", "buildingstop1", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.RightBottom, true)), 0);
            Singleton<GameFactory>.Inst.CreateShape("miningarms/rb_red", "buildingstop1", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.RightBottom, false)), 0);
            Singleton<GameFactory>.Inst.CreateShape("miningarms/rt", "buildings", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.RightTop, true)), 0);
            Singleton<GameFactory>.Inst.CreateShape("miningarms/rt", "buildings", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.RightTop, false)), 0);

            // Uses the global shield parameters from RootView.
            mShieldMesh = ShieldMesh.Create(Singleton<RootView>.Inst.GlobalParams.Shields, mViewportBuildingsTop4);

            InitLights();
        }

        public override void InitPostGfx()
        {
            base.InitPostGfx();
            CreateHuds();
        }

        /// <summary>
        /// Disposes the params, shapes, planets and lights, then runs the base teardown. After that
        /// it disables the shield cameras, removes their viewports, resets and deregisters their
        /// render actions, and releases the temporary textures.
        /// </summary>
        public override void DoneGfx()
        {
            mGameViewParams.Dispose();
            Disposable.SafeDispose(ref mGridBounds);
            Disposable.SafeDispose(ref mMiningArms);
            Disposable.SafeDispose(ref mShieldMesh);
            Disposable.SafeDispose(ref mMainPlanetEntity);
            Disposable.SafeDispose(ref mSunPlanetEntity);

            Disposable.SafeDisposeGameObject(ref mMainDirectionalLight);
            Disposable.SafeDisposeGameObject(ref mGameLight);

            base.DoneGfx();

            mShieldShipCamera.enabled = false;
            mShieldBuildingCamera.enabled = false;
            RemoveViewport(ref mViewportShieldBuilding);
            RemoveViewport(ref mViewportShieldShip);
            mShieldBuildingRenderAction.Reset();
            Singleton<Gfx>.Inst.DeRegisterRenderAction(mShieldBuildingRenderAction);
            mShieldShipRenderAction.Reset();
            Singleton<Gfx>.Inst.DeRegisterRenderAction(mShieldShipRenderAction);

            ReleaseShieldRTs();
        }

        /// <summary>
        /// Uses Cells.x for both axes, so the outline is a square. For example, Cells.x=40 and
        /// TileSize=32 give xmax=1280, and the cartesian corners (0,0), (0,1280), (1280,1280) and
        /// (1280,0) are converted to isometric coordinates.
        /// </summary>
        protected void CalculateBaseExtents()
        {
            float xmax = mGameViewInitParams.Cells.x * mGameViewInitParams.TileSize;
            mCoord00 = mIso.cartToIsoCoords(0, 0);
            mCoord0e = mIso.cartToIsoCoords(0, xmax);
            mCoordee = mIso.cartToIsoCoords(xmax, xmax);
            mCoorde0 = mIso.cartToIsoCoords(xmax, 0);
        }

        /// <summary>
        /// Hook for subclasses, called from Init after InitPostGfx.
        /// </summary>
        protected virtual void CalcBounds()
        {

        }

        public override void DispatchBase(string[] tokens)
        {
            base.DispatchBase(tokens);
        }

        public override void DispatchEvent(string[] tokens)
        {
            base.DispatchEvent(tokens);
        }

        /// <summary>
        /// Disposes any earlier outline. The loaded shape becomes the first edge and three clones
        /// become the rest, walking 00→0e→ee→e0→00 so the loop closes.
        /// </summary>
        void OnGridBoundsLoaded(GfxShape shape)
        {
            Disposable.SafeDispose(ref mGridBounds);
            mGridBounds = new GfxShape[4];
            shape.SetLine(mCoord00.x, mCoord00.y, mCoord0e.x, mCoord0e.y);
            shape.Visible = mGridBoundsVisible;
            mGridBounds[0] = shape;
            shape = shape.Clone();
            shape.SetLine(mCoord0e.x, mCoord0e.y, mCoordee.x, mCoordee.y);
            shape.Visible = mGridBoundsVisible;
            mGridBounds[1] = shape;
            shape = shape.Clone();
            shape.SetLine(mCoordee.x, mCoordee.y, mCoorde0.x, mCoorde0.y);
            shape.Visible = mGridBoundsVisible;
            mGridBounds[2] = shape;
            shape = shape.Clone();
            shape.SetLine(mCoorde0.x, mCoorde0.y, mCoord00.x, mCoord00.y);
            shape.Visible = mGridBoundsVisible;
            mGridBounds[3] = shape;
        }

        /// <summary>
        /// The flag is stored even when the shapes have not loaded yet. OnGridBoundsLoaded applies
        /// it when they arrive.
        /// </summary>
        public void SetGridBoundsVisible(bool visible)
        {
            if (mGridBoundsVisible == visible)
            {
                return;
            }
            mGridBoundsVisible = visible;

            if (mGridBounds != null)
            {
                int max = mGridBounds.Length;
                for (int i = 0; i < max; ++i)
                {
                    mGridBounds[i].Visible = visible;
                }
            }
        }

        /// <summary>
        /// Affects only the modules loaded so far. Modules that load later keep their default
        /// visibility.
        /// </summary>
        public void SetModuleCombatUIVisible(bool visible)
        {
            foreach (Module module in mModules)
            {
                module.SetCombatUIVisibility(visible);
            }
        }

        /// <summary>
        /// The index is the direction value times two, plus one when active. For example, a
        /// direction whose value is 2 maps to 4 when inactive and to 5 when active.
        /// </summary>
        public int GetMiningArmIndex(MiningArmDirection type, bool active)
        {
            DebugUtils.Assert(type != MiningArmDirection.None, "Mining arm cannot be set to 'None'");
            uint index = (uint)type * 2 + (active ? 1u : 0u);
            return (int)index;
        }

        /// <summary>
        /// Returns a clone, so the caller owns the result and the cached slot shape stays in place.
        /// Returns null for None or for a slot whose shape has not loaded yet.
        /// </summary>
        public GfxShape CloneMiningArmShape(MiningArmDirection type, bool active)
        {
            if (type == MiningArmDirection.None)
            {
                return null;
            }
            uint index = (uint)type * 2 + (active ? 1u : 0u);
            if (mMiningArms[index] != null)
            {
                return mMiningArms[index].Clone();
            }
            return null;
        }

        void OnMiningArmShapeLoaded(GfxShape shape, int index)
        {
            mMiningArms[index] = shape;
        }
        
        /// <summary>
        /// Comparator for the module layer: a positive result sorts first after second. A larger
        /// isometric y sorts later. In the same row, a left-hand neighbour sorts before a
        /// single-depth building and after one deeper than a single cell. For example, first at
        /// (10,5) with GridSize.y=1 and second at (4,5) gives 1. Equal positions give 0.
        /// </summary>
        int CompareBuildingDrawOrderInternal(BaseObject first, BaseObject second, Vector2 firstPos, Vector2 secondPos)
        {
            if (secondPos.y < firstPos.y)
            {
                return 1;
            }
            if (secondPos.y == firstPos.y) // same row
            {
                if (secondPos.x < firstPos.x) //"second" is to the left of first
                {
                    return (first.GridSize.y > 1) ? -1 : 1;
                }
                if (secondPos.x == firstPos.x)
                {
                    return 0;
                }
                return (second.GridSize.y > 1) ? 1 : -1;
            }
            return -1;
        }

        /// <summary>
        /// Any pair that is not two modules compares equal, bonus nodes included. Positions come
        /// from the centre of each module's origin cell with a 1×1 size, so large modules are
        /// ordered by their origin cell.
        /// </summary>
        public int CompareBuildingDrawOrder(Lib.Engine.Entity.Entity a, Lib.Engine.Entity.Entity b)
        {
            if (!(a is Module) || !(b is Module))
            {
                return 0;
            }
            BaseObject firstModule = a as BaseObject;
            BaseObject secondModule = b as BaseObject;
            Vector2 firstPos = mIso.cartGridToIsoCellCenter(firstModule.GridPos, 1, 1);
            Vector2 secondPos = mIso.cartGridToIsoCellCenter(secondModule.GridPos, 1, 1);
            return CompareBuildingDrawOrderInternal(firstModule, secondModule, firstPos, secondPos);
        }

        /// <summary>
        /// A GridRot of 1 selects the rotated descriptor; any other rotation uses the normal one.
        /// The result is null if the context value is not a string.
        /// </summary>
        protected string GetDescriptorUrl(IGridPositionableController obj)
        {
            string url = "type.descriptor";
            if (obj.GridRot == 1)
            {
                url = "type.rotateddescriptor";
            }
            return obj.CurrentContext[url] as string;
        }

        /// <summary>
        /// Turns a descriptor path into a prefab path. For example, "module/Foo/descriptor.txt"
        /// becomes "GameAssets/Modules/Foo/params.prefab". Null, empty input, or a path where the
        /// marker is missing or at index 0 comes back unchanged.
        /// </summary>
        protected string GetParamsUrl(string descrUrl)
        {
            string url = descrUrl;
            if (!String.IsNullOrEmpty(url))
            {
                int strIndex = url.IndexOf("descriptor.txt");
                if (strIndex > 0)
                {
                    url = url.Replace("module/", "Modules/");
                    url = url.Replace("bonusnode/", "BonusNodes/");
                    url = url.Replace("descriptor.txt", "params.prefab"); // Convert
                    url = "GameAssets/" + url;
                }
            }
            return url;
        }

        protected string GetParamsUrl(IGridPositionableController obj)
        {
            return GetParamsUrl(GetDescriptorUrl(obj));
        }

        /// <summary>
        /// A missing skin or prefab becomes an empty string. A non-empty prefab p becomes
        /// "GameAssets/p/params.prefab". The "ship" test is case-sensitive and only controls
        /// logging.
        /// </summary>
        protected string GetParamsUrl(IWorldPositionableController obj, out string skin)
        {
            skin = obj.CurrentContext["type.skin"] as string;
            if (skin == null)
            {
                skin = string.Empty;
            }

            string url = obj.CurrentContext["type.prefab"] as string;
            if (url == null)
            {
                url = string.Empty;
            }

            if (!String.IsNullOrEmpty(url))
            {
                url = "GameAssets/" + url + "/params.prefab"; // Convert
            }

            if (url.Contains("ship"))
            {
                log.Info("loading ship ", url, "  id: ", obj.CurrentContext["type.type"] as string, "  skin: ", skin);
            }
            return url;
        }

        protected void LogUrl(ObjectController obj, string url)
        {
        }

        /// <summary>
        /// Only module, bonus-node and combat bonus-node controllers have their entities loaded
        /// from params.
        /// </summary>
        protected bool ShouldLoadFromParams(IGridPositionableController obj)
        {
            return obj != null && (
                obj is IModuleController ||
                obj is BonusNodeController ||
                obj is CombatBonusNodeController);
        }

        /// <summary>
        /// Edit-module controllers are skipped. Grid objects load when they qualify and have a
        /// non-empty URL, and only combat ship controllers load among world objects. A child call
        /// on mViewDataLoaded, keyed by the URL, tracks each load when that tracker exists.
        /// </summary>
        protected void OnCreateControllerObject(ObjectController obj)
        {
            if (obj is EditModuleController)
            {
                return;
            }

            string url = string.Empty;
            if (obj is IGridPositionableController)
            {
                IGridPositionableController gridObj = obj as IGridPositionableController;
                if (ShouldLoadFromParams(gridObj))
                {
                    url = GetParamsUrl(gridObj);
                    if (!string.IsNullOrEmpty(url))
                    {
                        Singleton<EntityManager>.Inst.LoadParams(url, Call<Lib.Engine.Entity.Entity>.Make<string, IGridPositionableController, MultiStageCallback, Call<Lib.Engine.Entity.Entity>>(
                            OnGridObjectLoaded, url, gridObj, mViewDataLoaded == null ? null : mViewDataLoaded.CreateChildCall(url), null), string.Empty);
                    }
                }
                LogUrl(obj, url);
            }
            else if (obj is IWorldPositionableController)
            {
                IWorldPositionableController worldObj = obj as IWorldPositionableController;
                if (obj is CombatShipController)
                {
                    string skin;
                    url = GetParamsUrl(worldObj, out skin);
                    if (!string.IsNullOrEmpty(url))
                    {
                        Singleton<EntityManager>.Inst.LoadParams(url, Call<Lib.Engine.Entity.Entity>.Make<string, string, IWorldPositionableController, MultiStageCallback>(
                            OnWorldPositionableObjectLoaded, url, skin, worldObj, mViewDataLoaded == null ? null : mViewDataLoaded.CreateChildCall(url)), string.Empty);
                    }
                }
                LogUrl(obj, url);
            }
        }

        /// <summary>
        /// The tracking callback is disposed first, so its stage completes even when the result is
        /// thrown away.
        /// </summary>
        void OnWorldPositionableObjectLoaded(Lib.Engine.Entity.Entity entity, string url, string skin, IWorldPositionableController controller, MultiStageCallback callback)
        {
            Disposable.SafeDispose(ref callback);
            if (controller == null || controller.IsDisposed || IsDisposed)
            {
                return;
            }

            // Incremented before the dead check, so a ship that was already dead counts as loaded
            // but is never attached or tracked.
            ++mNumShipsLoadedIn;

            if (controller is CombatShipController && (controller as CombatShipController).IsDead)
            {
                return;
            }

            // A tutorial tag takes precedence over the controller id, so tutorial steps can find
            // the entity.
            if (controller is ITutorialTag)
            {
                entity.Id = (controller as ITutorialTag).TutorialTag;
            }
            else
            {
                entity.Id = controller.Id;
            }

            if (entity is BattleObject)
            {
                BattleObject battleObj = entity as BattleObject;
                battleObj.ContextStr = controller.FullContextStr;
                battleObj.InitController(controller as ObjectController);

                // Only ships are attached, tracked and initialised. The skin and the disposal hook
                // are set before Init, and OnShipAdded runs just before it.
                if (entity is Ship)
                {
                    Ship ship = entity as Ship;
                    ship.Skin = skin;
                    mShipEntityLayer.AddChild(battleObj);
                    mAllShips.Add(ship);
                    ship.OnDisposing += OnShipDisposed;
                    OnShipAdded(ship);
                    battleObj.Init();
                }
            }
        }

        protected virtual void OnShipAdded(Ship ship)
        {
        }

        /// <summary>
        /// Always unhooks. The list removal is skipped after Dispose has nulled mAllShips.
        /// </summary>
        protected void OnShipDisposed(ControlledEntity entity)
        {
            Ship ship = entity as Ship;
            if (ship == null)
            {
                return;
            }
            ship.OnDisposing -= OnShipDisposed;
            if (IsDisposed || mAllShips == null)
            {
                return;
            }
            mAllShips.Remove(ship);
        }

        /// <summary>
        /// Compares the URL that was loaded with the one the controller's current context gives
        /// now. If they differ, for example after a rotation switched descriptors, the stale entity
        /// is disposed and a new load starts without tracking. That load carries onLoaded so it
        /// fires once for the matching entity.
        /// </summary>
        protected void OnGridObjectLoaded(Lib.Engine.Entity.Entity entity, string url, IGridPositionableController controller, MultiStageCallback callback, Call<Lib.Engine.Entity.Entity> onLoaded)
        {
            Disposable.SafeDispose(ref callback);
            if (controller == null || controller.IsDisposed || IsDisposed)
            {
                return;
            }

            // Needed for Tutorial Step logic
            if (controller is ITutorialTag)
            {
                entity.Id = (controller as ITutorialTag).TutorialTag;
            }

            // Can happen in case of falvor items that these models can load slightly differently
            string prefab;
            if (ShouldLoadFromParams(controller))
            {
                prefab = GetParamsUrl(controller);
            }
            else
            {
                prefab = GetDescriptorUrl(controller);
            }
            if (url != prefab)
            {
                // Urls are different => dispose and rebuild
                entity.Dispose();
                if (ShouldLoadFromParams(controller))
                {
                    Singleton<EntityManager>.Inst.LoadParams(prefab, Call<Lib.Engine.Entity.Entity>.Make<string, IGridPositionableController, MultiStageCallback, Call<Lib.Engine.Entity.Entity>>(
                        OnGridObjectLoaded, prefab, controller, null, onLoaded), string.Empty);
                }
                return;
            }

            if (controller is ITutorialTag)
            {
                entity.Id = (controller as ITutorialTag).TutorialTag;
            }
            else
            {
                entity.Id = controller.Id;
            }

            // A base object gets its context, this view and its controller before Init. It is then
            // tracked, inserted into draw order, and triggers a power-line refresh.
            BaseObject baseObj = entity as BaseObject;
            if (baseObj != null)
            {
                baseObj.ContextStr = controller.FullContextStr;
                baseObj.SetGameView(this);
                baseObj.InitController(controller as ObjectController);
                baseObj.Init();

                // For a module, the placement hook and list tracking come before OnModuleLoaded
                // and before queued module changes are triggered.
                if (baseObj is Module)
                {
                    if (!(controller is IModuleController))
                    {
                        DebugUtils.Break("Controller is not a IModuleController: ", controller == null ? "null" : controller.GetType().FullName);
                    }
                    IModuleController moduleController = controller as IModuleController;
                    Module module = baseObj as Module;
                    if (moduleController.IsPlacement)
                    {
                        OnPlacementModuleLoaded(module);
                    }
                    mModules.Add(module);
                    OnModuleLoaded(module);
                    if (moduleController is ModuleController)
                    {
                        (moduleController as ModuleController).TriggerQueuedModuleChange();
                    }
                }
                else if (baseObj is BonusNode)
                {
                    mBonusNodes.Add(baseObj as BonusNode);
                }

                mModuleEntityLayer.ReInsertChild(baseObj, CompareBuildingDrawOrder);
                RefreshPowerLines();
            }

            // Runs for every entity that gets here, whether or not it is a BaseObject.
            if (onLoaded != null)
            {
                onLoaded.Process(entity);
            }
        }

        /// <summary>
        /// Hooks for subclasses; the base versions do nothing.
        /// </summary>
        protected virtual void OnModuleLoaded(Module module)
        {
        }

        /// <summary>
        /// Jumps the camera straight to the module's position. The controller argument is not used
        /// here.
        /// </summary>
        public virtual void LookAtModule(Module module, IModuleController controller)
        {
            mScrollCamera.JumpTo(module.Pos);
        }

        protected virtual void OnPlacementModuleLoaded(Module module)
        {
        }

        /// <summary>
        /// Returns early after Dispose. Otherwise it removes a module or bonus node from its list
        /// and requests a power-line refresh for any base object.
        /// </summary>
        public void OnBaseObjectDisposing(BaseObject baseObj)
        {
            if (mModules == null || mBonusNodes == null)
            {
                return;
            }
            if (baseObj is Module)
            {
                mModules.Remove(baseObj as Module);
            }
            else if (baseObj is BonusNode)
            {
                mBonusNodes.Remove(baseObj as BonusNode);
            }
            RefreshPowerLines();
        }

        /// <summary>
        /// Draws cellsX+1 and cellsY+1 lines so that both outer edges appear. Every 10th line is
        /// magenta, other multiples of 5 are pink, and the rest are spring green. For example, i=0
        /// is magenta, i=5 is pink and i=3 is green.
        /// </summary>
        private void DisplayGrid()
        {
            if (mGameRenderAction != null && DrawGrid)
            {
                float tileSize = mGameViewInitParams.TileSize;
                int cellsX = (int)mGameViewInitParams.Cells.x;
                int cellsY = (int)mGameViewInitParams.Cells.y;
                Vector2 start = new Vector2();
                Vector2 end = new Vector2();
                for (int i = 0; i < cellsX + 1; ++i)
                {
                    start.Set(i * tileSize, 0);
                    end.Set(i * tileSize, cellsY * tileSize);
                    Vector2 istart = mIso.cartToIso(start);
                    Vector2 iend = mIso.cartToIso(end);
                    mGameRenderAction.Debug.AddLine2D(
                        istart.x, istart.y, iend.x, iend.y,
                        ((i % 5) != 0) ? Color32Utils.SpringGreen : (((i % 10) != 0) ? Color32Utils.Pink : Color32Utils.Magenta));
                }

                for (int i = 0; i < cellsY + 1; ++i)
                {
                    start.Set(0, i * tileSize);
                    end.Set(cellsX * tileSize, i * tileSize);
                    Vector2 istart = mIso.cartToIso(start);
                    Vector2 iend = mIso.cartToIso(end);
                    mGameRenderAction.Debug.AddLine2D(
                        istart.x, istart.y, iend.x, iend.y,
                        ((i % 5) != 0) ? Color32Utils.SpringGreen : (((i % 10) != 0) ? Color32Utils.Pink : Color32Utils.Magenta));
                }
            }
        }
        /// <summary>
        /// The numeric id is turned into a decimal string to match ShipController.Id. Every
        /// matching ship that uses a damage volume gets the hit, because the loop does not stop at
        /// the first match.
        /// </summary>
        public void ProjectileHitCallback(uint id, Vector2 hitPosition)
        {
            string idString = id.ToString();
            for (int i = 0; i < mAllShips.Count; ++i)
            {
                Ship ship = mAllShips[i];

                if (ship.UsesDamageVolume() && ship.ShipController.Id == idString)
                {
                    ship.AddDamageHit(hitPosition);
                }
            }
        }
        /// <summary>
        /// Checks enemy ships first, meaning those whose friendly side differs, so the ship itself
        /// never matches. Then it checks attackable live modules, with no side test, by their
        /// grid-derived centres. It stops at the first point inside the ellipse, centred on the
        /// ship with radii ellipse.x and ellipse.y.
        /// </summary>
        public bool IsTargetWithinDistance(Ship ship, Vector2 ellipse, GfxRenderActionDebug debug)
        {
            float xFrom = ship.Pos.x;
            float yFrom = ship.Pos.y;
            bool isTargetWithinDistance = false;
            bool isFriendly = ship.ShipController.IsFriendlySide();

            for (var i = 0; i < mAllShips.Count; ++i)
            {
                Ship otherShip = mAllShips[i];

                if (otherShip.ShipController.IsFriendlySide() != isFriendly && MathUtils.IsPointInEllipse(otherShip.Pos, ship.Pos, ellipse.x, ellipse.y))
                {
                    if (debug != null)
                    {
                        debug.AddLine2D(xFrom, yFrom, otherShip.Pos.x, otherShip.Pos.y, Color32Utils.Red);
                    }
                    isTargetWithinDistance = true;
                    break;
                }
            }

            if (!isTargetWithinDistance)
            {
                for (int i = 0; i < mModules.Count; ++i)
                {
                    Module module = mModules[i];
                    if (module.IsAttackable && !module.IsDead)
                    {
                        Vector2 moduleWorldCenter = module.ModuleCenterPointFromGridPosition();
                        if (MathUtils.IsPointInEllipse(moduleWorldCenter, ship.Pos, ellipse.x, ellipse.y))
                        {
                            if (debug != null)
                            {
                                debug.AddLine2D(xFrom, yFrom, moduleWorldCenter.x, moduleWorldCenter.y, Color32Utils.Red);
                            }
                            isTargetWithinDistance = true;
                            break;
                        }
                    }
                }
            }

            return isTargetWithinDistance;
        }

        protected void SetPoweredDistance(int distance)
        {
            mPowerGrid.SetPoweredDistance(distance);
        }

        /// <summary>
        /// Only asks the grid for a refresh. PowerGrid.Update receives the current module and node
        /// lists from OnUpdate each frame.
        /// </summary>
        public void RefreshPowerLines()
        {
            mPowerGrid.RequestRefresh();
        }

        /// <summary>
        /// Creates parallax: both background cameras follow the game camera scaled by scrollSpeed,
        /// and the main one is shifted by (-1000,1000,0). For example, a camera at (2000,500,0)
        /// with speed 0.1 puts the background camera at (-800,1050,0). The combat speed applies
        /// only in battles other than Fleet2Base.
        /// </summary>
        public override void UpdateCameraBackground(float dt)
        {
            if (mBackgroundCamera != null)
            {
                base.UpdateCameraBackground(dt);
                // Move backgrounds with game camera
                GameViewParams.BackgroundParams bgParams = mGameViewParams.Data.Background;
                CombatController combatController = Controller as CombatController;
                float scrollSpeed = combatController != null && combatController.BattleType != CombatType.Fleet2Base ?
                    bgParams.ScrollSpeedCombat : bgParams.ScrollSpeed;
                mBackgroundCamera.transform.position = mGameCamera.transform.position * scrollSpeed + new Vector3(-1000, 1000, 0);
                mBackgroundPlanetCamera.transform.position = mGameCamera.transform.position * scrollSpeed;
                // The angle is in radians, from rotation speed × game time, and is converted to
                // degrees for Euler. Entry 0 is skipped, and only planet-space backgrounds rotate.
                float angle = bgParams.RotationSpeed * TimeManager.GetGameTimeSeconds();
                if (mBackgrounds != null)
                {
                    for (int i = 1; i < mBackgrounds.Backgrounds.Count; ++i)
                    {
                        BackgroundList.BackgroundInfo bgInfo = mBackgrounds.Backgrounds[i];
                        if (bgInfo.ViewportParams.PlanetSpace && bgInfo.backgroundInstance != null)
                        {
                            bgInfo.backgroundInstance.Primitive.GetGameObject.transform.localRotation = Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True once every undisposed module and bonus node has a display and the background is
        /// loaded. The main planet must also have a display if its load was ever started.
        /// </summary>
        public override bool IsLoaded
        {
            get
            {
                if (mModules != null)
                {
                    for (int i = 0; i < mModules.Count; ++i)
                    {
                        if (!mModules[i].IsDisposed && !mModules[i].HasDisplay)
                        {
                            return false;
                        }
                    }
                }
                if (mBonusNodes != null)
                {
                    for (int i = 0; i < mBonusNodes.Count; ++i)
                    {
                        if (!mBonusNodes[i].IsDisposed && !mBonusNodes[i].HasDisplay)
                        {
                            return false;
                        }
                    }
                }
                if (IsBackgroundLoaded() && (!mLoadingPlanetMesh || (mMainPlanetEntity != null && mMainPlanetEntity.HasDisplay)))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Polled by OnUpdate while mWaitForVisualsToLoaded is set. Clearing that flag ends the
        /// polling, so CallShipWrap runs once per wait.
        /// </summary>
        void ClearLoadingScreenWhenModulesLoaded()
        {
            if (IsLoaded)
            {
                Singleton<RootView>.Inst.DisableLoadingScreen();
                mWaitForVisualsToLoaded = false;
                CallShipWrap();
            }
        }

        protected virtual void CallShipWrap()
        {

        }

        protected virtual void EndShipWrap()
        {

        }

        /// <summary>
        /// Always returns false. The shield textures are rebuilt only in combat with DynamicShield
        /// above Low.
        /// </summary>
        public override bool OnUpdate(float dt)
        {
            base.OnUpdate(dt);

            if (mWaitForVisualsToLoaded)
            {
                ClearLoadingScreenWhenModulesLoaded();
            }


            UpdateSun();
            UpdateLighting(mGameViewParams.Data.Foreground);
            if (mMainPlanetEntity != null)
            {
                mMainPlanetEntity.RotateSphereAroundRootForward(mGameViewParams.Data.Background.PlanetRotationSpeed * TimeManager.GetDtScaled());
                mMainPlanetEntity.Update(mBackgroundPlanetCamera, mGameViewParams.Data.Background.RingScaleMultiplier);
            }

            DisplayGrid();

            ScrollShieldTexture();

            if (Singleton<Gfx>.Inst.QualitySettings.DynamicShield != GfxQualitySettings.Level.Low &&
                    Singleton<RootView>.Inst.IsCombat())
            {
                UpdateShieldRendering();
            }

            if (mPowerGrid != null)
            {
                mPowerGrid.Update(mModules, mBonusNodes, dt);
            }

            return false;
        }

        void ScrollShieldTexture()
        {
            if (mShieldMesh != null)
            {
                mShieldMesh.ScrollShieldTexture();
            }
        }

        /// <summary>
        /// Releases the previous frame's textures before taking new ones at quarter resolution,
        /// with integer division: 1920×1080 gives 480×270. Both shield cameras copy the game
        /// camera's transform and projection so the masks line up with the scene.
        /// </summary>
        void UpdateShieldRendering()
        {
            ReleaseShieldRTs();

            //Dynamic Shield RenderTextures must be the exact same size for Shield Script and Mask
            int width = Singleton<Gfx>.Inst.RenderWidth / 4;
            int height = Singleton<Gfx>.Inst.RenderHeight / 4;

            mRTShieldShip = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.Default);
            mShieldShipCamera.targetTexture = mRTShieldShip;
            mShieldShipCamera.transform.position = mGameCamera.transform.position;
            mShieldShipCamera.transform.rotation = mGameCamera.transform.rotation;
            mShieldShipCamera.orthographicSize = mGameCamera.orthographicSize;
            mShieldShipCamera.farClipPlane = mGameCamera.farClipPlane;
            mShieldShipCamera.nearClipPlane = mGameCamera.nearClipPlane;
            mShieldShipCamera.enabled = true;

            // The building shield camera runs only when a shield mesh exists, and the mesh
            // receives its texture.
            if (mShieldMesh != null)
            {
                mRTShieldBuilding = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.Default);
                mShieldBuildingCamera.targetTexture = mRTShieldBuilding;
                mShieldBuildingCamera.transform.position = mGameCamera.transform.position;
                mShieldBuildingCamera.transform.rotation = mGameCamera.transform.rotation;
                mShieldBuildingCamera.orthographicSize = mGameCamera.orthographicSize;
                mShieldBuildingCamera.farClipPlane = mGameCamera.farClipPlane;
                mShieldBuildingCamera.nearClipPlane = mGameCamera.nearClipPlane;
                mShieldBuildingCamera.enabled = true;

                mShieldMesh.SetDynamicTexture(mRTShieldBuilding);
            }
        }

        /// <summary>
        /// Uses Unity's object truth test and nulls each field after release, so a second call does
        /// nothing.
        /// </summary>
        void ReleaseShieldRTs()
        {
            if (mRTShieldBuilding)
            {
                RenderTexture.ReleaseTemporary(mRTShieldBuilding);
                mRTShieldBuilding = null;
            }
            if (mRTShieldShip)
            {
                RenderTexture.ReleaseTemporary(mRTShieldShip);
                mRTShieldShip = null;
            }
        }

        public override void OnGUI()
        {
            base.OnGUI();
            DisplayShieldTextures();
        }

        private void DisplayShieldTextures()
        {
        }

        private void ScrollCamToCoords(Vector2 destination, float t)
        {

        }

        /// <summary>
        /// Scrolls to the first module whose "type.tag" is exactly "Outpost". By default it does so
        /// immediately, and if there is no such module nothing happens.
        /// </summary>
        public void ScrollToOutpost(float time = 0.0f)
        {
            foreach (Module module in mModules)
            {
                string tag = module.CurrentContext["type.tag"] as string;
                if (tag == "Outpost")
                {
                    ScrollToBaseObject(module, time);
                    return;
                }
            }
        }

        /// <summary>
        /// Centres on the footprint: GridPos (10,4) with size (3,2) becomes (11,4.5). The
        /// destination then moves left by CenterOffset × zoom multiplier × screen width before the
        /// lerp.
        /// </summary>
        public void ScrollToBaseObject(BaseObject target, float time = 1.0f)
        {
            Vector2 gpos = target.GridPos;
            gpos.x += (target.GridSize.x - 1) * 0.5f;
            gpos.y += (target.GridSize.y - 1) * 0.5f;
            Vector2 dest = mIso.cartGridToIsoCellCenter(gpos, 1, 1);
            dest.x -= Singleton<RootView>.Inst.CenterOffset() * mScrollCamera.CurrentZoomSizeMultiplier * Screen.width;

            mScrollCamera.LerpTo(dest, time);
        }

        /// <summary>
        /// Passes the size to the cell-centre conversion instead of shifting the position by hand
        /// as ScrollToBaseObject does.
        /// </summary>
        public void ScrollToGridCoordinates(Vector2 gridPos, Vector2 gridSize, float time = 1.0f)
        {
            Vector2 dest = mIso.cartGridToIsoCellCenter(gridPos, gridSize.x, gridSize.y);
            dest.x -= Singleton<RootView>.Inst.CenterOffset() * mScrollCamera.CurrentZoomSizeMultiplier * Screen.width;

            mScrollCamera.LerpTo(dest, time);
        }

        /// <summary>
        /// The base view adds no placement rules and accepts every position.
        /// </summary>
        public virtual bool CheckPlacementLegalityAdditionalRules(Vector2 pos, Vector2 size)
        {
            return true;
        }

        public virtual void OnModulePositioned(Module mod) { }
    }
}
