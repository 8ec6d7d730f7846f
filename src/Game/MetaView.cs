/*
 * Presents one sector or planet map. Each map object the meta controller reports becomes a loaded
 * entity, and player clicks and context-menu choices become fleet orders sent to the server. Init
 * builds the entity layers and viewports, binds to the controller's events, then replays the
 * objects, warps and bookmarks that already exist; later arrivals come through the same event
 * handlers. Prefab loads are asynchronous, so the ship action node, the empty-space node and the
 * multi-select menu stay null until their callbacks run, and the code that touches them checks for
 * that. OnUpdate fades fleet labels, refreshes shadow textures, picks the one thief alarm to play,
 * disposes finished effects and lifts the loading screen once every tracked visual has a display.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Worker;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Core.Math;
using Lib.Engine.Params;
using Lib.Engine.GameData;
using Lib.Engine.Audio;
using Lib.Engine.Analytics;
using Lib.Engine.Event;
using Lib.Engine.ClientSettings;

using Game.Controllers;
using Game.Controllers.Meta;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.Entity.Meta;
using Game.Entity.Meta.MetaUI;
using Game.Workers;
using Game.Workers.Meta;
using Game.Workers.ViewSwitch.Meta;
using Game.Workers.ViewSwitch.Meta.Sector;
using Game.Workers.ViewSwitch.Utils;
using Lib.Engine.UIManagement;
using Game.UIControllers;
using Game.UIControllers.ContextMenu;
using Game.Comms.Messages;
using Game.Visual;
using Game.Controllers.Meta.Sector;
using Game.Utils;
using Game.Controllers.Managers;
using Game.Controllers.Meta.Planet;
using Lib.Engine.Entity;
using Game.Controllers.Meta.Planet;

namespace Game
{

    /// <summary>
    /// Builds on CommonView, whose inherited members (mController, mRootEntity, mScrollCamera,
    /// mGameCamera, mVolumeShadow, mViewDataLoaded and the screen, display and game coordinate
    /// conversions) are used throughout this class.
    /// </summary>
    public class MetaView : CommonView
    {
        public MetaInitParams InitParams
        {
            get { return mInitParams; }
        }
        
        /// <summary>
        /// The as-cast yields null when mController is unset or is not a MetaController. Most
        /// callers dereference the result directly, so they only work after Init has bound a meta
        /// controller.
        /// </summary>
        public MetaController GetMetaController
        {
            get { return mController as MetaController; }
        }

        public BaseController GetBaseController
        {
            get { return mBaseController; }
        }
        
        /// <summary>
        /// Read through the controller on every access rather than cached, so it always reflects
        /// the bound controller and needs Init to have run first.
        /// </summary>
        public int MapId
        {
            get { return GetMetaController.MapId; }
        }

		public MetaActionNode ShipActionNode
        {
            get { return mShipActionNode; }
        }

		public GameObject EmptySpaceActionNode
		{
			get { return mEmptySpaceActionNode; }
		}
        
		/// <summary>
		/// Only stores its arguments; layers, viewports and controller bindings are set up later in
		/// Init. The connection handle becomes owned by this view and is released in Dispose.
		/// </summary>
		public MetaView(MetaConnectionHandle connectionHandle, MetaInitParams initParams )
		{
			mInitParams = initParams;
            mConnectionHandle = connectionHandle;
		}
        
        public DisplayOverlaySorter GetDisplayOverlaySorter()
        {
            return mDisplayOverlaySorter;
        }

        /// <summary>
        /// Registration is keyed on the shape's atlas instance, so several shapes sharing one atlas
        /// instance add a single entry. UpdateShadowShapes then feeds every registered instance
        /// each frame.
        /// </summary>
        public void AddShadowShape(GfxShape shape)
        {
            if (!mShadowTextureAtlasInstances.Contains(shape.ShapeAtlasInstance))
                mShadowTextureAtlasInstances.Add(shape.ShapeAtlasInstance);
        }

        /// <summary>
        /// Runs every frame from OnUpdate. It does nothing until the inherited volume shadow
        /// exists, so shapes registered earlier simply wait.
        /// </summary>
        void UpdateShadowShapes()
        {
            if (mVolumeShadow != null)
            {
                for (int i = 0; i < mShadowTextureAtlasInstances.Count; i++)
                {
                    GfxShapeAtlasInstance t = mShadowTextureAtlasInstances[i];
                    // The render texture and the projection matrix are both fetched again on each
                    // call, so the atlas sees the shadow camera's matrix as it is this frame
                    // rather than when the shape was added.
                    t.AssignCustomTexture("_VolumeShadowTex", mVolumeShadow.RT, "_ShadowTextureProjMatrix", mVolumeShadow.GetCameraMatrix());
                }
            }
        }

        /// <summary>
        /// The list is created on demand and duplicates are ignored, so calling this repeatedly for
        /// the same fleet keeps a single entry.
        /// </summary>
        public void AddThief(MetaFleet fleet)
        {
            if (mThiefFleets == null) mThiefFleets = new List<MetaFleet>();

            if (!mThiefFleets.Contains(fleet))
                mThiefFleets.Add(fleet);
        }

        /// <summary>
        /// A fleet that was never added, or a list that was never created, makes this a no-op.
        /// Which alarm sound plays is decided separately in UpdateThiefAlarmPosition.
        /// </summary>
        public void RemoveThief(MetaFleet fleet)
        {
            if (mThiefFleets == null) return;

            if (mThiefFleets.Contains(fleet))
                mThiefFleets.Remove(fleet);
        }
        
        /// <summary>
        /// Both edges count as inside. For example, with a bounds width of 1000, x = 0 and x = 1000
        /// pass while x = -0.1 and x = 1000.5 fail. Only the bounds width and height are read here,
        /// not its x or y origin.
        /// </summary>
        public bool IsInBounds(Vector2 pos)
        {
            if (pos.x < 0 || pos.x > GetMetaController.Bounds.width) return false;
            if (pos.y < 0 || pos.y > GetMetaController.Bounds.height) return false;

            return true;
        }

        public override void DestroySelf()
        {
            base.DestroySelf();
		}

        /// <summary>
        /// Teardown order matters. The empty-space node is unlinked from the context menu before it
        /// is destroyed, and the ship node's handlers are removed before it is released. Controller
        /// events are cleared before base.Dispose, and the effect lists are set to null so effect
        /// prefabs that finish loading later are dropped.
        /// </summary>
        public override void Dispose()
        {
            mLoadingVisuals.Clear();
            mThiefFleets.Clear();
            Disposable.SafeDispose(ref mConnectionHandle);
            Disposable.SafeDispose(ref mBaseEntityLayer);
            Disposable.SafeDispose(ref mResourceEntityLayer);
            Disposable.SafeDispose(ref mBookmarkEntityLayer);
            Disposable.SafeDispose(ref mDisplayOverlaySorter);
            Disposable.SafeDispose(ref mWarpAudioManager);
            if (mMultiObjectSelectMenu != null)
            {
                Disposable.SafeDisposeGameObject(ref mMultiObjectSelectMenu);
            }
            
            if(mScrollCamera != null)
                mScrollCamera.FollowTarget = null;

            // The context menu got this node in OnEmptySpaceActionNodeLoaded. Unregistering first
            // stops the menu from keeping a destroyed GameObject.
            if (mEmptySpaceActionNode != null)
            {
                if (RootView.Inst.ContextMenu != null)
                {
                    RootView.Inst.ContextMenu.UnlinkEmptySpaceNode(mEmptySpaceActionNode);
                }
                Disposable.SafeDisposeGameObject(ref mEmptySpaceActionNode);
                mEmptySpaceActionNode = null;
            }

            // Unsubscribing OnMove and OnTarget before destruction keeps the node from calling
            // back into a disposed view.
            if (mShipActionNode != null)
            {
                mShipActionNode.OnMove -= OnActionNodeMove;
                mShipActionNode.OnTarget -= OnActionNodeTarget;
				Disposable.SafeDisposeGameObject<MetaActionNode>(ref mShipActionNode);
            }
            ClearControllerEvents();

			// Setting mEffects to null after disposal is what OnEffectLoaded tests to decide
			// whether a late-arriving effect entity should be released instead of attached.
			if (mEffects != null)
			{
				for (int i = 0, count = mEffects.Count; i < count; i++)
				{
					mEffects[i].Dispose();
				}
				mEffects = null;
			}
			if (mEffectsToBeRemoved != null)
			{
				for (int i = 0, count = mEffectsToBeRemoved.Count; i < count; i++)
				{
					mEffectsToBeRemoved[i].Dispose();
				}
				mEffectsToBeRemoved = null;
			}

            base.Dispose();
        }
        
        /// <summary>
        /// The required order is: the layers exist before InitGfx, because InitGfx assigns their
        /// render action. The controller is stored and registered before existing objects are
        /// replayed. Warps, bookmarks and context values follow, and the action nodes and
        /// multi-select menu load last, finishing asynchronously.
        /// </summary>
        public override void Init(GlobalParams.ViewParams viewParams, Controllers.GameController controller, Lib.Core.Worker.IWorker viewSwitchWorker)
        {
            // Only asserts; a non-meta controller still goes on, and GetMetaController would then
            // return null for the code below.
            DebugUtils.Assert(controller is MetaController, "Game controller is not a meta controller: ", (controller==null ? "null" : controller.GetType().FullName));
            
            // Taken from RootView before base.Init, so GetBaseController is already set when
            // RegisterToController subscribes to bookmark creation.
            mBaseController = RootView.Inst.BaseControl;
            
            base.Init(viewParams, controller, viewSwitchWorker);

            // These three layers are built here rather than in InitGfx because InitGfx sets each
            // layer's RenderAction and needs them to exist already.
            mBaseEntityLayer = new Layer("BaseEntityLayer", true);
            mBaseEntityLayer.Init();

            mResourceEntityLayer = new Layer("ResourceEntityLayer", true);
            mResourceEntityLayer.Init();
            
            mBookmarkEntityLayer = new Layer("BookmarkEntityLayer", true);
            mBookmarkEntityLayer.Init();
            
            mRootEntity.AddChild(mBaseEntityLayer);
            mRootEntity.AddChild(mResourceEntityLayer);
            mRootEntity.AddChild(mBookmarkEntityLayer);
            
            // Three containers under the base layer. OnMetaInstanceLoaded routes fleets, bookmarks
            // and every other meta object into them.
            mBookmarkEntityContainer = new Lib.Engine.Entity.Entity();
            mBaseEntityLayer.AddChild(mBookmarkEntityContainer);
            mFleetEntityContainer = new Lib.Engine.Entity.Entity();
            mBaseEntityLayer.AddChild(mFleetEntityContainer);
            mMetaObjectEntityContainer = new Lib.Engine.Entity.Entity() { Id = "MetaObjectEntityContainer" };
            mBaseEntityLayer.AddChild(mMetaObjectEntityContainer);

            // Load in global assets
            InitGfx();
            InitPostGfx();
            
            // Pass in controller
            // Bind to the controller events
            if (mController != null)
            {
                // When a controller was already bound, Clear and ClearControllerEvents unhook its
                // events before the new one is stored, so the old controller no longer reaches
                // this view.
                Clear();
                ClearControllerEvents();
                mController = null;
            }
            mController = controller;
            
            // After subscribing, OnNewObject and the other events deliver later arrivals, while
            // the loops below handle the objects the controller already holds.
            RegisterToController();
            UpdateController();

            // Load this stuff after the controller is bound so we don't add dups
            List<ObjectController> objects = GetMetaController.AllObjects;
            // The count is captured once, so objects appended to AllObjects during this loop are
            // not visited here; only MetaObjectController entries are forwarded.
            for (int i = objects.Count, ii = 0; ii < i; ++ii)
            {
                ObjectController objectController = objects[ii];
                if (objectController is MetaObjectController)
                {
                    OnNewControllerObject( objectController as MetaObjectController );
                }
            }

            // Activate all the warps that were loaded from the map data before we started listening
            System.Collections.Generic.Dictionary<int, MetaWarpController> warps = GetMetaController.WarpControllers;
            // Warps loaded with the map are shown here unless a warp is already marked Displayed.
            // HandleOnWarp marks each warp it receives, which stops a second replay.
            foreach (KeyValuePair<int, MetaWarpController> kvp in warps)
            {
                if (!kvp.Value.Displayed)
                {
                    GetMetaController.TriggerWarpDisplay(kvp.Value);
                }
            }   

            int mapId = GetMetaController.MapId;
            // Every bookmark the base controller knows is offered, and OnNewBookmarkController
            // discards those whose MapId differs from this map.
            foreach (BookmarkController controller1 in RootView.Inst.BaseControl.FindAllObjectsOf<BookmarkController>())
            {
                OnNewBookmarkController(controller1);
            }

            // Publishes the map type for context-menu lookups, "sector" when MetaUtils recognises
            // the id as a sector map and "planet" otherwise, together with the map id below.
            if (MetaUtils.IsSectorMap(mapId))
            {
                Context.Root[MetaController.CONTEXT_META_CONTEXT_MENU_MAPTYPE] = "sector";
            }
            else
            {
                Context.Root[MetaController.CONTEXT_META_CONTEXT_MENU_MAPTYPE] = "planet";
            }

            Context.Root[MetaController.CONTEXT_META_CONTEXT_MENU_MAPID] = mapId;

            // Stored as 1 or 0 rather than a bool so context expressions can compare it
            // numerically, for example 1 when RootView.Inst.HomePlanet equals this map id.
            Context.Root["meta.homePlanetView"] = RootView.Inst.HomePlanet == mapId ? 1 : 0;
            
            FleetManager.Inst.UpdateFleetLocationContext();

            // Both prefabs load asynchronously. Until their callbacks run, mShipActionNode and
            // mEmptySpaceActionNode are null, which is why the action-node methods and Dispose
            // check them first.
            Lib.Core.Utils.Singleton<DataManager>.Inst.Load( "UIAssets/Prefabs/UI/MetaHUD/MetaActionNode.prefab", OnShipActionNodeLoaded );
			Lib.Core.Utils.Singleton<DataManager>.Inst.Load( "UIAssets/Prefabs/UI/MetaHUD/EmptySpaceTarget.prefab", OnEmptySpaceActionNodeLoaded );

			// The dialog is queued under the tag "MultiObjectSelect"; OnMultiSelectMenuLoaded
			// later retrieves it by that same tag.
			UIManager.Inst.QueueDialog("MultiObjectSelect", "UIAssets/Prefabs/UI/MultiObjectSelectMenu/MultiSelectMenu.prefab", Call<GameObject>.Make(OnMultiSelectMenuLoaded), RootView.LAYER_SCENE, 10);
		}

        /// <summary>
        /// The node starts hidden and is handed to the context menu only if one exists at load
        /// time. Dispose mirrors this with UnlinkEmptySpaceNode.
        /// </summary>
        private void OnEmptySpaceActionNodeLoaded( object obj )
        {
            mEmptySpaceActionNode = NGUIHelper.AddDialog(obj);
            mEmptySpaceActionNode.SetActive(false);
            if (RootView.Inst.ContextMenu != null)
            {
                RootView.Inst.ContextMenu.RegisterEmptySpaceNode(mEmptySpaceActionNode);
            }
        }

		/// <summary>
		/// Creates the node hidden and subscribes the move and target handlers that Dispose later
		/// removes.
		/// </summary>
		private void OnShipActionNodeLoaded( object obj )
        {
			mShipActionNode = NGUIHelper.AddDialog(obj).GetComponent<MetaActionNode>();
			mShipActionNode.Visible = false;
            mShipActionNode.OnMove += OnActionNodeMove;
            mShipActionNode.OnTarget += OnActionNodeTarget;
            // When a fleet is already selected and already in space, the node and its fleet entity
            // are linked both ways right away, so a selection made before the load finished is not
            // lost.
            if (Lib.Core.Utils.Singleton<FleetManager>.Inst.CurrentSelectedFleet != null
                && Lib.Core.Utils.Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
            {
                MetaFleet metaFleet = GetEntityFromController(Lib.Core.Utils.Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet) as MetaFleet;
                if (metaFleet != null)
                {
                    mShipActionNode.OwnerEntity = metaFleet;
                    metaFleet.ActionNode = mShipActionNode;
                }
            }
			
		}

		/// <summary>
		/// The controller instance is read from the dialog package registered under the
		/// "MultiObjectSelect" tag, then initialised and hidden until MultiObjectSelect shows it.
		/// </summary>
		private void OnMultiSelectMenuLoaded(object obj)
		{
			DebugUtils.Assert(obj != null, "OnMultiSelectMenuLoaded: obj is null");
            
			DialogPackage dp = UIManager.Inst.GetDialogPackageWithTag("MultiObjectSelect");

			mMultiObjectSelectMenu = dp.Dialog as MultiObjectSelectController;

			mMultiObjectSelectMenu.Init();
			mMultiObjectSelectMenu.HideMenu();
		}

		/// <summary>
		/// Builds a fresh material from the TexturedColorSpriteTint template with _Cutoff set to
		/// 0.0 and returns it to InitGfx for the solar system viewport.
		/// </summary>
		private Material CreateSolarSystemMaterialTint()
		{
            Material mat = new Material(Gfx.Inst.GetMaterialTemplate("MaterialTemplates/TexturedColorSpriteTint"));

			DebugUtils.Assert(mat != null, "CreateSolarSystemMaterialTint: Material is null");

			mat.SetFloat("_Cutoff", 0.0f);

			return mat;
		}
        
        /// <summary>
        /// base.InitGfx runs first. Then all three entity layers share mGameRenderAction, and the
        /// view's named viewports are created in sequence.
        /// </summary>
        public override void InitGfx()
        {
            base.InitGfx();

			mBaseEntityLayer.RenderAction = mGameRenderAction;
			mResourceEntityLayer.RenderAction = mGameRenderAction;
            mBookmarkEntityLayer.RenderAction = mGameRenderAction;
			
			GfxQualitySettings qualitySettings = Gfx.Inst.QualitySettings;

            // Each viewport gets a name, the culling layer whose objects it draws and 1 as its
            // fourth argument. The "solarsystem" viewport is the exception: it passes
            // qualitySettings.ViewportRefreshHigh and the tint material from
            // CreateSolarSystemMaterialTint.
            mViewportBackgroundTop = CreateGameViewport(false, "bgtop", CullingLayer.GfxFx, 1, 0.0f, 0.0f);
            
            mViewportBackground3d = CreateGameViewport(false, "bg3d", CullingLayer.GfxSolarSystem, 1, 0.0f, 0.0f);

            mViewportBase = CreateGameViewport(false, "base", CullingLayer.GfxBuilding, 1, 0.0f, 0.0f);

            mViewportFXSB5lerp = CreateGameViewport(false, "fxsb5lerp", CullingLayer.GfxFx, 1, 0.0f, 0.0f);

            mViewportFXSB5add = CreateGameViewport(false, "fxsb5add", CullingLayer.GfxFx, 1, 0.0f, 0.0f);

            // ------------------------ Solar System ------------------------

			mViewportSolarSystemNeg1 = CreateGameViewport(false, "solarsystem-1", CullingLayer.GfxSolarSystem, 1, 0.0f, 0.0f);

			//Create the solar system viewport and then options for tinting it
			mViewportSolarSystem = CreateGameViewport(false, "solarsystem", CullingLayer.GfxSolarSystem, qualitySettings.ViewportRefreshHigh, 0.0f, 0.0f, CreateSolarSystemMaterialTint());

			mViewportSolarSystemAdd = CreateGameViewport(false, "solarsystemadd", CullingLayer.GfxSolarSystem, 1, 0.0f, 0.0f);

			mViewportSolarSystemPlus1 = CreateGameViewport(false, "solarsystem+1", CullingLayer.GfxSolarSystem, 1, 0.0f, 0.0f);

            // ------------------------ FX higher up ------------------------

            mViewportFXST5lerp = CreateGameViewport(false, "fxst5lerp", CullingLayer.GfxFx, 1, 0.0f, 0.0f);

            mViewportFXST5add = CreateGameViewport(false, "fxst5add", CullingLayer.GfxFx, 1, 0.0f, 0.0f);
            
            // ------------------------ Fleet ------------------------

            mViewportFleet = CreateGameViewport(false, "fleet", CullingLayer.GfxFleet, 1, 0.0f, 0.0f);

			mViewportFleetFxNeg1 = CreateGameViewport(false, "fleetfx-1", CullingLayer.GfxFx, 1, 0.0f, 0.0f);

            mViewportFleetFx = CreateGameViewport(false, "fleetfx", CullingLayer.GfxFx, 1, 0.0f, 0.0f);

            mViewportFleetFxPos1 = CreateGameViewport(false, "fleetfx+1", CullingLayer.GfxFx, 1, 0.0f, 0.0f);

            mViewportFleetFxPos1Add = CreateGameViewport(false, "fleetfx+1add", CullingLayer.GfxFx, 1, 0.0f, 0.0f);

            // ------------------------ FX over-fleets ------------------------

            mViewportFX0 = CreateGameViewport(false, "fx0", CullingLayer.GfxFx, 1, 0.0f, 0.0f);

            mViewportFXFlareAdd = CreateGameViewport(false, "fxflareadd", CullingLayer.GfxFx, 1, 0.0f, 0.0f);  
            
		}
        
        public override void DoneGfx()
        {
            base.DoneGfx();
        }

        /// <summary>
        /// Empties and detaches the three entity layers, then unhooks controller events. It is also
        /// subscribed to the controller's OnDisposed, so a disposed controller strips this view's
        /// entities.
        /// </summary>
        public override void Clear()
        {
            mBaseEntityLayer.RemoveAllChildren();
            mBaseEntityLayer.Unlink();
            
            mResourceEntityLayer.RemoveAllChildren();
            mResourceEntityLayer.Unlink();

            mBookmarkEntityLayer.RemoveAllChildren();
            mBookmarkEntityLayer.Unlink();

            ClearControllerEvents();
        }

        /// <summary>
        /// Empty here; called from Init right after RegisterToController, so subclasses can sync
        /// extra state once the controller is bound.
        /// </summary>
        protected virtual void UpdateController()
        {}

        /// <summary>
        /// The bookmark subscription goes on the base controller and happens even when no meta
        /// controller is bound. Each handler added here has a matching removal in
        /// ClearControllerEvents, and the two lists must stay in step.
        /// </summary>
        protected virtual void RegisterToController()
        {
            BaseController baseController = GetBaseController;
            if ( baseController != null )
            {
                baseController.OnNewBookmark += OnNewBookmarkController;
            }
            
            MetaController controller = GetMetaController;

            if (controller == null)
            {
                return;
            }

            controller.OnDisposed += Clear;
            controller.OnMetaViewReady += OnMetaConnectionReady;
            controller.OnNewObject += OnNewControllerObject;
            controller.OnInitialDataLoaded += OnControllerDataLoaded;
            controller.OnFleetControllerReady += OnFleetControllerReady;
            controller.OnMetaEscalationReady += OnMetaEscalationControllerReady;
            controller.OnWarp += HandleOnWarp;
            controller.OnWarpCancel += HandleOnWarpCancel;
        }

        /// <summary>
        /// Mirror of RegisterToController. Removing a handler that was never added is harmless for
        /// C# events, so calling this more than once, as Init and Clear both do, is allowed.
        /// </summary>
        protected virtual void ClearControllerEvents()
        {
            BaseController baseController = GetBaseController;
            if ( baseController != null )
            {
                baseController.OnNewBookmark -= OnNewBookmarkController;
            }
            
            MetaController controller = GetMetaController;
            if (controller == null)
            {
                return;
            }

            controller.OnDisposed -= Clear;
            controller.OnMetaViewReady -= OnMetaConnectionReady;
            controller.OnNewObject -= OnNewControllerObject;
            controller.OnInitialDataLoaded -= OnControllerDataLoaded;
            controller.OnFleetControllerReady -= OnFleetControllerReady;
            controller.OnMetaEscalationReady -= OnMetaEscalationControllerReady;
            controller.OnWarp -= HandleOnWarp;
            controller.OnWarpCancel -= HandleOnWarpCancel;
        }

        /// <summary>
        /// Replaces every occurrence of the prefix. For example "sector/fleet/x/params.prefab"
        /// becomes "GameAssets/Fleet/Prefabs/x/params.prefab".
        /// </summary>
        protected string GetParamsUrl(string url)
        {
            url = url.Replace("sector/fleet/", "GameAssets/Fleet/Prefabs/");
            return url;
        }

        /// <summary>
        /// The asset path is assembled from the controller's "type.rootPath" plus the descriptor
        /// suffix for its FleetDescriptorType. It is then prefix-rewritten, passed through the
        /// flagship override and remapped before the entity load starts.
        /// </summary>
        void OnFleetControllerReady( MetaFleetController obj )
        {
            string url;
            // A missing or empty root path means no entity is loaded for this fleet at all.
            if (obj.CurrentContext.TryGetValue("type.rootPath", out url) && !string.IsNullOrEmpty(url))
            {
                url = url + MetaFleetController.FleetDescriptorURLs[obj.FleetDescriptorType];

                url = GetParamsUrl(url);
                url = obj.GetFlagshipOverrideURL(url);

                // These three checks swap specific Sector flagship param paths for their
                // FleetFlagship equivalents; any other path passes through unchanged.
                if (url.Contains("GameAssets/Sector/FleetFlagship/jumper_1/params.prefab"))
                {
                    url = "GameAssets/FleetFlagship/jumper_1/params.prefab";
                }

                if (url.Contains("GameAssets/Sector/FleetFlagship/jumper_1/params_enemy.prefab"))
                {
                    url = "GameAssets/FleetFlagship/jumper_1/params_enemy.prefab";
                }
                
                if (url.Contains("GameAssets/Sector/FleetFlagship/alien_1/params.prefab"))
                {
                    url = "GameAssets/FleetFlagship/alien_1/params.prefab";
                }

                // Only while the static ForceSpecificFleet flag is set, fleets whose path is under
                // GameAssets/Fleet/Prefabs/ are swapped to the jumper flagship when
                // UnityEngine.Random.value falls below 0.8, which is roughly four fleets in five.
                if (ForceSpecificFleet && url.Contains("GameAssets/Fleet/Prefabs/") && UnityEngine.Random.value < 0.8f)
                {
                    url = "GameAssets/FleetFlagship/jumper_1/params.prefab";
                }
                
                string skin = string.Empty;
                // The load callback carries the controller, an empty skin and a child of
                // mViewDataLoaded for this url, or null when mViewDataLoaded is absent.
                // OnMetaInstanceLoaded disposes that child.
                EntityManager.Inst.LoadParams( url, Call<Lib.Engine.Entity.Entity>.Make(OnMetaInstanceLoaded, obj, skin, mViewDataLoaded==null ? null : mViewDataLoaded.CreateChildCall(url)), string.Empty);
            }
        }

        /// <summary>
        /// No entity is created for an escalation; it only gets a HUD dialog built with the
        /// controller and this view.
        /// </summary>
        void OnMetaEscalationControllerReady(MetaEscalationController ctrl)
        {
            UIManager.Inst.QueueDialog(
                new UIControllers.MetaEscalationHUD.InitData.MetaEscalationHUDInitData(ctrl, this)
            );
        }

        /// <summary>
        /// Special kinds are handled first and return early. Fleets and escalations are deferred
        /// until ready, comets depend on a feature flag, and INoVisualEntity objects get nothing.
        /// Everything else resolves a descriptor url and skin, and the blocks below may rewrite
        /// both before the entity load starts.
        /// </summary>
        protected virtual void OnNewControllerObject( MetaObjectController obj )
        {
            // A fleet that is not ready yet is skipped here and picked up later when the
            // controller raises OnFleetControllerReady.
            if (obj is MetaFleetController)
            {
                MetaFleetController controller = (MetaFleetController) obj;
                if (controller.FleetControllerReady)
                {
                    OnFleetControllerReady(controller);
                }
                return;
            }

            // filter out comet unless its feature is enabled
            if (obj is PlanetCometController && !RootView.Inst.IsFeatureEnabled("blood_amber_comet"))
            {
                return;
            }

            // Same pattern as fleets: the HUD opens now if the controller is ready, otherwise when
            // OnMetaEscalationReady fires.
            if (obj is MetaEscalationController)
            {
                MetaEscalationController controller = (MetaEscalationController)obj;
                if (controller.IsReady)
                {
                    OnMetaEscalationControllerReady(controller);
                }
                return;
            }

            if (obj is INoVisualEntity)
            {
                return;
            }

            DebugUtils.Assert(obj != null, "Attempt to create a null meta object");
            DebugUtils.Assert(!obj.IsDisposed, "Meta object has already been disposed");
            DebugUtils.Assert(obj.CurrentContext != null, "Meta object context is null: ", obj.FullContextStr);

            // Non-hull objects use "type.descriptor" directly. Hulls append "/descriptor.txt" to
            // "type.metadescriptor", and a null left side gives just "/descriptor.txt", so the
            // null check below only applies to the non-hull branch.
            string url = null;
            if (obj.Kind != "Hull")
            {
                url = obj.CurrentContext["type.descriptor"] as string;
            }
            else
            {
                url = (obj.CurrentContext["type.metadescriptor"] as string) + "/descriptor.txt";
            }

            // Logged both locally and remotely, and no entity is created for the object.
            if ( url == null)
            {
                log.Error("Cannot find descriptor for: ", obj.Id, "(", obj.Kind, ")(", obj.GetType().Name, ")");
                log.Remote("ERROR.MetaView.OnNewControllerObject", "Unable to find meta descriptor for Kind: ", obj.Kind,", Type: ", obj.GetType().Name);
                return;
            }
         
            string skin = string.Empty;

            // Planet, sun, comet, gate, black market, asteroid, base and rift come from the
            // controller's type. General store, artifact and complex are recognised only by
            // substrings in the descriptor url.
            bool isSun = obj is SectorStarController;
            bool isPlanet = obj is SectorPlanetController;
            bool isComet = obj is PlanetCometController;
            bool isGate = obj is SectorWarpGateController;
            bool isBlackMarket = obj is PlanetBlackMarketController;
            bool isGeneralStore = url.Contains("generalstore");
            bool isArtifact = url.Contains("artifact");
            bool isComplex = url.Contains("complex");
            bool isStellarAsteroid = obj is PlanetAsteroidController;
            bool isBase = obj is PlanetBaseController;
            bool isRift = obj is SectorRiftController;

            // The skin starts from the object's "type.type" context value. Kinds that need a
            // different skin, or none, overwrite tmpSkin in their own block.
            if (isPlanet || isSun || isComet || isGate || isBlackMarket || isGeneralStore || isArtifact || isComplex || isStellarAsteroid || isBase || isRift)
            {
                string tmpSkin = obj.CurrentContext["type.type"] as string;

                // Each base descriptor maps to one of five fixed PlanetBases prefabs by substring.
                // If a url matched several, the last matching check would win.
                if (isBase)
                { 
                    if (url.Contains("base01"))
                    {
                        url = "GameAssets/MetaObjects/Prefabs/PlanetBases/Base01/params.prefab";
                    }
                    if (url.Contains("base02"))
                    {
                        url = "GameAssets/MetaObjects/Prefabs/PlanetBases/Base02/params.prefab";
                    }
                    if (url.Contains("base03"))
                    {
                        url = "GameAssets/MetaObjects/Prefabs/PlanetBases/Base03/params.prefab";
                    }
                    if (url.Contains("base04"))
                    {
                        url = "GameAssets/MetaObjects/Prefabs/PlanetBases/Base04/params.prefab";
                    }
                    if (url.Contains("base05"))
                    {
                        url = "GameAssets/MetaObjects/Prefabs/PlanetBases/Base05/params.prefab";
                    }

                    tmpSkin = string.Empty;
                }
                // This block runs after the base block, so a url that is both a base and contains
                // "complex" ends up with the Complex prefab.
                if (isComplex)
                {
                    url = "GameAssets/MetaObjects/Prefabs/Complex/params.prefab";
                    tmpSkin = string.Empty;
                }

                // Only the skin varies between asteroids. For example, a descriptor containing
                // "asteroid12" gets the skin "OreMedium" and then the shared Asteroid prefab. If
                // none of the nine substrings match, the "type.type" skin is kept.
                if (isStellarAsteroid)
                {                   
                    if (url.Contains("asteroid01"))
                    {
                        tmpSkin = "StellarSmall";
                    }
                    if (url.Contains("asteroid11"))
                    {
                        tmpSkin = "StellarMedium";
                    }
                    if (url.Contains("asteroid21"))
                    {
                        tmpSkin = "StellarLarge";
                    }
                    if (url.Contains("asteroid02"))
                    {
                        tmpSkin = "OreSmall";
                    }
                    if (url.Contains("asteroid12"))
                    {
                        tmpSkin = "OreMedium";
                    }
                    if (url.Contains("asteroid22"))
                    {
                        tmpSkin = "OreLarge";
                    }
                    if (url.Contains("asteroid04"))
                    {
                        tmpSkin = "AntimatterSmall";
                    }
                    if (url.Contains("asteroid14"))
                    {
                        tmpSkin = "AntimatterMedium";
                    }
                    if (url.Contains("asteroid24"))
                    {
                        tmpSkin = "AntimatterLarge";
                    }

                    url = "GameAssets/MetaObjects/Prefabs/Asteroid/params.prefab";
                }
                if (isArtifact)
                {
                    url = "GameAssets/MetaObjects/Prefabs/Artifact/params.prefab";
                    tmpSkin = string.Empty;
                }
                if (isComet)
                {
                    url = "GameAssets/MetaObjects/Prefabs/SectorComet/params.prefab";
                    tmpSkin = "Comet01";
                }
                // Planets and suns change prefab but keep the "type.type" skin read above.
                if (isPlanet)
                {
                    url = "GameAssets/MetaObjects/Prefabs/SectorPlanet/params.prefab";
                }
                if (isSun)
                {
                    url = "GameAssets/MetaObjects/Prefabs/SectorSun/params.prefab";
                }
                // Gates whose context-menu tag is "AlienWarpGate" get their own prefab; all other
                // gates use the standard Warpgate prefab.
                if (isGate)
                {
                    if (((SectorWarpGateController)obj).GetContextMenuTag() == "AlienWarpGate")
                    {
                        url = "GameAssets/MetaObjects/Prefabs/AlienWarpGate/params.prefab";
                    }
                    else
                    {
                        url = "GameAssets/MetaObjects/Prefabs/Warpgate/params.prefab";
                    }
                    tmpSkin = string.Empty;
                }
                if (isBlackMarket)
                {
                    url = "GameAssets/MetaObjects/Prefabs/Blackmarket/params.prefab";
                    tmpSkin = string.Empty;
                }
                if (isGeneralStore)
                {
                    url = "GameAssets/MetaObjects/Prefabs/GeneralStore/params.prefab";
                    tmpSkin = string.Empty;
                }
                if (isRift)
                {
                    url = "GameAssets/MetaObjects/Prefabs/Rift/params.prefab";
                    tmpSkin = string.Empty;
                }

                skin = tmpSkin;
            }

            // An empty url ends the method without loading. Objects outside the listed kinds load
            // straight from their original descriptor with an empty skin.
            if (!string.IsNullOrEmpty(url))
            {
                EntityManager.Inst.LoadParams(url, Call<Lib.Engine.Entity.Entity>.Make(OnMetaInstanceLoaded, obj, skin, mViewDataLoaded==null ? null : mViewDataLoaded.CreateChildCall(url)), string.Empty);
            }
        }

        /// <summary>
        /// Bookmarks from other maps are ignored. All bookmarks share one prefab and an empty skin,
        /// and are routed into the bookmark container by OnMetaInstanceLoaded.
        /// </summary>
        protected virtual void OnNewBookmarkController(BookmarkController controller)
        {
            if ( controller.MapId != MapId )
            {
                return;
            }

            string url = "GameAssets/MetaObjects/Prefabs/Bookmark/params.prefab";
            string skin = string.Empty;
            EntityManager.Inst.LoadParams(url, Call<Lib.Engine.Entity.Entity>.Make(OnMetaInstanceLoaded, controller, skin, mViewDataLoaded == null ? null : mViewDataLoaded.CreateChildCall(url)), string.Empty);
        }

        /// <summary>
        /// Final step for every map entity, bookmark and fleet load. It names the entity after its
        /// controller and applies the skin. MetaObjects are tied to the view and controller. The
        /// entity is then parented into the right container, initialised, and tracked for the
        /// loading screen if it is a Visual.
        /// </summary>
        protected virtual void OnMetaInstanceLoaded(Lib.Engine.Entity.Entity entity, ObjectController controller, string skin, MultiStageCallback callback)
        {
            // Disposed first so the child callback is released on every path, including the early
            // return below when the view or controller died during the load.
            Disposable.SafeDispose(ref callback);
                
            if( IsDisposed || controller.IsDisposed )
            {
                return;
            }

            // Give it an identity
            entity.Id = controller.Id;

            if (entity is Lib.Engine.Entity.Visual)
            {
                (entity as Lib.Engine.Entity.Visual).Skin = skin;
            }

            // SetView must precede InitController so the object can reach this view while binding
            // to its controller.
            if (entity is MetaObject)
            {
                MetaObject metaEntity = entity as MetaObject;
                metaEntity.SetView(this);

				metaEntity.InitController(controller);
                // Star entities always start in the "yellow" state.
                if (metaEntity is MetaStar)
                {
                    metaEntity.SetState("yellow");
                }
            }

            entity.ContextStr = controller.FullContextStr;

            // The controller type is checked before the entity type, so a fleet controller always
            // lands in the fleet container whatever its entity class.
            if (controller is MetaFleetController)
			{
                mFleetEntityContainer.AddChild(entity);
            }
            else if (entity is MetaBookmark)
            {
                mBookmarkEntityContainer.AddChild(entity);
            }
            else
            {
                mMetaObjectEntityContainer.AddChild(entity);
			}
            // Init runs only after the entity has a parent and its id, skin and context string are
            // set.
            entity.Init();

            // Every Visual is tracked so IsLoaded can hold the loading screen until it has a
            // display.
            if ( entity is Lib.Engine.Entity.Visual )
			{
                mLoadingVisuals.Add(entity as Lib.Engine.Entity.Visual);      // track entities that can be considered to be loading screen data
            }
		}

        protected virtual void OnMetaConnectionReady(Rect rect)
        {
        }

        /// <summary>
        /// After the base handling, the HUD location shows the map id as text and the audio mixer
        /// re-evaluates its peace state.
        /// </summary>
        protected override void OnControllerDataLoaded()
        {
            base.OnControllerDataLoaded();

            RootView.Inst.HudController.SetLocation(MapId.ToString());
            AudioStateMixer.Inst.RefreshPeaceState();
        }
        
        /// <summary>
        /// Identity here. Subclasses can override this pair to convert between internal game
        /// coordinates and what the player sees; UpdatePosText and BookmarkObjectAt go through
        /// ToUserCoords.
        /// </summary>
        public virtual Vector2 FromUserCoords(Vector2 userCoord)
        {
            return userCoord;
        }
        
        public virtual Vector2 ToUserCoords(Vector2 userCoord)
        {
            return userCoord;
        }

		public void OnBackgroundRelease()
		{

		}

        /// <summary>
        /// A fleet already in space gets a move order to the truncated target, for example (12.9,
        /// 40.2) becomes (12, 40). A selected fleet not yet in space is launched and moved instead.
        /// With no selection nothing happens.
        /// </summary>
        private void OnActionNodeMove(Vector2 targetPosition)
        {
            if (FleetManager.Inst.CurrentSelectedFleet != null && FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null )
            {
                RootView.Inst.SectorComms.MoveMeta(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId,
                                                     FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id, (int)targetPosition.x, (int)targetPosition.y, MapId.ToString());
            }
            else if (FleetManager.Inst.CurrentSelectedFleet != null)
            {
                FleetManager.Inst.LaunchAndMoveFleet(targetPosition);
            }
        }

        /// <summary>
        /// Dead targets and entities whose controller is gone are ignored. Otherwise the context
        /// menu is pointed at the target and its primary interaction is tried, and when that
        /// returns false the view falls back to a Move order.
        /// </summary>
        public void OnActionNodeTarget(Lib.Engine.Entity.Entity targetEntity)
        {
            if (Disposable.IsAlive(targetEntity))
            {
                if( targetEntity is ControlledEntity && Disposable.IsAlive(((ControlledEntity)targetEntity).Controller) )
                {
                    if (targetEntity is MetaBase)
                    {
                        (targetEntity as MetaBase).UpdateLeaderboardScoreContext();
                    }
                    // The context menu controller is replaced only when it targets something else,
                    // so repeated taps on the same entity keep the current menu.
                    if( !RootView.Inst.ContextMenu.IsCurrentContextTarget(((ControlledEntity)targetEntity).Controller) )
                    {
                        RootView.Inst.SetContextMenuController (((ControlledEntity)targetEntity).Controller);
                    }

                    // The fallback clears the node's tracking entity and issues Move for any
                    // MetaObject except markets. Other entity types are only reported remotely.
                    if ( !RootView.Inst.ContextMenu.PerformPrimaryInteraction() )
                    {
                        mShipActionNode.TrackingEntity = null;
                        if (targetEntity is MetaObject)
                        {
                            if (!(targetEntity is MetaMarket))
                            {
                                OnContextMenuClick(((MetaObject)(targetEntity)).GetMetaObjectController, ContextMenuController.ContextButton.Move);
                            }
                        }
                        else
                        {
                            log.Remote("ERROR.MetaView.OnActionNodeTarget", "targetEntity is invalid type: ", targetEntity.GetType().FullName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The owner is cast to MetaFleet, so OwnerEntity is expected to be a fleet. The owner
        /// keeps its reference in OwnerEntity; only the fleet's back-link and the visibility are
        /// cleared.
        /// </summary>
        public void ClearActionNode()
        {
            if (mShipActionNode == null)
            {
                return;
            }

            if (mShipActionNode.OwnerEntity != null)
            {
                ((MetaFleet)mShipActionNode.OwnerEntity).ActionNode = null;
            }

			mShipActionNode.Visible = false;
        }

        /// <summary>
        /// Hides the node only when it belongs to this fleet and the player is not dragging it or
        /// holding it in the active state, so an ongoing gesture is not interrupted.
        /// </summary>
        public void HideFleetActionNode(MetaFleet fleet)
        {
            if( mShipActionNode == null )
            {
                return;
            }
            if (mShipActionNode.OwnerEntity == fleet &&
                mShipActionNode.InputState != MetaActionNode.INPUT_STATE.Dragging &&
                mShipActionNode.InputState != MetaActionNode.INPUT_STATE.Active)
            {
                mShipActionNode.Visible = false;
            }
        }

        /// <summary>
        /// When ownership changes, ClearActionNode first drops the previous fleet's back-link.
        /// Unlike OnFleetSelected, this does not set the new fleet's ActionNode.
        /// </summary>
        public void ShowFleetActionNode(MetaFleet fleet)
        {
            if (mShipActionNode == null)
            {
                return;
            }
            if (mShipActionNode.OwnerEntity != fleet)
            {
                ClearActionNode();
                mShipActionNode.OwnerEntity = fleet;
            }

            mShipActionNode.Visible = true;
        }

        /// <summary>
        /// Links node and fleet in both directions. A null fleet leaves the node without an owner
        /// and with no fleet pointing at it.
        /// </summary>
        public void OnFleetSelected(MetaFleet fleet)
        {
            if (mShipActionNode != null)
			{
                ClearActionNode();
                mShipActionNode.OwnerEntity = fleet;
                if (fleet != null)
                {
                    fleet.ActionNode = mShipActionNode;
                }
            }
        }

        /// <summary>
        /// Returns false when a full-screen dialog is open or when a pending escort consumes the
        /// selection; otherwise the entity becomes SelectedEntity and true lets the caller show the
        /// menu.
        /// </summary>
        public bool OnNewContextMenuTarget(MetaObject obj)
        {
            if (Lib.Core.Utils.Singleton<UIManager>.Inst.IsFullScreenDialogOpen())
            {
                return false;
            }
            SelectedEntity = obj;
            
            // Braceless nesting: the else belongs to the ownership test. Fleets and bases owned by
            // the player or their alliance play "uiselectbase", other fleets and bases play
            // "uiselectenemy", and other objects play nothing.
            if (obj is MetaFleet || obj is MetaBase)
                if (obj.GetMetaObjectController.PlayerId == Config.Inst.USER_ID || obj.GetMetaObjectController.AllianceId == RootView.Inst.AllianceControl.AllianceId)
                {
                    Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectbase"));
                }
                else
                {
                    Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectenemy"));
                }
            // With a fleet selected, the controller refreshes the level-difference and
            // valid-target context values between that fleet and the clicked object before the
            // menu reads them.
            if (obj is MetaFleet || obj is MetaBase)
            {
                if (FleetManager.Inst.CurrentSelectedFleet != null)
                {
                    GetMetaController.UpdateLevelDiffContextState(FleetManager.Inst.CurrentSelectedFleet, obj.GetMetaObjectController);
                    GetMetaController.UpdateValidTargetContextState(FleetManager.Inst.CurrentSelectedFleet, obj.GetMetaObjectController);
                }
            }

            // Set by the Escort button when the player picked their own fleet; the next object
            // clicked is handed to ProcessPendingEscort instead of opening a menu.
            if (FleetManager.Inst.HasPendingEscort)
            {
                FleetManager.Inst.ProcessPendingEscort(obj.GetMetaObjectController);
                return false;
            }

			return true;
		}

		/// <summary>
		/// The press position is converted into game coordinates, and MetaObjects within
		/// InputManager's hit distance are gathered around it. The pick list opens only when more
		/// than one is found, which lets the player choose among overlapping objects.
		/// </summary>
		public bool MultiObjectSelect()
		{
			Vector2 click2dClientAbs = Lib.Core.Utils.Singleton<InputManager>.Inst.AbsoluteDownPosition;
			Vector2 pos = Vector2.zero;
			ScreenToGamePos(click2dClientAbs.x, click2dClientAbs.y, RootView.Inst.CurrentView.ScrollCamera.GetComponent<Camera>(), out pos.x, out pos.y);

			List<Lib.Engine.Entity.Entity> objects = RootEntity.FindAllInArea(pos, InputManager.Inst.MetaHitDistInches, typeof(MetaObject), 6);

			// While the list is shown, NGUI input is set active, so the clicks go to the menu
			// rather than the map.
			if (objects.Count > 1)
			{
				Lib.Core.Utils.Singleton<InputManager>.Inst.NGUIInput = InputManager.NGUI_STATE.Active;
				mMultiObjectSelectMenu.PopulateList(objects);
				mMultiObjectSelectMenu.ShowMenu(pos, click2dClientAbs);
				
				return true;
			}
			return false;
		}

		/// <summary>
		/// Any open multi-select menu is hidden first. A plain Select that was not a drag opens the
		/// empty-space menu, and AltSelect issues a direct order. Other actions, or any action
		/// while a full-screen dialog is open, go to the base class.
		/// </summary>
		public override bool OnEmptySpaceAction(int action)
		{
			if (!Lib.Core.Utils.Singleton<UIManager>.Inst.IsFullScreenDialogOpen() )
			{
				if (mMultiObjectSelectMenu != null && mMultiObjectSelectMenu.Visible)
				{
					mMultiObjectSelectMenu.HideMenu();
				}
				if (this.IsEmptySpaceClick(action))
				{
					return this.EmptySpaceClick(Lib.Core.Utils.Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
				}
				if (IsEmptySpaceDefault(action))
				{
					return this.DefaultEmptySpaceClick(Lib.Core.Utils.Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
				}
			}

			return base.OnEmptySpaceAction(action);
		}
		
		private bool IsEmptySpaceDefault(int action)
		{
			return action == (int)InputManager.GameInputAction.AltSelect;
		}

		/// <summary>
		/// Returns false only when no fleet is selected. Once a fleet is selected it returns true
		/// even if the alien-sector check or fleet availability stops any order from being sent.
		/// </summary>
		public bool DefaultEmptySpaceClick(Vector2 screenPosition)
		{
			Lib.Core.Utils.Singleton<InputManager>.Inst.LastProcessedAction = "DefaultEmptySpaceClick";

			RootView.Inst.ContextMenu.Hide();
            if (FleetManager.Inst.CurrentSelectedFleet != null)
            {
                float x, y;
                // Uses Camera.main for the world point, whereas EmptySpaceClick uses mGameCamera.
                // FromDisplayPos then turns display and screen coordinates into game coordinates.
                Vector2 wps = Camera.main.ScreenToWorldPoint(screenPosition);
                FromDisplayPos(wps.x, wps.y, screenPosition.x, screenPosition.y, out x, out y);
                Vector2 pos = new Vector2(x, y);

                bool inBounds = IsInBounds(pos);

                // Clicking outside a planet map's bounds with a fleet selected means "leave the
                // planet" rather than move.
                if (!inBounds && this is PlanetView)
                {
                    OnContextMenuClick(FleetManager.Inst.CurrentSelectedFleet, ContextMenuController.ContextButton.Leave_Planet);
                }
                else if (!RootView.IsAlienSector(MapId) || (RootView.IsAlienSector(MapId) && FleetManager.Inst.CurrentSelectedFleet.MapID == MapId) || (RootView.IsAlienSector(MapId) && FleetManager.Inst.CurrentSelectedFleet.MapID != MapId && Context.Root.GetValueOrElse("/instances.base.BaseEncounterEvent.warpGateCloseCounter.rem", 0) > 0))
                {
                    // Reached when the map is not an alien sector, or the fleet is already on this
                    // map, or the warp-gate close counter in the root context is above 0. The Move
                    // case and AcceptAttack use the same three-way test.
                    if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null)
                    {
                        if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet.IsAvailableForInteraction())
                        {
                            RootView.Inst.SectorComms.MoveMeta(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId,
                                FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id, (int)pos.x, (int)pos.y, MapId.ToString());

                            // The node is shown at the destination only when the fleet's home base
                            // MetaId matches this map.
                            if (FleetManager.Inst.CurrentSelectedFleet.BaseFleet.MetaId == MapId && mShipActionNode != null)
                            {
                                mShipActionNode.SetWorldPosition(pos, true);
                                mShipActionNode.Visible = true;
                            }
                        }
                    }
                    else
                    {
                        FleetManager.Inst.LaunchAndMoveFleet(pos);
                    }
                }
                return true;
            }

			return false;
		}

		private bool IsEmptySpaceClick(int action)
		{
			return action == (int)InputManager.GameInputAction.Select && !Lib.Core.Utils.Singleton<InputManager>.Inst.HasBeenDragged();
		}
        
        /// <summary>
        /// Always returns true and always clears SelectedEntity and any pending escort. In-bounds
        /// clicks open the "EmptySpace" menu, and out-of-bounds clicks open the planet or sector
        /// out-of-bounds menu depending on the view type.
        /// </summary>
        public bool EmptySpaceClick(Vector2 screenPosition)
        {
			Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectobject"));

			Lib.Core.Utils.Singleton<InputManager>.Inst.LastProcessedAction = "EmptySpaceClick";
            float x, y;
            Vector2 wps = mGameCamera.ScreenToWorldPoint(screenPosition);
            FromDisplayPos(wps.x, wps.y, screenPosition.x, screenPosition.y, out x, out y);
            Vector2 pos = new Vector2(x, y);

            SelectedEntity = null;
            if (IsInBounds(pos))
            {
                if (FleetManager.Inst.CurrentSelectedFleet != null && FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null && FleetManager.Inst.CurrentSelectedFleet.MetaFleet.IsAvailableForInteraction())
                {
                    RootView.Inst.SpawnCustomContextMenu("EmptySpace", "normal", string.Empty,pos);
                    // Only in a sector view, and only for a selected in-space fleet whose context
                    // reports the jumpBoost ability, is the root context value
                    // "meta.contextMenu.canJump" recomputed.
                    if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet.CurrentContext.GetValueOrElse("abilityCompRedirect.abilities.jumpBoost.hasAbility", 0) == 1 && this is SectorView)
                    {                                     
                        
                        if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.IsSectorMap)
                        {
                            float dist = Vector2.Distance(RootView.Inst.ContextMenu.ContextMenuTargetPoint, FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Pos);                        
                            float range = FleetManager.Inst.CurrentSelectedFleet.MetaFleet.CurrentContext.GetValueOrElse("abilityCompRedirect.jumpBoost_minJumpRange", 0f);

                            // The target must lie strictly beyond the minimum jump range. For
                            // example, range 200 and a target 250 away give canJump = 1, while
                            // exactly 200 gives 0.
                            Context.Root["meta.contextMenu.canJump"] = dist > range ? 1 : 0;
                        }
                        else
                        {
                            Context.Root["meta.contextMenu.canJump"] = 0;
                        }
                    }
                }
                else if (FleetManager.Inst.CurrentSelectedFleet != null && FleetManager.Inst.CurrentSelectedFleet.MetaFleet == null)
                {
                    RootView.Inst.SpawnCustomContextMenu("EmptySpace", "normal",string.Empty, pos);
                }
                else
                {
                    RootView.Inst.SpawnCustomContextMenu("EmptySpace", "normal", string.Empty,pos);
                }
            }
            else if (this is PlanetView)
            {
                RootView.Inst.SpawnCustomContextMenu("OutOfBounds_Planet", "normal",string.Empty, pos);
            }
            else
            {
                RootView.Inst.SpawnCustomContextMenu("OutOfBounds_Sector", "normal", string.Empty,pos);
            }

            FleetManager.Inst.HasPendingEscort = false;

            return true;
        }
        
        /// <summary>
        /// Searches the objects of RootView's current controller, which may differ from this view's
        /// controller, and returns the first base whose PlayerId matches, or null.
        /// </summary>
        public PlanetBaseController FindPlanetByPlayerId(string id)
        {
            IEnumerable<PlanetBaseController> planets = RootView.Inst.CurrentController.FindAllObjectsOf<PlanetBaseController>();
            foreach (PlanetBaseController planet in planets)
            {
                if (planet.PlayerId == id)
                {
                    return planet;
                }
            }
            return null;
        }

        /// <summary>
        /// Keys are exact distances, so two bases at the same distance keep only the one visited
        /// last. The origin base itself is included at distance 0 whenever maxDist is above 0. An
        /// unknown player id returns an empty dictionary.
        /// </summary>
        public Dictionary<float, PlanetBaseController> FindBasesClosestToBase(string id, float maxDist)
        {
            Dictionary<float, PlanetBaseController> dict = new Dictionary<float, PlanetBaseController>();
            PlanetBaseController otherBase = FindPlanetByPlayerId(id);
            if (otherBase != null)
            {
                IEnumerable<PlanetBaseController> planets = RootView.Inst.CurrentController.FindAllObjectsOf<PlanetBaseController>();
                foreach (PlanetBaseController planet in planets)
                {
                    
                    float dist = Vector2.Distance(planet.Pos, otherBase.Pos);
                    
                    if (dist < maxDist)
                    {
                        dict[dist] = planet;
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Returns what follows the first occurrence of s plus one separator character. For
        /// example, with s = "resources" and msg "42 rsp resources {...}", the index 7 + 9 + 1 = 17
        /// points at "{".
        /// </summary>
        private string getAfter(string s, string msg)
        {
            return msg.Substring(msg.IndexOf(s) + s.Length + 1);
        }


        /// <summary>
        /// Acts on messages shaped "playerId rsp resources json". It hands the parsed "data" entry
        /// to that player's base and refreshes the context menu's scan result.
        /// </summary>
        public void DispatchBProxy(string msg)
        {
            // Limiting the split to four parts keeps any spaces inside the JSON payload in the
            // last part.
            string[] parts = msg.Split(new char[] { ' ' }, 4);
            if(parts.Length >= 4)
            {
                if(parts[1] == "rsp")
                {
                    if(parts[2] == "resources")
                    {
                        PlanetBaseController baseController = FindPlanetByPlayerId(parts[0]);
                        if(baseController!=null)
                        {
                            // Scan responses for a base the context menu no longer targets are
                            // ignored.
                            if(RootView.Inst.ContextMenu.CurrentContextTarget() == baseController)
                            {
                                string data = getAfter(parts[2], msg);
                                Dictionary<string, object> d1 = MiniJSON.Json.Deserialize(data) as Dictionary<string, object>;
                                baseController.OnScanResourceResponse(d1["data"]);
                                RootView.Inst.ContextMenu.OnScanResult();
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Dispatch point for every context-menu button. Most orders follow one pattern: a selected
        /// fleet already in space sends the command through SectorComms with its own map id, and a
        /// selected fleet not yet in space goes through a FleetManager launch-and-act call.
        /// </summary>
        public override void OnContextMenuClick(ObjectController targetController, ContextMenuController.ContextButton type)
        {
            log.Info("Context Menu Click: ", type, ", Target: ", (targetController == null ? "null" : (targetController.GetType().Name)), ", TargetID: ", targetController == null ? "null" : targetController.Id);
            switch (type)
            {
                case ContextMenuController.ContextButton.Add_Bookmark:

                    // Without a target, the menu's point in game coordinates goes to display
                    // coordinates and then to a screen point through Camera.main, because
                    // BookmarkObjectAt expects a screen location.
                    if (targetController == null)
                    {
                        float x, y;
                        Vector2 tartgetPoint = RootView.Inst.GetContextMenuTargetPoint();
                        ToDisplayPos(tartgetPoint.x, tartgetPoint.y, out x, out y);
                        tartgetPoint = Camera.main.WorldToScreenPoint(new Vector2(x, y));

                        BookmarkObjectAt(tartgetPoint);
                    }
                    else
                    {
                        BookmarkObject(GetEntityFromController(targetController));
                    }

                    break;

                // Both branches play the same leave-planet voice line; they differ only in whether
                // the fleet is already in space.
                case ContextMenuController.ContextButton.Leave_Planet:
                    if (FleetManager.Inst.CurrentSelectedFleet != null)
                    {
                        if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null)
                        {
                            RootView.Inst.SectorComms.WarpOut(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id);
                            Lib.Core.Utils.Singleton<VoiceActor>.Inst.Play(FleetManager.Inst.CurrentSelectedFleet.VoiceActor, "vofleetplanetleave", FleetManager.Inst.CurrentSelectedFleet);
                        }
                        else
                        {
                            FleetManager.Inst.LaunchAndWarpOut();
                            Lib.Core.Utils.Singleton<VoiceActor>.Inst.Play(FleetManager.Inst.CurrentSelectedFleet.VoiceActor, "vofleetplanetleave", FleetManager.Inst.CurrentSelectedFleet);
                        }
                    }

                    break;

                // Opens the planet's own map, and only when the planet's context holds a "mapId".
                case ContextMenuController.ContextButton.View_Planet:
                    if (targetController is SectorPlanetController)
                    {
                        int mapId = -1;
                        if (targetController.CurrentContext.TryGetValue("mapId", out mapId))
                        {
                            RootView.Inst.RequestMetaView(mapId, null);
                        }
                    }
                    break;

                // A gate opens its "mapId", falling back to "staticMapId", with
                // LocateWarpGateWorker for the current map as the fallback worker. With no target,
                // the view goes to the sector that contains this map and uses LocatePlanetWorker.
                case ContextMenuController.ContextButton.View_Sector:
                    if (targetController is SectorWarpGateController)
                    {
                        int mapId = -1;
                        if (targetController.CurrentContext.TryGetValue("mapId", out mapId) || targetController.CurrentContext.TryGetValue("staticMapId", out mapId))
                        {
                            RootView.Inst.RequestMetaView(mapId, ViewSwitchWorkerUtils.CreateDefaultFallback(new LocateWarpGateWorker(MapId, false), 5f));
                        }
                    }
                    else if (targetController == null)
                    {
                        RootView.Inst.RequestMetaView(MetaUtils.GetSectorMap(MapId), ViewSwitchWorkerUtils.CreateDefaultFallback(new LocatePlanetWorker(MapId), 5f));
                    }
                    break;

                case ContextMenuController.ContextButton.View:
                case ContextMenuController.ContextButton.Join:
                    // We want to view this clicked on object since it may have vanished or changed due to server authority
                    if (targetController is MetaFleetController || targetController is PlanetBaseController)
                    {                        
                        MetaObjectController tgo = (targetController as MetaObjectController);

                        // The player's own base, when its menu state is not "battle", opens the
                        // base view instead of a battle.
                        if (tgo.IsOwnedByLocalPlayer && tgo is PlanetBaseController && tgo.GetCurrentContextMenuState() != "battle")
                        {
                            RootView.Inst.RequestBaseView(null);
                        }
                        else
                        {
                            string battleServerId = tgo.BattleServerID;
                            bool invade = false;
                            bool join = true;

                            // If the player already has a battle object involved with the target,
                            // its server id is used and join becomes false. Invade is set when
                            // that object is a base. For a fleet, a BattleEnd event is raised and
                            // its fleet id is kept for the init params.
                            MetaObjectController ctrl = GetMetaController.GetFirstPlayerBattleObject(tgo);
                            string missionFleetId = string.Empty;

                            if (ctrl != null)
                            {
                                battleServerId = ctrl.BattleServerID;
                                invade = ctrl is PlanetBaseController;
                                join = false;
                                if (!invade)
                                {
                                    MetaFleetController fleetCtrl = ctrl as MetaFleetController;
                                    GameEventManager.Inst.BattleEnd(fleetCtrl.FleetId.ToString());
                                    missionFleetId = fleetCtrl.FleetId.ToString();
                                }
                            }

							// Stored on RootView so the next meta view can be set up with this map
							// and, when set, the mission fleet id.
							MetaInitParams mmetaInitParams = new MetaInitParams
							{
								MapId = MapId,
								ViewFleetId = missionFleetId
							};

							// Preload this for new map changes;
							RootView.Inst.MetaInitParams = mmetaInitParams;

                            // Without a battle server id no combat view is requested. The
                            // base-battle flag only changes whether the fourth argument passed is
                            // true.
                            if (!string.IsNullOrEmpty(battleServerId))
                            {
                                if (tgo.IsBaseBattle == 1)
                                {
                                    RootView.Inst.RequestCombatView(battleServerId, tgo.ChatCoordinateString, join, true, false, invade,false,ViewSwitchWorkerUtils.CreateDefaultFallback(new FindTargetPositionWorker(tgo.Pos,false),5f),0);
                                }
                                else
                                {
                                    RootView.Inst.RequestCombatView(battleServerId, tgo.ChatCoordinateString, join, false, false, false,false ,ViewSwitchWorkerUtils.CreateDefaultFallback(new FindTargetPositionWorker(tgo.Pos, false), 5f), 0);
                                }
                            }
                        }
                    }
                    break;
                
                case ContextMenuController.ContextButton.Move:
                    // The move target is the controller's position for map objects and bookmarks,
                    // and the context menu's point for any other target or no target at all.
                    Vector2 metaObjectTarget = Vector2.zero;
					if (targetController != null)
					{
                        if( targetController is MetaObjectController )
                        {
                            metaObjectTarget = ((MetaObjectController)targetController).Pos;
                        }
                        else if( targetController is BookmarkController )
                        {
                            metaObjectTarget = ((BookmarkController)targetController).Pos;
                        }
                        else
                        {
                            metaObjectTarget = RootView.Inst.GetContextMenuTargetPoint();
                        }
					}
					else
					{
						metaObjectTarget = RootView.Inst.GetContextMenuTargetPoint();
					}
                    if (FleetManager.Inst.CurrentSelectedFleet != null)
                    {
                        if (!RootView.IsAlienSector(MapId) || (RootView.IsAlienSector(MapId) && FleetManager.Inst.CurrentSelectedFleet.MapID == MapId) || (RootView.IsAlienSector(MapId) && FleetManager.Inst.CurrentSelectedFleet.MapID != MapId && Context.Root.GetValueOrElse("/instances.base.BaseEncounterEvent.warpGateCloseCounter.rem", 0) > 0))
                        {
                            if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null)
                            {
                                RootView.Inst.SectorComms.MoveMeta(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId,
                                    FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id, (int) metaObjectTarget.x, (int) metaObjectTarget.y, MapId.ToString());
                            }
                            else
                            {
                                FleetManager.Inst.LaunchAndMoveFleet(metaObjectTarget);
                            }
                        }
                    }
					break;

                case ContextMenuController.ContextButton.Warp:
                case ContextMenuController.ContextButton.Jump:
                    // Braceless nesting: the else pairs with the MetaFleet check. An in-space
                    // fleet warps to the menu point; a fleet not in space launches and warps only
                    // when RootView's home planet equals the controller's map id.
                    Vector2 target = RootView.Inst.GetContextMenuTargetPoint();
                    if (FleetManager.Inst.CurrentSelectedFleet != null)
                        if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null)
                            RootView.Inst.SectorComms.Warp(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id, (int) target.x, (int) target.y, MapId);
                        else
                        {
                            if (RootView.Inst.HomePlanet == Controller.MapId)
                            {
                                FleetManager.Inst.LaunchAndWarpFleet(target);
                            }
                        }
                    break;

                case ContextMenuController.ContextButton.Attack:

				{

						// Escort targets with no idle escorts show the "fedt" popup instead of
						// attacking. Other fleets pass through level and protection checks, where
						// a popup either replaces the attack or routes it through
						// OnAttackPopupResponse.
						if (targetController is MetaFleetController)
						{
							MetaFleetController fltCtrl = targetController as MetaFleetController;
							if (fltCtrl.CurrentContext.GetValueOrElse("escort.isTarget", 0) == 1 && !GetMetaController.FleetHasIdleEscorts(fltCtrl))
							{
								GameEventManager.Inst.AddPopupDialog("fedt", "/dialog.messagebox.fedt");
							}
							else
							{
								int level = FleetManager.Inst.SelectedFleetLevel();
								int playerLevel = RootView.Inst.PlayerLevel;

								// Below player level 15, attacking a higher-level fleet that
								// MetaController.IsSafeFleetTarget rejects shows "atkvf" and never
								// attacks. For example, with a selected fleet at level 10 and a
								// target at 12 that is not safe, only the popup appears.
								if (playerLevel < 15)
								{
									if (level < fltCtrl.Level && !MetaController.IsSafeFleetTarget(level, fltCtrl.Level))
									{
										GameEventManager.Inst.AddPopupDialog("atkvf", "/dialog.messagebox.atkvf");
									}
									else
									{
										AcceptAttack(targetController);
									}
								}
								else
								{
								    // A co-op target shows the "atkc" confirmation until the
								    // session holds "atkc_popup". After that, only the protection
								    // warning can still interpose.
								    if (fltCtrl.IsCoopFleet)
					                {
										bool optionDisabled = false;

										if (!ClientSettingsManager.Inst.TryGetSessionValue("atkc_popup", out optionDisabled))
										{
											GameEventManager.Inst.AddPopupDialog("atkc", "/dialog.messagebox.atkc", Call<GameObject>.Make(OnAttackPopupResponse, fltCtrl));
										}
										else if (!fltCtrl.IsAIFleet && RootView.Inst.IsFeatureEnabled("attack_protection_warning") && RootView.Inst.BaseControl.PlayerInfo.ProtectionActive)
									    {
									        GameEventManager.Inst.AddPopupDialog("atkv", "/dialog.messagebox.attackProtectionWarning", Call<GameObject>.Make(OnAttackPopupResponse, targetController));
									    }
									    else
									    {
									        AcceptAttack(targetController);
									    }
                    				}
                    				else if (fltCtrl.PlayerId == "1" && fltCtrl.Level > (level + 5))
									{
										// For example, with a selected fleet at level 20, a target
										// at 26 triggers this confirmation while a target at 25
										// does not.
										GameEventManager.Inst.AddPopupDialog("atkv", "/dialog.messagebox.atkv", Call<GameObject>.Make(OnAttackPopupResponse, fltCtrl));
									}
									else if (!fltCtrl.IsAIFleet && RootView.Inst.IsFeatureEnabled("attack_protection_warning") && RootView.Inst.BaseControl.PlayerInfo.ProtectionActive)
									{
										GameEventManager.Inst.AddPopupDialog("atkv", "/dialog.messagebox.attackProtectionWarning", Call<GameObject>.Make(OnAttackPopupResponse, targetController));
									}
									else
									{
										AcceptAttack(targetController);
									}
								}
							}
						}
						else if (targetController is PlanetBaseController)
						{
							// Bases only face the protection warning, which applies when the base
							// is not AI-controlled, the feature is enabled and the player's own
							// protection is active.
							PlanetBaseController ctrl = targetController as PlanetBaseController;
							if (!ctrl.IsAIFleet && RootView.Inst.IsFeatureEnabled("attack_protection_warning") && RootView.Inst.BaseControl.PlayerInfo.ProtectionActive)
							{
								GameEventManager.Inst.AddPopupDialog("atkv", "/dialog.messagebox.attackProtectionWarning", Call<GameObject>.Make(OnAttackPopupResponse, targetController));
							}
							else
							{
								AcceptAttack(targetController);
							}
						}
						else
						{
							// Any other controller type is attacked without checks.
							AcceptAttack(targetController);
						}
					}
                    break;

                case ContextMenuController.ContextButton.Collect:
                case ContextMenuController.ContextButton.Steal_Cargo:

                    // Applies only while the selected fleet is not in "battle". A full hold (Cargo
                    // >= Capacity) plays the cargo-full line and locks voice-over instead of
                    // collecting, unless the fleet is "dockedanddestroyed".
                    if (FleetManager.Inst.CurrentSelectedFleet != null)
                    {
                        if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null && FleetManager.Inst.CurrentSelectedFleet.MetaFleet is MetaFleetController && FleetManager.Inst.CurrentSelectedFleet.GetSimpleState() != "battle")
                        {
                            int current = FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Cargo;
                            int max = FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Capacity;
                            if (current >= max && FleetManager.Inst.CurrentSelectedFleet.GetSimpleState() != "dockedanddestroyed")
                            {
                                Lib.Core.Utils.Singleton<VoiceActor>.Inst.Play(FleetManager.Inst.CurrentSelectedFleet.VoiceActor,"vofleetcargofull", FleetManager.Inst.CurrentSelectedFleet);
                                Lib.Core.Utils.Singleton<VoiceActor>.Inst.LockVO(FleetManager.Inst.CurrentSelectedFleet.VoiceActor);
                            }
                            else if (targetController is MetaFleetController)
                            {
                                AcceptAttack(targetController, "s");
                                if (FleetManager.Inst.CurrentSelectedFleet.GetSimpleState() != "dockedanddestroyed")
                                {
                                    Lib.Core.Utils.Singleton<VoiceActor>.Inst.Play(FleetManager.Inst.CurrentSelectedFleet.VoiceActor, "vofleetcargocollect", FleetManager.Inst.CurrentSelectedFleet);
                                    Lib.Core.Utils.Singleton<VoiceActor>.Inst.LockVO(FleetManager.Inst.CurrentSelectedFleet.VoiceActor);
                                }
                            }
                        }
                        else if(targetController is MetaFleetController)
                        {
                            // This branch launches and attacks with type "s"; the voice line plays
                            // only when the launch call returns true.
                            if (FleetManager.Inst.LaunchAndAttack(targetController.Id, "s") && FleetManager.Inst.CurrentSelectedFleet.GetSimpleState() != "dockedanddestroyed")
                            {
                                Lib.Core.Utils.Singleton<VoiceActor>.Inst.Play(FleetManager.Inst.CurrentSelectedFleet.VoiceActor, "vofleetcargocollect", FleetManager.Inst.CurrentSelectedFleet);
                            }
                        }
                    }
                    break;

                case ContextMenuController.ContextButton.Share_Cargo:
                    //only want to do this if target is legit
                    if (targetController is MetaFleetController)
                    {
                        // Only fleet targets can be asked to share cargo; the request is made on
                        // the target's controller.
                        MetaFleetController controller = targetController as MetaFleetController;
                        controller.RequestShareCargo();
                    }

                    break;

                // Same dispatch as Attack but with target type "p", and without the sound and
                // alien-sector checks that AcceptAttack adds.
                case ContextMenuController.ContextButton.Enter:
                    if (FleetManager.Inst.CurrentSelectedFleet != null)
                    {
                        if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null)
                        {
                            RootView.Inst.SectorComms.Attack(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id, targetController.Id, "p");
                        }
                        else
                        {
                            FleetManager.Inst.LaunchAndAttack(targetController.Id, "p");
                        }
                    }
                    break;

                // The recycle request is sent through BaseComms before the local bookmark
                // controller is disposed.
                case ContextMenuController.ContextButton.Dispose:
                    if(targetController is BookmarkController)
                    {
                        GetBaseController.BaseComms.Recycle(targetController.Id);
                        targetController.Dispose();
                    }
                    break;

                case ContextMenuController.ContextButton.Recall:
				  	if (FleetManager.Inst.CurrentSelectedFleet != null && FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null)
                    {
                        RootView.Inst.SectorComms.Recall(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id);
                        Lib.Core.Utils.Singleton<VoiceActor>.Inst.Play(FleetManager.Inst.CurrentSelectedFleet.VoiceActor, "vofleetreturntobase", FleetManager.Inst.CurrentSelectedFleet);
                        Lib.Core.Utils.Singleton<VoiceActor>.Inst.LockVO(FleetManager.Inst.CurrentSelectedFleet.VoiceActor);
                    }
                    break;

                // The guard order always goes out. The guard voice line and its lock are skipped
                // while the fleet is "dockedanddestroyed".
                case ContextMenuController.ContextButton.Guard:
                    if (FleetManager.Inst.CurrentSelectedFleet != null)
                    {
                        if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null)
                        {
                            RootView.Inst.SectorComms.Guard(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id, targetController.Id);
                        }
                        else
                        {
                            FleetManager.Inst.LaunchAndGuard(targetController.Id);
                        }

                        if (FleetManager.Inst.CurrentSelectedFleet.GetSimpleState() != "dockedanddestroyed")
                        {
                            Lib.Core.Utils.Singleton<VoiceActor>.Inst.Play(FleetManager.Inst.CurrentSelectedFleet.VoiceActor, "vofleetguardbase", FleetManager.Inst.CurrentSelectedFleet);
                            Lib.Core.Utils.Singleton<VoiceActor>.Inst.LockVO(FleetManager.Inst.CurrentSelectedFleet.VoiceActor);
                        }
                    }
                    break;

                // Choosing the selected fleet itself arms a pending escort that the next object
                // selection completes in OnNewContextMenuTarget; choosing another object completes
                // it now.
                case ContextMenuController.ContextButton.Escort:
                    if (FleetManager.Inst.CurrentSelectedFleet != null)
                    {
                        if (FleetManager.Inst.CurrentSelectedFleet.Id == targetController.Id)
                        {
                            FleetManager.Inst.HasPendingEscort = true;
                        }
                        else
                        {
                            FleetManager.Inst.ProcessPendingEscort(targetController);
                        }
                    }
                    break;

                case ContextMenuController.ContextButton.Dispose_Bookmark:
                    RootView.Inst.DeleteBookmark(targetController as BookmarkController);
                    break;

                // The general loot table goes before the fleet-specific one, and empty entries are
                // left out, so the dialog may receive zero, one or two tables.
                case ContextMenuController.ContextButton.View_Blueprints:
                    MetaFleetController targetFleetController = targetController as MetaFleetController;
                    if (targetFleetController != null)
                    {
                        List<string> lootTableList = new List<string>();
                        string lootTableId = targetFleetController.CurrentContext.GetValueOrElse("fleetTemplate.loot", string.Empty);
                        string lootTableGeneric = targetFleetController.CurrentContext.GetValueOrElse("fleetTemplate.generalLoot", string.Empty);
                        if (!string.IsNullOrEmpty(lootTableGeneric))
                        {
                            lootTableList.Add(lootTableGeneric);
                        }
                        if (!string.IsNullOrEmpty(lootTableId))
                        {
                            lootTableList.Add(lootTableId);
                        }
                        GameEventManager.Inst.SpawnLootDialog(lootTableList);
                    }
                    break;

                // Objects whose AllianceId is "0" take the invite path, which needs the local
                // player to be in an alliance. Any other id opens that alliance's info popup, with
                // RemoveInvite as its callback.
                case ContextMenuController.ContextButton.Alliance:
                    if (targetController is MetaObjectController)
                    {
                        MetaObjectController objController = targetController as MetaObjectController;

                        string allianceId = objController.AllianceId;

                        if( allianceId == "0" )
                        {
                            if(RootView.Inst.AllianceControl.IsInAlliance)
                            {
                                RootView.Inst.AllianceControl.OnPlayerInvited( objController.PlayerId );
                                RootView.Inst.BaseComms.SendAllianceCommand( AllianceMessage.AllianceClient2BaseInvite( objController.PlayerId, objController.PlayerName ) );
                            }
                        }
                        else
                        {
                            GameEventManager.Inst.AddAllianceInfoPopup(allianceId, Call<string>.Make(RemoveInvite));
                        }
                    }
                    break;

                // Docking reuses the attack command with target type "m", and only for market
                // controllers while a fleet is selected.
                case ContextMenuController.ContextButton.Dock:
                    MetaMarketController mkc = targetController as MetaMarketController;
                    if (mkc != null  && FleetManager.Inst.CurrentSelectedFleet != null)
                    {
                        if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null)
                        {
                            RootView.Inst.SectorComms.Attack(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id, targetController.Id, "m");
                        }
                        else
                        {
                            FleetManager.Inst.LaunchAndAttack(targetController.Id, "m");
                        }
                    }
                    break;

                // The market's attached player fleet is asked to leave first. Otherwise a selected
                // fleet docked at a black market is. With neither, only an error is logged.
                case ContextMenuController.ContextButton.Undock:

                    MetaMarketController mkc2 = targetController as MetaMarketController;
                    ProxyFleet fc2 = FleetManager.Inst.CurrentSelectedFleet;

                    if (mkc2 != null && mkc2.AttachedPlayerFleet != null)
                    {
                        mkc2.AttachedPlayerFleet.RequestLeaveBlackMarket();
                    }
                    else if (fc2 != null && fc2.MetaFleet != null && fc2.MetaFleet.IsDockedToBlackMarket)
                    {
                        fc2.MetaFleet.RequestLeaveBlackMarket();
                    }
                    else
                    {
                        log.Error("Undock command but unable to find anything to undock");
                    }
                    break;

                case ContextMenuController.ContextButton.Store:
                    UnityEngine.Debug.Log("NOT HOOKED UP YET!");
                    break;

                case ContextMenuController.ContextButton.Go_To_Bookmark:
                    GameEventManager.Inst.SpawnBookmarksDialog(string.Empty);                    
                    break;

				// Base targets pass their controller to the popup; every other kind passes null.
				case ContextMenuController.ContextButton.Player_Info:
					MetaObjectController metaObjectController = targetController as MetaObjectController;
					if (metaObjectController.Kind == "Base")
					{
                        GameEventManager.Inst.SpawnPlayerInfoPopup(metaObjectController.PlayerId, metaObjectController);
					}
					else
					{
                        GameEventManager.Inst.SpawnPlayerInfoPopup(metaObjectController.PlayerId, null);
					}

					break;
				// If a bookmark already exists for the fleet template, it becomes the target.
				// Otherwise the template is remembered as pending and a tag request goes out with
				// 0 from a planet view and 1 from any other view.
				case ContextMenuController.ContextButton.Tag:
					if (targetController != null && targetController is MetaFleetController)
					{
                        if (RootView.Inst.BaseComms != null)
                        {
                            MetaFleetController fleetController = targetController as MetaFleetController;

                            if (BookmarkTagController.BookmarkExists(fleetController.FleetTemplate))
                            {
                                BookmarkTagController.SetAsTarget(fleetController.FleetTemplate, GameContextUtils.IsSectorFleet(fleetController.FleetTemplate, fleetController.Level), true);
                            }
                            else
                            {
                                BookmarkTagController.PendingSelectedType = fleetController.FleetTemplate;
                                RootView.Inst.BaseComms.BookmarkTag(fleetController.FleetTemplate, this is PlanetView ? 0 : 1);
                            }
                        }
					}
					break;
            }
        }

        /// <summary>
        /// Callback from the alliance info popup; an unknown invite id does nothing.
        /// </summary>
        private void RemoveInvite( string inviteId )
        {
            BaseAllianceInviteController invite = RootView.Inst.BaseControl.FindObj<BaseAllianceInviteController>(inviteId);
            if( invite != null )
            {
                invite.Dispose();
            }
        }

		/// <summary>
		/// Only a button whose GameObject is named "yes" proceeds with the attack; any other button
		/// simply closes the popup.
		/// </summary>
		private void OnAttackPopupResponse( GameObject obj, ObjectController targetController)
		{
			if (obj.name == "yes")
			{
				AcceptAttack(targetController);
			}
		}
        
        /// <summary>
        /// Plays the target fleet's "fleetTemplate.attackSound" when set, otherwise
        /// "uiselectattack". The attack order is sent only under the same alien-sector rule as
        /// DefaultEmptySpaceClick. The default target type is "f".
        /// </summary>
        private void AcceptAttack(ObjectController targetController, string targetType = "f" )
        {
			if (targetController == null)
			{
				return;
			}

            string attackSound = "uiselectattack";
            if (targetController is MetaFleetController)
            {
                if (targetController.CurrentContext != null)
                {
                    string attackSoundOverride = targetController.CurrentContext.GetValueOrElse("fleetTemplate.attackSound", string.Empty);
                    if (!string.IsNullOrEmpty(attackSoundOverride))
                    {
                        attackSound = attackSoundOverride;
                    }
                }
            }
            SoundInitParams soundEffectParams = Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName(attackSound);
            if (soundEffectParams != null)
            {
                Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(soundEffectParams);
            }
			
            if (FleetManager.Inst.CurrentSelectedFleet != null)
            {
                if (!RootView.IsAlienSector(MapId) ||
                    (RootView.IsAlienSector(MapId) && FleetManager.Inst.CurrentSelectedFleet.MapID == MapId) ||
                    (RootView.IsAlienSector(MapId) && FleetManager.Inst.CurrentSelectedFleet.MapID != MapId && Context.Root.GetValueOrElse("/instances.base.BaseEncounterEvent.warpGateCloseCounter.rem", 0) > 0))
                {
                    if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null && FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller != null)
                    {
                        RootView.Inst.SectorComms.Attack(FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId,
                            FleetManager.Inst.CurrentSelectedFleet.MetaFleet.Id, targetController.Id, targetType);
                    }
                    else
                    {
                        FleetManager.Inst.LaunchAndAttack(targetController.Id, targetType);
                    }
                }
            }
        }

        /// <summary>
        /// Parents the entity to the base layer before Init, the same order OnMetaInstanceLoaded
        /// uses.
        /// </summary>
        private void OnInterfaceLoaded( Lib.Engine.Entity.Entity e )
        {
			mBaseEntityLayer.AddChild(e);

			e.Init();
        }

        // *** BEGIN CAMERA FUNCTIONALITY ***

        public virtual void ScrollToMetaObject(MetaObject target, float time = 0.8f)
        {
            if (mScrollCamera != null)
            {
                // A camera already following this target is left alone, so repeated calls do not
                // restart the lerp.
                if (mScrollCamera.FollowTarget == target)
                    return;

                // The x shift is CenterOffset times the zoom multiplier times the screen width.
                // For example, 0.1 × 2 × 1920 moves the target 384 units left so it sits
                // off-centre under the HUD.
                Vector2 pos = target.Pos;
                //Centre the object if it is out of the centre of the screen.
                pos.x -= (RootView.Inst.CenterOffset() * mScrollCamera.CurrentZoomSizeMultiplier * Screen.width);

                mScrollCamera.LerpTo(pos, time);
            }
        }

        /// <summary>
        /// Delegates to the meta controller, so it needs a bound controller.
        /// </summary>
        protected float CalculateClosestVectorX(float x1, float x2)
        {
            return GetMetaController.CalculateClosestVectorX(x1, x2);
        }

        /// <summary>
        /// Unlike ScrollToCentredCoordinates, no HUD centre offset is applied.
        /// </summary>
        public virtual void ScrollToCoordinates(Vector2 pos, float time = 0.8f)
        {
            if (mScrollCamera != null)
            {
                mScrollCamera.LerpTo(pos, time);
            }
        }

        /// <summary>
        /// Same centre offset as ScrollToMetaObject, but always lerps even if the camera is
        /// following something; pos is a copy, so the caller's vector is unchanged.
        /// </summary>
        public virtual void ScrollToCentredCoordinates(Vector2 pos, float time=0.8f)
        {
            if (mScrollCamera != null)
            {
                pos.x -= (RootView.Inst.CenterOffset() * mScrollCamera.CurrentZoomSizeMultiplier * Screen.width);

                mScrollCamera.LerpTo(pos, time);
            }
        }

        // BEGIN Loading Screen Handling

        public override bool IsLoaded
        {
            // Tracked visuals that are already disposed are skipped. A single live visual without
            // a display keeps the view reporting not loaded, and once all have displays the
            // background decides.
            get
            {
                for (int i = 0; i < mLoadingVisuals.Count; i++)
                {
                    if (!mLoadingVisuals[i].IsDisposed && !mLoadingVisuals[i].HasDisplay)
                    {
                        return false;
                    }
                }

                return this.IsBackgroundLoaded();
            }
        }

        /// <summary>
        /// Reports full progress for one loading item, stops the per-frame polling from OnUpdate,
        /// drops the tracked visuals and disables the loading screen. Nothing happens while
        /// IsLoaded is false.
        /// </summary>
        public void ClearLoadingScreenWhenVisualsLoaded()
        {
            if (IsLoaded)
            {
                Game.Inst.LoadingScreen.ItemFinishedLoading(1f);

                mWaitForVisualsToLoaded = false;
                mLoadingVisuals.Clear();

                RootView.Inst.DisableLoadingScreen();
            }
        }
        // END Loading Screen Handling

        // *** END CAMERA FUNCTIONALITY
        
        public void OnMove()
        {
            UpdatePosText();
        }

        /// <summary>
        /// Converts the cursor screen position to world space through Camera.main, then to game and
        /// user coordinates, and writes the result to the HUD.
        /// </summary>
        public virtual void UpdatePosText()
        {
            float x, y;
            Vector2 screenPos = Lib.Core.Utils.Singleton<InputManager>.Inst.AbsoluteCurrentPosition;
            Vector2 wps = Camera.main.ScreenToWorldPoint(screenPos);
            FromDisplayPos(wps.x, wps.y, screenPos.x, screenPos.y, out x, out y);
            string output = GetClientCoordsString(new Vector2(x, y));
            RootView.Inst.HudController.SetCoordinates(output);
        }

        /// <summary>
        /// Uses the float values as formatted by StringBuilder. For example, user coordinates (120,
        /// 40) become "120 , 40".
        /// </summary>
        protected virtual string GetClientCoordsString(Vector2 pos)
        {
            Vector2 userPos = ToUserCoords(pos);

            return StringUtil.EmptyStringBuilder.Append(userPos.x).Append(" , ").Append(userPos.y).ToString();
        }

        // override so we can order while overdim is still visible
        protected override void OnAfterLayerUpdate()
        {
            // Runs after the layer update and uses the game camera; skipped while no overlay
            // sorter exists.
            if (mDisplayOverlaySorter != null)
            {
                mDisplayOverlaySorter.Update(mGameCamera);
            }
        }

        /// <summary>
        /// Order per frame: base update, label fade and scale, shadow textures, thief alarm,
        /// disposal of finished effects, then the loading-screen check. It always returns false.
        /// </summary>
        public override bool OnUpdate(float dt)
        {
            base.OnUpdate(dt);
            UpdateFleetFade();
            UpdateShadowShapes();
            UpdateThiefAlarmPosition();

            if (mEffectsToBeRemoved != null)
            {
                // Walks backwards so each RemoveAt leaves the indices still to be visited
                // unchanged.
                int i = mEffectsToBeRemoved.Count - 1;
                for (int j = i; j >= 0; j--)
                {
                    mEffectsToBeRemoved[j].Dispose();
                    mEffectsToBeRemoved.RemoveAt(j);
                }
            }

            if (mWaitForVisualsToLoaded)
            {
                ClearLoadingScreenWhenVisualsLoaded();
            }
            return false;
        }
        
        /// <summary>
        /// Considers only thief fleets whose controller's activity state is "move", and keeps the
        /// one nearest the screen centre in game space playing the alarm. With an empty list the
        /// block is skipped and mClosestThiefFleet stays as it is.
        /// </summary>
        private void UpdateThiefAlarmPosition()
        {
            if (mThiefFleets != null && mThiefFleets.Count > 0)
            {
                MetaFleet closestFleet = null;
                foreach (MetaFleet fleet in mThiefFleets)
                {
                    // If this effects fleet is null, dont bother 

                    if (fleet != null && fleet.FleetController != null && fleet.FleetController.ActivityState == "move")
                    {
                        // Find the closest fleet
                        if (closestFleet == null)
                        {
                            closestFleet = fleet;
                        }
                        else
                        {
                            // Calculate the distance from the center point on screen, in world space - thats where the sound emits from

                            Vector2 scc = Lib.Core.Utils.Singleton<InputManager>.Inst.AbsoluteCenterPoint;
                            Vector2 cc = Vector2.zero;
                            ScreenToGamePos(scc.x, scc.y, RootView.Inst.CurrentView.ScrollCamera.GetComponent<Camera>(), out cc.x, out cc.y);
                            // Squared distances avoid a square root and still rank the fleets the
                            // same way.
                            if ((fleet.RenderPos - cc).sqrMagnitude < (closestFleet.RenderPos - cc).sqrMagnitude)
                            {
                                closestFleet = fleet;
                            }
                        }
                    }
                }
                
                // No moving thief remains, so the current alarm stops with a short 0.01 fade and
                // the slot is cleared.
                if (closestFleet == null)
                {
                    if (mClosestThiefFleet != null)
                    {
                        mClosestThiefFleet.StopThiefAlarmSound(0.01f);
                        mClosestThiefFleet = null;
                    }
                    return;
                }

                // If we haven't played any sound yet, or the closest fleet changed
                if (mClosestThiefFleet == null)
                {
                    // The alarm changes fleets only when a different fleet is now closest. The
                    // previous fleet's sound is stopped before the new one starts, so at most one
                    // alarm plays.
                    mClosestThiefFleet = closestFleet;
                    mClosestThiefFleet.PlayThiefAlarmSound();
                }
                else if (mClosestThiefFleet != closestFleet)
                {
                    mClosestThiefFleet.StopThiefAlarmSound(0.01f);
                    mClosestThiefFleet = closestFleet;
                    mClosestThiefFleet.PlayThiefAlarmSound();
                }               
            }
        }

        /// <summary>
        /// The label alpha follows the DetailTextFade parametric curve. Values at or below 0.001
        /// hide fleet text and zero the alpha; above that, the curve's byte form becomes the alpha.
        /// </summary>
        void UpdateFleetFade()
        {
            GfxParametricCurves.Data fc = Gfx.Inst.ParametricCurves.Get(ParametricCurvesParams.CurveName.DetailTextFade);

            byte a = 0;
            if (fc.Float > 0.001f)
            {
                FleetTextVisible = true;
                a = fc.Byte;
            }
            else
            {
                FleetTextVisible = false;
            }

            // Only these six colours get the faded alpha; FleetTextColorFriendly and all the
            // BaseTextColor fields keep their own alpha.
            FleetTextColor.a = a;
            FleetTextColorAllied.a = a;
            FleetTextColorPlayer.a = a;
            FleetTextColorWar.a = a;
            FleetTextColorAlert.a = a;
            AsteroidLevelTextColor.a = a;

            // Mathf.Lerp clamps zoom to 0..1. For example, at zoom 0.5 a planet view scales labels
            // by 1.3, while a sector view uses 1.15 and a 3D scale of 1.4 with the default range
            // of 1.8.
            float zoom = mScrollCamera.GetZoom();
            if (this is PlanetView)
            {
                FleetDynamicScale = Mathf.Lerp(1.0f, 1.6f, zoom);
            }
            else
            {
                FleetDynamicScale = Mathf.Lerp(1.0f, 1.3f, zoom);
                FleetDynamicScale3D = Mathf.Lerp(1.0f, FleetDynamicScale3DRange, zoom);
            }
        }

        /// <summary>
        /// Only warps that are still alive get an effect, but every warp is marked Displayed, so
        /// Init's replay of loaded warps skips it.
        /// </summary>
        private void HandleOnWarp(MetaWarpController controller)
        {
            if (controller.IsWarpAlive)
            {
                AddWarpEffect(controller);

                SectorWarpGateController.WarpType type = (SectorWarpGateController.WarpType)controller.Type;
                if (type == SectorWarpGateController.WarpType.Rift)
                {
                    Vector2 convertedPos = controller.Pos;
                    ToDisplayPos(convertedPos.x, convertedPos.y, out convertedPos.x, out convertedPos.y);
                }
            }

            controller.Displayed = true;
        }

        /// <summary>
        /// Effects owned by the cancelled instance move to the deferred removal list and their warp
        /// sound is cancelled. The walk goes backwards so RemoveAt does not skip entries.
        /// </summary>
        private void HandleOnWarpCancel(string ownerInstanceId)
        {
            for (int i = mEffects.Count - 1; i >= 0; i--)
            {
                MetaEffect effect = mEffects[i];
                if (effect.OwnerInstanceId == ownerInstanceId)
                {
                    mEffects.RemoveAt(i);
                    if (!mEffectsToBeRemoved.Contains(effect))
                    {
                        mEffectsToBeRemoved.Add(effect);
                    }

					mWarpAudioManager.CancelWarpSound(ownerInstanceId);
                }
            }
        }
        
        public void PlayLeavePlanetVoice(MetaFleetController fleet)
        {
            Lib.Core.Utils.Singleton<VoiceActor>.Inst.Play(fleet.VoiceActorInt, "vofleetplanetleave", fleet);
        }

        /// <summary>
        /// Dynamic warps get a timed effect that resumes at the controller's progress and carries
        /// the fleet id as owner. Static warps get a plain effect only if they are near their
        /// start; for example, progress 0.05 shows one while 0.5 shows nothing.
        /// </summary>
        private void AddWarpEffect(MetaWarpController controller)
        {
            MetaWarp.WarpDetails details = controller.WarpURL;

            Vector2 pos = controller.Pos;
            float progress = controller.Progress;
            float duration = controller.Duration;
            if(details.Dynamic)
			{
				AddTimedEffect(details.WarpURL, pos, controller.MetaFleetId, progress, duration);
				mWarpAudioManager.PlayDynamicWarpSound(controller);
            }
            else if (progress < 0.1f)
            {
                AddEffect(details.WarpURL, pos);
				mWarpAudioManager.PlayStaticWarpSound(controller);
            }
        }

        /// <summary>
        /// All effects share the MetaEffect prefab. The type string becomes the effect's state in
        /// OnEffectLoaded, and the owner id lets HandleOnWarpCancel find the effect later.
        /// </summary>
        public void AddTimedEffect(string type, Vector2 pos, string owner, float progress, float duration)
        {
            string url = "GameAssets/MetaObjects/Prefabs/MetaEffect/params.prefab";
            EntityManager.Inst.LoadParams(url, Call<Lib.Engine.Entity.Entity>.Make(OnEffectLoaded, type, pos, owner, progress, duration, false), string.Empty);
        }

        /// <summary>
        /// Passes -1 for progress and duration and an empty owner, so the loaded effect gets
        /// SetTime(-1, -1) instead of a resumed time.
        /// </summary>
        public void AddEffect(string type, Vector2 pos, bool isPerspective = false)
        {
            string url = "GameAssets/MetaObjects/Prefabs/MetaEffect/params.prefab";
            EntityManager.Inst.LoadParams(url, Call<Lib.Engine.Entity.Entity>.Make(OnEffectLoaded, type, pos, string.Empty, -1f, -1f, isPerspective), string.Empty);
        }

        private void OnEffectLoaded(Lib.Engine.Entity.Entity entity, string type, Vector2 pos, string owner = "", float progress = -1f, float duration = -1f, bool isPerspective = false)
        {
            // The view may have been disposed while the prefab was loading. The loaded entity is
            // then released instead of attached.
            if (mEffects == null)
            {
                Disposable.SafeDispose(ref entity);
                return;
            }
            // Owner, perspective, time and view are set before the effect is parented and
            // initialised. Position and state are applied only after Init.
            MetaEffect effect = entity as MetaEffect;
            effect.OwnerInstanceId = owner;
            effect.SetPerspective(isPerspective);
            effect.SetTime(progress, duration);
            effect.SetView(this);
            mBaseEntityLayer.AddChild(effect);

            mEffects.Add(effect);
            effect.Init();
            effect.Pos = pos;
            effect.SetState(type);
        }

        /// <summary>
        /// Disposal waits until the next OnUpdate; the Contains check keeps an effect that is both
        /// cancelled and finished from being queued twice.
        /// </summary>
        public void OnMetaEffectDone(MetaEffect effect)
        {
            mEffects.Remove(effect);
            if (!mEffectsToBeRemoved.Contains(effect))
            {
                mEffectsToBeRemoved.Add(effect);
            }
        }
        
        //Server BOOKMARK FUNCTIONALITY

        public override void BookmarkObjectAt(Vector2 location)
        {
            // A hit entity is bookmarked as an object. Empty space becomes a position bookmark
            // with a localised empty-object name, unless a bookmark already sits at the same
            // client position.
            Lib.Engine.Entity.Entity entity = RootEntity.FindAt(location.x, location.y);
            if (entity == null)
            {
                string name = string.Empty;
                int x = 0;
                int y = 0;
                string clientPositionString = string.Empty;

                name = "[/s.object_empty]";
                name = Context.Root.Process(name);

                float tempX = 0f, tempY = 0f;
                ScreenToGamePos(location.x, location.y, RootView.Inst.CurrentView.ScrollCamera.GetComponent<Camera>(),
                    out tempX, out tempY);

                // The server gets rounded game coordinates, for example 120.6 becomes 121. The
                // client position string below is built from the unrounded user coordinates.
                x = Mathf.RoundToInt(tempX);
                y = Mathf.RoundToInt(tempY);

                Vector2 pos = new Vector2(tempX, tempY);
                pos = ToUserCoords(pos);

                // Formatted as map id, x and y separated by commas. For example, map 7 at user
                // coordinates (120, 40) gives "7,120,40", which BookmarkExists compares exactly.
                clientPositionString = StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append(pos.x).Append(',').Append(pos.y).ToString();
                if (BookmarkExists(clientPositionString))
                {
                    SpawnDuplicateBookmarkErrorDialog(clientPositionString);
                }
                else
                {
                    RootView.Inst.BaseComms.Bookmark(name, MapId, x, y, clientPositionString);
                }
                
            }
            else
            {
                BookmarkObject(entity);
            }
        }
        
        /// <summary>
        /// Identity here; ChatObjectAt sends empty-space positions through this before truncating
        /// them to integers.
        /// </summary>
        public virtual Vector2 ToChatClientCoords(float x, float y)
        {
            return new Vector2(x, y);
        }

        public override void ChatObjectAt(Vector2 location)
        {
            // The nearest MetaObject to the screen point becomes a hyperlink with its own chat
            // coordinates and controller. Otherwise a plain map position is linked with no
            // controller.
            MetaObject entity = Lib.Core.Utils.Singleton<EntityManager>.Inst.CurrentMode.GetClosestEntityToScreenPoint(location, typeof (MetaObject)) as MetaObject;;

            if (entity != null && entity.Controller is MetaObjectController)
            {
                RootView.Inst.ChatController.SetHyperlink(((MetaObjectController)entity.Controller).ChatCoordinateString, entity.Controller);
            }
            else
            {
                float tempX = 0f, tempY = 0f;
                ScreenToGamePos(location.x, location.y, RootView.Inst.CurrentView.ScrollCamera.GetComponent<Camera>(),
                    out tempX, out tempY);

                Vector2 pos = ToChatClientCoords(tempX, tempY);

                // The cast truncates toward zero. For example, map 7 at (120.9, -3.7) links as
                // "7,120,-3".
                string clientPositionString = StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append((int) pos.x).Append(',').Append((int) pos.y).ToString();

                RootView.Inst.ChatController.SetHyperlink(clientPositionString, null);
            }
        }

        /// <summary>
        /// An exact string comparison against every bookmark's ClientPos, so coordinates formatted
        /// differently count as different positions.
        /// </summary>
        protected bool BookmarkExists(string bmPos)
        {
            IEnumerable<BookmarkController> bookmarkControllers = RootView.Inst.BaseControl.FindAllObjectsOf<BookmarkController>();
            foreach (BookmarkController bookmarkController in bookmarkControllers)
            {
                if (bookmarkController.ClientPos == bmPos)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A single red OK button; the popup uses the "duplicatebookmarkfail" id and localised
        /// title and message keys.
        /// </summary>
        protected void SpawnDuplicateBookmarkErrorDialog(string clientPos)
        {
            GenericPopupDialogController.ButtonSetup[] buttonSetup = new GenericPopupDialogController.ButtonSetup[]
            {
                new GenericPopupDialogController.ButtonSetup
                {
                    buttonType = GenericPopupDialogController.ButtonType.Red,
                    label = "[/s.ok:U]",
                    id = "ok",
                    contextpath = string.Empty
                }
            };

            string messageTail;
            messageTail = "[/s.bookmark_at_location]";

            string closedMessage = messageTail;

            GameEventManager.Inst.AddPriorityErrorPopupDialog("duplicatebookmarkfail", "[/s.bookmark_fail_title]", closedMessage, buttonSetup, Call<GameObject>.Make(OnBookmarkFailClick));
        }

        private void OnBookmarkFailClick(GameObject obj)
        {
        }

        /// <summary>
        /// Both ids are checked before logging; an empty mission or fleet id is reported remotely
        /// and no analytics event is sent.
        /// </summary>
        public void LogLocateMissionFleetEvent(string missionId, string fleetId)
        {
            log.Info("LogLocateMissionFleetEvent. Map: ", MapId, ", MissionId: ", missionId, ", FleetId: ", fleetId);
            if (string.IsNullOrEmpty(missionId))
            {
                log.Remote("ERROR.MetaView.LogLocateMissionFleetEvent", "Mission ID must not be null");
                return;
            }
            if (string.IsNullOrEmpty(fleetId))
            {
                log.Remote("ERROR.MetaView.LogLocateMissionFleetEvent", "Fleet ID must not be null");
                return;
            }
            AnalyticsService.Inst.LogUI("mission_find_fleet", new Dictionary<string, object>()
            {
                {"mission", missionId},
                {"map",MapId},
                {"fleet",fleetId}
            });
        }

        /// <summary>
        /// Returns false here; subclasses supply the search.
        /// </summary>
        public virtual bool FindTargetClosestToHome(FindFleetTargetWorker.FleetLocationType locationType, int fleetLevel, string type, string missionId)
        {
            return false;
        }

		/// <summary>
		/// Viewports created in InitGfx. Each draws one culling layer: the solar system group uses
		/// GfxSolarSystem, mViewportFleet uses GfxFleet, and most of the rest use GfxFx.
		/// </summary>
		protected GfxViewport mViewportSolarSystemNeg1;
        protected GfxViewport mViewportSolarSystem;
		protected GfxViewport mViewportSolarSystemPlus1;
		protected GfxViewport mViewportSolarSystemAdd;

        protected GfxViewport mViewportFleet;
		protected GfxViewport mViewportFleetFxNeg1;
		protected GfxViewport mViewportFleetFx;
        protected GfxViewport mViewportFleetFxPos1;
        protected GfxViewport mViewportFleetFxPos1Add;

        protected GfxViewport mViewportFX0;

        protected GfxViewport mViewportBackgroundTop;
        protected GfxViewport mViewportBackground3d;
        protected GfxViewport mViewportBase;
        protected GfxViewport mGlowMeshViewport;
		protected GfxViewport mPlanetViewport;
        protected GfxViewport mViewportFXFlareAdd;
        protected GfxViewport mViewportFXSB5lerp;
        protected GfxViewport mViewportFXSB5add;
		protected GfxViewport mViewportFXST5lerp;
		protected GfxViewport mViewportFXST5add;

		/// <summary>
		/// Public label colours. UpdateFleetFade rewrites the alpha of FleetTextColor, its Allied,
		/// Player, War and Alert variants and AsteroidLevelTextColor every frame.
		/// </summary>
		public UnityEngine.Color32 FleetTextColor = Color32Utils.White;
		public UnityEngine.Color32 FleetTextColorAllied = new Color32(100, 191, 255, 255);
		public UnityEngine.Color32 FleetTextColorPlayer = new Color32(255, 230, 119, 255);
		public UnityEngine.Color32 FleetTextColorWar = new Color32(255, 89, 89, 255);
		public UnityEngine.Color32 FleetTextColorAlert = new Color32(255, 182, 89, 255);
		public UnityEngine.Color32 FleetTextColorFriendly = new Color32(97, 195, 130, 255);
		public UnityEngine.Color32 BaseTextColor = Color32Utils.White;
		public UnityEngine.Color32 BaseTextColorAllied = new Color32(100, 191, 255, 255);
		public UnityEngine.Color32 BaseTextColorPlayer = new Color32(255, 230, 119, 255);
		public UnityEngine.Color32 BaseTextColorWar = new Color32(255, 89, 89, 255);
		public UnityEngine.Color32 BaseTextColorAlert = new Color32(255, 182, 89, 255);
		public UnityEngine.Color32 BaseTextColorFriendly = new Color32(97, 195, 130, 255);
		public UnityEngine.Color32 AsteroidLevelTextColor = Color32Utils.White;

		/// <summary>
		/// Recomputed every frame by UpdateFleetFade from the DetailTextFade curve.
		/// </summary>
		public bool FleetTextVisible = true;

		protected float mFleetFadeStart = 0.5f;
		protected float mFleetFadeEnd = 0.8f;
		/// <summary>
		/// Written every frame from the camera zoom. FleetDynamicScale3D is updated only in views
		/// other than PlanetView.
		/// </summary>
		public float FleetDynamicScale = 1.0f;
		public float FleetDynamicScale3D = 1.0f;
		/// <summary>
		/// Upper end of the 3D label scale lerp, reached at full zoom in sector views.
		/// </summary>
		public float FleetDynamicScale3DRange = 1.8f;
        
        /// <summary>
        /// Atlas instances that receive the volume shadow texture each frame; filled without
        /// duplicates by AddShadowShape.
        /// </summary>
        private List<GfxShapeAtlasInstance> mShadowTextureAtlasInstances = new List<GfxShapeAtlasInstance>();

		protected MetaInitParams mInitParams;

        /// <summary>
        /// Owned by the view and released in Dispose through Disposable.SafeDispose.
        /// </summary>
        private MetaConnectionHandle mConnectionHandle;
        
        /// <summary>
        /// The three layers are attached to mRootEntity in Init. The containers live under
        /// mBaseEntityLayer and receive loaded entities by kind.
        /// </summary>
        protected Layer mBaseEntityLayer;
		protected Lib.Engine.Entity.Entity mBookmarkEntityContainer;
		protected Lib.Engine.Entity.Entity mFleetEntityContainer;
        protected Lib.Engine.Entity.Entity mMetaObjectEntityContainer;
        protected Layer mResourceEntityLayer;

        protected Layer mBookmarkEntityLayer;
        /// <summary>
        /// Visuals the loading screen waits for; filled in OnMetaInstanceLoaded and cleared once
        /// they are loaded or the view is disposed.
        /// </summary>
        List<Lib.Engine.Entity.Visual> mLoadingVisuals = new List<Lib.Engine.Entity.Visual>();
        
        /// <summary>
        /// Live effects and those awaiting disposal on the next update. Both become null in
        /// Dispose, and OnEffectLoaded relies on that.
        /// </summary>
        List<MetaEffect> mEffects = new List<MetaEffect>();
        List<MetaEffect> mEffectsToBeRemoved = new List<MetaEffect>();

        protected BaseController mBaseController;
        
        /// <summary>
        /// The ship node follows the selected fleet and fires move and target events. The
        /// empty-space node is shared with the context menu. Both stay null until their prefabs
        /// load.
        /// </summary>
        private MetaActionNode mShipActionNode = null;
        private GameObject mEmptySpaceActionNode = null;
		private MultiObjectSelectController mMultiObjectSelectMenu = null;

        /// <summary>
        /// Fleets registered through AddThief, and the single one currently playing the alarm
        /// sound.
        /// </summary>
        private List<MetaFleet> mThiefFleets = new List<MetaFleet>();
		private MetaFleet mClosestThiefFleet = null;
        /// <summary>
        /// Created with the view, used by the warp handlers to start and cancel warp sounds, and
        /// disposed in Dispose.
        /// </summary>
        private WarpAudioManager mWarpAudioManager = new WarpAudioManager();

        /// <summary>
        /// Null-checked in OnAfterLayerUpdate before use and released in Dispose.
        /// </summary>
        protected DisplayOverlaySorter mDisplayOverlaySorter;

		/// <summary>
		/// Static, so setting it affects fleet path selection in every MetaView instance.
		/// </summary>
		public static bool ForceSpecificFleet = false;
        /// <summary>
        /// One static logger shared by all instances, used for both local and remote error reports.
        /// </summary>
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(MetaView));
    }
}
