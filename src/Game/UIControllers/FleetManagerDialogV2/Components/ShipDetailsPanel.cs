/*
 * Drives the fleet manager's ship detail panel. It tracks one selected ship, shows that ship's
 * hull layout as a paper doll, and enables the refit, scrap and fleet buttons from the ship's
 * fleet, its health and the ship factory's state. SetContext swaps the tracked ship, starts an
 * asynchronous layout load and recomputes the panel. UpdatePanel is the main place that decides
 * button states, and it runs again on repair events and ship factory state changes. The factory's
 * busy flag and build id are cached by UpdateShipFactoryState and read by UpdatePanel, so the
 * factory is registered before the first UpdatePanel.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.Audio;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Controllers.Fleet;
using Game.Entity;

using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Logging;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ShipFactoryDialog.InitData;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.HullSelector;
using Game.UIControllers.HullSelector.Components;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    // This class is based on UIControllers.TBar.Components.DetailsPanel.cs
    //You will notice that FleetManagerShipDetailsPanel.SetContext(..) is called twice in it's initialization.
    //                      Once by ControlLogic.SetActiveContext(..) and once by PlayerController.SetActiveContext(..)
    //The 1st call by Controllogic subscribes to context update events and performs an update
    //The 2nd call subscribes to registration/de-registration for control events
    public class ShipDetailsPanel : global::Game.UIControllers.TBar.Components.DetailsPanel
    {
        /// <summary>
        /// Class logger; UpdatePanel uses it when it reaches its fallback case.
        /// </summary>
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof( ShipDetailsPanel ));
        public GameObject mButtonGroup;
        public GameObject mRefitBreadcrumb;
        public MultiStateButton mRefitButton;
        public MultiStateButton mScrapButton;
        public MultiStateButton mFleetButton;
        public GameObject mInfo;
        public ContextPathComponent mFleetBind;
        public ContextPathComponent mFleetButtonBind;
        public UIWidget mPaperDollContainer;
        public GameObject mEquipItemPrefab;
        public TabContent mTabContent;
        public ContextPathComponent mRefitting;
        public ContextPathComponent mConstructing;
        /// <summary>
        /// Alpha given to the layout image of each paper doll that OnHullLoaded instantiates.
        /// </summary>
        public float mPaperDollLayoutImageAlpha = 0.45f;

        [SerializeField]
        private UIWidget mInfoButtonIcon;
        [SerializeField]
        private TabGroupManager m_StatTabManager;
        [SerializeField]
        private GameObject mLoadingIcon;
        [SerializeField]
        private MultiStateButton mFlipButton;
        [SerializeField]
        private GameObject mPeakSpendBanner;

        /// <summary>
        /// Set by UpdateShipFactoryState from the factory's state tag: true for any tag except
        /// "idle".
        /// </summary>
        protected bool mShipFactoryBusy   = false;
        /// <summary>
        /// Read from the factory's "constructingId" while its tag is "conship". UpdatePanel
        /// compares it with the shown ship to choose between the progress view and the buttons.
        /// </summary>
        protected string mCurrentBuildShipId;
        protected ModuleController mShipFactoryController;
        protected ModuleController mRepairYard;
        /// <summary>
        /// Id of the main base "EmptyHull" object. A fleet id equal to it skips the fleet-state
        /// check in UpdatePanel, and OnFleetClick passes it to RemoveShipFromFleet.
        /// </summary>
        protected string mEmptyHullId;
        /// <summary>
        /// The ship being shown, or null when the context is not a ship. Its OnRepaired event stays
        /// subscribed while it is shown.
        /// </summary>
        protected BaseShipController mBaseShipController;
        /// <summary>
        /// Instantiated layout of the shown ship. It is destroyed before a new one is loaded or
        /// added.
        /// </summary>
        protected GameObject mCurrentPaperDoll;
        /// <summary>
        /// HullSlotGroup of the current doll. Its OnInitComplete event triggers SetSlotContent and
        /// is removed again on destroy.
        /// </summary>
        protected HullSlotGroup mLoadingGroup;

        /// <summary>
        /// Hull object that opened the panel inside a hull selector. Refit clicks flag it, and
        /// fleet removal hides its fleet id.
        /// </summary>
        protected GameObject mTriggerObject;

        private const string FLEET_MANAGER_DIALOG = "dialog.fleetmanager.ship";

        public GameObject TriggerObject
        {
            get
            {
                return mTriggerObject;
            }
            set
            {
                mTriggerObject = value;
            }
        }

        /// <summary>
        /// Caches base objects, starts with every button off and the info panel hidden, then
        /// registers the ship factory before UpdatePanel so the busy flag is current for the first
        /// evaluation.
        /// </summary>
        protected virtual void Awake()
        {
            mRepairYard   = RootView.Inst.BaseControl.GetMainBaseObject( "RepairYard" ) as ModuleController;
            mEmptyHullId  = RootView.Inst.BaseControl.GetMainBaseObject( "EmptyHull" ).Id;

            ShowRefitButton( false );
            if ( null != mScrapButton )
            {
                mScrapButton.ButtonEnabled = false;
            }
            mFleetButton.ButtonEnabled = false;

            mInfo.SetActive( false );
            RegisterShipFactory();

            UpdatePanel();
        }

        /// <summary>
        /// mDisposing is set first, so any UpdatePanel triggered during teardown returns at once.
        /// The factory and slot group handlers are removed so those objects don't call back into
        /// the destroyed panel.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            mDisposing = true;
            if ( null != mShipFactoryController )
            {
                mShipFactoryController.OnContextMenuStateChange -= OnShipFactoryStateChange;
            }
            if ( null != mLoadingGroup )
            {
                mLoadingGroup.OnInitComplete -= SetSlotContent;
            }
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Work after base.SetContext happens only when the controller differs from the tracked
        /// ship. A repeated call with the same ship leaves the layout and the tab selection
        /// unchanged.
        /// </summary>
        public override void SetContext( BaseObjectController controller )
        {
            base.SetContext( controller );

            var health = 0;

            if ( mBaseShipController == null ||mBaseShipController != controller )
            {
                // The old ship's repair handler is removed before switching, so only the shown
                // ship can refresh the panel.
                if ( mBaseShipController != null )
                {
                    mBaseShipController.OnRepaired -= OnShipRepaired;
                }

                // A controller that is not a ship leaves the field null, and the rest of the setup
                // is skipped.
                mBaseShipController = controller as BaseShipController;

                if ( mBaseShipController != null )
                {
                    LoadPaperDoll( mBaseShipController );

                    mBaseShipController.OnRepaired += OnShipRepaired;

                    // The dialog's "health" value is the sum of the hull's type health and its
                    // armor health; for example, 400 and 100 give 500.
                    int shipHealth;
                    mBaseShipController.CurrentContext.TryGetValue( "type.health", out shipHealth );
                    health += shipHealth;

                    int armorHealth;
                    mBaseShipController.CurrentContext.TryGetValue( "armor_health", out armorHealth );
                    health += armorHealth;

                    // Written into the shared "dialog.fleetmanager.ship" context, where the
                    // dialog's bound widgets can read it.
                    Context tbarContext = Context.Root.Get( FLEET_MANAGER_DIALOG );
                    tbarContext[ "health" ] = health;

                    if ( !mRegistered )
                    {
                        RegisterControllerEvents();
                    }

                    // Resets and selects the default tab in tabgroup
                    if( null != m_StatTabManager)
                    {
                        m_StatTabManager.SelectDefaultTab();
                    }
                    // Needs to be at the bottom otherwise it overwrites selection state
                    UpdatePanel();
                }

            }
        }

        /// <summary>
        /// Destroys the previous layout at once, so the old ship's doll is never shown for the new
        /// one. It then shows the loading icon until OnHullLoaded runs and requests the flipped
        /// layout prefab named after the ship's "type.type" value.
        /// </summary>
        private void LoadPaperDoll( BaseShipController shipcont )
        {
            if( null != mCurrentPaperDoll )
            {
                NGUITools.Destroy( mCurrentPaperDoll );
                mCurrentPaperDoll = null;
            }

            //show the loading
            EnableLoadingIcon( true );

            string shipType;
            if ( shipcont.CurrentContext.TryGetValue( "type.type", out shipType ) )
            {
                // The layout loads asynchronously. OnHullLoaded gets the ship passed here and
                // drops the layout if another ship has been selected in the meantime.
                DataManager.Inst.Load<BaseShipController>( "GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + shipType + ".prefab", OnHullLoaded, shipcont );
            }
        }

        /// <summary>
        /// Instantiates the loaded layout under the container, sets the depths and hands slot setup
        /// to the HullSlotGroup. Slot content follows in SetSlotContent once the group raises
        /// OnInitComplete.
        /// </summary>
        protected virtual void OnHullLoaded( System.Object obj, BaseShipController ship )
        {
            if ( ship != mBaseShipController )
            {
                return;
            }
            // Any doll added while this load was pending is replaced.
            if( null != mCurrentPaperDoll )
            {
                NGUITools.Destroy( mCurrentPaperDoll );
            }
            var prefab = obj as GameObject;
            DebugUtils.Assert(obj != null, "OnHullLoaded: obj is null");
            
            GameObject go = NGUITools.AddChild( mPaperDollContainer.gameObject, prefab );
            // Puts the layout, the slot colors and the shine behind the menu button panel
            NGUITools.AdjustDepth( go, mPaperDollContainer.GetComponent<UIWidget>().depth );


            //sets the depth of InfoButtonIcon so it's on top of everything
            if(null != mInfoButtonIcon )
            {
                // Subtracting the icon's own depth from the next free depth moves the icon just
                // above the doll. For example, a doll whose next free depth is 21 and an icon at
                // depth 5 give an adjustment of 16, so the icon ends at 21.
                NGUITools.AdjustDepth( mInfoButtonIcon.gameObject, NGUITools.CalculateNextDepth( go ) - mInfoButtonIcon.depth );

            }

            mCurrentPaperDoll = go;

            mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();

            if( null != mLoadingGroup )
            {
                // reset flip button to
                mFlipButton.Selected = false;
                // The flip button's selection and look start over for every new doll, so
                // OnToggleView begins again from the hull slot state.
                mFlipButton.SetState( "normal" );


                if( null != mLoadingGroup.LayoutImage )
                {
                    mLoadingGroup.LayoutImage.alpha = mPaperDollLayoutImageAlpha;
                }
                    // Marks the group as a paper doll before InitPaperDollSlots runs.
                    mLoadingGroup.PaperDoll = true;

                // Next coming depth after this one - used to do shiny sweep of hull slot
                mLoadingGroup.NextAvailDepth = NGUITools.CalculateNextDepth( gameObject );

                //initialize the slot colors and positions from the A1 dimensions
                mLoadingGroup.InitPaperDollSlots( mBaseShipController, mEquipItemPrefab );

                // Removing before adding keeps a single subscription even when the same group is
                // set up again.
                mLoadingGroup.OnInitComplete -=  SetSlotContent;
                mLoadingGroup.OnInitComplete +=  SetSlotContent;
            }

            EnableLoadingIcon( false );
        }

        private void EnableLoadingIcon( bool enableLoading )
        {
            if( null != mLoadingIcon )
            {
                mLoadingIcon.SetActive( enableLoading );
            }
        }

        /// <summary>
        /// Runs when the group raises OnInitComplete: InitSlots first, then each paper doll slot is
        /// filled using the equip item prefab.
        /// </summary>
        private void SetSlotContent()
        {
            if( null != mLoadingGroup )
            {
                mLoadingGroup.InitSlots();
                mLoadingGroup.SetPaperDollsSlotsContent( mEquipItemPrefab );
            }
        }

        /// <summary>
        /// Subscribes only when the tracked ship is also the base class's current controller. After
        /// subscribing, it refreshes the panel at once.
        /// </summary>
        protected override void RegisterControllerEvents()
        {
            if ( mBaseShipController != null && mBaseShipController == mCurrentController )
            {
                mRegistered = true;
                // Remove before add so OnRepaired is never subscribed twice.
                mBaseShipController.OnRepaired -= OnShipRepaired;
                mBaseShipController.OnRepaired += OnShipRepaired;

                UpdatePanel();
            }
        }

        /// <summary>
        /// Clearing mRegistered lets the next SetContext subscribe again.
        /// </summary>
        protected override void DeregisterControllerEvent()
        {
            if ( mBaseShipController != null )
            {
                mRegistered = false;
                mBaseShipController.OnRepaired -= OnShipRepaired;
            }
        }

        private void ReloadFleetId( bool inFleet )
        {
            mFleetBind.RefreshContext();
        }

        /// <summary>
        /// Decides the visible state in this order: the progress view for a ship the factory is
        /// working on, then the restored button group, the fleet state, damage, the recycle flag
        /// and factory availability. With a "Fleet" value every branch sets all three buttons and
        /// returns. The closing lines are reached only when the ship has a context but an empty
        /// "Fleet" value; they log the fields and disable everything.
        /// </summary>
        protected virtual void UpdatePanel()
        {
            if( mDisposing )
            {
                return;
            }
            // Re-read when empty, so a value that was missing in Awake is tried again.
            if ( string.IsNullOrEmpty( mEmptyHullId ) )
            {
                mEmptyHullId  = RootView.Inst.BaseControl.GetMainBaseObject( "EmptyHull" ).Id;
            }

            string fleet = string.Empty;
            string fleetID = string.Empty;
            ProxyFleet proxyFleet = null;
            if ( mBaseShipController != null  && mBaseShipController.CurrentContext != null )
            {
                //try to show refit status
                if ( mShipFactoryBusy && mCurrentBuildShipId == mBaseShipController.Id && mButtonGroup != null )
                {
                    mButtonGroup.SetActive( false );
                    if ( mBaseShipController.IsConstructing )
                    {
                        if ( mConstructing != null )
                        {
                            mConstructing.Path = "/" + mShipFactoryController.FullContextStr;
                            mConstructing.gameObject.SetActive( true );
                        }
                    }
                    else
                    {
                        mRefitting.Path = "/" + mShipFactoryController.FullContextStr;
                        mRefitting.gameObject.SetActive( true );
                    }
                    return; // early out
                }

                // If this is NOT refit then we need to turn the button group back on
                if ( null != mButtonGroup && !mButtonGroup.activeSelf )
                {
                    if( mConstructing != null )
                    {
                        mConstructing.gameObject.SetActive( false );
                    }

                    mRefitting.gameObject.SetActive( false );

                    mButtonGroup.SetActive( true );
                }

                //try to disable refit button
                fleet = mBaseShipController.CurrentContext.GetRawValue( "Fleet" ) as string;
                if ( !string.IsNullOrEmpty(fleet) )
                {
                    // The fleet id is the last dot-separated segment; for example, "a.b.c" gives
                    // "c".
                    string[] fleetSplit = fleet.Split('.');

                    fleetID = fleetSplit[fleetSplit.Length - 1];
                    //if Ship is in etiher Scrap Yard or Ship Factory or Ship Storage disable the buttons
                    if ( !string.IsNullOrEmpty(fleetID) && !string.IsNullOrEmpty(mEmptyHullId) && fleetID != mEmptyHullId )
                    {
                        proxyFleet = FleetManager.Inst.GetFleetFromBaseId( fleetID );

                        // Disable buttons if out of combat
                        if (proxyFleet != null)
                        {
                            string state = proxyFleet.GetSimpleState();
                            // In any of these four fleet states, scrap and fleet are disabled and
                            // refit is hidden.
                            if (state == "battle" || state == "destroyed"  || state == "normal" || state == "repairing")
                            {
                                mScrapButton.ButtonEnabled = false;
                                mFleetButton.ButtonEnabled = false;
                                ShowRefitButton( false );
                                return;
                            }

                        }
                    }

                    //enable Scrap and Refit buttons and return if ship is damaged
                    float health;
                    // A ship whose health is below 1 can still use the fleet button but can't be
                    // scrapped or refitted.
                    if ( mBaseShipController.CurrentContext.TryGetValue( "health", out health ) && health < 1 )
                    {
                        mScrapButton.ButtonEnabled = false;
                        mFleetButton.ButtonEnabled = true;
                        ShowRefitButton( false );
                        return;
                    }

                    // Scrapping is allowed unless "type.noRecycle" is nonzero; a missing key
                    // counts as 0.
                    mScrapButton.ButtonEnabled = ( mBaseShipController.CurrentContext.GetValueOrElse( "type.noRecycle", 0 ) == 0 );
                    mFleetButton.ButtonEnabled = true;

                    //reenable refit button but only if there isn't another dock building or refitting ship
                    if( mShipFactoryController != null )
                    {
                        // Refit stays hidden in three cases: the factory is busy and the ship's
                        // IsMassOk holds, the factory is in "repair", or the factory's health is
                        // below 1. Without a factory, only the first test applies.
                        if( ( mShipFactoryBusy && mBaseShipController.IsMassOk )
                            || mShipFactoryController.GetCurrentStateTag() == "repair"
                            || mShipFactoryController.Health < 1)
                        {
                            ShowRefitButton( false );
                        }
                        else
                        {
                            ShowRefitButton( true );
                        }
                    }
                    else
                    {
                        if ( mShipFactoryBusy && mBaseShipController.IsMassOk )
                        {
                            ShowRefitButton( false );
                        }
                        else
                        {
                            ShowRefitButton( true );
                        }
                    }

                    return;
                }
            }
            else // just to kill txt
            {
                mScrapButton.ButtonEnabled = false;
                mFleetButton.ButtonEnabled = false;
                ShowRefitButton( false );
                return;
            }

            // Empty values are logged as "true", so the log shows which fields were unset.
            log.Info("Hull.cs state not set issue with - BaseShipController:", mBaseShipController == null
                    , " fleet:", string.IsNullOrEmpty(fleet) ? "true" : fleet
                    , " Fleet Id:", string.IsNullOrEmpty(fleetID) ? "true" : fleetID
                    , " EmptyHullId", string.IsNullOrEmpty(mEmptyHullId) ? "true" : mEmptyHullId
                    , " proxyFleet:", proxyFleet == null);
            mScrapButton.ButtonEnabled = false;
            mFleetButton.ButtonEnabled = false;
            ShowRefitButton( false );
        }


        protected void RegisterShipFactory()
        {
            // Looks up the main base "ShipFactory" and caches its state at once, so
            // mShipFactoryBusy is valid before the first UpdatePanel.
            mShipFactoryController = RootView.Inst.BaseControl.GetMainBaseObject( "ShipFactory" ) as ModuleController;

            //make sure we don't register multiple times
            mShipFactoryController.OnContextMenuStateChange -= OnShipFactoryStateChange;
            mShipFactoryController.OnContextMenuStateChange += OnShipFactoryStateChange;

            UpdateShipFactoryState();
        }

        // Update the panel when BaseDamageConroller.HandleRepair is run
        private void OnShipRepaired()
        {
            // Only an active panel refreshes. A hidden one is recomputed on its next SetContext
            // with a new ship or on registration.
            if( gameObject.activeInHierarchy )
            {
                UpdatePanel();
            }
        }

        /// <summary>
        /// Refreshes the panel when the factory becomes idle, or when it was already busy and the
        /// shown ship's IsMassOk is false. A factory that has only just turned busy triggers no
        /// refresh; only the refit hiding in UpdateShipFactoryState applies then.
        /// </summary>
        private void OnShipFactoryStateChange()
        {
            bool factoryBusyPrev = mShipFactoryBusy;
            UpdateShipFactoryState();
            if ( !mShipFactoryBusy || ( factoryBusyPrev && mBaseShipController != null && !mBaseShipController.IsMassOk ) )
            {
                UpdatePanel();
            }

        }

        private void UpdateShipFactoryState()
        {
            // For busy tags other than "conship", mCurrentBuildShipId keeps the value it had.
            string currentTag = mShipFactoryController.GetCurrentStateTag();
            if( currentTag == "idle")
            {
                mShipFactoryBusy     = false;
                mCurrentBuildShipId  = null;
            }
            else
            {
                mShipFactoryBusy = true;
                if ( currentTag == "conship" )
                {
                    if ( !mShipFactoryController.CurrentContext.TryGetValue( "constructingId", out mCurrentBuildShipId ) )
                    {
                        mCurrentBuildShipId = null;
                    }
                }
                if ( mBaseShipController == null || mBaseShipController.IsMassOk || currentTag == "repair" || mShipFactoryController.Health < 1 )// Don't refit if we are repairing or operating within refit or damaged
                {
                    ShowRefitButton( false );
                }
            }
        }

        /// <summary>
        /// Works only in base or meta view. The refit button is hidden while the click is handled
        /// and shown again at the end. Inside a hull selector the triggering Hull is flagged
        /// QuedForRefit. The fleet tab is selected and the ship tab disabled. The refit dialog
        /// opens only when the factory is powered; otherwise the factory's unpowered-module dialog
        /// is spawned.
        /// </summary>
        public void OnRefitClick()
        {
            //check IView State (this also ensures the button doesn't work if the ShipManager is opened in space or class view
            if( RootView.Inst.CurrentView is BaseView
             || RootView.Inst.CurrentView is MetaView )
            {
                ShowRefitButton( false );
                
                if ((mParentDialog as HullSelectorController) != null && mTriggerObject != null)
                {
                    Hull H = mTriggerObject.GetComponent<Hull>();
                    H.QuedForRefit = true;
                }

                if(mTabContent != null)
                {
                    mTabContent.mTab.mTabGroupManager.SelectTabByString("fleet");
                    // Don't know if the disabled thingy will have an effect on the mobile layout
                    mTabContent.mTab.mTabGroupManager.EnableTab("ship", false);
                }

                if ( mShipFactoryController.IsPowered )
                {
                    UIManager.Inst.QueueDialog(new RefitShipInitData(mBaseShipController));
                }
                else
                {
                    RootView.Inst.SpawnModuleUnpoweredDialog( mShipFactoryController.FullContextStr, true );
                }
                ShowRefitButton( true );
            }
        }

        public void OnScrapClick()
        {
            // Uses the base class's current controller id. Whether scrapping is allowed is decided
            // only by UpdatePanel enabling the button.
            if ( mCurrentController != null )
            {
                RootView.Inst.BaseComms.RecycleRequest( mCurrentController.Id );
            }
        }

        /// <summary>
        /// Does nothing unless a ship is shown and the fleet button is enabled. A ship in a fleet
        /// is removed from it; a ship outside a fleet is added to one through the parent hull
        /// selector.
        /// </summary>
        public virtual void OnFleetClick()
        {
            if ( mBaseShipController != null && mFleetButton.ButtonEnabled )
            {
                if ( mBaseShipController.IsInFleet && mBaseShipController.CurrentContext != null)
                {
                    string fleet = mBaseShipController.CurrentContext.GetRawValue( "Fleet" ) as string;
                    if ( !string.IsNullOrEmpty(fleet) )
                    {
                        string[] fleetSplit = fleet.Split('.');
        
                        DebugUtils.Assert(RootView.Inst.CurrentController != null, "Current Controller is Null");
                        if ( RootView.Inst.BaseControl != null )
                        {
                            // The fleet controller is found by the same last-segment id that
                            // UpdatePanel parses.
                            BaseFleetController fleetCont = RootView.Inst.BaseControl.FindObj(fleetSplit[fleetSplit.Length - 1]) as BaseFleetController;

                            if ( fleetCont != null )
                            {
                                Dictionary<int, BaseShipController> shipList = fleetCont.getFleetShips();

                                foreach ( KeyValuePair<int, BaseShipController> kvp in shipList )
                                {
                                    DebugUtils.Assert(kvp.Value != null, "kvp.Value is Null");
                                    if( kvp.Value != null && kvp.Value.Id == mBaseShipController.Id )
                                    {
                                        // The dictionary key is the ship's slot in the fleet and
                                        // is passed as a string, together with the repair yard id
                                        // and the empty hull id.
                                        fleetCont.RemoveShipFromFleet( mRepairYard.Id, fleetCont.Id, kvp.Key.ToString(), mEmptyHullId );

                                        // The ship is marked as outside any fleet at once, so the
                                        // UI doesn't wait for the fleet controller.
                                        mBaseShipController.SetInFleet( BaseShipController.NO_FLEET );

                                        //not in fleet anymore so remove ship from fleet id
                                        ClientSettingsManager.Inst.AddHull( mBaseShipController.Id );

                                        if( ( mParentDialog as HullSelectorController ) != null
                                            && mTriggerObject != null )
                                        {
                                            Hull H = mTriggerObject.GetComponent<Hull>();
                                            H.mFleetID.SetActive( false );
                                            if( mFleetBind     != null )
                                            {
                                                mFleetBind.gameObject.SetActive( false );
                                            }
                                            if( mFleetButtonBind != null )
                                            {
                                                mFleetButtonBind.RefreshContext();
                                            }
                                        }
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    DebugUtils.Assert( mParentDialog != null, "mParentDialog is Null" );

                    if ( mParentDialog != null && mParentDialog as HullSelectorController != null )
                    {
                        DebugUtils.Assert( mBaseShipController != null, "Base Ship Controller is Null" );
                        DebugUtils.Assert( mRepairYard != null, "mRepairYard is Null" );

                        if ( mBaseShipController != null && mRepairYard != null )
                        {
                            //put the ship in a fleet so remove from the ship list in client settings
                            ClientSettingsManager.Inst.RemoveHull( mBaseShipController.Id );

                            ( mParentDialog as HullSelectorController ).AddShipToFleet( mRepairYard.Id, mBaseShipController );

                            // The add sound plays only after the parent dialog was asked to add
                            // the ship.
                            AudioEngine.Inst.Play( AudioEngine.Inst.GetSoundFromBankName( "uifleetshipadd", null ) );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when no ship is shown or the ship has no context, even if its fleet flag
        /// is set.
        /// </summary>
        public bool CurrentShipInFleet()
        {
            if ( mBaseShipController != null && mBaseShipController.IsInFleet && mBaseShipController.CurrentContext != null )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when there is no refit button. The peak spend banner follows the button's
        /// enabled state, and the breadcrumb is hidden in both cases.
        /// </summary>
        protected void ShowRefitButton( bool isVisible )
        {
            if ( null != mRefitButton )
            {
                mRefitButton.ButtonEnabled = isVisible;
                if ( null != mRefitBreadcrumb )
                {
                    mRefitBreadcrumb.SetActive(false);
                }

                if ( null != mPeakSpendBanner )
                {
                    mPeakSpendBanner.SetActive( isVisible );
                }
            }
        }

        public void OnRefitAccelClick()
        {
            // Sends the factory's current state tag as the process to speed up.
            RootView.Inst.BaseComms.AccelProcess( mShipFactoryController.Id, mShipFactoryController.GetCurrentStateTag() );
        }

        public void OnCancelRefitClick()
        {
            // Cancels the process named by the factory's current state tag.
            RootView.Inst.OnCancelProcess( mShipFactoryController, mShipFactoryController.GetCurrentStateTag() );
        }

        /// <summary>
        /// Switches only when the doll has internal slots; otherwise the view stays as it is.
        /// </summary>
        public void OnBonusTabClick()
        {
            // Switch between the first info page and the internals slot page
            if(  null != mLoadingGroup
              && 0 != mLoadingGroup.InternalSlotSCount
              )
            {
                mLoadingGroup.OnDisplayInternalSlots( false );
            }
        }

        public void OnStatsTabClick()
        {
            if( null != mLoadingGroup )
            {
                mLoadingGroup.OnDisplayHullSlots( false );
            }
        }

        /// <summary>
        /// A selected flip button gets the "alternate" look and shows the internal slots; otherwise
        /// it gets "normal" and shows the hull slots.
        /// </summary>
        public void OnToggleView()
        {
            if( null != mFlipButton )
            {
                if( mFlipButton.Selected )
                {
                    mFlipButton.SetState( "alternate" );
                    OnBonusTabClick();

                }
                else
                {
                    mFlipButton.SetState( "normal" );
                    OnStatsTabClick();
                }
            }
        }

        /// <summary>
        /// This function is called on the "I" button on each ship image, this will open a ShipUpgrade dialog if recipe is available
        /// </summary>
        public void OnUpgradeClick()
        {
            GameEventManager.Inst.SpawnShipUpgradePopupDialog( mBaseShipController );
        }
    }
}
