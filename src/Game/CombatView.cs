/*
 * Runs the combat scene on top of the base game view. Once the combat controller reports full
 * state, it loads the background, escape-range arcs and HUD, then each frame updates HUD timers,
 * the battle-radius arc, alien-base tendrils, enemy target markers, music intensity and batched
 * group commands. Player input reaches OnEmptySpaceAction, which dispatches through a small
 * input-state machine (normal, lasso, drag rectangle, drag-to-rotate) into selection and movement
 * methods; these build client Command objects and send them through BattleComms. The selected-ship
 * list, the primary selected ship and the AI mode are shared by selection, movement, targeting and
 * HUD code. Calls that need the HUD before its prefab has loaded are queued in pending collections
 * and replayed in OnHudLoaded.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Lib;
using UnityEngine;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Combat;
using Lib.Core.Data;
using Lib.Core.Worker;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Core.Logging;
using Game.Comms.Combat;
using game.combat.comms.client;
using Game.Params;
using Lib.Core.Serialization;
using Lib.Core.Math;
using Lib.Engine.Event;
using Ionic.Zlib;
using Lib.Core.Process;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.ClientSettings;
using Game.Controllers;
using Game.Controllers.Combat;
using Lib.Core;
using Game.Controllers.Base;
using Game.Visual;
using Lib.Engine.Script;
using Game.UIControllers.CombatHUD;
using Game.UIControllers.CombatHUD.Components;
using com.belvora.net.proto;

namespace Game
{
    public class CombatView : GameView
    {
        /// <summary>
        /// Signature shared by the static OnShipEscaped event, which ShipEscaped raises. Because
        /// the event is static, subscribers stay attached across view instances until they
        /// unsubscribe.
        /// </summary>
        public delegate void OnShipEvent(Ship ship);

        public static event OnShipEvent OnShipEscaped;

        public delegate void OnShipSelectedInScene(Ship ship, bool selected);
        /// <summary>
        /// Raised by SelectShip only when a ship is actually added to or removed from
        /// mSelectedShips. Selecting a ship that is already in the list does not raise it.
        /// </summary>
        public static event OnShipSelectedInScene onShipSelectedInScene;

        public delegate void OnSelectAllShips(bool selectAll);
        /// <summary>
        /// Raised once at the end of SelectAllShips (true) and of UnselectAllShips (false), after
        /// the per-ship SelectShip calls have already raised their own per-ship events.
        /// </summary>
        public static event OnSelectAllShips onSelectAllShips;

        /// <summary>
        /// Distance in grid units. ConnectModuleGroups compares it against squared distances from
        /// Vector2.SqrMagnitude, so the squared form below avoids a square root. For example, 4
        /// squared is 16: two groups are joined only if their closest module centres are within 4
        /// grid units of each other.
        /// </summary>
        const float ALIEN_TENDRIL_DISTANCE_THRESHOLD = 4f;
        const float ALIEN_TENDRIL_DISTANCE_THRESHOLD_SQRD = ALIEN_TENDRIL_DISTANCE_THRESHOLD * ALIEN_TENDRIL_DISTANCE_THRESHOLD;

        /// <summary>
        /// Minimum gap in seconds between two "select" or two "move" voice lines, checked against
        /// mLastTimeSoundPlayed. Init also uses it as the input manager's double-action window, and
        /// Dispose resets that window to 0.
        /// </summary>
        const float VO_REPEAT_TIME = 0.1f;
        /// <summary>
        /// Threshold compared with mMusicLoopDelayTimer in the music update methods before the
        /// music state is set again. Each state change resets mMusicLoopDelayTimer to .01.
        /// </summary>
        const float MUSIC_LOOP_DELAY_TIME = 5.0f;

        /// <summary>
        /// Set when the HUD prefab load is requested, not when it finishes. mCombatHud stays null
        /// until OnHudLoaded runs, so every HUD call checks both this flag and the reference.
        /// </summary>
        private bool mCombatHudInitialised;
        /// <summary>
        /// Set at the end of LoadBackground. While it is false and full state has arrived, OnUpdate
        /// runs its one-time setup of bounds, background and battle radius.
        /// </summary>
        private bool mBackgroundInitialised;
        private bool mIsReplay;
        /// <summary>
        /// Battle radius in server units. InitGfx reads it from context, OnUpdate replaces it with
        /// the controller's BattleRadius when that is nonzero, and CalcBounds and
        /// UpdateEscapeArcRender turn it into iso-space extents.
        /// </summary>
        private float mCombatRadius;
        private bool mShowBattleRadius;
        protected CombatHUDController mCombatHud;
        private GameObject mRadarHUD;
        /// <summary>
        /// Star state ids received while the HUD star group was unavailable. The list is created
        /// lazily by HandleStarState, then replayed and set to null by OnHudLoaded.
        /// </summary>
        private List<uint> mPendingStarStates;
        private CombatInitParams mInitParams;
        /// <summary>
        /// Kept in step with Ship.PrimarySelected only through SetPrimarySelected.
        /// MoveSelectedShipsToLocation uses this ship as the anchor for formation moves.
        /// </summary>
        private Ship mPrimarySelectedShip;
        private Lasso mLasso;
        /// <summary>
        /// Token returned by InputManager.LockCurrent when a lasso, drag rectangle or drag-rotate
        /// gesture starts. The method that ends the gesture passes it to UnlockMe, and Dispose
        /// passes it as well in case a gesture is still open.
        /// </summary>
        private IEvent mNormalIEvent;
        public static CombatCardManager combatCardManager;
        private AdjustWidgetSize mSelectionRectangle;
        /// <summary>
        /// World point under the mouse-down position, recorded when the selection rectangle is
        /// created. DragRectSelect subtracts it from the current world point to size the rectangle.
        /// </summary>
        private Vector3 mDragRectStartWorldPoint;
        private GameObject mSelectionRectPrefab;
        private RadarDisplay mRadarDisplay;
        /// <summary>
        /// Guards OnAllShipsLoadedComplete so OnUpdate triggers it only once, when the loaded count
        /// first equals the controller's TotalShipsToLoad.
        /// </summary>
        private bool mAllShipsLoadedComplete;
        private bool mPlayerHasControl;
        /// <summary>
        /// Both centre points start as sums of iso start positions in OnAllShipsLoadedComplete and
        /// are then divided by their ship counts. A side with no ships keeps Vector2.zero.
        /// </summary>
        private Vector2 mPlayerCenterPoint;
        private Vector2 mEnemyCenterPoint;
        private int mNumPlayerShips;
        private int mNumEnemyShips;
        private bool mAlienTendrilsCreated;
        private AlienTendrilController mAlienTendrilController;
        /// <summary>
        /// Value of mModules.Count when the current tendril controller was created. OnUpdate
        /// rebuilds the tendrils whenever the module count rises above it; a falling count does not
        /// trigger a rebuild.
        /// </summary>
        private int mCurrentModuleCount;
        private bool mInitShipWarped;
        private bool mLowIntensiveMusicTrigger;
        /// <summary>
        /// Sum of AdjustBattleIntensity calls within the current three-second window of
        /// UpdateMusic. The window check reads it and then resets it to zero.
        /// </summary>
        private int mIntensityCount;
        /// <summary>
        /// The high and low intensity timers use 0 to mean "not running". UpdateMusic starts one of
        /// them at .01, and the intensity update methods then add Time.deltaTime until the warmup
        /// or cooldown time is reached.
        /// </summary>
        private float mIntensityHighTimer;
        private float mIntensityLowTimer;
        private bool mMusicIntensityHigh;
        private float mMusicRampDecrementTimer;
        private MUSIC_STATE mMusicState;
        private INPUT_STATE mInputState;
        private DirectionalArrow mDirectionalArrow;
        private bool mSelectionChanged;
        /// <summary>
        /// Either 0 or 1. ToggleAIMode flips it, it is sent to the server, and it is copied onto
        /// player ships and into client settings by UpdateAIModeState.
        /// </summary>
        protected uint mAIMode;
        /// <summary>
        /// Ally participants that arrived before the HUD existed, keyed by participant index.
        /// OnHudLoaded uses only the keys, then sets the dictionary to null.
        /// </summary>
        private Dictionary<int, string> mPendingParticipants = new Dictionary<int, string>();
        private Dictionary<int, string> mPendingSpectatorStates = new Dictionary<int, string>();
        /// <summary>
        /// Highlight state per participant index, stored the first time a participant is
        /// highlighted. Ships that appear later take this state in OnShipAdded and
        /// OnAllShipsLoadedComplete.
        /// </summary>
        private Dictionary<int, bool> mPendingJoiningHighlightFleets = new Dictionary<int, bool>();
        private Dictionary<uint, bool> mPendingShipHighlights = new Dictionary<uint, bool>();
        private List<Ship> mSelectedShips = new List<Ship>();
        /// <summary>
        /// Last Time.time each voice category played, keyed by "select" or "move". SelectShip and
        /// MoveShipToLocation use it to space out repeats by at least VO_REPEAT_TIME.
        /// </summary>
        private Dictionary<string, float> mLastTimeSoundPlayed = new Dictionary<string, float>();
        /// <summary>
        /// While true, ToggleAIMode changes the mode without playing the on/off UI sound.
        /// OnAllShipsLoadedComplete and OnHudLoaded clear it after their first settings sync.
        /// </summary>
        private bool mFirstToggleAI = true;
        /// <summary>
        /// One entry per alien tendril. Entry i is drawn by tendril i of the controller's
        /// AlienTendrilArray, so HandleOnModuleDestroyed removes from both at the same index to
        /// keep them aligned.
        /// </summary>
        private List<ModulePair> mConnectedModules = new List<ModulePair>();
        /// <summary>
        /// Ship index mapped to group index, filled by OnGroupChanged. Several changes to the same
        /// ship in one frame collapse to the last one, and OnUpdate sends the whole map as a single
        /// Command and clears it.
        /// </summary>
        private Dictionary<int, int> mGroupsCommand = new Dictionary<int, int>();
        private float mMusicLoopDelayTimer = 0.1f;

        public Ship PrimarySelectedShip
        {
            get
            {
                return mPrimarySelectedShip;
            }
        }
        /// <summary>
        /// Write-only follow target for the scroll camera. It replaces the target only when the
        /// camera follows nothing or follows a ship, so a follow target of any other kind is kept.
        /// Setting null detaches the camera from a ship.
        /// </summary>
        private Ship SnapCameraToShip
        {
            set
            {
                if (mScrollCamera != null)
                {
                    if (mScrollCamera.FollowTarget == null || mScrollCamera.FollowTarget is Ship)
                    {
                        mScrollCamera.FollowTarget = value;
                    }
                }
            }
        }

        /// <summary>
        /// Ground and radar arcs marking the battle radius. LoadCombatBounds loads them
        /// asynchronously; they start hidden and stay null until their callbacks run.
        /// </summary>
        private GfxShape mEscapeArc;
        private GfxShape mEscapeArcRadar;

        public RadarDisplay radarDisplay
        {
            get
            {
                return mRadarDisplay;
            }
        }

        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(CombatView));

        public CombatView(CombatInitParams initParams)
        {
            mInitParams = initParams;
            // HideShipArcs starts false. OnUpdate sets it to true once full state shows an alien
            // enemy.
            HideShipArcs = false;
        }

        public override void Init(GlobalParams.ViewParams viewParams, GameController controller, IWorker viewSwitchWorker)
        {
            if (!(controller is CombatController))
            {
                // The rest of this class reads BattleController, which is `mController as
                // CombatController` and so null for any other controller type.
                DebugUtils.Break("Controller is not a combat controller: ", controller == null ? "null" : controller.GetType().FullName);
            }

            // Cached once here. The replay HUD handlers and OnAllShipsLoadedComplete read it to
            // block replay-only actions and player control.
            mIsReplay = controller is CombatReplayController;

            // Clear combat mode context
            Context.Root["/dialog.combathud.aimode"] = 0;

            base.Init(viewParams, controller, viewSwitchWorker);

            // During combat, a second input counts as a double action within the same 0.1 s used
            // to space voice lines. Dispose sets this back to 0.
            Singleton<InputManager>.Inst.WaitTimeForDoubleAction = VO_REPEAT_TIME;

            // Tells the audio mixer that combat has started. Dispose sends the matching true.
            Singleton<AudioStateMixer>.Inst.OnPeaceStateChanged(false);

            // If we missed the event, process self directly
            if (BattleController.HasReceivedFullState)
            {
                OnControllerDataLoaded();
            }

            // The radar view exists only on desktop platforms. Everywhere else mRadarDisplay stays
            // null, and OnUpdate, OnGUI and Dispose all check for that.
            if (Singleton<Gfx>.Inst.QualitySettings.IsAnyDesktopPlatform())
            {
                mRadarDisplay = new RadarDisplay();
                mRadarDisplay.Init(mGameCamera);
            }

            mAlienTendrilsCreated = false;
        }

        public override void Dispose()
        {
            // Dispose of the Alien Tendrils first so that we have time to loop through all the VFX Particles again after
            // the battle is complete and remove the Lighting Effect from them.
            Disposable.SafeDispose(ref mAlienTendrilController);

            base.Dispose();

            // Restores normal speed so that a time scale set during combat does not carry into the
            // next view.
            Lib.Core.Utils.TimeManager.TimeScale = 1;

            // A fresh empty list instead of null, so later IsShipSelected or selection loops still
            // find a list to work with.
            mSelectedShips = new List<Ship>();
            mModules = null;
            mGroupsCommand = null;

            // Returns the audio mixer to the peace state, undoing the false sent in Init.
            Singleton<AudioStateMixer>.Inst.OnPeaceStateChanged(true);

            // Removes the whole combat HUD context subtree, including the aimode value that Init
            // and UpdateAIModeState write.
            Context.Root.ClearData("/dialog.combathud");

            Disposable.SafeDispose(ref mLasso);

            if (mAlienTendrilController != null)
                mAlienTendrilController.OnAlienTendrilLoadingComplete -= HandleOnAlienTendrilLoadingComplete;

            // The replay handlers are removed before the HUD object is destroyed, so the HUD no
            // longer holds delegates into this view.
            if (mCombatHud != null)
            {
                mCombatHud.OnReplayPlayPauseRepeat -= OnCombatHudReplayPlayPauseRepeat;
                mCombatHud.OnReplayQuit -= OnCombatHudReplayQuit;
                mCombatHud.OnReplayFastFoward -= OnCombatHudReplayFastFoward;
                mCombatHud.OnReplayRestart -= OnCombatHudReplayRestart;

                NGUITools.Destroy(mCombatHud.gameObject);
                mCombatHud = null;
            }

            if (mRadarHUD != null)
            {
                NGUITools.Destroy(mRadarHUD.gameObject);
                mRadarHUD = null;
            }

            combatCardManager = null;

            Disposable.SafeDispose(ref mRadarDisplay);

            // Releases any input lock still held by an unfinished gesture, then turns off the
            // double-action window set in Init.
            Singleton<InputManager>.Inst.UnlockMe(mNormalIEvent);
            Singleton<InputManager>.Inst.WaitTimeForDoubleAction = 0f;
        }

        /// <summary>
        /// Both casts are taken from the same mController, and each block runs only when its cast
        /// succeeds. Every subscription added here must have a matching removal in
        /// ClearControllerEvents.
        /// </summary>
        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();

            CombatController combatController = BattleController;
            if (combatController != null)
            {
                combatController.OnNewObject += OnNewCombatObject;
                combatController.OnBattleEnded += OnBattleEnded;
                combatController.OnChangeState += OnChangeState;
                combatController.OnPlayerInCountdownChanged += OnPlayerInCountdownChanged;
                // Full state may arrive before or after Init. Init handles the case where it
                // already arrived, and this subscription handles the case where it arrives later.
                combatController.OnReceivedFullState += OnControllerDataLoaded;
                combatController.OnModuleDestroyed += HandleOnModuleDestroyed;
            }

            CombatReplayController replayController = ReplayController;
            if (replayController != null)
            {
                replayController.OnRestart += OnRestart;
            }
        }

        /// <summary>
        /// Removes exactly the handlers added in RegisterForControllerEvents, in the same grouping.
        /// </summary>
        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();

            CombatController combatController = BattleController;
            if (combatController != null)
            {
                combatController.OnNewObject -= OnNewCombatObject;
                combatController.OnBattleEnded -= OnBattleEnded;
                combatController.OnChangeState -= OnChangeState;
                combatController.OnPlayerInCountdownChanged -= OnPlayerInCountdownChanged;
                combatController.OnReceivedFullState -= OnControllerDataLoaded;
                combatController.OnModuleDestroyed -= HandleOnModuleDestroyed;
            }

            CombatReplayController replayController = ReplayController;
            if (replayController != null)
            {
                replayController.OnRestart -= OnRestart;
            }
        }

        /// <summary>
        /// A replay restart clears the star display, so stars that are replayed again do not pile
        /// on top of earlier ones.
        /// </summary>
        private void OnRestart()
        {
            // Reset HUD
            if (mCombatHud != null && mCombatHud.mCombatStarsGroup != null)
            {
                mCombatHud.mCombatStarsGroup.Reset();
            }
        }

        /// <summary>
        /// New controller objects from combat are handed to the base view's shared creation path.
        /// </summary>
        private void OnNewCombatObject(CombatObjectController obj)
        {
            OnCreateControllerObject(obj);
        }

        #region Indicator
        /// <summary>
        /// Queues the indicator prefab onto the scene layer. Call.Make binds scenePosition, so
        /// OnIndicatorLoaded receives both the loaded object and the position.
        /// </summary>
        public void InitIndicator(Vector3 scenePosition)
        {
            Singleton<UIManager>.Inst.QueueDialog(
                "ReusableIndicator",
                "UIAssets/Prefabs/Indicator.prefab",
                Call<GameObject>.Make<Vector3>(OnIndicatorLoaded, scenePosition),
                RootView.LAYER_SCENE,
                0);
        }

        public void OnIndicatorLoaded(object obj, Vector3 scenePosition)
        {
            // The component is cached so TriggerIndicator can reuse it with Reset. If GetComponent
            // finds nothing, mIndicator stays null and the next trigger queues another load.
            mIndicator = (obj as GameObject).GetComponent<ReusableIndicator>();

            if (mIndicator != null)
            {
                mIndicator.Reset(scenePosition);
            }
        }
        #region private
        private ReusableIndicator mIndicator;
        #endregion
        #endregion

        public override void InitGfx()
        {
            base.InitGfx();
           
            // Default radius from global context. OnUpdate overrides it with the controller's
            // BattleRadius when full state gives one.
            mCombatRadius = (float)Context.Root["global.vars.combatRadius"];
        }

        #region Combat Bounds
        /// <summary>
        /// Iso-space size of the arc art's stroke width, computed when the ground arc loads.
        /// UpdateEscapeArcRender adds it to the inner radii to get the outer radii.
        /// </summary>
        Vector2 mIsoArcWidthX = Vector2.zero;
        Vector2 mIsoArcWidthY = Vector2.zero;
        /// <summary>
        /// Uses escape-range art when ships can escape and combat-range art otherwise. Both
        /// variants go to the same two callbacks, so mEscapeArc and mEscapeArcRadar hold whichever
        /// variant was requested.
        /// </summary>
        void LoadCombatBounds()
        {
            if (BattleController.CanEscape)
            {
                Singleton<GameFactory>.Inst.CreateShape
                    (
                    "shipcombatui/arccap_escaperange",
                    "shipsbot",
                    Call<GfxShape>.Make(OnEscapeRangeShapeLoaded),
                    0
                    );

                Singleton<GameFactory>.Inst.CreateShape
                    (
                    "shipcombatui/arccap_escaperange_radar",
                    "radarships",
                    Call<GfxShape>.Make(OnEscapeRangeShapeRadarLoaded),
                    0
                    );
            }
            else
            {
                Singleton<GameFactory>.Inst.CreateShape
                    (
                    "shipcombatui/arccap_combatrange",
                    "shipsbot",
                    Call<GfxShape>.Make(OnEscapeRangeShapeLoaded),
                    0
                    );

                Singleton<GameFactory>.Inst.CreateShape
                    (
                    "shipcombatui/arccap_combatrange_radar",
                    "radarships",
                    Call<GfxShape>.Make(OnEscapeRangeShapeRadarLoaded),
                    0
                    );
            }
        }

        /// <summary>
        /// When the battle radius is shown, the camera position is clamped into the bounds ellipse.
        /// The clamped values are written back through the ref parameters so the caller sees them,
        /// and the camera's z is left unchanged.
        /// </summary>
        public override void SetScrollPos(ref float x, ref float y, Transform cameraTransform)
        {
            Vector3 v = cameraTransform.position;
            Vector2 p = new Vector2(x, y);

            if (mShowBattleRadius == true)
                p = ClampPosition(BattleController.BoundsEllipseCenter, p, true);

            v.x = x = p.x;
            v.y = y = p.y;
            cameraTransform.position = v;
        }

        /// <summary>
        /// Turns mCombatRadius into iso-space bounds centred on the weighted average ship position.
        /// The radius is split into diagonal server vectors with components r·√½ each (r = 100
        /// gives about 70.71). The code then takes only the x of the (+,+) result as the horizontal
        /// half-width and the negated y of the (+,−) result as the vertical half-height. The
        /// rectangle is the centre minus these half-extents with twice their size, and the ellipse
        /// uses the same radii.
        /// </summary>
        protected override void CalcBounds()
        {
            // Get the Center Position for the Escape Range
            Vector2 middlePos = Iso.serverToIsoCoords(BattleController.ServerWeightedAverage.x, BattleController.ServerWeightedAverage.y);

            // Calculate the Border World Positions
            Vector2 radiusWorldPositionX = Iso.serverToIsoCoords(
                (MathUtils.SQRT1_2 * mCombatRadius),
                (MathUtils.SQRT1_2 * mCombatRadius)
                );
            Vector2 radiusWorldPositionY = Iso.serverToIsoCoords(
                (MathUtils.SQRT1_2 * mCombatRadius),
                (-MathUtils.SQRT1_2 * mCombatRadius)
                );

            float borderWorldPositionX = radiusWorldPositionX.x;
            float borderWorldPositionY = -radiusWorldPositionY.y;

            BattleController.SetBounds(new Rect(middlePos.x - borderWorldPositionX, middlePos.y - borderWorldPositionY, borderWorldPositionX * 2f, borderWorldPositionY * 2f));
            BattleController.SetEllipseBounds(middlePos, radiusWorldPositionX.x, radiusWorldPositionY.y);

            log.Info("CalcBounds - ", middlePos);
        }

        /// <summary>
        /// If the view was disposed before this asynchronous load returned, the shape is disposed
        /// at once because nothing else will own it.
        /// </summary>
        void OnEscapeRangeShapeLoaded(GfxShape shape)
        {
            if (IsDisposed == true)
            {
                shape.Dispose();
                return;
            }

            mEscapeArc = shape;
            mEscapeArc.NumQuads = 200;
            // Converts the arc art's width into iso extents with the same diagonal split used for
            // the radius, so the outer radii can be widened by the same projection.
            mIsoArcWidthX = Iso.serverToIsoCoords(MathUtils.SQRT1_2 * mEscapeArc.Descr.Width, MathUtils.SQRT1_2 * mEscapeArc.Descr.Width);
            mIsoArcWidthY = Iso.serverToIsoCoords(MathUtils.SQRT1_2 * mEscapeArc.Descr.Width, -MathUtils.SQRT1_2 * mEscapeArc.Descr.Width);

            // The arc stays hidden until UpdateEscapeArcRender first runs with the battle radius
            // shown.
            mEscapeArc.Visible = false;
        }

        void OnEscapeRangeShapeRadarLoaded(GfxShape shape)
        {
            if (IsDisposed)
            {
                shape.Dispose();
                return;
            }

            mEscapeArcRadar = shape;
            mEscapeArcRadar.Visible = false;
        }

        /// <summary>
        /// Runs every frame while the battle radius is shown, and does nothing until both arcs have
        /// loaded. The centre and radii are recomputed from the current ServerWeightedAverage each
        /// call, so the arcs follow that average.
        /// </summary>
        void UpdateEscapeArcRender()
        {
            if (mEscapeArc != null && mEscapeArcRadar != null)
            {
                mEscapeArc.Visible = true;
                mEscapeArcRadar.Visible = true;

                // Get the Center Position for the Escape Range
                Vector2 middlePos = Iso.serverToIsoCoords(BattleController.ServerWeightedAverage.x, BattleController.ServerWeightedAverage.y);

                // Calculate the Border World Positions
                Vector2 radiusWorldPositionX = Iso.serverToIsoCoords(
                    (MathUtils.SQRT1_2 * mCombatRadius),
                    (MathUtils.SQRT1_2 * mCombatRadius)
                    );
                Vector2 radiusWorldPositionY = Iso.serverToIsoCoords(
                    (MathUtils.SQRT1_2 * mCombatRadius),
                    (-MathUtils.SQRT1_2 * mCombatRadius)
                    );

                // The inner radii are the bounds edge. The outer radii add the iso stroke width,
                // and the y terms are negated to match the sign used in CalcBounds.
                mEscapeArc.SetArcRadiuses(radiusWorldPositionX.x, -radiusWorldPositionY.y,
                    radiusWorldPositionX.x + mIsoArcWidthX.x,
                    -radiusWorldPositionY.y + -mIsoArcWidthY.y);

                // The radar arc shares the ground arc's inner edge, and its outer edge is 150
                // wider on each axis than the ground arc's outer edge.
                mEscapeArcRadar.SetArcRadiuses(
                    mEscapeArc.InsideRadiusX,
                    mEscapeArc.InsideRadiusY,
                    (mEscapeArc.OutsideRadiusX) + 150,
                    (mEscapeArc.OutsideRadiusY) + 150);

                mEscapeArc.SetArcPosition(middlePos.x, middlePos.y);
                mEscapeArcRadar.SetArcPosition(middlePos.x, middlePos.y);
            }
        }

        /// <summary>
        /// Arcs that have not loaded yet need no hiding because their load callbacks leave them
        /// invisible.
        /// </summary>
        void TurnOffBattleRadius()
        {
            if (mEscapeArc != null && mEscapeArcRadar != null)
            {
                mEscapeArc.Visible = false;
                mEscapeArcRadar.Visible = false;
            }
        }
        #endregion

        #region State
        /// <summary>
        /// For a user who is not a participant, controller state drives the countdown: entering
        /// CountDown forces maximum zoom and shows the timer, and Begun hides it and starts the
        /// combat modifiers. HUD calls are skipped until the HUD exists, and OnHudLoaded works out
        /// the timer visibility again for that case.
        /// </summary>
        void OnChangeState(CombatState newState)
        {
            // Don't show timer if already joined, so lurcher waits won't show
            if (BattleController.GetParticipantIndex(Singleton<Config>.Inst.USER_ID_INT) >= 0) { return; }
            else if (newState == CombatState.CountDown)
            {
                // Force zoom to max when countdown begins.
                mScrollCamera.SetZoom(mGameViewParams.Data.CombatCamera.ZoomMax, true);
                if (mCombatHudInitialised == true && mCombatHud != null)
                {
                    mCombatHud.ShowCountdownTimer(true);
                }
            }
            else if (newState == CombatState.Begun)
            {
                if (mCombatHudInitialised == true && mCombatHud != null)
                {
                    mCombatHud.ShowCountdownTimer(false);
                    mCombatHud.StartCombatModifiers();
                }
            }
        }

        /// <summary>
        /// The joining player's own countdown. It mirrors OnChangeState but is driven by the
        /// controller's per-player countdown flag instead of the battle state.
        /// </summary>
        void OnPlayerInCountdownChanged(bool inCountdown)
        {
            if (inCountdown)
            {
                // Force zoom to max when countdown begins.
                mScrollCamera.SetZoom(mGameViewParams.Data.CombatCamera.ZoomMax, true);
                if (mCombatHudInitialised == true && mCombatHud != null)
                {
                    mCombatHud.ShowCountdownTimer(true);
                }
            }
            else
            {
                if (mCombatHudInitialised == true && mCombatHud != null)
                {
                    mCombatHud.ShowCountdownTimer(false);
                    mCombatHud.StartCombatModifiers();
                }
            }
        }

        /// <summary>
        /// Warp-in is skipped in replays and while a script runs. Because &amp;&amp; binds tighter
        /// than ||, a ship warps in when (it has a participant and that participant's join time is
        /// above 5000) or a tutorial is active. mInitShipWarped becomes true even if no ship
        /// qualified.
        /// </summary>
        protected override void CallShipWrap()
        {
            if (ReplayController != null || Singleton<ScriptManager>.Inst.HasRunningScript)
                return;

            for (int i = 0; i < mAllShips.Count; i++)
            {
                if (mAllShips[i].ShipController.ParticipantIndex >= 0 && BattleController.GetParticipantJoinTime(mAllShips[i].ShipController.ParticipantIndex) > 5000f ||
                    Singleton<RootView>.Inst.TutorialState == RootView.TutorialStateType.Active)
                    mAllShips[i].InitWorldWarp();
            }

            mInitShipWarped = true;
        }

        /// <summary>
        /// Ends the warp on every ship, including ships that never started one.
        /// </summary>
        protected override void EndShipWrap()
        {
            for (int i = 0; i < mAllShips.Count; i++)
            {
                mAllShips[i].EndWorldWarp();
            }
        }
        #endregion

        #region Background
        /// <summary>
        /// Background loading only loads one background.  Rather than populating the background instance with
        /// information from the params and letting the instance determine what prefab to actually load, call directly
        /// from here.
        /// </summary>
        public override void InitBackground()
        {
            // Do Nothing
            // The Combat view loads its background from LoadBackground once the full state has been received.
        }

        /// <summary>
        /// The reload handler is removed before the params are disposed, and the params are set to
        /// null so LoadBackground builds them again from file.
        /// </summary>
        public override void ReloadBackground()
        {
            if (mBackgroundViewParams != null)
            {
                mBackgroundViewParams.OnReloaded -= OnBackgroundReloaded;
                mBackgroundViewParams.Dispose();
                mBackgroundViewParams = null;
            }
            if (mBackgrounds != null)
            {
                mBackgrounds.Dispose();
            }
            LoadBackground();
        }

        protected override Color GetBackgroundClearColor()
        {
            // Alien fights use a fixed clear colour given as 0–255 components and divided by 255
            // into Unity's 0–1 colour range.
            if (BattleController.EnemyIsAlien || BattleController.EnemyIsAlienBase || BattleController.SectorIsAlien)
                return new Color(11f, 22f, 12f) / 255f;

            return base.GetBackgroundClearColor();
        }

        /// <summary>
        /// Sandbox and base-encounter fights use the planet background chosen by params. Every
        /// other battle type goes through the base view's normal background path. Either way
        /// mBackgroundInitialised is set, so OnUpdate's one-time setup does not repeat.
        /// </summary>
        public void LoadBackground()
        {
            // the planet background is only to be drawn in "base encounters" and "battle scenes"
            // if this is one of those 2 types, override "InitBackground" so that the right thing will
            // happen
            if (BattleController.BattleType == CombatType.Sandbox || BattleController.BattleType == CombatType.BaseEncounter)
            { // load the params for the setup
              // get the sector index
                int sectorIndex = GetSectorIndex();

                if (mBackgroundViewParams == null)
                {
                    // The path is chosen by sector index, then replaced in priority order: alien
                    // enemy, alien base, alien sector. The params are created only once, and later
                    // calls reuse the loaded data.
                    string paramFile = "GameAssets/Background/Params/combat_" + sectorIndex;

                    if (BattleController.EnemyIsAlien)
                    {
                        paramFile = "GameAssets/Background/Params/combat_alien_0";
                    }
                    else if (BattleController.EnemyIsAlienBase)
                    {
                        paramFile = "GameAssets/Background/Params/combat_alien_2";
                    }
                    else if (BattleController.SectorIsAlien)
                    {
                        paramFile = "GameAssets/Background/Params/combat_alien_0";
                    }

                    mBackgroundViewParams = new RealtimeParameters<BackgroundParams>(paramFile);
                    mBackgroundViewParams.OnReloaded += OnBackgroundReloaded;
                }
                BackgroundParams backgroundParams = mBackgroundViewParams.Data;
                backgroundParams.Init();

                // Only the first background entry from the params is used.
                BackgroundViewportsParams backgroundData = backgroundParams.Backgrounds[0];

                InitBackground(backgroundData, false);
            }
            else
            { // otherwise, just call InitBackground normally
                if (!IsPlanetMeshLoadAttempted())
                    SetHomePlanetContext(Singleton<RootView>.Inst.HomePlanetTypeContext);

                base.InitBackground();
            }

            mBackgroundInitialised = true;
        }
        #endregion

        #region Update
        /// <summary>
        /// Walks the tendril connections and removes every pair in which either module has no
        /// health left. The tendril at the same index is removed too so both lists stay aligned,
        /// and --i makes the loop look again at the entry that shifted into slot i.
        /// </summary>
        private void HandleOnModuleDestroyed()
        {
            if (mAlienTendrilsCreated == true && BattleController.HasReceivedFullState)
            {
                for (int i = 0; i < mConnectedModules.Count; ++i)
                {
                    // Is one of the modules destroyed?
                    if (mConnectedModules[i].module1.CombatModuleControl.Health <= 0f || mConnectedModules[i].module2.CombatModuleControl.Health <= 0f)
                    {
                        // Remove it.
                        mAlienTendrilController.RemoveTendrilAtIndex(i);
                        mConnectedModules.RemoveAt(i);
                        --i;
                    }
                }
            }
        }

        /// <summary>
        /// The order of steps matters. Target markers and modules update first, then the radar and
        /// the base view, then the arc that depends on the current bounds. One-time setup waits for
        /// full state, and commands and music come last.
        /// </summary>
        public override bool OnUpdate(float dt)
        {
            UpdateEnemyTargetUI();
            UpdateModules(dt);

            if (mRadarDisplay != null && mGameCamera != null)
            {
                mRadarDisplay.Update(mGameCamera);
            }

            base.OnUpdate(dt);

            if (mShowBattleRadius == true)
            {
                UpdateEscapeArcRender();
            }

            // One-time setup after full state: arc shapes, background, and a battle radius from
            // the server when it is nonzero (zero keeps the context radius). The visibility flag
            // is set here, and ship arcs are hidden against alien enemies.
            if (BattleController.HasReceivedFullState && !mBackgroundInitialised)
            {
                LoadCombatBounds();
                LoadBackground();

                if (BattleController.BattleRadius != 0)
                {
                    mCombatRadius = BattleController.BattleRadius;
                    CalcBounds();
                }

                mShowBattleRadius = BattleController.ShowBattleRadius;

                if (mShowBattleRadius == false)
                {
                    TurnOffBattleRadius();
                }

                if (BattleController.EnemyIsAlien)
                {
                    HideShipArcs = true;
                }
            }

            if (BattleController.HasReceivedFullState && !mCombatHudInitialised)
            {
                // Requested only once. The HUD reference stays null until OnHudLoaded, and the
                // flag below is set now so the request is not repeated while the load is pending.
                Singleton<DataManager>.Inst.Load("GameAssets/UI/Prefabs/Desktop/CombatHUD/CombatHUD.prefab", OnHudLoaded);
                if (Singleton<Gfx>.Inst.QualitySettings.IsAnyDesktopPlatform())
                {
                    Singleton<DataManager>.Inst.Load("GameAssets/UI/Prefabs/Shared/CombatHUD/RadarHUD.prefab", OnRadarHUDLoaded);
                }

                mCombatHudInitialised = true;
            }

            // Are the tendrils able to be created?
            if (BattleController.HasReceivedFullState && BattleController.EnemyIsAlienBase && mAlienTendrilsCreated == false)
            {
                mAlienTendrilsCreated = true;

                // Create Tendrils
                CreateNewAlienTendrilController();
            }

            // If the number of modules change we need to check for new connections.
            if (mAlienTendrilsCreated == true && mModules.Count > mCurrentModuleCount)
            {
                mAlienTendrilController.Dispose();

                // Create Tendrils
                CreateNewAlienTendrilController();
            }

            // Tendril animations advance only after the controller reports that loading is
            // complete.
            if (BattleController.HasReceivedFullState && BattleController.EnemyIsAlienBase && mAlienTendrilsCreated == true && mAlienTendrilController.AlienTendrilLoadingComplete == true)
            {
                for (int i = 0; i < mAlienTendrilController.AlienTendrilArray.Count; ++i)
                {
                    mAlienTendrilController.AlienTendrilArray[i].UpdateAnimations(dt);
                }
            }

            int participantIndex = BattleController.GetParticipantIndex(Singleton<Config>.Inst.USER_ID_INT);

            if (mCombatHudInitialised == true && mCombatHud != null)
            {
                // A joining participant's own join time takes priority over the battle's start
                // countdown on the HUD timer.
                if (participantIndex >= 0 && BattleController.GetParticipantJoinTime(participantIndex) > 0)
                {
                    mCombatHud.SetCountdownTimer(BattleController.GetParticipantJoinTime(participantIndex));
                }
                else if (BattleController.CurrentState == CombatState.CountDown)
                {
                    mCombatHud.SetCountdownTimer(BattleController.BattleStartCountdownTimer);
                }

                // During the countdown the main timer shows the full battle duration, because the
                // remaining-time branch below starts only once BattleRemainingTimer is
                // non-negative.
                if (BattleController.CurrentState == CombatState.CountDown && BattleController.BattleDuration > 0)
                {
                    mCombatHud.SetTimer(BattleController.BattleDuration);
                }
            }

            if (mCombatHudInitialised == true && mCombatHud != null && BattleController.BattleRemainingTimer >= 0f)
            {
                if (MusicState != MUSIC_STATE.End)
                {
                    // The timer is in milliseconds. For example, 15000 gives 15 s, which is within
                    // 20 s and above 0, so the music switches to End once. End then stops
                    // UpdateMusic's intensity logic.
                    float seconds = BattleController.BattleRemainingTimer / 1000f;
                    if (seconds <= 20f && seconds > 0f)
                    {
                        this.MusicState = MUSIC_STATE.End;
                    }
                }

                if (IsReplay)
                {
                    mCombatHud.SetReplayTimer(BattleController.BattleRemainingTimer);
                }
                else
                {
                    mCombatHud.SetTimer(BattleController.BattleRemainingTimer);
                }
            }

            // A TotalShipsToLoad of -1 means the total is not known yet. Completion fires when the
            // base view's loaded count equals the controller's total.
            if (!mAllShipsLoadedComplete && BattleController.TotalShipsToLoad != -1 && mNumShipsLoadedIn == BattleController.TotalShipsToLoad)
            {
                OnAllShipsLoadedComplete();
            }

            // Group changes collected since the last frame are sent as one Command with one
            // UnitCommand per ship, and the map is cleared so each change is sent only once.
            if (mGroupsCommand.Count > 0)
            {
                game.combat.comms.client.Command command = new game.combat.comms.client.Command();

                foreach (KeyValuePair<int, int> entry in mGroupsCommand)
                {
                    game.combat.comms.client.UnitCommand uCommand = new game.combat.comms.client.UnitCommand();

                    uCommand.unit = entry.Key;
                    uCommand.groupIndex = new GroupIndex();
                    uCommand.groupIndex.index = (uint)entry.Value;

                    command.unitCommands.Add(uCommand);
                }

                BattleComms.SendCommand(command);

                mGroupsCommand.Clear();
            }

            UpdateMusic();

            // Publishes the "all selected" state once per frame instead of once per SelectShip
            // call.
            if (mSelectionChanged == true)
            {
                Context.Root["instances.combat.allselected"] = AreAllShipsSelected() ? 1 : 0;
                mSelectionChanged = false;
            }

            return false;
        }

        public override void OnGUI()
        {
            base.OnGUI();

            if (mRadarDisplay != null)
            {
                // Draws the radar texture during the GUI pass.
                mRadarDisplay.DisplayTexture();
            }
        }

        /// <summary>
        /// Runs once when every expected ship is in. Outside the tutorial view it counts own ships
        /// as player ships and all others as enemies, averages each side's iso start positions,
        /// grants player control unless this is a replay, and reapplies stored fleet highlights to
        /// the ships now present. It then syncs the AI mode with the saved client setting and
        /// notifies the card manager.
        /// </summary>
        private void OnAllShipsLoadedComplete()
        {
            mAllShipsLoadedComplete = true;

            if (!(this is CombatTutorialView))
            {
                for (int index = 0; index < mAllShips.Count; index++)
                {
                    // If there is a player owning this unit, it takes player control.
                    if (mAllShips[index].ShipController.IsPlayerOwnShip == true)
                    {
                        if (!mIsReplay) { mPlayerHasControl = true; }
                        if (mCombatHud != null && mPlayerHasControl == true)
                        {
                            mCombatHud.TurnOnPlayerControlButtons(true);
                        }
                        mNumPlayerShips++;
                        mPlayerCenterPoint += Iso.serverToIsoCoords(mAllShips[index].ShipController.InitPosition);
                    }
                    else
                    {
                        mNumEnemyShips++;
                        mEnemyCenterPoint += Iso.serverToIsoCoords(mAllShips[index].ShipController.InitPosition);
                    }
                }

                // Guarded division: a side with no ships keeps its zero sum instead of dividing by
                // zero.
                if (mNumPlayerShips > 0) mPlayerCenterPoint = mPlayerCenterPoint / mNumPlayerShips;
                if (mNumEnemyShips > 0) mEnemyCenterPoint = mEnemyCenterPoint / mNumEnemyShips;

                foreach (KeyValuePair<int, bool> queuedParticipantWanted in mPendingJoiningHighlightFleets)
                {
                    SetParticipantShipsHighlightState(queuedParticipantWanted.Key, queuedParticipantWanted.Value);
                }
            }

            log.Info("OnAllShipsLoadedComplete: Player has control: ", mPlayerHasControl, " hud ", (mCombatHud != null));

            // NOTE: If the combat HUD isn't ready at the time this completes, mCombatHud will be null and AI mode will
            // appear to no longer be on. 
            // Now just checks the client settings to determine whether to set AI to on at the end of a battle.
            bool aiSetting;
            if (Singleton<ClientSettingsManager>.Inst.TryGetSetting<bool>("combatHud.combatAI", out aiSetting))
            {
                // mAIMode is 0 or 1, so Convert.ToBoolean compares it with the saved setting.
                // Toggling before mFirstToggleAI is cleared keeps this first sync silent.
                if (Convert.ToBoolean(mAIMode) != aiSetting)
                {
                    ToggleAIMode(true);
                }
                if (mFirstToggleAI)
                {
                    mFirstToggleAI = false;
                }
            }

            if (combatCardManager != null)
            {
                combatCardManager.OnGroupChanged();
            }
        }
        #endregion

        #region mAlienTendril
        // A struct to store pairs of connected modules.
        private struct ModulePair
        {
            /// <summary>
            /// The order of module1 and module2 matters only for the tendril's start and end.
            /// distance holds the squared centre distance that ConnectModuleGroups sets, and is
            /// zero otherwise.
            /// </summary>
            internal Module module1, module2;
            internal float distance;

            internal ModulePair(Module moduleA, Module moduleB)
            {
                module1 = moduleA;
                module2 = moduleB;
                distance = 0f;
            }

            internal bool IsValid()
            {
                // A pair is usable only when both ends hold a module.
                return module1 != null && module2 != null;
            }
        }

        // This controls when the initial pan to ship occurs
        public void PanToCenterPoint(Vector2 start, Vector2 end, float percent, float time)
        {
            // only pan the camera when the ships are warping in to the center point
            if ((BattleController.CurrentState != CombatState.NotBegun) &&
                (BattleController.CurrentState != CombatState.CountDown))
                return;

            // set the start of the pan
            mScrollCamera.JumpTo(start);

            // compute the correct end point
            Vector2 middle = (end - start) * percent + start;

            // initiate pan
            mScrollCamera.LerpTo(middle, time, null);
        }
        #endregion

        #region ModuleUpdate
        /// <summary>
        /// Per-frame shield-overload and UI update for every module. It does nothing once Dispose
        /// has set mModules to null.
        /// </summary>
        void UpdateModules(float dt)
        {
            if (mModules == null)
                return;

            for (int i = 0; i < mModules.Count; i++)
            {
                Module module = mModules[i];
                module.UpdateShieldOverload(dt);
                module.UpdateModuleUI(dt);
            }
        }

        /// <summary>
        /// Once the tendril objects exist, they are placed between their module pairs a single
        /// time.
        /// </summary>
        private void HandleOnAlienTendrilLoadingComplete()
        {
            UpdateAlienTendrils();
        }

        /// <summary>
        /// The old controller's handler is removed before the reference is replaced, so a disposed
        /// controller cannot call back into this view. The module count is recorded before
        /// connections are computed so OnUpdate can detect growth later.
        /// </summary>
        private void CreateNewAlienTendrilController()
        {
            // If the controller already exists unsubscribe the event first.
            if (mAlienTendrilController != null)
                mAlienTendrilController.OnAlienTendrilLoadingComplete -= HandleOnAlienTendrilLoadingComplete;

            mAlienTendrilController = new AlienTendrilController();
            mAlienTendrilController.OnAlienTendrilLoadingComplete += HandleOnAlienTendrilLoadingComplete;

            mCurrentModuleCount = mModules.Count;

            int alienTendrilCount = CalculateRequiredAlienTendrilConnections();
            mAlienTendrilController.Init(alienTendrilCount);
        }

        /// <summary>
        /// Tendril i is placed between the grid-derived centres of pair i. This works because the
        /// controller was given at least mConnectedModules.Count tendrils.
        /// </summary>
        private void UpdateAlienTendrils()
        {
            if (mAlienTendrilController != null)
            {
                int tendrilIndex = 0;
                for (int i = 0; i < mConnectedModules.Count; ++i)
                {
                    AlienTendrils tendril = mAlienTendrilController.AlienTendrilArray[tendrilIndex];

                    // Update the position and rotation of the tendrils
                    tendril.SetPositions(mConnectedModules[i].module1.ModuleCenterPointFromGridPosition(), mConnectedModules[i].module2.ModuleCenterPointFromGridPosition());

                    tendrilIndex++;
                }
            }
        }

        /// <summary>
        /// Works in three phases. It records outpost positions and groups adjacent modules, links
        /// every adjacent pair within each group, then links each pair of groups through their
        /// closest modules, using the average outpost position to order tied pairs. The result is
        /// the total number of stored connections, which sets the number of tendrils.
        /// </summary>
        private int CalculateRequiredAlienTendrilConnections()
        {
            // Groups holder
            List<List<Module>> moduleGroups = new List<List<Module>>(mModules.Count);
            List<Vector2> outpostPositions = new List<Vector2>(mModules.Count);
            Vector2 modulePositionAccumulator = new Vector2(0f, 0f);

            // Collect modules that are:
            // type Outpost and accumulate their position.
            foreach (var module in mModules)
            {
                if (Context.Root.GetValueOrElse(module.FullContextStr + ".type.tag", string.Empty) == "Outpost")
                {
                    // Collect position
                    outpostPositions.Add(module.GridPos);
                }

                // We want to filter out doulbe tendrils for two closely positioned outposts
                // by grouping them.  While at it we could just group all the modules, but ignore
                // outposts and minefields.
                if (moduleGroups.Count == 0)
                {
                    // Grouping is greedy and depends on order: a module joins the first group that
                    // holds an adjacent module. Groups that a later module would bridge are not
                    // merged. Minefields and outposts never start a group and never pass the
                    // adjacency check, so they stay out of all groups.
                    CreateNewModuleGroup(moduleGroups, module);
                }
                else
                {
                    bool addedToGroup = AddModuleToGroup(moduleGroups, module);

                    if (!addedToGroup)
                    {
                        CreateNewModuleGroup(moduleGroups, module);
                    }
                }
            }

            // Calc the averaged position
            if (outpostPositions.Count > 0)
            {
                for (int index = 0; index < outpostPositions.Count; ++index)
                {
                    modulePositionAccumulator += outpostPositions[index];
                }

                // With no outposts, the tie-break reference stays at (0,0).
                modulePositionAccumulator = modulePositionAccumulator / outpostPositions.Count;
            }

            // Generate connections for each module in each group.
            // i.e. find all the neighbours for each module and create tendril connections.
            foreach (List<Module> moduleGroup in moduleGroups)
            {
                // Every ordered pair within a group is tested, so each neighbour pair comes up
                // twice; the order-insensitive duplicate check keeps only one of them.
                for (int firstIndex = 0; firstIndex < moduleGroup.Count; ++firstIndex)
                {
                    for (int secondIndex = 0; secondIndex < moduleGroup.Count; ++secondIndex)
                    {
                        if (firstIndex != secondIndex)
                        {
                            if (ModuleGroupDistanceCheck(moduleGroup[firstIndex], moduleGroup[secondIndex]) == true)
                            {
                                ModulePair connection = new ModulePair(moduleGroup[firstIndex], moduleGroup[secondIndex]);

                                // Do not add duplicates, this works it's way through all the modules so both arguments will not be
                                // seen a second time.
                                if (DoesConnectionAlreadyExist(connection) == false)
                                    mConnectedModules.Add(connection);
                            }
                        }
                    }
                }
            }

            // All connections are made within groups, now connect the groups to each other.
            foreach (List<Module> moduleGroup1 in moduleGroups)
            {
                // Each unordered pair of groups is visited twice (A,B and B,A), and the duplicate
                // check in ConnectModuleGroups drops the second visit.
                foreach (List<Module> moduleGroup2 in moduleGroups)
                {
                    if (moduleGroup1 == moduleGroup2)
                        continue;

                    ConnectModuleGroups(moduleGroup1, moduleGroup2, modulePositionAccumulator);
                }
            }

            return mConnectedModules.Count;
        }

        // Try to find the group associated with the newModule and add it to that group.
        // Returns false if no group was found.
        private bool AddModuleToGroup(List<List<Module>> moduleGroupsList, Module newModule)
        {
            // Stops at the first adjacent module found, so a module joins at most one group.
            for (int groupIndex = 0; groupIndex < moduleGroupsList.Count; ++groupIndex)
            {
                for (int moduleIndex = 0; moduleIndex < moduleGroupsList[groupIndex].Count; ++moduleIndex)
                {
                    if (ModuleGroupDistanceCheck(newModule, moduleGroupsList[groupIndex][moduleIndex]) == true)
                    {
                        // If we are close enough add the module to the group and return succes.
                        moduleGroupsList[groupIndex].Add(newModule);
                        return true;
                    }
                }
            }

            // If the list has items we failed to find the right place to put our module.
            return false;
        }

        // Create a new module group.
        private void CreateNewModuleGroup(List<List<Module>> moduleGroupsList, Module newModule)
        {
            // Exclude "Minefield" and "Outpost" types.
            string type = Context.Root.GetValueOrElse(newModule.FullContextStr + ".type.tag", string.Empty);
            // Tags are read from context under the module's ".type.tag" key. A minefield or
            // outpost gets no group of its own, and a module of any other type starts a one-module
            // group.
            if (new[] { "Minefield", "Outpost" }.Contains(type) == true)
                return;

            moduleGroupsList.Add(new List<Module>());
            moduleGroupsList[moduleGroupsList.Count - 1].Add(newModule);
        }

        private bool IsEitherModuleDestroyed(Module module1, Module module2)
        {
            // Health at or below zero counts as destroyed.
            return module1.CombatModuleControl.Health <= 0 || module2.CombatModuleControl.Health <= 0;
        }

        // Check whether this two modules are close enough to be considered a neighbour.
        private bool ModuleGroupDistanceCheck(Module module1, Module module2)
        {
            // Adjacency compares the centres of the modules' grid footprints. For example, 1×1
            // modules at (0,0) and (1,0) have centres 0.5 and 1.5, giving dx = 1 and dy = 0, so
            // they are neighbours. A module at (1,1) gives dx = 1 and dy = 1 and is rejected,
            // because one offset must be zero and neither may exceed 1.
            float xDistance = Mathf.Abs((module1.GridPos.x + (module1.GridSize.x / 2f)) - (module2.GridPos.x + (module2.GridSize.x / 2f)));
            float yDistance = Mathf.Abs((module1.GridPos.y + (module1.GridSize.x / 2f)) - (module2.GridPos.y + (module2.GridSize.x / 2f)));

            string module1Type = Context.Root.GetValueOrElse(module1.FullContextStr + ".type.tag", string.Empty);
            string module2Type = Context.Root.GetValueOrElse(module2.FullContextStr + ".type.tag", string.Empty);
            bool isMinefield = module1Type == "Minefield" || module2Type == "Minefield";
            bool isAOutpost = module1Type == "Outpost" || module2Type == "Outpost";

            return !IsEitherModuleDestroyed(module1, module2) 
                && !isMinefield 
                && !isAOutpost
                && xDistance <= 1f && yDistance <= 1f && (xDistance == 0 || yDistance == 0);
        }

        // Make the connection between two modules, the two closest modules from one and two will 
        // make the connection.  Tie breaks will be broken by checking for closest to the average 
        // position of the outposts.
        private void ConnectModuleGroups(List<Module> group1, List<Module> group2, Vector2 averageOutpostPosition)
        {
            // Every pair that ties or beats the running minimum is appended. Pairs that were
            // closest only at the time they were added stay in the list and are filtered out
            // later. For example, distances 9, 4, 4 leave candidates [9, 4, 4] with closest = 4,
            // and only the two 4s go on.
            float closest = float.MaxValue;
            List<ModulePair> distanceCandidates = new List<ModulePair>();

            for (int firstIndex = 0; firstIndex < group1.Count; ++firstIndex)
            {
                for (int secondIndex = 0; secondIndex < group2.Count; ++secondIndex)
                {
                    float distance = Vector2.SqrMagnitude(
                                         (group1[firstIndex].GridPos + 
                                         new Vector2(group1[firstIndex].GridSize.x / 2f, group1[firstIndex].GridSize.y / 2f)) - 
                                         (group2[secondIndex].GridPos + 
                                         new Vector2(group2[secondIndex].GridSize.x / 2f, group2[secondIndex].GridSize.y / 2f))
                                         );

                    // We need to know any time we tie with the closest distance.
                    if (distance <= closest)
                    {
                        closest = distance;

                        ModulePair possibleConnection = new ModulePair(group1[firstIndex], group2[secondIndex]);
                        possibleConnection.distance = closest;

                        distanceCandidates.Add(possibleConnection);
                    }
                }
            }

            // One more edge case check.
            // It's possible that a set of modules are all far enough away from one another to not all connect yet still 
            // all be connected with another group, thus not all modules are drawn as part of a "cluster".
            if (closest <= ALIEN_TENDRIL_DISTANCE_THRESHOLD_SQRD)
            {
                // We may have tied with the closest distance several times, and one of those distances may not be as close
                // as a subsequent ModulePair, so we check all the possible combinations of ModulePairs and see which ones
                // are valid.
                for (int index = 0; index < distanceCandidates.Count; ++index)
                {
                    // Is this a valid ModulePair?
                    if (distanceCandidates[index].distance == closest)
                    {
                        var distance1 = Vector2.SqrMagnitude(distanceCandidates[index].module1.GridPos - averageOutpostPosition);
                        var distance2 = Vector2.SqrMagnitude(distanceCandidates[index].module2.GridPos - averageOutpostPosition);

                        // Is the second two modules being compared closer to the average outpost positions?
                        if (distance2 > distance1)
                        {
                            // Swap the order of the arguments, the closest module to the average outpost 
                            // position comes first.
                            distanceCandidates[index] = new ModulePair(distanceCandidates[index].module2, distanceCandidates[index].module1);
                        }

                        // Do we need to make a new connection?
                        if (distanceCandidates[index].IsValid() == true &&
                            DoesConnectionAlreadyExist(distanceCandidates[index]) == false)
                        {
                            // We finally have a valid connection pair!
                            // Edge Case Fix: Destroyed modules should not have tendrils, just skip all the diplay logic completely.
                            if (IsEitherModuleDestroyed(distanceCandidates[index].module1, distanceCandidates[index].module2) == false)
                                mConnectedModules.Add(distanceCandidates[index]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan that treats (A,B) and (B,A) as the same connection.
        /// </summary>
        private bool DoesConnectionAlreadyExist(ModulePair moduleConnection)
        {
            foreach (var connection in mConnectedModules)
            {
                // Because each two Modules are going to be called twice (once for each closer to eachother relationship)
                // we need to check the arguments in either way.
                if ((connection.module1 == moduleConnection.module1 && connection.module2 == moduleConnection.module2) 
                    || (connection.module1 == moduleConnection.module2 && connection.module2 == moduleConnection.module1))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region EnemyTargetUI
        /// <summary>
        /// Marks the ships and modules that are the primary target of any selected ship. Duplicate
        /// target ids are merged first. Each match removes its id from the list, so one id marks at
        /// most one entity, ships are matched before modules, and modules with no control or a dead
        /// control are never marked. Unmatched ships get false. If no ids are left after the ship
        /// pass, the module pass is skipped.
        /// </summary>
        private void UpdateEnemyTargetUI()
        {
            if (IsDisposed)
                return;

            int indexA = 0;
            int indexB = 0;
            List<int> targetIds = new List<int>();
            for (indexA = 0; indexA < mSelectedShips.Count; indexA++)
            {
                targetIds.Add(mSelectedShips[indexA].PrimaryTargetId);
            }
            List<int> selectedShipsPrimaryTargetServerIds = targetIds.Distinct().ToList();

            bool isSelected;
            for (indexA = 0; indexA < mAllShips.Count; indexA++)
            {
                isSelected = false;
                for (indexB = selectedShipsPrimaryTargetServerIds.Count - 1; indexB >= 0; indexB--)
                {
                    if (selectedShipsPrimaryTargetServerIds[indexB] == mAllShips[indexA].ServerIdInt)
                    {
                        selectedShipsPrimaryTargetServerIds.RemoveAt(indexB);
                        isSelected = true;
                        break;
                    }
                }
                if (mAllShips[indexA].IsBeingTargeted != isSelected)
                {
                    mAllShips[indexA].IsBeingTargeted = isSelected;
                }
            }

            // Early exit, no need to update the modules, since no targets are left to match.
            if (selectedShipsPrimaryTargetServerIds.Count < 1)
            {
                return;
            }

            for (indexA = 0; indexA < mModules.Count; indexA++)
            {
                isSelected = false;
                for (indexB = selectedShipsPrimaryTargetServerIds.Count - 1; indexB >= 0; indexB--)
                {
                    if (selectedShipsPrimaryTargetServerIds[indexB] == mModules[indexA].ServerIdInt && mModules[indexA].CombatModuleControl != null && !mModules[indexA].CombatModuleControl.IsDead)
                    {
                        selectedShipsPrimaryTargetServerIds.RemoveAt(indexB);
                        isSelected = true;
                        break;
                    }
                }
                if (mModules[indexA].IsBeingTargeted != isSelected)
                {
                    mModules[indexA].IsBeingTargeted = isSelected;
                }
            }
        }
        #endregion



        /// <summary>
        /// Linear search by integer server id; returns null when no ship matches.
        /// GetModuleFromServerId below works the same way over mModules.
        /// </summary>
        public Ship GetShipFromServerId(int ServerId)
        {
            for (int i = 0; i < mAllShips.Count; i++)
            {
                if (mAllShips[i].ServerIdInt == ServerId)
                {
                    return mAllShips[i];
                }
            }

            return null;
        }

        public Module GetModuleFromServerId(int ServerId)
        {
            for (int i = 0; i < mModules.Count; i++)
            {
                if (mModules[i].ServerIdInt == ServerId)
                {
                    return mModules[i];
                }
            }

            return null;
        }

        public void DetatchCameraFromShip()
        {
            SnapCameraToShip = null;
        }
        /// <summary>
        /// Starts a lerp to the ship's position, 0.25 s by default. With snap set, the camera then
        /// follows the ship until selection or input clears the follow.
        /// </summary>
        public void ScrollToShip(Ship s, bool snap, float time = 0.25f)
        {
            mScrollCamera.LerpTo(s.Pos, time, null);
            if (snap)
                SnapCameraToShip = s;
        }

        private void OnBattleEnded(string battleLog, string battleid)
        {
            // Leaves combat for the previous view and passes along the battle log and id from the
            // controller.
            Singleton<RootView>.Inst.RequestPreviousView(battleLog, battleid, false);
        }

        public void ShipEscaped(Ship ship)
        {
            if (OnShipEscaped != null)
            {
                OnShipEscaped.Invoke(ship);
            }
        }

        #region Participant Highliting
        /// <summary>
        /// Sets highlight intensity 1 or 0 on every current ship of the participant. Only the first
        /// call per participant is stored, so later calls change current ships but not the stored
        /// value that ships added afterwards receive.
        /// </summary>
        public void SetParticipantShipsHighlightState(int participantIndex, bool highlight)
        {
            if (mAllShips != null && mAllShips.Count > 0)
            {
                for (int i = 0; i < mAllShips.Count; ++i)
                {
                    if (mAllShips[i].ShipController.ParticipantIndex == participantIndex)
                    {
                        mAllShips[i].HighlightIntensity = highlight ? 1 : 0;
                    }
                }
            }

            if (mPendingJoiningHighlightFleets != null && mPendingJoiningHighlightFleets.ContainsKey(participantIndex) == false)
            {
                mPendingJoiningHighlightFleets.Add(participantIndex, highlight);
            }
        }

        /// <summary>
        /// Same pattern as the participant version, matching the ship's ServerIndex and storing the
        /// first requested state per index.
        /// </summary>
        public void SetSpecificShipHighlightState(uint shipIndex, bool highlight)
        {
            if (mAllShips != null)
            {
                for (int i = 0; i < mAllShips.Count; ++i)
                {
                    if (mAllShips[i].ShipController.ServerIndex == shipIndex)
                    {
                        mAllShips[i].HighlightIntensity = highlight ? 1 : 0;
                    }
                }
            }

            if (mPendingShipHighlights != null && mPendingShipHighlights.ContainsKey(shipIndex) == false)
            {
                mPendingShipHighlights.Add(shipIndex, highlight);
            }
        }

        public bool IsJoiningFleetHighlighted(int participantIndex)
        {
            // Returns the stored participant highlight; participants with a negative index or no
            // stored state report false.
            if (participantIndex >= 0 && mPendingJoiningHighlightFleets.ContainsKey(participantIndex))
                return mPendingJoiningHighlightFleets[participantIndex];

            return false;
        }

        protected override void OnShipAdded(Ship ship)
        {
            int participantIndex = ship.ShipController.ParticipantIndex;

            if (mPendingJoiningHighlightFleets.ContainsKey(participantIndex))
            {
                // A ship that arrives after its participant was highlighted takes that state
                // before the base view finishes adding it.
                ship.HighlightIntensity = mPendingJoiningHighlightFleets[participantIndex] ? 1 : 0;
            }

            base.OnShipAdded(ship);
        }
        #endregion

        #region HUD Loaded
        /// <summary>
        /// Called when the HUD prefab loads. It instantiates the prefab under the UI root, works
        /// out countdown visibility the same way OnUpdate does, subscribes the replay handlers, and
        /// sets modifiers. When the player has control outside an active tutorial, it syncs the AI
        /// mode with client settings. Finally it flushes every queued ally, spectator and star
        /// state and sets each queue to null.
        /// </summary>
        void OnHudLoaded(object obj)
        {

            GameObject hudPrefab = obj as GameObject;
            DebugUtils.Assert(obj != null, "Object passed into OnHudLoaded is null");
            GameObject hudObject = NGUITools.AddChild(Game.Inst.UIRoot, hudPrefab);
            mCombatHud = hudObject.GetComponent<CombatHUDController>();

            // Check if countdown timer should be visible
            int participantIndex = BattleController.GetParticipantIndex(Singleton<Config>.Inst.USER_ID_INT);
            bool countingDown = false;
            if (participantIndex >= 0)
            {
                countingDown = BattleController.GetParticipantJoinTime(participantIndex) > 0;

            }
            else
            {
                countingDown = (BattleController.CurrentState == CombatState.CountDown);
            }
            mCombatHud.ShowCountdownTimer(countingDown);

            mCombatHud.OnReplayPlayPauseRepeat += OnCombatHudReplayPlayPauseRepeat;
            mCombatHud.OnReplayQuit += OnCombatHudReplayQuit;
            mCombatHud.OnReplayFastFoward += OnCombatHudReplayFastFoward;
            mCombatHud.OnReplayRestart += OnCombatHudReplayRestart;

            mCombatHud.SetCombatModifiers(BattleController.OwnModifiersStates);
            // Modifiers start here only when the battle is already running and no countdown is
            // shown. Otherwise OnChangeState or OnPlayerInCountdownChanged starts them later.
            if (!countingDown && BattleController.CurrentState == CombatState.Begun)
            {
                mCombatHud.StartCombatModifiers();
            }

            if (mPlayerHasControl == true)
            {
                mCombatHud.TurnOnPlayerControlButtons(true);

                bool aiSetting;
                if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active
                    && Singleton<ClientSettingsManager>.Inst.TryGetSetting<bool>("combatHud.combatAI", out aiSetting))
                {
                    if (Convert.ToBoolean(mAIMode) != aiSetting)
                    {
                        ToggleAIMode(true);
                    }
                    if (mFirstToggleAI)
                    {
                        mFirstToggleAI = false;
                    }
                }
            }

            log.Info("OnHudLoaded: Player has control: ", mPlayerHasControl);

            // Only the participant index is used, so queued allies get a health bar but no "ally
            // joined" notification.
            if (mPendingParticipants != null)
            {
                foreach (KeyValuePair<int, string> pendingStates in mPendingParticipants)
                {
                    mCombatHud.AddAllyHealthBar(pendingStates.Key);
                }
            }
            mPendingParticipants = null;

            if (mPendingSpectatorStates != null)
            {
                foreach (KeyValuePair<int, string> pendingStates in mPendingSpectatorStates)
                {
                    mCombatHud.AddSpectator(pendingStates.Key, pendingStates.Value);
                }
            }
            mPendingSpectatorStates = null;

            if (mPendingStarStates != null)
            {
                for (int i = 0; i < mPendingStarStates.Count; i++)
                {
                    // Queued stars are replayed with delayed set to true.
                    HandleStarState(mPendingStarStates[i], true);
                }
            }
            mPendingStarStates = null;
        }

        public void OnRadarHUDLoaded(object obj)
        {
            GameObject hudPrefab = obj as GameObject;
            DebugUtils.Assert(obj != null, "Object passed to OnRadarHUDLoaded is null");
            mRadarHUD = NGUITools.AddChild(Game.Inst.UIRoot, hudPrefab);
        }

        /// <summary>
        /// Every replay handler returns early outside a replay or when mController is not a replay
        /// controller.
        /// </summary>
        private void OnCombatHudReplayFastFoward()
        {
            var replayController = ReplayController;
            if (!IsReplay || replayController == null)
            {
                return;
            }

            replayController.FastForward();
        }

        private void OnCombatHudReplayRestart()
        {
            var replayController = ReplayController;
            if (!IsReplay || replayController == null)
            {
                return;
            }

            replayController.Restart();
        }

        private void OnCombatHudReplayQuit()
        {
            var replayController = ReplayController;
            if (!IsReplay || replayController == null)
            {
                return;
            }

            // Quitting a replay returns to the previous view without passing a battle log or id.
            Singleton<RootView>.Inst.RequestPreviousView(null, null, false);
        }

        private void OnCombatHudReplayPlayPauseRepeat()
        {
            var replayController = ReplayController;
            if (!IsReplay || replayController == null)
            {
                return;
            }

            // The play button restarts a finished replay and pauses or resumes one that is still
            // running.
            if (replayController.IsFinished)
            {
                replayController.Restart();
            }
            else
            {
                replayController.TogglePause();
            }
        }
        #endregion

        #region AllyUI
        /// <summary>
        /// With the HUD present, the ally bar is added at once, with an optional notification.
        /// Before the HUD loads, the name is queued by index, and a repeat index overwrites the
        /// earlier entry. After OnHudLoaded the queue is null, but the HUD branch handles every
        /// call from then on.
        /// </summary>
        public void AddAllyParticipant(int index, string name, bool addCombatNotif = false)
        {
            if (mCombatHud != null)
            {
                mCombatHud.AddAllyHealthBar(index);
                if (addCombatNotif)
                {
                    mCombatHud.AddCombatNotification(name, CombatHUDController.CombatNotificationTypes.AllyJoined);
                }
            }
            else if (mPendingParticipants != null)
            {
                mPendingParticipants[index] = name;
            }
        }

        /// <summary>
        /// Spectators follow the same pattern: added directly to the HUD, or queued by id until the
        /// HUD loads.
        /// </summary>
        public void AddSpectator(int id, string name)
        {
            if (mCombatHud != null)
            {
                mCombatHud.AddSpectator(id, name);
            }
            else if (mPendingSpectatorStates != null)
            {
                mPendingSpectatorStates[id] = name;
            }
        }
        public void RemoveSpectator(int id)
        {
            // Before the HUD loads, removal only drops the queued entry.
            if (mCombatHud != null)
            {
                mCombatHud.RemoveSpectator(id);
            }
            else if (mPendingSpectatorStates != null && mPendingSpectatorStates.ContainsKey(id))
            {
                mPendingSpectatorStates.Remove(id);
            }
        }
        #endregion

        #region Star
        /// <summary>
        /// Star states are forwarded to the HUD star group along with whether the enemy is an alien
        /// base. Without the HUD or the star group, the id is queued in a lazily created list.
        /// </summary>
        public void HandleStarState(uint id, bool delayed = false)
        {
            if (mCombatHud != null && mCombatHud.mCombatStarsGroup != null)
            {
                mCombatHud.mCombatStarsGroup.HandleStarState(id, BattleController.EnemyIsAlienBase, delayed);
            }
            else
            {
                if (mPendingStarStates == null)
                {
                    mPendingStarStates = new List<uint>();
                }

                mPendingStarStates.Add(id);
            }
        }
        #endregion

        #region Combat Warnings UI
        /// <summary>
        /// Unlike allies and stars, warnings are not queued; a warning set before the HUD loads has
        /// no effect.
        /// </summary>
        public void SetCombatWarningActive(bool isActive, string warning = "")
        {
            if (mCombatHud != null)
            {
                mCombatHud.SetCombatWarningActive(isActive, warning);
            }
        }
        #endregion

        #region Music
        /// <summary>
        /// Cast to int and passed to AudioStateMixer.SecondaryStateInfo, so the declaration order
        /// (Tension 0, Low 1, High 2, End 3) is the value the mixer receives.
        /// </summary>
        public enum MUSIC_STATE
        {
            Tension,
            Low,
            High,
            End,
        }

        MUSIC_STATE MusicState
        {
            get { return mMusicState; }
            set
            {
                // The mixer is updated only on a real change, so setting the same state again
                // sends nothing.
                if (mMusicState != value)
                {
                    Singleton<AudioStateMixer>.Inst.SecondaryStateInfo = (int)value;
                    mMusicState = value;
                }
            }
        }

        public void AdjustBattleIntensity(int adjustment)
        {
            // Adds to the count for the current three-second window; UpdateMusic reads it when the
            // window ends.
            mIntensityCount += adjustment;
        }

        /// <summary>
        /// Counts down a three-second window. When it ends, the rate (count / 3) is compared with
        /// the intensity threshold. For example, a count of 12 with threshold 3 gives 4 ≥ 3, so the
        /// high timer starts (if idle) and the low timer stops. The count is then reset. After
        /// that, the high or low update runs unless the music is already in End.
        /// </summary>
        void UpdateMusic()
        {
            mMusicRampDecrementTimer -= Time.deltaTime;

            if (mMusicRampDecrementTimer <= 0)
            {
                mMusicRampDecrementTimer = 3f;

                if (mIntensityCount / mMusicRampDecrementTimer >= AudioSettings.Inst.CombatIntensityThreshold)
                {
                    mIntensityLowTimer = 0f;
                    if (mIntensityHighTimer == 0f)
                    {
                        mIntensityHighTimer = .01f;
                    }
                }
                else
                {
                    mIntensityHighTimer = 0f;
                    if (mIntensityLowTimer == 0f)
                    {
                        mIntensityLowTimer = .01f;
                    }
                }

                mIntensityCount = 0;
            }

            if (MusicState != MUSIC_STATE.End)
            {
                if (mMusicIntensityHigh)
                {
                    UpdateMusicHighIntensity();
                }
                else
                {
                    UpdateMusicLowIntensity();
                }

                mLowIntensiveMusicTrigger = false;
            }
        }

        /// <summary>
        /// In high mode, idle music past the loop delay is set back to High. Otherwise a running
        /// low timer counts up to the cooldown time, then stops all music and drops to low mode in
        /// Tension.
        /// </summary>
        void UpdateMusicHighIntensity()
        {
            if (Singleton<MusicManager>.Inst.IsIdle && mMusicLoopDelayTimer > MUSIC_LOOP_DELAY_TIME)
            {
                MusicState = MUSIC_STATE.High;
                mMusicLoopDelayTimer = .01f;
            }
            else if (mIntensityLowTimer > 0f)
            {
                if (mIntensityLowTimer >= AudioSettings.Inst.ComabtIntensityCooldownTime)
                {
                    Singleton<MusicManager>.Inst.StopAll();
                    mMusicIntensityHigh = false;
                    mMusicLoopDelayTimer = .01f;
                    MusicState = MUSIC_STATE.Tension;
                }
                else
                {
                    mIntensityLowTimer += Time.deltaTime;
                }
            }
        }

        /// <summary>
        /// In low mode, idle music (or the loop trigger past the delay) sets Low. Otherwise a
        /// running high timer counts up to the warmup time and then switches to high mode.
        /// </summary>
        void UpdateMusicLowIntensity()
        {
            if ((mLowIntensiveMusicTrigger && mMusicLoopDelayTimer > MUSIC_LOOP_DELAY_TIME) || Singleton<MusicManager>.Inst.IsIdle)
            {
                MusicState = MUSIC_STATE.Low;
                mMusicLoopDelayTimer = .01f;
            }
            else if (mIntensityHighTimer > 0f)
            {
                if (mIntensityHighTimer >= AudioSettings.Inst.CombatIntensityWarmupTime)
                {
                    MusicState = MUSIC_STATE.High;
                    mMusicIntensityHigh = true;
                    mMusicLoopDelayTimer = .01f;
                }
                else
                {
                    mIntensityHighTimer += Time.deltaTime;
                }
            }
            else if (Singleton<MusicManager>.Inst.IsIdle)
            {
                MusicState = MUSIC_STATE.Tension;
            }
        }

        /// <summary>
        /// Debug text showing the current window's intensity count against the threshold.
        /// </summary>
        public string GetCombatAudioInfo()
        {
            string info = "\nCombat Audio: ";

            info += mIntensityCount + "/" + AudioSettings.Inst.CombatIntensityThreshold;

            return info;
        }
        #endregion

        #region Inputs
        /// <summary>
        /// When the input lock is released from outside, the active gesture is finished so the
        /// state returns to Normal. The drag rectangle ends even after disposal because
        /// DragRectSelectEnd checks IsDisposed itself.
        /// </summary>
        public override bool OnLockRemoved()
        {
            if (mInputState == INPUT_STATE.Lasso && IsDisposed == false)
            {
                LassoEnd();
            }
            if (mInputState == INPUT_STATE.DragRect)
            {
                DragRectSelectEnd();
            }

            if (mInputState == INPUT_STATE.DragMoveAndSetEndRotation && IsDisposed == false)
            {
                MoveAndSetEndRotationEnd();
            }

            return true;
        }

        /// <summary>
        /// True if any selected ship is warping. OnEmptySpaceAction then refuses new commands for
        /// the selection.
        /// </summary>
        private bool IsShipsWarping()
        {
            for (int shipIndex = 0; shipIndex < mSelectedShips.Count; shipIndex++)
            {
                if (mSelectedShips[shipIndex].ShipController != null && mSelectedShips[shipIndex].ShipController.IsWarping)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Main input dispatcher. Spectators and the base owner get only the base view's handling,
        /// zoom actions return false, and any other action clears the camera follow. A gesture in
        /// progress receives its own update and end actions first. In Normal state, the checks
        /// below run in order and the first match wins; anything unmatched, or blocked by warping
        /// ships, falls through to the base view.
        /// </summary>
        public override bool OnEmptySpaceAction(int action)
        {
            if (!(this is CombatTutorialView) && mScrollCamera != null)
            {
                mScrollCamera.StopLerp();
            }

            if (BattleController.IsPlayerSpectator() == true ||
                BattleController.BaseOwner.ToString() == Singleton<Config>.Inst.USER_ID)
            {
                return base.OnEmptySpaceAction(action);
            }

            if (GameInputMap.IsZoomCommand(action))
            {
                return false;
            }

            SnapCameraToShip = null;

            if (mInputState == INPUT_STATE.Lasso)
            {
                // In Lasso state, IsLassoSelect matches SELECT_END, which adds a point, and the
                // separate LassoEnd action closes the lasso.
                if (IsLassoSelect(action))
                {
                    return LassoSelect();
                }
                else if (IsLassoEnd(action))
                {
                    return LassoEnd();
                }
            }
            else if (mInputState == INPUT_STATE.DragRect)
            {
                if (IsDragRectSelectUpdate(action))
                {
                    return DragRectSelect();
                }
                else if (IsDragRectSelectEnd(action))
                {
                    return DragRectSelectEnd();
                }
            }
            else if (mInputState == INPUT_STATE.DragMoveAndSetEndRotation)
            {
                // A drag-rotate gesture updates the arrow until the input manager reports a
                // release.
                if (Singleton<InputManager>.Inst.IsReleaseAction())
                {
                    MoveAndSetEndRotationEnd();
                }
                else
                {
                    MoveAndSetEndRotationUpdate();
                }
            }
            else if (!IsShipsWarping())
            {
                if (IsMoveShips(action))
                {
                    return MoveShips(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                }
                else if (IsStrafeShips(action))
                {
                    return StrafeShips(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                }
                else if (IsMoveShipsDynamicStrafe(action))
                {
                    return MoveShipsDynamicStrafe(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                }
                else if (IsLassoSelect(action))
                {
                    return LassoSelect();
                }
                else if (IsCancelAction(action))
                {
                    return CancelActionsOnSelectedShips();
                }
                else if (IsMoveAndSetEndRotation(action))
                {
                    return MoveAndSetEndRotationUpdate();
                }
                else if (IsDragRectSelectStart(action))
                {
                    return DragRectSelect();
                }
                else if (IsSetSelectionAsGroup(action))
                {
                    return SetSelectionAsGroup(Singleton<InputManager>.Inst.LastNumKey);
                }
                else if (IsAddSelectionToGroup(action))
                {
                    return AddSelectionToGroup(Singleton<InputManager>.Inst.LastNumKey);
                }
                else if (IsShiftGroupSelectionLeft(action))
                {
                    return ShiftGroupSelection(-1);
                }
                else if (IsShiftGroupSelectionRight(action))
                {
                    return ShiftGroupSelection(1);
                }
                else if (IsSelectGroup(action))
                {
                    return SelectGroup(Singleton<InputManager>.Inst.LastNumKey);
                }
                else if (IsSelectAllShips(action))
                {
                    return SelectAllShips();
                }
            }

            return base.OnEmptySpaceAction(action);
        }

        /// <summary>
        /// Clicks that were really camera drags do not move ships.
        /// </summary>
        private bool IsMoveShips(int action)
        {
            // Edge case, if the player is dragging the screen the placement of the ships should NOT be occurring
            return MovementDisabled == false && action == InputActionName.MOVE_SHIPS && mSelectedShips.Count > 0 && Singleton<InputManager>.Inst.HasBeenDragged() == false;
        }

        /// <summary>
        /// Converts the pointer to world space with the main camera, turns strafe off for the whole
        /// selection, then moves it as a formation. The same steps apply in StrafeShips and
        /// MoveShipsDynamicStrafe, which differ only in the strafe flag.
        /// </summary>
        public virtual bool MoveShips(Vector2 screenPosition)
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "MoveShips";
            Vector2 newWorldPos = Camera.main.ScreenToWorldPoint(screenPosition);

            SetSelectedShipsToMoveOrStrafe();
            MoveSelectedShipsToLocation(newWorldPos.x, newWorldPos.y);
            return true;
        }

        private bool IsStrafeShips(int action)
        {
            return MovementDisabled == false && action == InputActionName.STRAFE_SHIPS && mSelectedShips.Count > 0 && Singleton<InputManager>.Inst.HasBeenDragged() == false;
        }

        /// <summary>
        /// Strafe defaults to true; HandleActionNodeStrafeToggle passes an explicit value.
        /// </summary>
        public virtual bool StrafeShips(Vector2 screenPosition, bool strafe = true)
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "StrafeShips";
            Vector2 newWorldPos = Camera.main.ScreenToWorldPoint(screenPosition);
            
            SetSelectedShipsToMoveOrStrafe(strafe);
            MoveSelectedShipsToLocation(newWorldPos.x, newWorldPos.y);
            return true;
        }

        private bool IsMoveShipsDynamicStrafe(int action)
        {
            return MovementDisabled == false && action == InputActionName.MOVE_SHIPS_DYNAMIC_STRAFE && mSelectedShips.Count > 0 && Singleton<InputManager>.Inst.HasBeenDragged() == false;
        }

        /// <summary>
        /// Keeps strafing only if every selected ship is already strafing; a single non-strafing
        /// ship switches the whole selection to normal movement.
        /// </summary>
        public virtual bool MoveShipsDynamicStrafe(Vector2 screenPosition)
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "MoveShips Dynamic Strafe";
            Vector2 newWorldPos = Camera.main.ScreenToWorldPoint(screenPosition);
            
            bool strafe = AllSelectedShipsInStrafeMode();

            SetSelectedShipsToMoveOrStrafe(strafe);
            MoveSelectedShipsToLocation(newWorldPos.x, newWorldPos.y);
            return true;
        }
        
        /// <summary>
        /// An empty selection returns true, but the dynamic-strafe input check needs at least one
        /// selected ship.
        /// </summary>
        public bool AllSelectedShipsInStrafeMode()
        {
            for (int i = 0; i < mSelectedShips.Count; i++)
            {
                if (!mSelectedShips[i].Strafe)
                {
                    return false;
                }
            }
            
            return true;
        }

        protected virtual bool IsMoveAndSetEndRotation(int action)
        {
            return action == InputActionName.MOVE_AND_SET_END_ROTATION && mSelectedShips.Count > 0
                && (
                    Singleton<InputManager>.Inst.HasBeenDragged() ||
                    // Platforms that don't support MouseOver do MoveAndSetEndRotation on click step 1.
                    Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform()
                    );
        }

        /// <summary>
        /// The first call enters the drag-rotate state, creates a fresh arrow, shows the indicator
        /// on tablets and locks input. Later calls stretch the arrow from the world point under the
        /// mouse-down position to the world point under the current pointer.
        /// </summary>
        public bool MoveAndSetEndRotationUpdate()
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "MoveAndSetEndRotationUpdate";

            if (mInputState != INPUT_STATE.DragMoveAndSetEndRotation)
            {
                if (Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform())
                {
                    TriggerIndicator(Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition));
                }

                mInputState = INPUT_STATE.DragMoveAndSetEndRotation;

                if (mDirectionalArrow != null)
                {
                    mDirectionalArrow.Dispose();
                }

                mDirectionalArrow = new DirectionalArrow();
                mDirectionalArrow.Init(true);

                mNormalIEvent = Singleton<InputManager>.Inst.LockCurrent();
            }
            else
            {
                mDirectionalArrow.SetStartAndEnd(Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteDownPosition), Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition));
            }

            return true;
        }

        /// <summary>
        /// Only an arrow of valid length issues orders. The formation moves to the mouse-down point
        /// (not the current point) and every ship is told to face along the arrow. The move is sent
        /// in its own Command by MoveSelectedShipsToLocation, and the rotations follow in a second
        /// one. The state, arrow and input lock are always cleaned up afterwards.
        /// </summary>
        public virtual bool MoveAndSetEndRotationEnd()
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "MoveAndSetEndRotationEnd";
            if (mDirectionalArrow.ValidLength)
            {
                SetSelectedShipsToMoveOrStrafe();

                Vector2 downPos = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteDownPosition);
                Vector2 currentPos = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);

                
                MoveSelectedShipsToLocation(downPos.x, downPos.y);

                float angle = GetLookatRotation(downPos, currentPos);
                game.combat.comms.client.Command combatCommand = new game.combat.comms.client.Command();
                for (int index = 0; index < mSelectedShips.Count; index++)
                {
                    RotateShip(combatCommand, mSelectedShips[index], angle, false);

                    if (mSelectedShips[index].ActionNode)
                    {
                        // Each node's displayed heading is set to the raw arrow vector, which is
                        // not normalized.
                        mSelectedShips[index].ActionNode.OverwriteServerRotation = currentPos - downPos;
                    }
                }

                BattleComms.SendCommand(combatCommand);
            }

            mInputState = INPUT_STATE.Normal;

            mDirectionalArrow.Dispose();
            mDirectionalArrow = null;

            Singleton<InputManager>.Inst.UnlockMe(mNormalIEvent);
            return true;
        }

        /// <summary>
        /// When an own ship dies, it is deselected; if it was primary and other ships remain, the
        /// first remaining ship becomes primary. When another ship dies, one of the own ships that
        /// targeted it is chosen at random to speak. The dead ship is removed from mAllShips in
        /// both cases.
        /// </summary>
        public void OnShipDeath(Ship s)
        {
            if (s == null || s.ShipController == null)
            {
                log.Warn("OnShipDeath. Ship or controller is null. Ship - ", s);
                return;
            }

            if (s.ShipController.IsPlayerOwnShip == true)
            {
                bool primarySelectedLog = s.PrimarySelected;
                
                SelectShip(s, false, false);

                if (primarySelectedLog && mSelectedShips.Count >= 1)
                {
                    SetPrimarySelected(mSelectedShips[0]);
                }
            }
            else if (mAllShips != null)
            {
                List<Ship> selectedTargettingShips = new List<Ship>();

                for (int i = 0; i < mAllShips.Count; i++)
                {
                    if (!mAllShips[i].IsDisposed && !mAllShips[i].IsDying && mAllShips[i].ShipController.IsPlayerOwnShip == true 
                        && mAllShips[i].PrimaryTargetId == s.ServerIdInt)
                    {
                        selectedTargettingShips.Add(mAllShips[i]);
                    }
                }

                // Only one of the selected ships should play the sound
                if (selectedTargettingShips.Count > 0)
                {
                    // Unity's integer Random.Range excludes the upper bound, so the index is
                    // always a valid list position.
                    int index = UnityEngine.Random.Range(0, selectedTargettingShips.Count);

                    if (selectedTargettingShips[index] != null && selectedTargettingShips[index].ShipController != null)
                    {
                        Singleton<VoiceActor>.Inst.Play(
                            selectedTargettingShips[index].ShipController.VoiceActorInt,
                            "voshipprimarytargetdestroyed",
                            selectedTargettingShips[index],
                            selectedTargettingShips[index].Pos.ToVector3()
                            );
                    }
                    else
                    {
                        log.Warn("Cannot play voshipprimarytargetdestroyed. Selected targetting ship or controller is null: ship = ", selectedTargettingShips[index]);
                    }
                }
            }

            if (mAllShips != null)
            {
                mAllShips.Remove(s);
            }
        }

        /// <summary>
        /// Counts own ships that are alive and have not escaped, and returns true when the
        /// selection is at least that large. With no such ships it returns true.
        /// </summary>
        public bool AreAllShipsSelected()
        {
            int livingShips = 0;
            for (int index = 0; index < mAllShips.Count; index++)
            {
                if (mAllShips[index].ShipController.IsPlayerOwnShip == true && !mAllShips[index].HasEscaped && !mAllShips[index].ShipController.IsDead)
                {
                    ++livingShips;
                }
            }

            return mSelectedShips.Count >= livingShips;
        }

        public void ToggleSelectAll()
        {
            if (AreAllShipsSelected() == true)
            {
                UnselectAllShips();
            }
            else
            {
                SelectAllShips();
            }
        }

        /// <summary>
        /// Iterates backwards because each deselection removes an entry from mSelectedShips.
        /// excludedShip stays selected, and the event is raised even when nothing was selected.
        /// </summary>
        public void UnselectAllShips(bool isScriptCommand = false, Ship excludedShip = null)
        {
            for (int index = mSelectedShips.Count - 1; index >= 0; index--)
            {
                if (mSelectedShips[index] != excludedShip)
                    SelectShip(mSelectedShips[index], false, true, isScriptCommand);
            }

            if (onSelectAllShips != null)
            {
                onSelectAllShips(false);
            }
        }

        public bool IsSelectAllShips(int action)
        {
            return SelectAllDisabled == false && action == InputActionName.SELECT_ALL;
        }
        public bool SelectAllShips(bool isScriptCommand = false)
        {
            for (int index = 0; index < mAllShips.Count; index++)
            {
                // Selection is filtered by IsPlayerShip. Deselection in OnShipDeath and the
                // player/enemy counts use IsPlayerOwnShip instead.
                if (mAllShips[index].ShipController.IsPlayerShip())
                {
                    SelectShip(mAllShips[index], true, isScriptCommand);
                }
            }

            if (onSelectAllShips != null)
            {
                onSelectAllShips(true);
            }

            return true;
        }

        /// <summary>
        /// mSelectionChanged is set before the guards, so even a rejected call updates the "all
        /// selected" context on the next frame. Dying or escaped ships can be neither selected nor
        /// deselected here. The camera follow is cleared on every call that passes the guards.
        /// </summary>
        public virtual void SelectShip(Ship ship, bool select = true, bool playSound = true, bool isScriptCommand = false)
        {
            mSelectionChanged = true;

            int selectedId = -1;

            if (IsDisposed || Disposable.IsNullOrDisposed(BattleController))
                return;

            if (ship == null || ship.IsDying || ship.HasEscaped || mSelectedShips == null)
            {
                return;
            }

            for (int index = 0; index < mSelectedShips.Count; index++)
            {
                if (mSelectedShips[index] == ship)
                {
                    selectedId = index;
                    break;
                }
            }
            if (select)
            {
                if (selectedId == -1)
                {
                    mSelectedShips.Add(ship);
                    ship.SetSelected(true);

                    if (onShipSelectedInScene != null)
                    {
                        onShipSelectedInScene(ship, true);
                    }

                    // "No Spam" yourself patterns.
                    if (!mLastTimeSoundPlayed.ContainsKey("select") || Time.time - mLastTimeSoundPlayed["select"] > VO_REPEAT_TIME)
                    {
                        mLastTimeSoundPlayed["select"] = Time.time;

                        if (playSound)
                            Singleton<VoiceActor>.Inst.Play(ship.ShipController.VoiceActorInt, "voshipselect", ship, ship.Pos);
                    }
                }

                // Runs even when the ship was already selected, so selecting a selected ship makes
                // it the primary. It also tells the controller that no card group is selected any
                // more.
                SetPrimarySelected(ship);

                BattleController.IsAGroupCurrentlySelected(false);
            }
            else if (!select)
            {
                if (selectedId > -1)
                {
                    mSelectedShips.RemoveAt(selectedId);
                    ship.SetSelected(false);

                    if (onShipSelectedInScene != null)
                    {
                        onShipSelectedInScene(ship, false);
                    }
                }
                // Unselect Primary Selected Node if this ship was our Primary Target
                if (ship == mPrimarySelectedShip)
                {
                    SetPrimarySelected(null);
                }
            }

            // Clear the previous scroll follow when selection changes
            SnapCameraToShip = null;
        }

        /**
         * Changes the selected ship if the ship isn't already selected.
         */
        public void SelectOnlyThisShipIfNotSelected(Ship ship)
        {
            // A ship that is already selected leaves the whole multi-selection untouched.
            if (mSelectedShips.IndexOf(ship) >= 0)
            {
                return;
            }
            
            UnselectAllShips();
            SelectShip(ship);
        }

        public void SetSelectedShipsToMoveOrStrafe(bool strafe = false)
        {
            for (int indexA = 0; indexA < mSelectedShips.Count; indexA++)
            {
                mSelectedShips[indexA].Strafe = strafe;
            }
        }

        #region PrimarySelect
        /// <summary>
        /// Does nothing if the ship is already primary. Otherwise it clears the flag on the old
        /// primary and sets it on the new one; null leaves no primary.
        /// </summary>
        public void SetPrimarySelected(Ship ship)
        {
            if (mPrimarySelectedShip == ship)
                return;

            if (mPrimarySelectedShip != null)
            {
                mPrimarySelectedShip.PrimarySelected = false;
            }

            mPrimarySelectedShip = ship;
            if (ship != null)
            {
                ship.PrimarySelected = true;
            }
        }
        #endregion

        /// <summary>
        /// Adds to the current selection without deselecting ships of other categories.
        /// </summary>
        public void SelectAllShipsOfType(string type)
        {
            for (int index = 0; index < mAllShips.Count; index++)
            {
                if (mAllShips[index].ShipController.IsPlayerShip() && mAllShips[index].GetUICategoryString() == type)
                {
                    SelectShip(mAllShips[index]);
                }
            }
        }

        /// <summary>
        /// For a selected ship, the whole selection strafe-moves toward the current pointer. For an
        /// unselected ship, only its node's strafe flag changes.
        /// </summary>
        public virtual void HandleActionNodeStrafeToggle(Ship ship, bool strafe)
        {
            if (MovementDisabled == true)
                return;
            
            if (mSelectedShips.IndexOf(ship) >= 0)
            {
                StrafeShips(Singleton<InputManager>.Inst.AbsoluteCurrentPosition, strafe: strafe);
            }
            else
            {
                ship.ActionNode.SetStrafe(strafe);
            }
        }



        /// <summary>
        /// Works out one offset from an anchor to the target and applies it to every selected ship,
        /// so the formation keeps its shape. The anchor is the primary ship, or the centroid of the
        /// selection on ANDROID_ARMV7 or when there is no primary. For example, a primary at (10,0)
        /// and another ship at (12,2) clicked to (20,5) get offset (10,5), so the targets are
        /// (20,5) and (22,7).
        /// </summary>
        public void MoveSelectedShipsToLocation(float x, float y)
        {
            if (MovementDisabled == true)
                return;
            
            float relativeX = 0f;
            float relativeY = 0f;

            // Move the selected ships around the primary ship, except when on mobile platforms,
            // where moving around the center of all the ships gives a better result.
            if (Singleton<GfxQualitySettings>.Inst.CurrentDevice != DeviceTypes.ANDROID_ARMV7 &&
                mPrimarySelectedShip != null)
            {
                relativeX = x - mPrimarySelectedShip.Pos.x;
                relativeY = y - mPrimarySelectedShip.Pos.y;
            }
            else
            {
                var centerPos = Vector2.zero;
                for (int i = 0; i < mSelectedShips.Count; i++)
                {
                    centerPos += mSelectedShips[i].Pos;
                }

                centerPos /= mSelectedShips.Count;
                relativeX = x - centerPos.x;
                relativeY = y - centerPos.y;
            }

            MoveSelectedShipsByRelativeVector(relativeX, relativeY);
        }

        /// <summary>
        /// Adds one ship's move to a shared Command without sending it. The first move lifts music
        /// from Tension to Low, and voice lines are throttled. When escape is not allowed, the
        /// destination is clamped to the bounds ellipse along the path from the ship. The node
        /// shows the clamped world point, the command gets server coordinates, and the ship leaves
        /// AI control (IsAI 0) while the global AI mode stays unchanged.
        /// </summary>
        public virtual void MoveShipToLocation(game.combat.comms.client.Command cmd, Ship ship, float x, float y, float rotation)
        {
            if (MovementDisabled == true || ship == null || ship.IsDisposed || ship.ShipController == null)
                return;

            if (cmd == null)
            {
                log.Error("MoveShipToLocation: No Command passed to function");
                return;
            }

            if (MusicState == MUSIC_STATE.Tension)
            {
                MusicState = MUSIC_STATE.Low;
            }

            // "No Spam" yourself patterns.
            if (!mLastTimeSoundPlayed.ContainsKey("move") || Time.time - mLastTimeSoundPlayed["move"] > VO_REPEAT_TIME)
            {
                mLastTimeSoundPlayed["move"] = Time.time;
                Singleton<VoiceActor>.Inst.Play(ship.ShipController.VoiceActorInt, "voshipmove", ship, ship.Pos.ToVector3());
            }

            Vector2 destination = new Vector2(x, y);
            if (BattleController != null && BattleController.CanEscape == false)
            {
                destination = ClampPosition(ship.Pos, new Vector2(x, y));
            }

            Vector2 serverDestination = Iso.isoToServerCoords(destination.x, destination.y);

            if(ship.ActionNode != null)
            {
                ship.ActionNode.SetWorldPosition(destination, true);
            }

            cmd.AddMoveCommand(ship.ServerIdInt, serverDestination.x, serverDestination.y, float.PositiveInfinity, ship.Strafe);

            ship.EnableTurnSound = true;
            ship.IsAI = 0;
        }

        /// <summary>
        /// In ellipse mode, both points are moved into ellipse-centred space with y divided by the
        /// Y/X ratio, so the bounds become a circle of radius RadiusX, tested against RadiusX −
        /// 0.1. A target inside is returned unchanged. Otherwise the target is moved to a fraction
        /// along the from→to segment taken from the intersection result, or from
        /// EdgePointClosestToPos when no usable fraction comes back. A result just past the edge is
        /// scaled back onto it, and the transform is reversed. A RadiusX below 1 means no ellipse
        /// has been set yet.
        /// </summary>
        private Vector2 ClampPosition(Vector2 from, Vector2 to, bool ellipse = true)
        {
            if (ellipse == true)
            {
                CombatController bc = Controller as CombatController;
                if (bc == null || bc.BoundsEllipseRadiusX < 1)
                {
                    return to;
                }

                float x2 = to.x - bc.BoundsEllipseCenter.x;
                float y2 = to.y - bc.BoundsEllipseCenter.y;
                y2 = y2 / bc.BoundsEllipseRatioYX;

                float EPSILON = 0.1f;
                float edgeCheck = (bc.BoundsEllipseRadiusX - EPSILON) * (bc.BoundsEllipseRadiusX - EPSILON);
                // For example, with centre (0,0), RadiusX 100 and ratio 0.5, a target at (0,60)
                // scales to y = 120. That gives 14400 > 99.9² ≈ 9980, so the target is treated as
                // outside.
                float ellipseCheckY = (x2 * x2 + y2 * y2);

                if (ellipseCheckY > edgeCheck)
                {
                    float x1 = from.x - bc.BoundsEllipseCenter.x;
                    float y1 = from.y - bc.BoundsEllipseCenter.y;
                    y1 = y1 / bc.BoundsEllipseRatioYX;

                    Vector2 intersectPoint = Vector2.zero;
                    IntersectUtils.LineCircleIntersect(x1, y1, x2 - x1, y2 - y1, 0, 0, (bc.BoundsEllipseRadiusX - EPSILON), out intersectPoint);

                    float intersectPercentageByRaySegment = 1f;
                    bool intersects = true;
                    if (intersectPoint.x > 0)
                    {
                        if (intersectPoint.x < 1)
                        {
                            intersectPercentageByRaySegment = Mathf.Min(intersectPoint.y, 1);
                        }
                        else
                        {
                            intersects = false;
                        }
                    }
                    else
                    {
                        if (intersectPoint.y > 0)
                        {
                            intersectPercentageByRaySegment = Mathf.Min(intersectPoint.y, 1);
                        }
                        else
                        {
                            intersects = false;
                        }
                    }

                    if (!intersects)
                    {
                        intersectPercentageByRaySegment = IntersectUtils.EdgePointClosestToPos(0, 0, x1, y1, x2, y2);
                    }

                    if (intersectPercentageByRaySegment < 1)
                    {
                        to.x = x1 + (x2 - x1) * (intersectPercentageByRaySegment);
                        to.y = y1 + (y2 - y1) * (intersectPercentageByRaySegment);
                        float magniture = Mathf.Sqrt(to.x * to.x + to.y * to.y);
                        // Points that land between the inner edge and RadiusX + 1 are scaled to
                        // exactly RadiusX − 0.1, so a clamped destination never sits on or past
                        // the edge.
                        if (magniture > 1f && magniture > bc.BoundsEllipseRadiusX - EPSILON && magniture < bc.BoundsEllipseRadiusX + 1)
                        {
                            float magAdjust = (bc.BoundsEllipseRadiusX - EPSILON) / magniture;
                            to.x *= magAdjust;
                            to.y *= magAdjust;
                        }

                        to.y = to.y * bc.BoundsEllipseRatioYX;
                        to.x = to.x + bc.BoundsEllipseCenter.x;
                        to.y = to.y + bc.BoundsEllipseCenter.y;
                    }
                }
            }
            else
            {
                // Rectangle mode returns a target that is inside the bounds unchanged. Otherwise
                // it tests the segment against the bottom, right, top and left edges in that
                // order, returns the first crossing, and leaves the target unchanged if there is
                // none. Both callers in this class use ellipse mode.
                if (RectUtils.IsInside(Controller.Bounds, to))
                {
                    return to;
                }

                Vector2 intersection;
                Rect bounds = Controller.Bounds;
                if (IntersectUtils.LineLineIntersect(from.x, from.y, to.x, to.y, bounds.xMin, bounds.yMin, bounds.xMax, bounds.yMin, out intersection))
                {
                    return intersection;
                }

                if (IntersectUtils.LineLineIntersect(from.x, from.y, to.x, to.y, bounds.xMax, bounds.yMin, bounds.xMax, bounds.yMax, out intersection))
                {
                    return intersection;
                }

                if (IntersectUtils.LineLineIntersect(from.x, from.y, to.x, to.y, bounds.xMin, bounds.yMax, bounds.xMax, bounds.yMax, out intersection))
                {
                    return intersection;
                }

                if (IntersectUtils.LineLineIntersect(from.x, from.y, to.x, to.y, bounds.xMin, bounds.yMax, bounds.xMin, bounds.yMin, out intersection))
                {
                    return intersection;
                }
            }
            return to;
        }

        public void MoveShipByRelativeVector(game.combat.comms.client.Command cmd, Ship ship, float x, float y, float rotation)
        {
            if (MovementDisabled == true)
                return;

            // Turns the offset into an absolute target from this ship's current position.
            x = x + ship.Pos.x;
            y = y + ship.Pos.y;
            MoveShipToLocation(cmd, ship, x, y, rotation);
        }

        /// <summary>
        /// One Command collects a move for every selected ship and is sent once. The rotation
        /// passed for each ship is its heading along the shared offset.
        /// </summary>
        public void MoveSelectedShipsByRelativeVector(float x, float y)
        {
            if (MovementDisabled == true)
                return;

            Vector2 shipToNewLoc;

            game.combat.comms.client.Command cmd = new game.combat.comms.client.Command();

            for (int index = 0; index < mSelectedShips.Count; index++)
            {
                shipToNewLoc = mSelectedShips[index].Pos;
                shipToNewLoc.x += x;
                shipToNewLoc.y += y;

                MoveShipByRelativeVector(cmd, mSelectedShips[index], x, y, GetLookatRotation(mSelectedShips[index].Pos, shipToNewLoc));
            }

            BattleComms.SendCommand(cmd);
        }

        /// <summary>
        /// Sends each selected ship to the position its action node currently shows, batched into
        /// one Command.
        /// </summary>
        public void MoveSelectedShipsToTheirNode()
        {
            if (MovementDisabled == true)
                return;

            game.combat.comms.client.Command cmd = new game.combat.comms.client.Command();

            for (int index = 0; index < mSelectedShips.Count; index++)
            {
                Ship ship = mSelectedShips[index];
                MoveShipToLocation(cmd, ship, ship.ActionNode.WorldPosition.x, ship.ActionNode.WorldPosition.y, 0);
            }

            BattleComms.SendCommand(cmd);
        }

        /// <summary>
        /// A randomly chosen selected ship speaks. Ships with an action node record the target and
        /// the tracked entity, and every selected ship gets an attack order in one Command.
        /// </summary>
        public virtual void SelectedShipsAttackTarget(int targetId, Lib.Engine.Entity.Entity e = null)
        {
            if (mSelectedShips.Count == 0)
                return;

            int selectedSoundShip = UnityEngine.Random.Range(0, mSelectedShips.Count);
            Singleton<VoiceActor>.Inst.Play(mSelectedShips[selectedSoundShip].ShipController.VoiceActorInt, "voshipattack", 
                mSelectedShips[selectedSoundShip], mSelectedShips[selectedSoundShip].Pos.ToVector3());

            game.combat.comms.client.Command cmd = new game.combat.comms.client.Command();

            for (int index = 0; index < mSelectedShips.Count; index++)
            {
                Ship ship = mSelectedShips[index];
                if (ship.ActionNode != null)
                {
                    ship.ActionNode.TrackingEntity = e;
                    ship.ActionNode.EnemyTargetId = targetId;
                    ship.PrimaryTargetId = targetId;
                }

                cmd.AddAttackCommand(ship.ServerIdInt, targetId);
                ship.EnableTurnSound = true;
            }


            BattleComms.SendCommand(cmd);
        }

        public virtual void SelectedShipsSetPrimaryTarget(int targetId, Lib.Engine.Entity.Entity e = null)
        {
            if (mSelectedShips.Count == 0)
                return;

            // Works as a toggle. If every selected ship already has this primary target and
            // clearing is allowed, targetId becomes −1 and the target is cleared; otherwise the
            // target is set and an "acquired" line plays. For example, three ships targeting 42
            // that receive 42 again are all sent −1.
            if(!ClearPrimaryTagetDisabled && ClearPrimaryTarget(targetId))
            {
                targetId = -1;
            }
            else
            {
                int selectedSoundShip = UnityEngine.Random.Range(0, mSelectedShips.Count);
                Singleton<VoiceActor>.Inst.Play(mSelectedShips[selectedSoundShip].ShipController.VoiceActorInt, "voshipprimarytargetacquired",
                    mSelectedShips[selectedSoundShip], mSelectedShips[selectedSoundShip].Pos.ToVector3());
            }

            game.combat.comms.client.Command cmd = new game.combat.comms.client.Command();

            for (int i = 0; i < mSelectedShips.Count; i++)
            {
                mSelectedShips[i].PrimaryTargetId = targetId;
                cmd.AddPrimaryTargetCommand(mSelectedShips[i].ServerIdInt, targetId);
            }

            BattleComms.SendCommand(cmd);
        }

        /// <summary>
        /// Returns true when every selected ship already has this primary target;
        /// AllSelectedShipsTargetingEnemy below runs the same check.
        /// </summary>
        private bool ClearPrimaryTarget(int targetId)
        {
            for(int i = 0; i < mSelectedShips.Count; i++)
            {
                if(mSelectedShips[i].PrimaryTargetId != targetId)
                {
                    return false;
                }
            }
            return true;
        }

        public bool AllSelectedShipsTargetingEnemy(int targetId)
        {
            for (int i = 0; i < mSelectedShips.Count; i++)
            {
                if (mSelectedShips[i].PrimaryTargetId != targetId)
                {
                    return false;
                }
            }
            return true;
        }

        private bool IsLassoSelect(int action)
        {
            if (DragSelectDisabled)
                return false;

            if (mInputState == INPUT_STATE.Normal)
            {
                // In Normal state, a lasso starts only when nothing is selected or the
                // pointer-down hit no entity, so a press on a ship is left to other handlers.
                return (mSelectedShips.Count == 0 || Singleton<EntityManager>.Inst.CurrentMode.InputDownTarget == null) && (action == InputActionName.SELECT_BEGIN || action == InputActionName.SELECT);
            }
            else if (mInputState == INPUT_STATE.Lasso)
            {
                return action == InputActionName.SELECT_END;
            }
            return false;
        }

        /// <summary>
        /// The lasso object is created lazily and then reused. In Normal state this call clears it,
        /// adds the first world point, shows the indicator, enters Lasso state and locks input; in
        /// Lasso state it only adds a point. In any other state it changes nothing but still
        /// reports the action as handled.
        /// </summary>
        public bool LassoSelect()
        {
            if (mLasso == null)
            {
                if (mInputState == INPUT_STATE.Normal || mInputState == INPUT_STATE.Lasso)
                {
                    mLasso = new Lasso();
                    mLasso.Init();
                }
            }

            if (mInputState == INPUT_STATE.Normal)
            {
                mLasso.Clear();
                Vector3 pos = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                mLasso.AddPoint(pos);

                TriggerIndicator(pos);

                mInputState = INPUT_STATE.Lasso;

                mNormalIEvent = Singleton<InputManager>.Inst.LockCurrent();
            }
            else if (mInputState == INPUT_STATE.Lasso)
            {
                mLasso.AddPoint(Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition));
            }


            return true;
        }

        private bool IsLassoEnd(int action)
        {
            return action == (int)InputManager.GameInputAction.LassoEnd;
        }

        /// <summary>
        /// Returns to Normal state and collects player ships whose positions fall inside the lasso
        /// polygon. The selection is replaced only when at least one ship was caught, so an empty
        /// lasso keeps the current selection. It then clears the lasso, drops the camera follow and
        /// releases the input lock.
        /// </summary>
        public bool LassoEnd()
        {
            DebugUtils.Assert(mLasso != null, "mLasso is Null in LassoEnd");
            if (mLasso == null)
                return true;

            mInputState = INPUT_STATE.Normal;

            List<Ship> lassoedShips = new List<Ship>();

            for (int index = 0; index < mAllShips.Count; index++)
            {
                Ship ship = mAllShips[index];
                if (ship.ShipController.IsPlayerShip() == false)
                    continue;

                if (mLasso.IsPointInLasso(ship.Pos))
                {
                    lassoedShips.Add(ship);
                }
            }

            if (lassoedShips.Count > 0)
            {
                UnselectAllShips();
            }

            for (int index = 0; index < lassoedShips.Count; ++index)
            {
                SelectShip(lassoedShips[index]);
            }

            mLasso.Clear();

            // Clear the previous scroll follow when selection changes
            SnapCameraToShip = null;
            Singleton<InputManager>.Inst.UnlockMe(mNormalIEvent);
            return true;
        }


        private bool IsDragRectSelectStart(int action)
        {
            return DragSelectDisabled == false && action == InputActionName.SELECT_DRAG_RECT;
        }
        private bool IsDragRectSelectUpdate(int action)
        {
            return action == InputActionName.SELECT_DRAG_RECT_UPDATE;
        }
        private bool IsDragRectSelectEnd(int action)
        {
            return action == InputActionName.SELECT_DRAG_RECT_END;
        }
        /// <summary>
        /// The first call enters DragRect state, locks input and creates the rectangle; the prefab
        /// is loaded asynchronously once and cached for later drags. Later calls resize it. A
        /// negative extent moves that edge of the start point to the current pointer and takes the
        /// absolute size, so the widget always grows from its minimum corner. For example, dragging
        /// 30 units left sets start x to the current x with width 30.
        /// </summary>
        private bool DragRectSelect()
        {
            if (mInputState != INPUT_STATE.DragRect)
            {
                mInputState = INPUT_STATE.DragRect;
                mNormalIEvent = Singleton<InputManager>.Inst.LockCurrent();

                if (mSelectionRectPrefab == null)
                {
                    Singleton<DataManager>.Inst.Load("GameAssets/UI/Prefabs/Shared/CombatHUD/SelectionRectangle.prefab", OnSelectionRectangleLoaded);
                }
                else
                {
                    CreateSelectionRectFromPrefab(mSelectionRectPrefab);
                }
            }
            else
            {
                if (mSelectionRectangle != null)
                {
                    Vector3 currentWorldPoint = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                    Vector3 rectSize = currentWorldPoint - mDragRectStartWorldPoint;

                    Vector2 startPos = Singleton<InputManager>.Inst.AbsoluteDownPosition;

                    if (rectSize.x < 0 || rectSize.y < 0)
                    {
                        if (rectSize.x < 0)
                        {
                            startPos.x = Singleton<InputManager>.Inst.AbsoluteCurrentPosition.x;
                            rectSize.x = Mathf.Abs(rectSize.x);
                        }
                        if (rectSize.y < 0)
                        {
                            startPos.y = Singleton<InputManager>.Inst.AbsoluteCurrentPosition.y;
                            rectSize.y = Mathf.Abs(rectSize.y);
                        }
                    }

                    mSelectionRectangle.SetPos(startPos);
                    mSelectionRectangle.SetSize(rectSize.ToVector2());
                }
                else
                {
                    Debug.Log("mSelectionRectangle is null");
                }
            }
            return true;
        }

        void OnSelectionRectangleLoaded(object obj)
        {
            DebugUtils.Assert(obj != null, "Object passed on OnSelectionRectangleLoaded is null");
            // The cached prefab lets later drags create the rectangle synchronously.
            mSelectionRectPrefab = obj as GameObject;
            CreateSelectionRectFromPrefab(mSelectionRectPrefab);
        }

        void CreateSelectionRectFromPrefab(GameObject prefab)
        {
            GameObject rectangleObject = NGUITools.AddChild(Game.Inst.UIRoot, prefab);
            mSelectionRectangle = rectangleObject.GetComponent<AdjustWidgetSize>();
            // The start world point is taken from the original mouse-down position, not from when
            // the asynchronous load finished.
            mDragRectStartWorldPoint = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteDownPosition);

            if (mSelectionRectangle != null)
            {
                mSelectionRectangle.SetPos(Singleton<InputManager>.Inst.AbsoluteDownPosition);
                mSelectionRectangle.SetSize(Vector2.zero);
            }
        }

        /// <summary>
        /// A release counts as a selection if the input manager reports a valid drag distance or
        /// the rectangle's area is above 100. A ship is selected when a box of half its area's size
        /// around its position overlaps the rectangle. For example, a 40-wide ship at x = 95
        /// reaches 105, so it overlaps a rectangle whose xMin is 100. The selection is replaced
        /// only when ships are found, and the rectangle, input lock and camera follow are cleared
        /// either way.
        /// </summary>
        private bool DragRectSelectEnd()
        {
            mInputState = INPUT_STATE.Normal;

            bool validSelect = false;
            if (IsDisposed == false && Singleton<InputManager>.Inst.IsValidDragDistance())
            {
                validSelect = true;
            }
            else if (mSelectionRectangle != null)
            {
                Rect rect = mSelectionRectangle.GetRect();
                if (rect.width * rect.height > 100 && IsDisposed == false)
                {
                    validSelect = true;
                }
            }

            if (validSelect && mSelectionRectangle != null)
            {
                Rect dragRect = mSelectionRectangle.GetRect();

                List<Ship> selectedShips = new List<Ship>();

                for (int index = 0; index < mAllShips.Count; index++)
                {
                    Ship ship = mAllShips[index];
                    if (ship.ShipController.IsPlayerShip() == false)
                        continue;

                    if (ship.Pos.x + ship.AbsArea.width / 4f > dragRect.xMin)
                    {
                        if (ship.Pos.x - ship.AbsArea.width / 4f < dragRect.xMax)
                        {
                            if (ship.Pos.y + ship.AbsArea.height / 4f > dragRect.yMin)
                            {
                                if (ship.Pos.y - ship.AbsArea.height / 4f < dragRect.yMax)
                                {
                                    selectedShips.Add(ship);
                                }
                            }
                        }
                    }
                }
                if (selectedShips.Count > 0)
                {
                    UnselectAllShips();
                }

                for (int selectedIndex = 0; selectedIndex < selectedShips.Count; selectedIndex++)
                {
                    SelectShip(selectedShips[selectedIndex]);
                }
            }

            if (mSelectionRectangle != null)
            {
                NGUITools.Destroy(mSelectionRectangle.gameObject);
                mSelectionRectangle = null;
            }
            Singleton<InputManager>.Inst.UnlockMe(mNormalIEvent);

            // Clear the previous scroll follow when selection changes
            SnapCameraToShip = null;
            return validSelect;
        }


        /// <summary>
        /// Each ship faces the point from its own position, so headings differ across the
        /// formation. Each node shows the normalized direction to the point, and the rotations are
        /// sent in one Command.
        /// </summary>
        public void RotateSelectedShipsToFacePoint(Vector2 point)
        {
            game.combat.comms.client.Command cmd = new game.combat.comms.client.Command();

            for (int index = 0; index < mSelectedShips.Count; index++)
            {
                RotateShip(cmd, mSelectedShips[index], GetLookatRotation(mSelectedShips[index].Pos, point), mSelectedShips[index].Strafe);

                Vector2 mousePosition = point;
                Vector2 shipPosition = mSelectedShips[index].Pos;

                Vector2 facingVector = mousePosition - shipPosition;
                facingVector.Normalize();

                mSelectedShips[index].ActionNode.OverwriteServerRotation = facingVector;
            }

            BattleComms.SendCommand(cmd);
        }

        /// <summary>
        /// Every ship gets the same angle. The node vector is the angle minus 45°: for example, 45°
        /// gives offset 0 and vector (1,0). Null entries are reported remotely and skipped, and the
        /// Command is sent only when comms exist.
        /// </summary>
        public void RotateSelectedShipsToAngle(float angle)
        {
            Vector2 cameraVector = Vector2.zero;

            float angleOffset = angle - Mathf.Deg2Rad * 45;
            cameraVector.x = Mathf.Cos(angleOffset);
            cameraVector.y = Mathf.Sin(angleOffset);

            game.combat.comms.client.Command cmd = new game.combat.comms.client.Command();

            for (int index = 0; index < mSelectedShips.Count; index++)
            {
                if (mSelectedShips[index] == null)
                {
                    log.Remote("Error.Ship.RotateSelectedShipToAngle", "mSelectedShips array contains null member");
                    continue;
                }

                RotateShip(cmd, mSelectedShips[index], angle, mSelectedShips[index].Strafe);

                if (mSelectedShips[index].ActionNode != null)
                {
                    mSelectedShips[index].ActionNode.OverwriteServerRotation = cameraVector;
                }
            }

            if (BattleComms != null)
            {
                BattleComms.SendCommand(cmd);
            }
        }

        /// <summary>
        /// Virtual hook, so subclasses can change how a rotation is added to the shared Command.
        /// </summary>
        public virtual void RotateShip(game.combat.comms.client.Command cmd, Ship ship, float angle, bool strafe)
        {
            cmd.AddRotationCommand(ship.ServerIdInt, angle, strafe);
        }

        public bool IsCancelAction(int action)
        {
            return MovementDisabled == false && action == InputActionName.CANCEL_ACTION;
        }

        /// <summary>
        /// Each selected ship gets a cancel order, and its node is moved back onto the ship's
        /// current position.
        /// </summary>
        public bool CancelActionsOnSelectedShips()
        {
            game.combat.comms.client.Command cmd = new game.combat.comms.client.Command();
            for (int index = 0; index < mSelectedShips.Count; index++)
            {
                CancelActionOnShip(cmd, mSelectedShips[index]);

                if (mSelectedShips[index].ActionNode != null)
                {
                    mSelectedShips[index].ActionNode.SetWorldPosition(mSelectedShips[index].Pos, false);
                }
            }

            BattleComms.SendCommand(cmd);

            return true;
        }

        public void CancelActionOnShip(game.combat.comms.client.Command cmd, Ship ship)
        {
            cmd.AddCancelCommand(ship.ServerIdInt);
        }

        public int AIMode
        {
            get
            {
                return (int)mAIMode;
            }
        }

        /// <summary>
        /// Does nothing without comms. Otherwise it flips the mode between 0 and 1, plays the
        /// matching UI sound unless this is the first sync, sends the mode to the server, and then
        /// pushes it to ships, context, settings and HUD.
        /// </summary>
        public virtual void ToggleAIMode(bool updateUI = true)
        {
            if (BattleComms != null)
            {
                if (mAIMode == 0)
                {
                    mAIMode = 1;
                    // Don't play the sound if it's the 1st toggle
                    if (!mFirstToggleAI)
                    {
                        Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiaion", null));
                    }
                }
                else
                {
                    mAIMode = 0;
                    // Don't play the sound if it's the 1st toggle
                    if (!mFirstToggleAI)
                    {
                        Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiaioff", null));
                    }
                }
                BattleComms.SetAIMode(mAIMode);
                UpdateAIModeState(updateUI);
            }
        }

        /// <summary>
        /// Saving to client settings is what lets OnHudLoaded and OnAllShipsLoadedComplete restore
        /// the mode in the next battle. The HUD button changes only when the HUD is present and
        /// updateUI is true.
        /// </summary>
        protected void UpdateAIModeState(bool updateUI)
        {
            for (int index = 0; index < mAllShips.Count; ++index)
            {
                if (mAllShips[index].ShipController.IsPlayerShip())
                {
                    mAllShips[index].IsAI = (int)mAIMode;
                }
            }

            Context.Root["/dialog.combathud.aimode"] = (int)mAIMode;

            Singleton<ClientSettingsManager>.Inst.SetSetting<bool>("combatHud.combatAI", Convert.ToBoolean(mAIMode));
            if (mCombatHud != null && mCombatHudInitialised == true && updateUI == true)
            {
                mCombatHud.SetAIButtonState(Convert.ToBoolean(mAIMode));
            }
        }

        public bool IsShipSelected(Ship ship)
        {
            return mSelectedShips.IndexOf(ship) >= 0;
        }


        /// <summary>
        /// The direction is normalized in iso space, converted to server space, and turned into an
        /// Atan2 angle in radians in (−π, π]. For example, a server direction of (0,1) gives π/2.
        /// </summary>
        public float GetLookatRotation(Vector2 start, Vector2 lookat)
        {
            Vector2 dir = lookat - start;
            dir.Normalize();
            dir = Iso.isoToServerCoords(dir.x, dir.y);
            return (float)Math.Atan2(dir.y, dir.x);
        }

        /// <summary>
        /// Moves the selected ships node when the source node is moved.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="offset"></param>
        public void MoveSelectedShipsNodeToOffset(Ship s, Vector2 offset)
        {
            for (int index = 0; index < mSelectedShips.Count; index++)
            {
                // The dragged source ship s is skipped; every other selected ship's node moves to
                // its ship's position plus the same offset.
                if (mSelectedShips[index] != s)
                {
                    mSelectedShips[index].ActionNode.SetWorldPosition(mSelectedShips[index].Pos + offset, true);
                }
            }
        }

        #region ReusableIndicator
        /// <summary>
        /// Skipped on ANDROID_ARMV7. Unity's bool conversion treats a destroyed indicator as false,
        /// so a destroyed indicator is loaded again instead of being reset.
        /// </summary>
        public void TriggerIndicator(Vector3 worldPos)
        {
            if (Singleton<GfxQualitySettings>.Inst.CurrentDevice == DeviceTypes.ANDROID_ARMV7) 
                return;

            if (mIndicator)
                mIndicator.Reset(worldPos);
            else
                InitIndicator(worldPos);
        }
        #endregion

        #region Group Selection
        private bool IsSelectGroup(int action)
        {
            return GroupSelectionDisabled == false && action == InputActionName.SELECT_GROUP;
        }

        private bool SelectGroup(int groupIndex)
        {
            // Number keys start at 1 and group values at 0, so key 1 selects GROUPS value 0.
            CombatCardGroupManager.GROUPS shipGroup = (CombatCardGroupManager.GROUPS)(groupIndex - 1);

            if (combatCardManager != null)
            {
                combatCardManager.SelectAllShipsInGroup(shipGroup);
            }

            return true;
        }

        private bool IsSetSelectionAsGroup(int action)
        {
            return GroupSelectionDisabled == false && action == InputActionName.SET_SELECTION_AS_GROUP;
        }

        /// <summary>
        /// Builds a group from the current selection and tells the controller a group is now
        /// selected, the opposite of what SelectShip reports.
        /// </summary>
        private bool SetSelectionAsGroup(int group)
        {
            combatCardManager.CreateGroup(mSelectedShips, group);
            combatCardManager.MarkGroupsAsDirty();

            BattleController.IsAGroupCurrentlySelected(true);

            return true;
        }
        #endregion

        private bool IsAddSelectionToGroup(int action)
        {
            return GroupSelectionDisabled == false && action == InputActionName.ADD_SELECTION_TO_GROUP;
        }

        /// <summary>
        /// After adding every selected ship, the whole group is selected, which can bring in ships
        /// that were not in the selection.
        /// </summary>
        private bool AddSelectionToGroup(int group)
        {
            if (combatCardManager == null)
            {
                return false;
            }

            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                combatCardManager.AddShipToGroup(mSelectedShips[i], group);
            }

            combatCardManager.MarkGroupsAsDirty();
            SelectGroup(group);

            return true;
        }

        private bool IsShiftGroupSelectionLeft(int action)
        {
            return GroupSelectionDisabled == false && action == InputActionName.SHIFT_GROUP_SELECTION_LEFT;
        }

        private bool IsShiftGroupSelectionRight(int action)
        {
            return GroupSelectionDisabled == false && action == InputActionName.SHIFT_GROUP_SELECTION_RIGHT;
        }

        private bool ShiftGroupSelection(int dir)
        {
            if (combatCardManager != null)
            {
                // A dir of −1 or 1 moves the card selection left or right.
                combatCardManager.ShiftShipSelection(dir);
                return true;
            }

            return false;
        }

        public void OnGroupChanged(int shipIndex, int groupIndex)
        {
            // The change is only queued here; OnUpdate sends it on the next frame.
            mGroupsCommand[shipIndex] = groupIndex;
        }
        #endregion

        #region input
        #region input state
        /// <summary>
        /// Normal is the only state where new gestures start. Each other state holds an input lock
        /// until its end method or OnLockRemoved returns to Normal.
        /// </summary>
        private enum INPUT_STATE
        {
            Normal,
            Lasso,
            DragRect,
            DragMoveAndSetEndRotation,
        }
        #endregion

        #endregion

        #region Combat Replay
        /// <summary>
        /// Null when mController is not a combat controller. BattleComms is null as well in that
        /// case, through the null-conditional access.
        /// </summary>
        public CombatController BattleController => mController as CombatController;
        public CombatReplayController ReplayController => mController as CombatReplayController;
        public IBattleComms BattleComms => BattleController?.Comms;
        public bool IsReplay => mIsReplay;
        public string BattleLocClientCoordinate => mInitParams.BattleLocClientCoords;
        public bool AllShipsLoaded => mAllShipsLoadedComplete;
        public int NumPlayerShips => mNumPlayerShips;
        public int NumEnemyShips => mNumEnemyShips;
        public Vector2 PlayerCenterPoint => mPlayerCenterPoint;
        public Vector2 EnemyCenterPoint => mEnemyCenterPoint;
        public bool InitShipWarped => mInitShipWarped;

        #region Script Interfaces
        // Controls whether the player has selected a ship
        public virtual bool MovementDisabled
        {
            get
            {
                return false;
            }
            // In this class every such flag reads false and its setter throws, so only a subclass
            // that overrides both accessors can turn the flag on. MovementDisabled gates every
            // move, strafe and cancel path.
            set
            {
                throw new NotImplementedException("MovementDisabled Set should only be called by tutorial scripts");
            }
        }
        public virtual bool RotateDisabled
        {
            get
            {
                return false;
            }
            set
            {
                throw new NotImplementedException("RotateDisabled Set should only be called by tutorial scripts");
            }
        }
        public virtual bool GroupSelectionDisabled
        {
            get
            {
                return false;
            }
            // Read by every group input check; while true, number-key group actions fall through
            // to the base view.
            set
            {
                throw new NotImplementedException("GroupSelectionDisabled Set should only be called by tutorial scripts");
            }
        }
        public virtual bool DragSelectDisabled
        {
            get
            {
                return false;
            }
            // Read by the lasso and drag-rectangle start checks.
            set
            {
                throw new NotImplementedException("DragSelectDisabled Set should only be called by tutorial scripts");
            }
        }
        public virtual bool HideShipSelectionUI
        {
            get
            {
                return false;
            }
            set
            {
                throw new NotImplementedException("HideShipSelectionUI Set should only be called by tutorial scripts");
            }
        }
        public bool HideShipArcs
        {
            // The only settable flag here: false from the constructor, and set to true by OnUpdate
            // once full state shows an alien enemy.
            get;
            set;
        }
        public virtual bool SelectAllDisabled
        {
            get
            {
                return false;
            }
            // Read by IsSelectAllShips.
            set
            {
                throw new NotImplementedException("SelectAllDisabled Set should only be called by tutorial scripts");
            }
        }
        public virtual bool CombatNodeDragDisabled
        {
            get
            {
                return false;
            }
            set
            {
                throw new NotImplementedException("CombatNodeDragDisabled Set should only be called by tutorial scripts");
            }
        }
        public virtual bool ClearPrimaryTagetDisabled
        {
            get
            {
                return false;
            }
            // While false, re-targeting the common primary target clears it; while true,
            // SelectedShipsSetPrimaryTarget always sets the target.
            set
            {
                throw new NotImplementedException("ClearPrimaryTagetDisabled Set should only be called by tutorial scripts");
            }
        }
        #endregion
        #endregion
    }
}
