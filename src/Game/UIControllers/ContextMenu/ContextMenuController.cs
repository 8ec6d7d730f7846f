/*
 * Drives the on-screen context menu for a selected map object or for a point in empty space. Init
 * builds pools of buttons and the extra-info panels from a MobileContextMenuParams descriptor, and
 * compiles each button's disable conditions into predicates with the bind tokens they depend on.
 * SetController and SpawnCustomMenu both call DisplayContextMenu, which looks up the tag and state
 * data and moves buttons from their pools into the container at slot placeholder positions. Events
 * from the selected controller, bind updates and fleet selection feed SwitchStateTo, which
 * compares the buttons on screen with the new state's buttons. Clicks and hotkeys go through
 * TriggerContextMenuButton to UIEventController, and Hide and ClearContextMenu send every button
 * back to its pool.
 */
namespace Game.UIControllers.ContextMenu
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using global::Game.Controllers;
    using global::Game.Controllers.Base;
    using global::Game.Controllers.Fleet;
    using global::Game.Controllers.Managers;
    using global::Game.Controllers.Meta;
    using global::Game.Controllers.Meta.Planet;
    using global::Game.Controllers.Meta.Sector;
    using global::Game.Entity;
    using global::Game.Params.UI;
    using global::Game.UIControllers.Common.MultiStateButton;
    using global::Game.UIControllers.ContextMenu.Components;
    using global::Game.Utils;
    using Lib.Core.Utils;

    /// <summary>
    ///     Context Menu controller derived from the DialogController
    /// </summary>
    public sealed class ContextMenuController : Lib.Engine.UIManagement.DialogController
    {
        #region Public Vars

        /// <summary>
        /// The buttons available in the context menu
        /// </summary>
        public enum ContextButton
        {
            /// <summary>
            /// Descriptor strings are turned into these members by name with Enum.Parse. AddButtons
            /// and SwitchStateTo ignore case, but ProcessButtonStates does not, so renaming a
            /// member breaks any descriptor entry that uses the old name. A member's ToString is
            /// also used as the MultiStateButton state and is compared with dynamic button types
            /// and with the literals "Research", "Upgrade", "Construct" and "Manage".
            /// </summary>
            Info = 0,
            Research,
            Construct,
            Build,
            Manage,
            Instant,
            Cancel,
            Manage_Fleet,
            Repair,
            Repair_All,
            Bank_All,
            Dispose,
            Move,
            Attack,
            Escort,
            Disband_Escort,
            Leave_Planet,
            Guard,
            Recall,
            Enter,
            View_Blueprints,
            Repair_Fleet,
            Launch,
            Manage_Docked_Fleet,
            View,
            Collect,
            Upgrade,
            View_Planet,
            View_Sector,
            Dispose_Bookmark,
            Add_Bookmark,
            Alliance,
            Join,
            Warp,
            Alliance_Help,
            Bank,
            Dock,
            Undock,
            Store,
            Go_To_Bookmark,
            Craft,
            GeneralStore,
            Bank_Ore,
            Bank_Helium3,
            Research_Ship,
            Research_Tech,
            Research_Weapon,
            Player_Info,
            Share_Cargo,
            Steal_Cargo,
            Tag,
            Jump,
        }

        /// <summary>
        /// The extra info associated with the panel
        /// </summary>
        public enum ExtraInfo
        {
            /// <summary>
            /// AddPanels parses panel names into these members without regard to case. Every value
            /// used by a descriptor needs a panel registered in mPanels by Init, or the dictionary
            /// lookup throws KeyNotFoundException.
            /// </summary>
            Info = 0,
            ProcessPanel,
            ResScanPanel,
            Loot,
            Coop
        }

        #endregion

        #region Ivars

        /// <summary>
        ///     Logger
        /// </summary>
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ContextMenuController));

        /// <summary>
        /// Default actions for a context menu
        /// </summary>
        public static readonly Dictionary<string, ContextButton[]> DEFAULT_ACTIONS = new Dictionary<string, ContextButton[]>()
        {
            { "Asteroid", new ContextButton[] { ContextButton.Move } },
            { "Artifact", new ContextButton[] { ContextButton.Move } },
            { "Complex", new ContextButton[] { ContextButton.Move } },
            { "Bookmark", new ContextButton[] { ContextButton.Move } },
            { "Planet", new ContextButton[] { ContextButton.Enter } },
            { "WarpGate", new ContextButton[] { ContextButton.Enter } },
            { "AlienWarpGate", new ContextButton[] { ContextButton.Enter } },
            { "PlayerBase", new ContextButton[] { ContextButton.Recall } },
            { "EnemyBase", new ContextButton[] { ContextButton.Attack } },
            { "PlayerFleet", new ContextButton[] { ContextButton.Escort } },
            { "EnemyFleet", new ContextButton[] { ContextButton.Attack } },
            { "Vega", new ContextButton[] { ContextButton.Attack, ContextButton.Collect, ContextButton.Steal_Cargo } },
            { "BlackMarket", new ContextButton[] { ContextButton.Dock } },
            { "GeneralStore", new ContextButton[] { ContextButton.Dock } },
        };
        /// <summary>
        /// DisplayContextMenu gives this root the target's context path with SetContext,
        /// ClearContextMenu resets it to an empty string, and Refresh forces its context to update.
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject MenuRoot = null;

        /// <summary>
        ///     Reference to the bind dispatcher for this controller
        /// </summary>
        [UnityEngine.SerializeField]
        private Lib.Engine.Components.ContextBindDispatchComponent BindDispatchComponent = null;

        /// <summary>
        ///     Reference to the path component bound to the selected fleet
        /// </summary>
        [UnityEngine.SerializeField]
        private Lib.Engine.Components.ContextPathComponent FleetBindPath = null;

        /// <summary>
        /// Reference to the prefab for the title bar.
        /// </summary>
        [UnityEngine.SerializeField]
        private Lib.Engine.Components.ContextLabelComponent TitleLabel = null;

        /// <summary>
        /// Reference to the prefab for the Level Label
        /// </summary>
        [UnityEngine.SerializeField]
        private Lib.Engine.Components.ContextLabelComponent LevelLabel = null;

        /// <summary>
        /// Floating Module Icon
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject FloatingModuleLabel = null;

        /// <summary>
        /// Reference for the button to spawn
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject ContextButtonPrefab = null;

        /// <summary>
        /// Reference to the Instants button
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject ContextInstantButtonPrefab = null;

        /// <summary>
        /// Refernece to the Alliance Help butotn
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject ContextHelpButtonPrefab = null;

        /// <summary>
        ///  Reference to the Alliance button
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject ContextAllianceButtonPrefab = null;

        /// <summary>
        /// The panel that holds the extra information panels for the context menu.
        /// </summary>
        [UnityEngine.SerializeField]
        private ExpandableContextPanel InfoPanel = null;
        
        /// <summary>
        /// Reference for the panel to allocate the buttons within.
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject ContextButtonPool = null;

        /// <summary>
        /// Reference for the panel to allocate the buttons within.
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject InstantButtonPool = null;

        /// <summary>
        /// Reference for the panel to allocate the buttons within.
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject AllianceButtonPool = null;

        /// <summary>
        /// Reference to the actual container for the buttons, to generate a link.
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject ContextButtonContainer = null;

        /// <summary>
        /// The various panels to add extra info to the context menu
        /// </summary>
        [UnityEngine.SerializeField]
        private ContextMenuInfoPanel PanelInfo = null;

        /// <summary>
        /// The panel for processes, i.e. Research, Building, Upgrading
        /// </summary>
        [UnityEngine.SerializeField]
        private ContextMenuProcessPanel PanelProcess = null;

        /// <summary>
        /// The panel for the results from a pulsar scan
        /// </summary>
        [UnityEngine.SerializeField]
        private ContextMenuResScanPanel m_PanelResScan = null;

        /// <summary>
        /// The panel for the loot
        /// </summary>
        [UnityEngine.SerializeField]
        private ContextMenuLootPanel m_PanelLoot = null;

        /// <summary>
        /// The panel for the coop
        /// </summary>
        [UnityEngine.SerializeField]
        private ContextMenuCoopPanel m_PanelCoop = null;

        /// <summary>
        /// Each entry maps a button type to an index into EmptyPool. That index sets where the
        /// button is placed and which hotkey slot it answers to. Init copies the entries into
        /// mButtonSlots with Dictionary.Add, so two entries for the same button throw. Adding a
        /// button type that has no entry throws KeyNotFoundException.
        /// </summary>
        [UnityEngine.SerializeField]
        private ButtonOrder[] m_ButtonOrders = null;
        
        /// <summary>
        /// Placeholder objects. The local position of each one is the position for the slot with
        /// its index. ClearContextMenu activates all of them again.
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject[] EmptyPool = null;

        /// <summary>
        /// InitAdditionalElement&lt;T&gt; passes its data to every element here whose runtime type
        /// is T or derives from T.
        /// </summary>
        [UnityEngine.SerializeField]
        private ContextMenuAdditionalElement[] m_AdditionalElements = null;

        /// <summary>
        /// The offset from the button placeholder position to place the instant button.
        /// </summary>
        [UnityEngine.SerializeField]
        private int mInstantButtonOffset = 48;

        /// <summary>
        /// The offset from the button placeholder position to place the help button.
        /// </summary>
        [UnityEngine.SerializeField]
        private int mHelpButtonOffset = -48;

        /// <summary>
        /// Context path of the target now shown. DisplayContextMenu sets it and ClearContextMenu
        /// empties it. TriggerInstantOrHelpKey reads the instant cost under this path only while it
        /// is non-empty.
        /// </summary>
        private string mCurrentContextStr = string.Empty;

        /// <summary>
        /// List of buttons to ignore being triggered by e.g. hotkey
        /// </summary>
        private List<ContextButton> mIgnoreButtons;

        /// <summary>
        /// The floating label that follows the fleets
        /// </summary>
        private Lib.Engine.Components.ContextLabelComponent FloatingTitleLabel = null;

        /// <summary>
        /// The button names for this controller
        /// </summary>
        private ContextMenuButtonSetup mButtonNames = null;

        /// <summary>
        /// A temporary reference to allow for mapping the clicked object.
        /// </summary>
        private UnityEngine.GameObject mEmptySpaceNode;

        /// <summary>
        /// True while a menu spawned at a screen point is showing. Set it through the
        /// IsEmptySpaceMenu property so the empty-space node's visibility follows the flag.
        /// </summary>
        private bool mIsEmptySpaceMenu = false;

        /// <summary>
        /// Maximum number of buttons.
        /// </summary>
        [UnityEngine.SerializeField]
        private int MaxContextButtons = 4;

        /// <summary>
        /// The slot to put the button in.
        /// </summary>
        private Dictionary<ContextButton, int> mButtonSlots = null;

        /// <summary>
        /// The descriptor for the context menu.
        /// </summary>
        private MobileContextMenuParams mContextButtonDescr = null;

        /// <summary>
        /// Any conditions for enabling/disabling buttons based on the state of the controller or fleet
        /// </summary>
        private Dictionary<ContextButton, KeyValuePair<string, Func<Lib.Engine.GameData.IContext, bool>>[]> mButtonUpdateStates;

        /// <summary>
        /// The bind strings each button listens to
        /// </summary>
        private Dictionary<ContextButton, List<string>> mButtonBindStrings;

        /// <summary>
        /// The available panels the user can choose to make visible in the context menu.
        /// </summary>
        private Dictionary<ExtraInfo, ContextMenuPanel> mPanels;
        
        /// <summary>
        /// The reference to the actual controlled entity on the map. Required for positioning the label
        /// </summary>
        private ControlledEntity mCurrentEntity;

        /// <summary>
        /// The reference to an object within the engine that has multiple states, e.g. a Module, Base
        /// </summary>
        private ObjectController mCurrentSelectedController;

        /// <summary>
        /// The current state that the context is to reflect, so we know if the state has changed or not since the last context menu issue
        /// </summary>
        private string mCurrentState;

        /// <summary>
        /// The only Alliance_Help button. Init creates it once, and it moves between
        /// InstantButtonPool and the container instead of coming from the shared pool.
        /// </summary>
        private ContextMenuButton mHelpButton;

        /// <summary>
        /// The only Instant button. It shares InstantButtonPool with the help button, and
        /// ReplacePlaceholder shifts it sideways by mInstantButtonOffset.
        /// </summary>
        private ContextMenuButton mInstantButton;

        /// <summary>
        /// The only Alliance button. It lives in AllianceButtonPool whenever it is not shown.
        /// </summary>
        private ContextMenuButton mAllianceButton;

        /// <summary>
        /// The "contextMenu" node under the root game-data context. Init resets "target" and
        /// "isVisible". Show and Hide set "isVisible" to 1 and 0. The CurrentSelectedController
        /// setter writes "&gt;/" plus the controller's full context string into "target".
        /// </summary>
        private Lib.Engine.GameData.Context mContextMenuContext;

        /// <summary>
        /// Context Menu Forces itself to expand
        /// </summary>
        private bool mForceOpen = false;

        /// <summary>
        /// The the context menu to remian open.
        /// </summary>
        private bool mKeepOpen = false;

        /// <summary>
        /// Number of frames left in which LateUpdate invalidates the context-menu UIPanel.
        /// DisplayContextMenu sets it to 2 after a screen size change, so the panel is invalidated
        /// on two frames in a row and then left alone.
        /// </summary>
        private int mRequiresRefresh = 0;

        /// <summary>
        /// Cached UIPanel of the "ContextMenus" UI layer. The ContextMenuPanel property fills it
        /// lazily.
        /// </summary>
        private UIPanel mContextMenuPanel;

        /// <summary>
        /// The screen size when the context menu was last displayed.
        /// </summary>
        private UnityEngine.Vector2 mPreviousScreenSize = UnityEngine.Vector2.zero;

        /// <summary>
        /// The position the custom context menu was triggered at.
        /// </summary>
        private UnityEngine.Vector2 mTriggerLocation = UnityEngine.Vector2.zero;
        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the currently selected controller.
        /// </summary>
        private ObjectController CurrentSelectedController
        {
            get
            {
                return this.mCurrentSelectedController;
            }
            // The setter removes every handler from the old controller before it stores the new
            // one. Without that, a controller that is no longer shown could still hide or switch
            // the menu through its events.
            set
            {
                // if it's currently assigned to anything, perform a disconnect
                if (this.mCurrentSelectedController != null)
                {
                    // Hide is subscribed to OnDisposed, so disposing the controller on show closes
                    // the menu. Hide then assigns null here, which takes this branch for the
                    // controller being disposed.
                    this.mCurrentSelectedController.OnDisposed -= this.Hide;
                    this.mCurrentSelectedController.OnContextMenuStateChange -= OnControlledEntityStateChanged;

                    // Only ModuleController exposes OnActivityStateChange. Removal uses the same
                    // type test as the subscription further down, so the handler pair stays
                    // balanced.
                    if (this.mCurrentSelectedController is ModuleController)
                    {
                        ((ModuleController)this.mCurrentSelectedController).OnActivityStateChange -= HandleOnActivityStateChange;
                    }
                }

                this.mCurrentSelectedController = value;

                // if it's not currenlty null then assign it and perform a connect                 
                if (this.mCurrentSelectedController != null)
                {
                    // The target path is written before the handlers are attached and before
                    // RefreshControlledEntity runs. Bindings that read "contextMenu.target"
                    // therefore see the new target first.
                    this.mContextMenuContext["target"] = ">/" + mCurrentSelectedController.FullContextStr;


                    this.mCurrentSelectedController.OnDisposed += this.Hide;
                    this.mCurrentSelectedController.OnContextMenuStateChange += OnControlledEntityStateChanged;

                    if (this.mCurrentSelectedController is ModuleController)
                    {
                        ((ModuleController)this.mCurrentSelectedController).OnActivityStateChange += HandleOnActivityStateChange;
                    }

                    // Resolves the map entity for controllers that are not fleets.
                    // RefreshControlledEntity first drops any entity subscription left from the
                    // previous controller.
                    RefreshControlledEntity();
                }
                else if (this.mCurrentEntity != null)
                {
                    // When the controller is cleared, the entity subscription is dropped here,
                    // because RefreshControlledEntity only runs for non-null values.
                    this.mCurrentEntity.OnDisposed -= EntityDisposed;
                    this.mCurrentEntity = null;
                }
            }
        }

        /// <summary>
        /// Handle Building State Changing
        /// </summary>
        /// <param name="obj">The Module state Converted to String.</param>
        private void HandleOnActivityStateChange(string obj)
        {
            // Forces a context update on this menu's own object before the state is re-read, so
            // the rebuilt buttons and labels come after the module's activity change.
            this.gameObject.ForceUpdateContext();
            OnControlledEntityStateChanged();
        }

        /// <summary>
        /// Determine if it is the current context target
        /// </summary>
        public bool IsCurrentContextTarget(ObjectController controller)
        {
            // Compares references, so the result is true only for the very instance now shown. A
            // null argument is true while no controller is selected.
            return controller == mCurrentSelectedController;
        }

        /// <summary>
        /// Return the Current Context Target.
        /// </summary>
        public ObjectController CurrentContextTarget()
        {
            return CurrentSelectedController;
        }

        /// <summary>
        /// Gets the active position of the context target.
        /// </summary>
        public UnityEngine.Vector2 ContextMenuTargetPoint
        {
            // Only SpawnCustomMenu sets this. For menus opened on a controller it keeps its last
            // value, or Vector2.zero if no custom menu has been spawned yet.
            get { return this.mTriggerLocation; }
        }

        /// <summary>
        /// Confirm if we're dealing with the empty space menu
        /// </summary>
        public bool IsEmptySpaceMenu
        {
            get
            {
                return this.mIsEmptySpaceMenu;
            }

            // Setting the flag also activates or deactivates the empty-space node at once.
            // ClearContextMenu sets it to false, so every clear hides the node.
            set
            {
                this.mIsEmptySpaceMenu = value;
                ShowEmptySpaceNode(this.mIsEmptySpaceMenu);
            }
        }
        #endregion

        public UIPanel ContextMenuPanel
        {
            get
            {
                // Resolved once, from the "ContextMenus" layer returned by GameEventManager. It is
                // looked up again only while the cached value is null.
                if (mContextMenuPanel == null)
                {
                    var LayerGO = GameEventManager.Inst.GetUILayer("ContextMenus");
                    mContextMenuPanel = LayerGO.GetComponent<UIPanel>();
                }
                return mContextMenuPanel;
            }
        }

        #region Methods

        private void OnEnable()
        {
            // Re-enabling the menu shows the empty-space node again only when this menu is an
            // empty-space menu.
            this.ShowEmptySpaceNode(mIsEmptySpaceMenu);
        }

        private void OnDisable()
        {
            // A disabled menu never leaves its node visible, even if mIsEmptySpaceMenu is still
            // set.
            this.ShowEmptySpaceNode(false);
        }

        /// <summary>
        /// Initialises THIS controller with the mobile context menu publicly so external clients can use it.
        /// </summary>
        public void Init(MobileContextMenuParams contextMenuDescr)
        {
            log.Info("Initialise Context Menu");

            // Menus on the tablet device type are drawn at 1.2 times scale on both axes.
            if (Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.QualitySettings.CurrentDevice == com.belvora.net.proto.DeviceTypes.TABLET)
            {
                this.transform.localScale = new UnityEngine.Vector3(1.2f, 1.2f, 1f);
            }

            // Stores the starting screen size. DisplayContextMenu compares against it to detect
            // resolution or orientation changes.
            this.mPreviousScreenSize = new UnityEngine.Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height);
            this.mContextMenuContext = Lib.Engine.GameData.Context.Root.Get("contextMenu");
            this.mContextMenuContext["target"] = string.Empty;

            // Cache reference
            this.mContextMenuContext["isVisible"] = 0;
            // Takes the first ContextLabelComponent under the floating label, inactive children
            // included, and starts it hidden. With no such component the [0] index throws, and the
            // same holds for ContextMenuButtonSetup below.
            this.FloatingTitleLabel = this.FloatingModuleLabel.GetComponentsInChildren<Lib.Engine.Components.ContextLabelComponent>(true)[0];
            NGUITools.SetActive(this.FloatingTitleLabel.gameObject, false);
            this.mButtonNames = this.GetComponentsInChildren<ContextMenuButtonSetup>(true)[0];
            this.mButtonNames.Init();

            // The slot table must exist before any button is added, because AddButton and
            // ReplacePlaceholder index it for every button type.
            this.mButtonSlots = new Dictionary<ContextButton, int>(this.m_ButtonOrders.Length);
            foreach (ButtonOrder buttonOrder in this.m_ButtonOrders)
            {
                this.mButtonSlots.Add(buttonOrder.Button, buttonOrder.Order);
            }

            //  Create/Instantiate button prefabs.
            log.Info("Context Menu Descriptor loading");

            // Load the descriptor, then process the UI
            this.OnDataLoaded(contextMenuDescr);

            {
                UnityEngine.GameObject btn;
                ContextMenuButton cBtn;

                // Fills the shared pool with MaxContextButtons * 2 generic buttons, which is 8
                // with the default of 4. AddButton always takes child 0 of this pool, so that
                // count is the most generic buttons that can be out of the pool at once.
                for (int idx = 0, count = this.MaxContextButtons * 2; idx < count; idx++)
                {
                    btn = NGUITools.AddChild(this.ContextButtonPool, this.ContextButtonPrefab);
                    cBtn = btn.GetComponent<ContextMenuButton>();
                    
                    // Every pooled button sends its NGUI click to OnButtonClick, so mouse clicks
                    // and hotkeys both go through TriggerContextMenuButton.
                    UIEventListener.Get(cBtn.gameObject).onClick += OnButtonClick;
                }
            }


            // The Instant, Alliance_Help and Alliance buttons are single instances with their own
            // prefabs. The two instant-type buttons wait in InstantButtonPool and the alliance
            // button waits in AllianceButtonPool.
            this.mInstantButton = NGUITools.AddChild(this.InstantButtonPool.gameObject, this.ContextInstantButtonPrefab).GetComponent<ContextMenuButton>();
            UIEventListener.Get(this.mInstantButton.gameObject).onClick += this.OnButtonClick;

            this.mHelpButton = NGUITools.AddChild(this.InstantButtonPool.gameObject, this.ContextHelpButtonPrefab).GetComponent<ContextMenuButton>();
            UIEventListener.Get(this.mHelpButton.gameObject).onClick += this.OnButtonClick;

            this.mAllianceButton = NGUITools.AddChild(this.AllianceButtonPool.gameObject, this.ContextAllianceButtonPrefab).GetComponent<ContextMenuButton>();
            UIEventListener.Get(this.mAllianceButton.gameObject).onClick += this.OnButtonClick;

            // Keeps FleetBindPath pointed at whichever fleet is selected.
            FleetManager.Inst.OnFleetSelected += OnNewSelectedFleet;
            
            if (RootView.Inst.BaseControl != null)
            {
                // The handler is removed and then added, so calling Init more than once still
                // leaves a single subscription.
                RootView.Inst.BaseControl.OnWarpGateClosed -= HandleOnWarpGateClosed;
                RootView.Inst.BaseControl.OnWarpGateClosed += HandleOnWarpGateClosed;
            }

            // Every ExtraInfo value is registered here, each panel after its own Init(this).
            // AddPanels and ApplyFleetModifier look panels up by enum value.
            this.mPanels = new Dictionary<ExtraInfo, ContextMenuPanel>(3);

            this.PanelInfo.Init(this);
            this.mPanels[ExtraInfo.Info] = this.PanelInfo;

            this.PanelProcess.Init(this);
            this.mPanels[ExtraInfo.ProcessPanel] = this.PanelProcess;

            this.m_PanelResScan.Init(this);
            this.mPanels[ExtraInfo.ResScanPanel] = this.m_PanelResScan;

            this.m_PanelLoot.Init(this);
            this.mPanels[ExtraInfo.Loot] = this.m_PanelLoot;

            this.m_PanelCoop.Init(this);
            this.mPanels[ExtraInfo.Coop] = this.m_PanelCoop;

            // Ends hidden. Hide resets "isVisible", clears the target, empties the container and
            // hides the empty-space node.
            this.Hide();
        }

        /// <summary>
        /// On Data retrieved from server
        /// </summary>
        private void OnDataLoaded(MobileContextMenuParams descr)
        {
            log.Info("Context menu descriptor loaded.");
            this.mContextButtonDescr = descr;
            // The assert runs after the assignment. A null descriptor is reported here, and the
            // next call then dereferences it.
            Lib.Core.Utils.DebugUtils.Assert(this.mContextButtonDescr != null, "Invalid Descriptor Type : ", descr != null ? descr.GetType().Name : "null", " Expecting MobileContextMenuDescriptor");

            // Cache the expressions
            this.mContextButtonDescr.LoadConditionFunctions();

            // ProcessButtonStates runs after LoadConditionFunctions because it asks
            // ExpressionManager to look up each state expression.
            ProcessButtonStates(this.mContextButtonDescr.GetButtonStates());

            // Removing the handler before adding it keeps OnBindUpdate subscribed once, even if a
            // descriptor is loaded again.
            this.BindDispatchComponent.OnBindUpdate -= OnBindUpdate;
            this.BindDispatchComponent.OnBindUpdate += OnBindUpdate;
        }

        /// <summary>
        /// Processes the Button States for when a button will be enabled or disabled for some condition of the state of the controller it reflects or the associated fleet it may be selected within
        /// </summary>
        /// <param name="buttonStates"></param>
        private void ProcessButtonStates(MobileContextMenuParams.ButtonStateStruct[] buttonStates)
        {
            // A null array returns without building either lookup table or setting a bind string.
            if (buttonStates == null)
            {
                return;
            }

            int ButtonCount = buttonStates.Length;
            // Both dictionaries are keyed by button type. mButtonUpdateStates keeps, for each
            // button, an ordered array of (reason, predicate) pairs that ApplyFleetModifier tests
            // in turn. An empty reason means hide the button. Any other reason means disable it
            // and show the reason.
            this.mButtonUpdateStates = new Dictionary<ContextButton, KeyValuePair<string, Func<Lib.Engine.GameData.IContext, bool>>[]>(ButtonCount);
            this.mButtonBindStrings = new Dictionary<ContextButton, List<string>>(ButtonCount);

            List<string> combinedBindStrings = new List<string>();
            for (int idx = 0; idx < ButtonCount; idx++)
            {
                List<string> bindStrings = new List<string>();
                int StateCount = buttonStates[idx].DisabledStates.Length;
                KeyValuePair<string, Func<Lib.Engine.GameData.IContext, bool>>[] funcArray = new KeyValuePair<string, Func<Lib.Engine.GameData.IContext, bool>>[StateCount];
                for (int stateIdx = 0; stateIdx < StateCount; stateIdx++)
                {
                    // Each pair joins a disabled state's Reason with the function
                    // ExpressionManager returns for its State expression. The order of the pairs
                    // follows DisabledStates, and the first predicate that is true wins later.
                    funcArray[stateIdx] = new KeyValuePair<string, Func<Lib.Engine.GameData.IContext, bool>>(buttonStates[idx].DisabledStates[stateIdx].Reason, Lib.Core.Utils.Singleton<Lib.Engine.GameData.ExpressionManager>.Inst.Lookup(buttonStates[idx].DisabledStates[stateIdx].State));
                    // Pulls out the bracketed binding tokens that the expression depends on. For a
                    // state "[hp] < [maxHp]", the matches are "[hp]" and "[maxHp]".
                    MatchCollection matches = BindExpression.Matches(buttonStates[idx].DisabledStates[stateIdx].State);
                    foreach (Match match in matches)
                    {
                        // A token goes into both lists only once. Here the combined list spans
                        // every button, and the per-button list is what AddButtons later merges
                        // for the buttons actually shown.
                        if (!combinedBindStrings.Contains(match.Value))
                        {
                            combinedBindStrings.Add(match.Value);
                        }

                        if (!bindStrings.Contains(match.Value))
                        {
                            bindStrings.Add(match.Value);
                        }
                    }
                }
                
                // ButtonType is parsed with case kept, unlike AddButtons. A repeated ButtonType
                // makes Dictionary.Add throw ArgumentException.
                this.mButtonBindStrings.Add((ContextButton)Enum.Parse(typeof(ContextButton), buttonStates[idx].ButtonType), bindStrings);
                this.mButtonUpdateStates.Add((ContextButton)Enum.Parse(typeof(ContextButton), buttonStates[idx].ButtonType), funcArray);
            }

            // Until AddButtons replaces it, the dispatcher listens to the union of every button's
            // tokens.
            this.BindDispatchComponent.SetBindString(CollateBindStrings(combinedBindStrings));
        }

        private string CollateBindStrings(List<string> bindStrings)
        {
            // Concatenates tokens with no separator. ["[hp]", "[maxHp]"] becomes "[hp][maxHp]",
            // and an empty list gives an empty string.
            StringBuilder sb = Lib.Core.Utils.StringUtil.EmptyStringBuilder;
            for (int idx = 0; idx < bindStrings.Count; idx++)
            {
                sb.Append(bindStrings[idx]);
            }

            return sb.ToString();
        }

        // Regular expression object that identifies property binding expressions
        public static Regex BindExpression = new Regex(@"(\[[^'\d]+?\])");

        /// <summary>
        /// Unity OnDestroy life cycle method
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            // Remove any references to the current controlled entities
            if (this.mCurrentSelectedController != null)
            {
                // Removes every handler this menu attached, so an object that outlives the menu no
                // longer calls into it after it is destroyed.
                this.mCurrentSelectedController.OnDisposed -= this.Hide;
                this.mCurrentSelectedController.OnContextMenuStateChange -= OnControlledEntityStateChanged;

                this.mCurrentSelectedController = null;
            }

            if (this.mCurrentEntity != null)
            {
                this.mCurrentEntity.OnDisposed -= EntityDisposed;
                this.mCurrentEntity = null;
            }

            if (RootView.Inst.BaseControl != null)
            {
                RootView.Inst.BaseControl.OnWarpGateClosed -= HandleOnWarpGateClosed;
            }

            // Detaches the global fleet-selection and bind-update handlers that Init and
            // OnDataLoaded attached.
            FleetManager.Inst.OnFleetSelected -= OnNewSelectedFleet;
            this.BindDispatchComponent.OnBindUpdate -= OnBindUpdate;
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Shows the context menu with the newly established data.
        /// </summary>
        public override void Show()
        {
            // "isVisible" is set before base.Show, so bindings on it change together with the
            // dialog.
            this.mContextMenuContext["isVisible"] = 1;
            base.Show();
            // Shows the empty-space node only after the dialog itself is active, and only for an
            // empty-space menu.
            this.ShowEmptySpaceNode(this.mIsEmptySpaceMenu);
        }

        public override void Hide()
        {
            // The order matters. Clearing the controller removes its handlers and entity
            // subscription before the dialog hides, then the view's selection is cleared, and
            // finally the buttons go back to their pools.
            this.mContextMenuContext["isVisible"] = 0;
            this.CurrentSelectedController = null;
            base.Hide();

            if (RootView.Inst.CurrentView != null)
            {
                // Hiding the menu also deselects the entity in the current view, so closing the
                // menu drops the map selection with it.
                RootView.Inst.CurrentView.SelectedEntity = null;
            }

            this.ShowEmptySpaceNode(false);
            this.ClearContextMenu();
        }

        /// <summary>
        /// Unity LateUpdate life cycle method.
        /// </summary>
        private void LateUpdate()
        {
            // Counts down the refresh frames that DisplayContextMenu requested, and invalidates
            // the panel on each of them.
            if (this.mRequiresRefresh > 0)
            {
                if (ContextMenuPanel != null)
                {
                    ContextMenuPanel.Invalidate(true);
                }

                this.mRequiresRefresh--;
            }

            // With no current view, the refresh counter still runs, but neither the fleet label
            // check nor node tracking does.
            if (RootView.Inst.CurrentView == null)
            {
                return;
            }
            
            // Fleet menus check whether their label should show. Empty-space menus pin the node to
            // the world point of the trigger location on every frame, so it follows the camera.
            if (this.mCurrentSelectedController != null && this.mCurrentSelectedController is ProxyFleet)
            {
                FleetControllerLateUpdate();
            }
            else if (this.IsEmptySpaceNodeActive())
            {
                this.mEmptySpaceNode.AttachToWorldPosition(this.mTriggerLocation);
            }
        }

        /// <summary>
        /// A late update for fleets
        /// </summary>
        private void FleetControllerLateUpdate()
        {
            // The label counts as shown only in a MetaView, and only when the lead fleet's
            // MetaFleet is on the map that the view is showing. Anywhere else ShowLabel gets
            // false.
            if (RootView.Inst.CurrentView is MetaView)
            {
                ProxyFleet leadFleet = (ProxyFleet)this.mCurrentSelectedController;
                if (leadFleet.MetaFleet != null && leadFleet.MetaFleet.MapId == ((MetaView)RootView.Inst.CurrentView).MapId)
                {
                    this.ShowLabel(true);
                }
                else
                {
                    this.ShowLabel(false);
                }
            }
            else
            {
                this.ShowLabel(false);
            }
        }

        /// <summary>
        /// Shows or hides the label.
        /// </summary>
        /// <param name="value">When true the label is shown.</param>
        private void ShowLabel(bool value)
        {
        }

        /// <summary>
        /// True if the EmptySpaceNode is active, otherwise false
        /// </summary>
        /// <returns></returns>
        public bool IsEmptySpaceNodeActive()
        {
            // True only when all four hold: no map entity is tracked, this menu is active, the
            // empty-space flag is set, and a node is registered.
            if (this.mCurrentEntity == null && NGUITools.GetActive(this) && this.mIsEmptySpaceMenu && this.mEmptySpaceNode != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This is the proper method to set the controller, when one is set or cleared, the panel should be hidden or shown.
        /// </summary>
        /// <param name="controller">The controller to show in the panel.</param>
        public void SetController(ObjectController controller)
        {
            // A null controller, or the controller already shown, hides the menu. Selecting the
            // same object a second time therefore toggles the menu closed.
            if (controller != null && this.CurrentSelectedController != controller)
            {
                // The setter must run before UpdateContextMenu, which reads the tag, state and
                // context string from CurrentSelectedController.
                this.CurrentSelectedController = controller;
                this.UpdateContextMenu();
            }
            else
            {
                this.Hide();
            }
        }

        private void RefreshControlledEntity()
        {
            if (this.mCurrentEntity != null)
            {
                this.mCurrentEntity.OnDisposed -= EntityDisposed;
                this.mCurrentEntity = null;
            }

            // Fleets have no single map entity, so mCurrentEntity stays null for them.
            if (this.mCurrentSelectedController is ProxyFleet)
            {
                // Do nothing as the ProxyFleet is a collection of entities.
            }
            else
            {
                // Any other controller's entity comes from the current view, and its OnDisposed
                // clears the reference through EntityDisposed.
                this.mCurrentEntity = RootView.Inst.CurrentView.GetEntityFromController(this.mCurrentSelectedController) as ControlledEntity;
                this.mCurrentEntity.OnDisposed += EntityDisposed;
            }
        }

        private void EntityDisposed()
        {
            // Runs when the map entity goes away while the controller stays selected. Clearing the
            // reference lets IsEmptySpaceNodeActive and the setter's cleanup treat the entity as
            // gone.
            this.mCurrentEntity.OnDisposed -= EntityDisposed;
            this.mCurrentEntity = null;
        }

        public void UpdateContextMenu()
        {
            // Requires a selected controller. All three arguments come from it.
            this.DisplayContextMenu(this.CurrentSelectedController.FullContextStr, this.CurrentSelectedController.GetContextMenuTag(), this.CurrentSelectedController.GetCurrentContextMenuState());
        }

        public void SpawnCustomMenu(string tag, string state, string contextString, UnityEngine.Vector2 position)
        {
            // Clearing the controller first removes any old handlers, so a custom menu is not
            // switched by the object that was shown before.
            this.CurrentSelectedController = null;

            // LateUpdate uses this position to keep the empty-space node in place.
            this.mTriggerLocation = position;

            this.DisplayContextMenu(contextString, tag, state);

            // Set after DisplayContextMenu because that call runs ClearContextMenu, which resets
            // the flag to false. Set before the display call, the flag would be lost.
            this.IsEmptySpaceMenu = true;
        }

        /// <summary>
        /// Displays The Context Menu.
        /// </summary>
        /// <param name="contextString">The relative context path to the target object.</param>
        /// <param name="tag">Context Tag.</param>
        /// <param name="state">Context State</param>
        private void DisplayContextMenu(string contextString, string tag, string state)
        {
            // Clear out the context menu.
            this.ClearContextMenu();

            log.Info("Context Menu for ", tag, ":", state, ".  Target Context: ", contextString);
            
            this.mCurrentContextStr = contextString;
            // Context bindings under MenuRoot now resolve relative to this target's path.
            this.MenuRoot.SetContext(contextString);
            this.mCurrentState = state;

            //  Setup the Title Text/ 
            this.SetTitleAndLevel(tag);

            // A result with a null State means the descriptor has no entry for this tag and state
            // pair. The menu then shows only the title and level, with no info panels or buttons.
            MobileContextMenuParams.ModuleStateStruct ModuleData = this.mContextButtonDescr.GetDataForState(tag, this.mCurrentState);
            if (ModuleData.State != null)
            {
                //  Setup the info panel
                // Add the InfoLabels.
                this.AddPanels(ModuleData);

                // Add any Buttons in.
                this.AddButtons(ModuleData.Buttons, ModuleData.DynamicButtons);
            }

            // The expandable panel gets the force-open flag gathered from AddPanels and AddButton
            // during this display, plus the keep-open choice left by the Info button.
            this.InfoPanel.OnPanelsLoaded(this.mForceOpen, this.mKeepOpen);

            // After a screen size change the panel is invalidated on the next two LateUpdates, and
            // the new size is stored so later displays compare against it.
            UnityEngine.Vector2 CurrentScreenSize = new UnityEngine.Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height);
            // Handle the screen size changing
            if (CurrentScreenSize != this.mPreviousScreenSize)
            {
                // Update previous screen size
                this.mPreviousScreenSize = CurrentScreenSize;
                // Update in 2 frames
                this.mRequiresRefresh = 2;
            }

            // Tell the mission system a context menu is being displayed.
            ScriptTriggerController missionsystem = RootView.Inst.BaseControl.ScriptTriggerSystem;
            // Custom empty-space menus have no controller, so the mission system is told only
            // about menus opened on a controller.
            if (missionsystem != null && this.CurrentSelectedController != null)
            {
                missionsystem.TriggerMissionOnContextMenuDisplay(this.CurrentSelectedController);
            }
        }

        /// <summary>
        /// Sets the Hidden Button Bind String.
        /// </summary>
        /// <param name="bindString">The string for the descriptors to listen to for updates</param>
        private void SetButtonBindString(string bindString)
        {
            // The dispatcher's bind string is replaced only when the text differs, so showing the
            // same button set again keeps its current bindings.
            if (this.BindDispatchComponent.GetBindString() != bindString)
            {
                this.BindDispatchComponent.SetBindString(bindString);
            }
        }

        /// <summary>
        /// Sets the operation Title Name.
        /// </summary>
        /// <param name="tag">The controller tag.</param>
        private void SetTitleAndLevel(string tag)
        {
            Lib.Core.Utils.DebugUtils.Assert(this != null, "This is null");
            Lib.Core.Utils.DebugUtils.Assert(this.gameObject != null, "gameObject is null");
            Lib.Core.Utils.DebugUtils.Assert(this.mContextButtonDescr != null, "ContextButtonDescriptor is Null");
            Lib.Core.Utils.DebugUtils.Assert(this.TitleLabel != null, "TitleLabel is Null");
            Lib.Core.Utils.DebugUtils.Assert(this.FloatingTitleLabel != null, "FloatingTitleLabel is Null");
            Lib.Core.Utils.DebugUtils.Assert(this.LevelLabel != null, "LevelLabel is Null");

            // The descriptor gives an array for the tag. Index 0 is the title, used for both the
            // fixed and the floating label, and index 1 is the level text.
            string[] details = this.mContextButtonDescr.GetTitleDetails(tag);
            this.TitleLabel.SetText(details[0]);
            this.FloatingTitleLabel.SetText(details[0]);
            this.LevelLabel.SetText(details[1]);

            // A fleet whose menu state is "empty" shows "-" as its level, in place of the
            // descriptor's level text.
            if (this.mCurrentSelectedController != null && this.mCurrentSelectedController is ProxyFleet && this.mCurrentSelectedController.GetCurrentContextMenuState() == "empty")
            {
                this.LevelLabel.SetText("-");
            }
        }
        
        /// <summary>
        /// Adds the passed in string to the panel.
        /// </summary>
        /// <param name="text">This is the labels text in the panel</param>
        /// <param name="isDynamic">This passes in whether this text i</param>
        /// <param name="context">The context cotnext bind text</param>
        /// <param name="forceOpen">Whether to open the context menu for this or not.</param>
        public void AddLabelText(string text, bool isDynamic, string context, bool forceOpen)
        {
            // Without an explicit context, a label binds to the selected controller's full context
            // path, as long as that controller exists and is not disposed.
            if (string.IsNullOrEmpty(context) && !Lib.Core.Process.Disposable.IsNullOrDisposed(this.CurrentSelectedController))
            {
                context = this.CurrentSelectedController.FullContextStr;
            }

            this.mPanels[ExtraInfo.Info].SetLabel(text, isDynamic, context);

            // The info panel is added only when it is not already visible, so repeated labels do
            // not add it twice.
            if (!this.InfoPanel.IsPanelVisible(this.mPanels[ExtraInfo.Info]))
            {
                this.InfoPanel.AddPanel(this.mPanels[ExtraInfo.Info]);
            }

            // The flag is overwritten, so a false argument can cancel a force-open set earlier in
            // the same display.
            this.mForceOpen = forceOpen;
        }

        public void SetButtonActionIgnored(ContextButton btn, bool ignored)
        {
            // The ignore list allows duplicates. Ignoring a button twice and un-ignoring it once
            // leaves it ignored, because Remove takes out only one entry.
            if (ignored)
            {
                if (this.mIgnoreButtons == null)
                {
                    this.mIgnoreButtons = new List<ContextButton>();
                }

                this.mIgnoreButtons.Add(btn);
            }
            else if (this.mIgnoreButtons != null)
            {
                this.mIgnoreButtons.Remove(btn);
            }
        }

        public void SwitchStateTo(string newState)
        {
            // Requires a selected controller. The descriptor data is read before the state
            // comparison because both branches use it.
            string Tag = CurrentSelectedController.GetContextMenuTag();

            log.Info("Changing state to: ", newState, ", Tag: ", Tag);

            MobileContextMenuParams.ModuleStateStruct ModuleData = this.mContextButtonDescr.GetDataForState(Tag, newState);

            if (this.mCurrentState != newState)
            {
                // Parsed without regard to case. These are the button types the new state asks
                // for, before any View-to-Join swap.
                List<ContextButton> newButtons = new List<ContextButton>();

                string[] nButtons = ModuleData.Buttons;

                for (int i = 0; i < nButtons.Length; i++)
                {
                    newButtons.Add((ContextButton)Enum.Parse(typeof(ContextButton), nButtons[i], true));
                }

                List<ContextButton> currentButtons = new List<ContextButton>();

                // Collects the types now in the container, and on the way re-runs each button's
                // disable conditions against the current fleet or module.
                for (int i = 0; i < this.ContextButtonContainer.transform.childCount; i++)
                {
                    ContextMenuButton btn = this.ContextButtonContainer.transform.GetChild(i).GetComponent<ContextMenuButton>();
                    this.ApplyFleetModifier(btn);
                    currentButtons.Add(btn.ButtonType);
                }


                // Goes backwards so RemoveAt does not shift indices not yet visited. Types found
                // in both lists stay in place with fresh dynamic states. For example, with [Move,
                // Attack] shown and [Attack, Escort] requested, Attack is refreshed, Move is
                // removed and Escort is added.
                for (int i = newButtons.Count - 1; i >= 0; i--)
                {
                    if (currentButtons.Remove(newButtons[i]))
                    {
                        this.RefreshButton(newButtons[i], this.GetButtonStates(newButtons[i].ToString(), ModuleData.DynamicButtons));
                        newButtons.RemoveAt(i);
                    }
                }

                // Anything shown that the new state does not list goes back to its pool.
                for (int i = 0; i < currentButtons.Count; i++)
                {
                    this.RemoveButton(currentButtons[i]);
                }


                //remove any panels that aren't relevant.
                this.PanelInfo.MarkRowsAsDirty();

                // Info rows are marked dirty before AddPanels sets them again, and CleanDirtyRows
                // runs once the buttons are rebuilt. That brackets the rebuild so rows the new
                // state does not set again can be dropped.
                this.AddPanels(ModuleData);

                // The Join swap happens after matching. A Join that came from View is not matched
                // by View in the new state, so it is removed and added again as Join.
                for (int i = 0; i < newButtons.Count; i++)
                {
                    //if we're in combat, always show join
                    if (newButtons[i] == ContextButton.View && this.IsPlayerCombat())
                    {
                        newButtons[i] = ContextButton.Join;
                    }

                    this.AddButton(newButtons[i], this.GetButtonStates(newButtons[i].ToString(), ModuleData.DynamicButtons));
                }

                // The state is recorded only after the buttons are rebuilt. The equality test
                // above then sends later calls with this state to the light refresh path.
                this.mCurrentState = newState;
                this.PanelInfo.CleanDirtyRows();
            }
            else
            {
                // Same state: info panels are set again and conditions are re-checked, but buttons
                // are neither added nor removed.
                this.PanelInfo.MarkRowsAsDirty();
                this.AddPanels(ModuleData);

                for (int i = 0; i < this.ContextButtonContainer.transform.childCount; i++)
                {
                    ContextMenuButton btn = this.ContextButtonContainer.transform.GetChild(i).GetComponent<ContextMenuButton>();
                    this.ApplyFleetModifier(btn);
                }

                this.PanelInfo.CleanDirtyRows();
            }
            // Runs on both paths, so a force-open from a newly failing condition or an added panel
            // takes effect.
            this.InfoPanel.OnPanelsLoaded(this.mForceOpen, this.mKeepOpen);
        }

        /// <summary>
        /// Updates the context menu to the controller's new state
        /// </summary>
        private void OnControlledEntityStateChanged()
        {
            // Called by the controller's OnContextMenuStateChange and after module activity
            // changes. The menu rebuilds toward whatever state the controller now reports.
            this.SwitchStateTo(this.CurrentSelectedController.GetCurrentContextMenuState());
        }

        /// <summary>
        /// Updates the fleet bind path when a new fleet is selected in the FleetController.
        /// </summary>
        /// <param name="pFleet">The new fleet selected in the FleetController.</param>
        private void OnNewSelectedFleet(ProxyFleet pFleet)
        {
            if (pFleet != null)
            {
                // The fleet's full context path binds this component, and an empty path unbinds it
                // when no fleet is selected.
                this.FleetBindPath.Path = pFleet.FullContextStr;
            }
            else
            {
                this.FleetBindPath.Path = string.Empty;
            }
        }

        private void OnBindUpdate(Lib.Engine.GameData.Context context)
        {
            // Bind updates are ignored while no fleet is selected, because the disable conditions
            // for non-module targets are checked against that fleet.
            if (FleetManager.Inst.CurrentSelectedFleet == null)
            {
                return;
            }

            // Non-module targets are re-run through SwitchStateTo. With an unchanged state that
            // only refreshes panels and conditions. Module menus are not refreshed by bind updates
            // here.
            if (this.CurrentSelectedController != null && !(this.CurrentSelectedController is ModuleController))
            {
                this.SwitchStateTo(this.CurrentSelectedController.GetCurrentContextMenuState());
            }
            else if (this.IsEmptySpaceMenu)
            {
                //remove any panels that aren't relevant.
                this.PanelInfo.MarkRowsAsDirty();

                // Empty-space menus have no controller state to switch, so only their buttons'
                // conditions are checked again.
                for (int i = 0; i < this.ContextButtonContainer.transform.childCount; i++)
                {
                    ContextMenuButton btn = this.ContextButtonContainer.transform.GetChild(i).GetComponent<ContextMenuButton>();
                    this.ApplyFleetModifier(btn);
                }

                this.PanelInfo.CleanDirtyRows();
                this.InfoPanel.OnPanelsLoaded(this.mForceOpen, this.mKeepOpen);
            }
        }

        public bool PerformPrimaryInteraction()
        {
            if (this.CurrentSelectedController != null)
            {
                string ControllerTag = this.CurrentSelectedController.GetContextMenuTag();
                ContextButton[] Buttons;
                 
                // DEFAULT_ACTIONS picks, by controller tag, the button types that count as the
                // primary action. Only tags in that table can trigger anything. Any other tag logs
                // an error and returns false.
                if (DEFAULT_ACTIONS.TryGetValue(ControllerTag, out Buttons) && Buttons != null)
                {
                    for (int idx = 0; idx < this.ContextButtonContainer.transform.childCount; idx++)
                    {
                        // The co-op and ally rules are checked inside the loop, so they apply only
                        // when at least one button is shown. An enemy fleet leading a co-op battle
                        // sends assist to the co-op panel. An allied one is escorted in place of
                        // being attacked.
                        if (this.CurrentSelectedController != null && this.CurrentSelectedController is MetaFleetController)
                        {
                            MetaFleetController selectedFleet = this.CurrentSelectedController as MetaFleetController;

                            if (ControllerTag == "EnemyFleet")
                            {
                                if (selectedFleet.IsLeader == 1 && selectedFleet.IsInCoopBattle)
                                {
                                    this.m_PanelCoop.OnAssistPressed();
                                    return true;
                                }
                                else if (selectedFleet.IsAlliedWithLocalPlayer)
                                {
                                    UIEventController.onContextMenuClick(this.CurrentSelectedController, ContextButton.Escort);
                                    return true;
                                }
                            }
                            else if (ControllerTag == "Vega" && selectedFleet.IsInCoopBattle)
                            {
                                this.m_PanelCoop.OnAssistPressed();
                                return true;
                            }
                        }

                        ContextMenuButton btn = this.ContextButtonContainer.transform.GetChild(idx).GetComponent<ContextMenuButton>();
                        
                        // The first shown button, in container child order and not slot order,
                        // whose type is in the defaults and which is enabled gets clicked. For
                        // "Vega" the defaults are Attack, Collect and Steal_Cargo, so with Attack
                        // disabled and Collect enabled, Collect fires.
                        if (this.FindDefaultAction(btn.ButtonType, Buttons) && btn.IsEnabled)
                        {
                            UIEventController.onContextMenuClick(this.CurrentSelectedController, btn.ButtonType);
                            return true;
                        }
                    }
                }
                else
                {
                    log.Error("No Primary Function for ", ControllerTag);
                }
            }

            return false;
        }

        private bool FindDefaultAction(ContextButton buttonType, ContextButton[] buttons)
        {
            // Linear membership test. The default arrays hold at most three entries.
            for (int idx = 0; idx < buttons.Length; idx++)
            {
                if (buttons[idx] == buttonType)
                {
                    return true;
                }
            }

            return false;
        }


        private void ApplyFleetModifier(ContextMenuButton button)
        {
            // Only buttons with compiled disable conditions are touched. All others keep whatever
            // enabled and shown state they already have.
            if (this.mButtonUpdateStates.ContainsKey(button.ButtonType))
            {
                //for 'MapObjects' don't need the fleet manager's current fleet, just in case that is not available
                if (!(this.mCurrentSelectedController is ModuleController) && FleetManager.Inst.CurrentSelectedFleet == null)
                {
                    button.EnableButton(false);
                    return;
                }

                //test whether we have a reason to enable/disable/remove the button based upon the results
                ObjectController LookupController = (this.mCurrentSelectedController is ModuleController) ? this.mCurrentSelectedController : FleetManager.Inst.CurrentSelectedFleet;

                foreach (var kvp in this.mButtonUpdateStates[button.ButtonType])
                {
                    // The first true predicate decides and the rest are skipped. With pairs [("",
                    // A), ("R", B)], a true A hides the button whatever B is. If A is false and B
                    // is true, the button stays visible but disabled, and R is shown.
                    if (kvp.Value.Invoke(LookupController.CurrentContext))
                    {
                        if (string.IsNullOrEmpty(kvp.Key))
                        {
                            button.ShowButton(false, ContextMenuButton.Owner.Menu);
                        }
                        else
                        {
                            button.EnableButton(false);
                            button.ShowButton(true, ContextMenuButton.Owner.Menu);
                        }

                        if (!string.IsNullOrEmpty(kvp.Key))
                        {
                            // The reason text becomes a dynamic label bound to "/" plus the tested
                            // controller's path, and the info panel is forced open so the player
                            // sees why the button is disabled.
                            this.mPanels[ExtraInfo.Info].SetLabel(kvp.Key, true, "/" + LookupController.FullContextStr);

                            if (!this.InfoPanel.IsPanelVisible(this.mPanels[ExtraInfo.Info]))
                            {
                                this.InfoPanel.AddPanel(this.mPanels[ExtraInfo.Info]);
                            }

                            this.mForceOpen = true;
                        }

                        return;
                    }
                }

                // No condition held, so the button is shown and enabled again. That undoes a hide
                // or disable left from an earlier check.
                button.ShowButton(true,ContextMenuButton.Owner.Menu);
                button.EnableButton(true);
            }

            return;
        }

        /// <summary>
        /// Clears and hides the Context Menu.
        /// </summary>
        public void ClearContextMenu()
        {
            // Remove All Children.
            while (this.ContextButtonContainer.transform.childCount > 0)
            {
                // Always child 0, because reparenting takes the child out of the container. The
                // loop ends once the container is empty.
                UnityEngine.Transform child = this.ContextButtonContainer.transform.GetChild(0);
                NGUITools.SetActive(child.gameObject, false);
                ContextButton t = child.GetComponent<ContextMenuButton>().ButtonType;
                ContextMenuButton btn = child.GetComponent<ContextMenuButton>();
                // Every reset happens before the button returns to its pool, so the next AddButton
                // starts from enabled, visible and condition-free.
                btn.EnableButton(true);
                btn.SetUpdateStates(null);
                btn.ShowButton(true, ContextMenuButton.Owner.None);
                // Each button returns to the pool it came from. The instant-type buttons and the
                // alliance button never enter the shared pool, where AddButton takes generic
                // buttons from child 0.
                if (t == ContextButton.Instant || t == ContextButton.Alliance_Help)
                {
                    child.ReparentAndUpdateContext(this.InstantButtonPool);
                } 
                else if(t == ContextButton.Alliance)
                {
                    child.ReparentAndUpdateContext(this.AllianceButtonPool);
                }
                else
                {
                    child.ReparentAndUpdateContext(this.ContextButtonPool);
                }
            }

            // All slot placeholders are activated again.
            for (int i = 0; i < this.EmptyPool.Length; i++)
            {
                NGUITools.SetActive(EmptyPool[i], true);
            }

            this.mCurrentContextStr = string.Empty;
            this.MenuRoot.SetContext(string.Empty);

            // Through the property this also hides the empty-space node. SpawnCustomMenu sets the
            // flag again after it displays.
            this.IsEmptySpaceMenu = false;

            this.InfoPanel.ClearVisibleObjects();

            // The force-open request is reset, so each display decides force-open afresh.
            this.mForceOpen = false;
        }

        private void AddPanels(MobileContextMenuParams.ModuleStateStruct data)
        {
            // Panels are marked dirty before they are added again. CleanPanels at the end then
            // works on the panels this data did not add back.
            this.InfoPanel.MarkPanelsAsDirty();

            // Process data wins over info data. With any process entries, the process panel
            // replaces the info panel. If both arrays are empty, neither panel is added here.
            if (data.Process.Length > 0)
            {
                // Only "text" entries advance the label index, so images do not use up label
                // slots. With entries [text, image, text], labels 0 and 1 are set and one image is
                // set.
                int dynamicIdx = 0;
                for (int info = 0; info < data.Process.Length; info++)
                {
                    if (data.Process[info].Type == "text")
                    {
                        this.mPanels[ExtraInfo.ProcessPanel].SetLabel(dynamicIdx, data.Process[info].Value, data.Process[info].Dynamic, data.Process[info].Context);
                        dynamicIdx++;
                    }
                    else
                    {
                        ((ContextMenuProcessPanel)this.mPanels[ExtraInfo.ProcessPanel]).SetImage(data.Process[info].Atlas, data.Process[info].Value);
                    }
                }

                this.InfoPanel.RemovePanel(this.mPanels[ExtraInfo.Info]);
                this.InfoPanel.AddPanel(this.mPanels[ExtraInfo.ProcessPanel]);
            }
            else if (data.Info.Length > 0)
            {
                MobileContextMenuParams.InfoStruct[] info = data.Info;

                // The info rows are cleared lightly before the state's labels are written again.
                this.mPanels[ExtraInfo.Info].LightClear();
                
                for (int i = 0; i < info.Length; i++)
                {
                    this.mPanels[ExtraInfo.Info].SetLabel(info[i].Value, info[i].Dynamic, info[i].Context);
                }

                this.InfoPanel.RemovePanel(this.mPanels[ExtraInfo.ProcessPanel]);
                this.InfoPanel.AddPanel(this.mPanels[ExtraInfo.Info]);
            }

            if (data.Panels.Length > 0)
            {
                for (int i = 0; i < data.Panels.Length; i++)
                {
                    // Panel names are parsed without regard to case. A Coop panel always forces
                    // the menu open.
                    ExtraInfo panel = (ExtraInfo)Enum.Parse(typeof(ExtraInfo), data.Panels[i], true);
                    this.InfoPanel.AddPanel(this.mPanels[panel]);
                    if (panel == ExtraInfo.Coop)
                    {
                        this.mForceOpen = true;
                    }
                }
            }

            this.InfoPanel.CleanPanels();
        }

        private void AddInfo(string label, bool isDynamic, string context)
        {
            // Unlike AddLabelText, this adds the info panel without first checking whether it is
            // already visible.
            this.mPanels[ExtraInfo.Info].SetLabel(label, isDynamic, context);
            this.InfoPanel.AddPanel(this.mPanels[ExtraInfo.Info]);
        }

        public void AddButtons(string[] PendingButtons, MobileContextMenuParams.DynamicButton[] buttons)
        {
            // A null list returns before the bind string is touched, so the dispatcher keeps its
            // previous tokens.
            if (PendingButtons == null)
            {
                return;
            }

            List<string> combinedBindStrings = new List<string>();
            // Add buttons/button state listeners
            for (int idx = 0, count = PendingButtons.Length; idx < count; idx++)
            {
                ContextButton buttonType = (ContextButton)Enum.Parse(typeof(ContextButton), PendingButtons[idx], true);
                // A View button becomes Join while the target fights the player, the same rule
                // SwitchStateTo applies.
                if (buttonType == ContextButton.View && this.IsPlayerCombat())
                {
                    buttonType = ContextButton.Join;
                }
                
                // Dynamic states are looked up with the original descriptor string, so a swapped
                // Join still gets the dynamic states written for View.
                this.AddButton(buttonType, this.GetButtonStates(PendingButtons[idx], buttons));

                // Bind tokens are collected under the final type, which may be Join after the
                // swap, and each token is kept once.
                List<string> bindStrings = this.mButtonBindStrings.GetValueOrElse(buttonType, null);
                if (bindStrings != null)
                {
                    for (int b = 0; b < bindStrings.Count; b++)
                    {
                        if (!combinedBindStrings.Contains(bindStrings[b]))
                        {
                            combinedBindStrings.Add(bindStrings[b]);
                        }
                    }
                }
            }

            // The dispatcher then listens only to the tokens of the buttons in this menu. That
            // replaces the union over all buttons that ProcessButtonStates set.
            this.SetButtonBindString(CollateBindStrings(combinedBindStrings));
        }

        private bool IsPlayerCombat()
        {
            if (this.CurrentSelectedController != null)
            {
                //  Test if the fleet or base is currently in combat with the player

                if (this.CurrentSelectedController is MetaFleetController)
                {
                    // Asks the current MetaController for the first player battle object linked to
                    // this fleet. Any result counts as combat with the player.
                    MetaObjectController battleObject = (RootView.Inst.CurrentController as MetaController).GetFirstPlayerBattleObject((MetaFleetController)this.CurrentSelectedController);
                    if (battleObject != null)
                    {
                        return true;
                    }
                }
                else if (this.CurrentSelectedController is PlanetBaseController)
                {
                    // Planet bases get the same test. Any other controller type is never treated
                    // as in combat.
                    MetaObjectController battleObject = (RootView.Inst.CurrentController as MetaController).GetFirstPlayerBattleObject((PlanetBaseController)this.CurrentSelectedController);
                    if (battleObject != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the dynamic button state for the given button
        /// </summary>
        /// <param name="buttonType"></param>
        /// <param name="buttons"></param>
        /// <returns></returns>
        private MobileContextMenuParams.UpdateStates[] GetButtonStates(string buttonType, MobileContextMenuParams.DynamicButton[] buttons)
        {
            // The first entry whose Type equals the name exactly, with case kept, is returned. A
            // null array or no match gives null, meaning the button has no dynamic states.
            if (buttons == null)
            {
                return null;
            }

            for (int idx = 0; idx < buttons.Length; idx++)
            {
                MobileContextMenuParams.DynamicButton button = buttons[idx];
                if (button.Type == buttonType)
                {
                    return button.UpdateStates;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Populates all of the buttons available for player use.  
        /// </summary>
        public void AddButton(ContextButton buttonType, MobileContextMenuParams.UpdateStates[] states)
        {
            // The three button types with their own single instances skip the shared pool
            // completely.
            if (buttonType == ContextButton.Instant)
            {
                this.AddInstantButton(states);
                return;
            }
            else if (buttonType == ContextButton.Alliance_Help)
            {
                this.AddAllianceHelpButton(states);
                return;
            }
            else if (buttonType == ContextButton.Alliance)
            {
                // Only show Alliance button if alliances have been unlocked
                if (RootView.Inst.BaseControl != null && RootView.Inst.BaseControl.GameFeatures.IsEnabled("alliances"))
                {
                    // The Alliance button appears only when the "alliances" game feature is on.
                    // Otherwise the request is dropped quietly.
                    this.AddAllianceButton();
                }
                return;
            }

            // Grab the control and set it up.
            UnityEngine.GameObject btnObj = this.ContextButtonPool.transform.GetChild(0).gameObject;
            // Takes the pool's first button. Moving it into the container takes it out of the
            // pool, so the next call gets the next one.
            btnObj.ReparentAndUpdateContext(this.ContextButtonContainer);

            ContextMenuButton btn = btnObj.GetComponent<ContextMenuButton>();
            btn.ShowButton(true,ContextMenuButton.Owner.None);
            // The GameObject is named after its slot number. The MultiStateButton state is the
            // enum name, and the label comes from ContextMenuButtonSetup.
            btn.name = this.mButtonSlots[buttonType].ToString();
            btn.ButtonType = buttonType;
            btn.GetComponent<MultiStateButton>().SetState(buttonType.ToString());
            btn.Label = this.mButtonNames.GetButtonName(buttonType);

            // The button takes its slot placeholder's local position before its dynamic states are
            // attached.
            this.ReplacePlaceholder(btn, this.mButtonSlots[buttonType]);

            btn.SetUpdateStates(states);

            bool breadcrumbState = false;
            // The breadcrumb script code is asked for even with no selected controller. The
            // IsTutorialValid test further down can then still use it.
            ScriptTriggerController missionsystem = RootView.Inst.BaseControl != null ? RootView.Inst.BaseControl.ScriptTriggerSystem : null;
            string scriptCode = missionsystem != null ? missionsystem.GetContextMenuBreadcrumbScriptCode(this.CurrentSelectedController, buttonType.ToString()) : null;
            if (this.CurrentSelectedController != null && RootView.Inst.BaseControl != null)
            {
                if (missionsystem != null)
                {
                    // Mission breadcrumb: a non-empty script code whose tech and visual
                    // dependencies are both complete.
                    breadcrumbState = !string.IsNullOrEmpty(scriptCode) && missionsystem.HasCompletedTechDepends(scriptCode) && missionsystem.HasCompletedVisualDepends(scriptCode);
                }

                // Queue call-to-action hints apply only to module targets, and only while the
                // queue agent has them enabled.
                if (RootView.Inst.QueueAgent != null && RootView.Inst.QueueAgent.EnableCTA)
                {
                    string CTA = string.Empty;
                    if (this.CurrentSelectedController is ModuleController)
                    {
                        CTA = ((ModuleController)this.CurrentSelectedController).QueueRecommendation;
                        // The && binds before the ||, so each line ORs in one hint. Any
                        // recommendation containing "research" marks the Research button.
                        breadcrumbState = breadcrumbState || CTA.Contains("research") && buttonType.ToString() == "Research";
                        
                        // An "upgrade" hint on Upgrade always sets the breadcrumb and replaces the
                        // script code with a fixed one, which IsTutorialValid then checks.
                        if (CTA == "upgrade" && buttonType.ToString() == "Upgrade")
                        {
                            breadcrumbState = true;
                            scriptCode = "UM1";
                        }
                        
                        // A "build" hint marks Construct and an "edit" hint marks Manage.
                        breadcrumbState = breadcrumbState || CTA == "build" && buttonType.ToString() == "Construct"; 
                        breadcrumbState = breadcrumbState || CTA == "edit" && buttonType.ToString() == "Manage"; 
                    }
                }
            }

            // IsTutorialValid has the last word. A script code it rejects clears the breadcrumb
            // whatever set it.
            if (!string.IsNullOrEmpty(scriptCode) && missionsystem != null && !missionsystem.IsTutorialValid(scriptCode))
            {
                breadcrumbState = false;
            }

            btn.EnableBreadcrumb(breadcrumbState);

            // Ok so there is some situation when a button might be in an odd state, e.g. when moving between a context menu where it
            // was available to reconnect to a base, then moving to a context menu where that button is hidden,
            // when the buttons are removed and replaced, the mButtonUpdateStates don't always persist into these newly added buttons, for instance
            // for now we're going to apply the FleetModifier to ensure the buttons state states match with whether the buttons are available with the
            // current fleet and its state.
            this.ApplyFleetModifier(btn);
        }

        /// <summary>
        /// Adds a button for requesting Alliance Instant buttons.
        /// </summary>
        /// <param name="states"></param>
        private void AddAllianceHelpButton(MobileContextMenuParams.UpdateStates[] states)
        {
            // The help button moves into the container and takes its slot, offset by
            // mHelpButtonOffset. Showing it always forces the menu open.
            this.mHelpButton.ShowButton(true, ContextMenuButton.Owner.None);
            this.mHelpButton.ReparentAndUpdateContext(this.ContextButtonContainer);
            this.mHelpButton.ButtonType = ContextButton.Alliance_Help;

            this.ReplacePlaceholder(this.mHelpButton, this.mButtonSlots[ContextButton.Alliance_Help]);

            this.mHelpButton.SetUpdateStates(states);

            this.mForceOpen = true;
        }

        /// <summary>
        /// Adds an instant button.
        /// </summary>
        /// <param name="states"></param>
        private void AddInstantButton(MobileContextMenuParams.UpdateStates[] states)
        {
            this.mInstantButton.ShowButton(true, ContextMenuButton.Owner.None);
            this.mInstantButton.ReparentAndUpdateContext(this.ContextButtonContainer);
            // The instant button's label comes from the root context processing a fixed binding
            // expression, not from ContextMenuButtonSetup.
            this.mInstantButton.Label = Lib.Engine.GameData.Context.Root.Process("[/s.common_unity_button_instant]");
            this.mInstantButton.ButtonType = ContextButton.Instant;

            this.ReplacePlaceholder(this.mInstantButton, this.mButtonSlots[ContextButton.Instant]);

            this.mInstantButton.SetUpdateStates(states);

            // Showing the instant button always forces the menu open.
            this.mForceOpen = true;
        }

        /// <summary>
        /// Adds an alliance button.
        /// </summary>
        private void AddAllianceButton()
        {
            this.mAllianceButton.ShowButton(true,ContextMenuButton.Owner.None);
            this.mAllianceButton.ReparentAndUpdateContext(this.ContextButtonContainer);
            this.mAllianceButton.ButtonType = ContextButton.Alliance;

            ContextMenuAllianceButton ab = this.mAllianceButton.GetComponent<ContextMenuAllianceButton>();
            if (ab != null)
            {
                // Both IDs default to "0" unless the target is a MetaObjectController. The
                // alliance button gets the target's player ID and alliance ID.
                string justCreatedId = "0";
                string playerId = "0";
                MetaObjectController meta2 = this.CurrentSelectedController as MetaObjectController;
                if (meta2 != null)
                {
                    justCreatedId = meta2.AllianceId;
                    playerId = meta2.PlayerId;
                }

                ab.UpdateState(playerId, justCreatedId);
            }

            // The alliance button takes its slot without an offset and without changing
            // mForceOpen.
            this.ReplacePlaceholder(this.mAllianceButton, this.mButtonSlots[ContextButton.Alliance]);

        }

        private void RefreshButton(ContextButton buttonType, MobileContextMenuParams.UpdateStates[] states)
        {
            // Only the first container button of the type gets the new dynamic states. Nothing
            // happens if none is shown.
            for (int i = 0; i < this.ContextButtonContainer.transform.childCount; i++)
            {
                ContextMenuButton btn = this.ContextButtonContainer.transform.GetChild(i).GetComponent<ContextMenuButton>();
                if (btn.ButtonType == buttonType)
                {
                    btn.SetUpdateStates(states);
                    return;
                }
            }
        }

        private void RemoveButton(ContextButton buttonType)
        {
            // Hides and resets the first container button of the type, then sends it to the pool
            // matching its type, as ClearContextMenu does. No match does nothing.
            for (int i = 0; i < this.ContextButtonContainer.transform.childCount; i++)
            {
                ContextMenuButton btn = this.ContextButtonContainer.transform.GetChild(i).GetComponent<ContextMenuButton>();
                if (btn.ButtonType == buttonType)
                {
                    btn.ShowButton(false,ContextMenuButton.Owner.None);
                    btn.SetUpdateStates(null);
                    if (btn.ButtonType == ContextButton.Instant || btn.ButtonType == ContextButton.Alliance_Help)
                    {
                        btn.ReparentAndUpdateContext(this.InstantButtonPool);
                    }
                    else if (btn.ButtonType == ContextButton.Alliance)
                    {
                        btn.ReparentAndUpdateContext(this.AllianceButtonPool);
                    }
                    else
                    {
                        btn.ReparentAndUpdateContext(this.ContextButtonPool);
                    }

                    return;
                }
            }
        }

        private void ReplacePlaceholder(ContextMenuButton button, int pos)
        {
            // Copies the slot placeholder's local position. Instant is shifted by
            // mInstantButtonOffset and Alliance_Help by mHelpButtonOffset. With defaults and a
            // placeholder at x = 100, they land at x = 148 and x = 52.
            button.transform.localPosition = this.EmptyPool[pos].transform.localPosition;
            if (button.ButtonType == ContextButton.Instant)
            {
                button.transform.localPosition = new UnityEngine.Vector3(button.transform.localPosition.x + this.mInstantButtonOffset, button.transform.localPosition.y, button.transform.localPosition.z);
            }
            else if (button.ButtonType == ContextButton.Alliance_Help)
            {
                button.transform.localPosition = new UnityEngine.Vector3(button.transform.localPosition.x + this.mHelpButtonOffset, button.transform.localPosition.y, button.transform.localPosition.z);
            }
        }

        private ContextMenuButton[] GetCurrentButtonsInSlotOrder()
        {
            // Four entries, one per hotkey, indexed by each button's slot, so slot values must run
            // 0 to 3. Inactive buttons are left out, and if two active buttons share a slot, the
            // later child wins.
            ContextMenuButton[] buttons = new ContextMenuButton[4];

            for (int i = 0; i < this.ContextButtonContainer.transform.childCount; i++)
            {
                ContextMenuButton button = this.ContextButtonContainer.transform.GetChild(i).GetComponent<ContextMenuButton>();
                if (button.isActiveAndEnabled)
                {
                    buttons[this.mButtonSlots[button.ButtonType]] = button;
                }
            }

            return buttons;
        }

        public void HideAlliances()
        {
            this.RemoveButton(ContextButton.Alliance);
        }

        public bool TriggerContextMenuFromKey(int action)
        {
            // Only respond to input when active
            if (this.gameObject.activeSelf)
            {
                ContextMenuButton[] btns = this.GetCurrentButtonsInSlotOrder();
                if (action == (int)Lib.Engine.Event.InputManager.GameInputAction.ContextMenuButton1)
                {
                    if (btns[0] != null)
                    {
                        return this.TriggerContextMenuButton(btns[0]);
                    }
                }
                else if (action == (int)Lib.Engine.Event.InputManager.GameInputAction.ContextMenuButton2)
                {
                    if (btns[1] != null)
                    {
                        // When slot 1 holds the Instant button, keys 2 and 3 both go to
                        // TriggerInstantOrHelpKey. That call prefers an active help button in slot
                        // 2.
                        if (btns[1].ButtonType == ContextButton.Instant)
                        {
                            return this.TriggerInstantOrHelpKey(btns[1], btns[2]);
                        }
                        else
                        {
                            return this.TriggerContextMenuButton(btns[1]);
                        }
                    }
                }
                else if (action == (int)Lib.Engine.Event.InputManager.GameInputAction.ContextMenuButton3)
                {
                    if (btns[2] != null)
                    {
                        if (btns[2].ButtonType == ContextButton.Alliance_Help)
                        {
                            return this.TriggerInstantOrHelpKey(btns[1], btns[2]);
                        }
                        else
                        {
                            return this.TriggerContextMenuButton(btns[2]);
                        }
                    }
                    else if (btns[1] != null && btns[1].ButtonType == ContextButton.Instant)
                    {
                        return this.TriggerInstantOrHelpKey(btns[1], btns[2]);
                    }
                }
                else if (action == (int)Lib.Engine.Event.InputManager.GameInputAction.ContextMenuButton4)
                {
                    if (btns[3] != null)
                    {
                        return this.TriggerContextMenuButton(btns[3]);
                    }
                }

                // If input is not related to buttons, then it might be for a containing info panel, relay the input event to the info panel
                if (this.InfoPanel != null && this.InfoPanel.VisibleChildren != null)
                {
                    foreach (var c in this.InfoPanel.VisibleChildren)
                    {
                        if (c != null && c.gameObject != null && c.gameObject.activeInHierarchy)
                        {
                            // If the panel deals with the input then return the result
                            if (c.TriggerContextMenuFromKey(action))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        private bool TriggerInstantOrHelpKey(ContextMenuButton instantBtn, ContextMenuButton helpBtn)
        {
            if (instantBtn == null)
            {
                return false;
            }

            // An active help button always takes priority over the instant button.
            if (helpBtn != null && helpBtn.gameObject != null && helpBtn.gameObject.activeInHierarchy)
            {
                return this.TriggerContextMenuButton(helpBtn);
            }
            else if (instantBtn != null && instantBtn.gameObject != null && instantBtn.gameObject.activeInHierarchy && !string.IsNullOrEmpty(this.mCurrentContextStr))
            {
                Lib.Engine.GameData.Context ccont = Lib.Engine.GameData.Context.Root.Exists(this.mCurrentContextStr) as Lib.Engine.GameData.Context;
                // The instant cost defaults to 1, so a missing "activeProcess.instCost" value
                // under the current target never fires. Only a cost of exactly 0 triggers Instant
                // from a key. A cost of 5 returns false.
                int instCost = 1;
                if (ccont != null && ccont.TryGetValue("activeProcess.instCost", out instCost) && instCost == 0)
                {
                    return this.TriggerContextMenuButton(instantBtn);
                }
            }

            return false;
        }


        private void OnButtonClick(UnityEngine.GameObject go)
        {
            // Mouse clicks go through the same ignore-list and enabled checks as hotkeys.
            this.TriggerContextMenuButton(go.GetComponent<ContextMenuButton>());
        }

        public void OnScanResult()
        {
            // Scan results are shown only while the scan panel is visible in the expandable panel.
            if (this.InfoPanel.IsPanelVisible(this.mPanels[ExtraInfo.ResScanPanel]))
            {
                (this.mPanels[ExtraInfo.ResScanPanel] as ContextMenuResScanPanel).DisplayResources(true);
            }
        }

        private void SendScriptSystemTrigger(ContextMenuButton button, ObjectController controller)
        {
            // Tells the mission system which button was used on which controller, when a base
            // control and its trigger system exist.
            if (RootView.Inst.BaseControl != null && RootView.Inst.BaseControl.ScriptTriggerSystem != null)
            {
                RootView.Inst.BaseControl.ScriptTriggerSystem.OnContextMenuClick(controller, button.ButtonType);
            }
        }

        /// <summary>
        /// Trigger one of the available context menu input options
        /// </summary>
        /// <param name="button"></param>
        private bool TriggerContextMenuButton(ContextMenuButton button)
        {
            // Check all required elements of the context menu buttons are valid
            if ((this.mIgnoreButtons != null && this.mIgnoreButtons.Contains(button.ButtonType)) || button.gameObject == null || !button.gameObject.activeInHierarchy)
            {
                //these buttons we ignore
                return false;
            }

            // Preform analytics events
            RootView.Inst.LogUIElementClickAnalyticsEvent(button.gameObject);

            // The controller is captured before the click because Hide clears
            // CurrentSelectedController. The mission trigger below still receives the clicked
            // target.
            ObjectController controller = this.CurrentSelectedController;
            // Info toggles the expandable panel and keeps the menu open as long as the panel is
            // open. It still falls through to the mission trigger and returns false.
            if (button.ButtonType == ContextButton.Info)
            {
                this.InfoPanel.Toggle();
                this.mKeepOpen = this.InfoPanel.IsOpen;
            }
            else if (button.IsEnabled)
            {
                UIEventController.onContextMenuClick(this.CurrentSelectedController, button.ButtonType);
                // Repair, Instant, Cancel, Alliance_Help, View_Blueprints and Escort leave the
                // menu open after the click. Every other enabled button hides it.
                if (button.ButtonType != ContextButton.Repair && 
                    button.ButtonType != ContextButton.Instant && 
                    button.ButtonType != ContextButton.Cancel && 
                    button.ButtonType != ContextButton.Alliance_Help && 
                    button.ButtonType != ContextButton.View_Blueprints && 
                    button.ButtonType != ContextButton.Escort)
                {
                    this.Hide();
                }

                // Associate script mission triggering with the context menu, relies on the controller only
                this.SendScriptSystemTrigger(button, controller);

                return true;
            }

            // Associate script mission triggering with the context menu, relies on the controller only
            this.SendScriptSystemTrigger(button, controller);

            return false;
        }

        private void HandleOnWarpGateClosed()
        {
            // Reacts only while an alien warp gate is shown, found by the ".type.tag" value under
            // the controller's context. The menu root's context is refreshed before the menu is
            // rebuilt.
            if (this.CurrentSelectedController != null && this.CurrentSelectedController is SectorWarpGateController && Lib.Engine.GameData.Context.Root.GetValueOrElse(this.CurrentSelectedController.FullContextStr + ".type.tag", string.Empty) == "AlienWarpGate")
            {
                this.Refresh();
                this.UpdateContextMenu();
            }
        }

        public void Refresh()
        {
            // Forces MenuRoot's context to update, so bound labels re-read the current target's
            // values.
            this.MenuRoot.ForceUpdateContext();
        }

        public void RegisterEmptySpaceNode(UnityEngine.GameObject obj)
        {
            // Only one node is tracked. A node being replaced is deactivated, and a remote warning
            // is logged.
            if (this.mEmptySpaceNode != null)
            {
                log.Remote("WARNING.ContextMenuController.RegisterEmptySpaceNode", "Empty space node is not null and a new one is being assigned");
                this.mEmptySpaceNode.SetActive(false);
            }

            this.mEmptySpaceNode = obj;

            // The new node becomes visible only when the menu is active and is an empty-space
            // menu.
            this.ShowEmptySpaceNode(this.isActiveAndEnabled && this.mIsEmptySpaceMenu);
        }

        public void UnlinkEmptySpaceNode(UnityEngine.GameObject obj)
        {
            // Unlinking only clears the reference when the object passed is the node registered
            // now. The node's active state is left as it is.
            if (this.mEmptySpaceNode == obj)
            {
                this.mEmptySpaceNode = null;
            }
        }

        private void ShowEmptySpaceNode(bool show)
        {
            if (this.mEmptySpaceNode != null)
            {
                // Does nothing while no node is registered.
                this.mEmptySpaceNode.SetActive(show);
            }
        }

        public void InitAdditionalElement<T>(object data) where T : ContextMenuAdditionalElement
        {
            for (int idx = 0; idx < this.m_AdditionalElements.Length; idx++)
            {
                ContextMenuAdditionalElement element = this.m_AdditionalElements[idx];
                // Matches by runtime type, so every element of type T or a subclass gets the same
                // data.
                if (element is T)
                {
                    element.Init(data);
                }
            }
        }
        #endregion

        #region Private Struct

        /// <summary>
        /// Serializable so m_ButtonOrders can be edited in the inspector. Order is the EmptyPool
        /// index and hotkey slot for Button.
        /// </summary>
        [System.Serializable]
        private struct ButtonOrder
        {
            public ContextButton Button;
            public int Order;
        }

        #endregion
    }
}
