namespace Game.UIControllers.ShipFactoryDialog
{
    using System.Collections.Generic;

    using Controllers;
    using Controllers.Base;
    using Common.GetResourcesComponent;
    using TBar.Components;
    using Entity;
    using Lib.Core.Utils;
    using Lib.Engine.Components;
    using Lib.Engine.Event;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement;
    using UnityEngine;

    using Lib.Core.Process;
    using Lib.Core.Logging;

    using Common.MultiStateButton;

    using global::Game.UIControllers.ShipFactoryDialog.InitData;

    // this controller is used for the ship build / refit dialog
    // data contexts for the dialog are stored within the ship controller and bound to the dialog
    // when new information arrives to the appropriate context will be updated

    public class ShipFactoryDialogController : DialogController,
        IPropertyInitialisableDialog<RefitShipInitData>,
        IPropertyInitialisableDialog<EditNewShipInitData>
    {
        protected static Logger log = Log.GetLoggerForClass(typeof(ShipFactoryDialogController));

        [SerializeField]
        private DoubleiController mDoubleIController; // used for equipment and component selection

        [SerializeField]
        protected ContextPathComponent mBuildShipPathComponent; // contextpath of build object

        [SerializeField]
        protected UILabel mBuildRefitLabel; // button label for build / refit

        [SerializeField]
        protected GetResourcesComponent mGetResourcesComponent;

        [SerializeField]
        protected MultiStateButton[] mBuildButtons;

        [SerializeField]
        protected ContextBindDispatchComponent mChangedListener;

        [SerializeField]
        protected GameObject mLoadingIcon;

        [SerializeField]
        protected GameObject mHullSelectorButtonObject;

        [SerializeField]
        protected ContextMassProgressBar mMassProgressBar;

        [SerializeField]
        private GameObject m_PCBackButton;

        protected EditHullController mEditHullController;

        protected string mPrefabURL; // URL for the Slot Prefab

        protected bool mAfterBuyResources = false;
        protected bool mRefit;

        protected bool mDeleteController = true;

        protected string mPendingControllerIdOrType = string.Empty;

        protected EditHullController EditHull // Edit hull controller
        {
            get
            {
                return mEditHullController;
            }
            set
            {
                // The disposal handler is moved from the old controller to the new one, so only
                // the current edit hull can close the dialog.
                if( mEditHullController != null )
                {
                    mEditHullController.OnDisposed -= OnEditHullDisposed;
                }
                mEditHullController = value;
                if( mEditHullController != null )
                {
                    mEditHullController.OnDisposed += OnEditHullDisposed;
                }
            }
        }

        void RegisterToBaseController()
        {
            // Unregistering first keeps repeated registration from adding the handler twice.
            UnregisterFromBaseController();
            BaseController baseController = Singleton<RootView>.Inst.BaseControl;
            if (baseController.IsAlive())
            {
                baseController.OnBulkPurchaseAccept += OnBulkPurchaseAccepted;
            }
        }

        void UnregisterFromBaseController()
        {
            BaseController baseController = Singleton<RootView>.Inst.BaseControl;
            if (baseController.IsAlive())
            {
                baseController.OnBulkPurchaseAccept -= OnBulkPurchaseAccepted;
            }
        }

        void RegisterToRootView()
        {
            UnregisterFromRootView();
            Singleton<RootView>.Inst.OnBaseCombatStateChanged += ResponseOnBaseCombatStateChanged;
        }

        void UnregisterFromRootView()
        {
            Singleton<RootView>.Inst.OnBaseCombatStateChanged -= ResponseOnBaseCombatStateChanged;
        }

        void ResponseOnBaseCombatStateChanged(bool baseInCombat)
        {
            if (baseInCombat)
            {
                CloseAll();
            }
        }

        protected override void Awake()
        {
            if (Singleton<RootView>.Inst.BaseInCombat)
            {
                CloseAll();
            }
            else 
            {
                if (!IsDisposed)
                {
                    // isRefit is reset only when no ShipFactory dialog context exists yet, so an
                    // open factory keeps its flag.
                    var dialogContext = Context.Root.Exists("dialog.ShipFactory") as Context; //Only set if user is not in the Ship Factory already
                    if (dialogContext == null) 
                        Context.Root["dialog.ShipFactory.isRefit"]=0;  
                }

                mGetResourcesComponent.Callback = Call<BaseController>.Make(new Delegate<BaseController>(SendPurchaseResourcesCommand));

                mChangedListener.OnBindUpdate += OnLayoutChanged;

                // A short double-action wait allows faster drag drops; it is set back to 0 when
                // the dialog is destroyed.
                Singleton<InputManager>.Inst.WaitTimeForDoubleAction = 0.1f; //allow faster drops

                RegisterToBaseController();
                RegisterToRootView();

                base.Awake();
            }
        }

        public void SetBackButtonEnabled(bool enabled)
        {
            if (m_PCBackButton != null)
                m_PCBackButton.SetActive(enabled);
        }

        protected void OnLayoutChanged(Context context)
        {
            int changed;

            // determing whether or not BUILD/REFIT should be able to be pressed based
            // on whether or not there are unsaved changes
            if (EditHull != null && 
                EditHull.CurrentContext != null &&
                EditHull.CurrentContext.TryGetValue<int>("changed", out changed)) 
            {
                // simply disable it for now
                for (int i = 0; i < mBuildButtons.Length; i++)
                {
                    // Build buttons are enabled only while the edit hull reports changes (changed
                    // == 1).
                    mBuildButtons[i].ButtonEnabled = changed == 1;
                }
            }
        }

        /// <summary>
        /// Enables loading icon, and makes the double i controller/this controller not interactive
        /// </summary>
        /// <param name="enableLoading"></param>
        protected virtual void EnableLoadingIcon(bool enableLoading)
        {
            if (mLoadingIcon != null)
            {
                mLoadingIcon.SetActive(enableLoading);
            }

            mDoubleIController.gameObject.SetActive(!enableLoading);
        }

        /// <summary>
        /// Initialises this dialog initialiser using refit ship init data
        /// </summary>
        public void InitDialog( RefitShipInitData data )
        {
            LoadDialogFromShipId(data.ShipId);
        }

        /// <summary>
        /// Initialises this dialog initialiser using a new ship type
        /// </summary>
        public void InitDialog( EditNewShipInitData data )
        {
            LoadDialogFromShipType(data.ShipType);
        }

        /// <summary>
        /// Loads the dialog with a specified type of ship for new construction
        /// </summary>
        /// <param name="type"></param>
        public void LoadDialogFromShipType(string type)
        {
            LoadDialogFromIdOrType( type, false );
        }

        /// <summary>
        /// Loads the dialog with a specified object id for refitting
        /// </summary>
        /// <param name="id"></param>
        public void LoadDialogFromShipId(string id)
        {
            LoadDialogFromIdOrType(id, true);
        }

        private void LoadDialogFromIdOrType( string idOrType, bool isRefit )
        {
            log.Info("Loading ship factory for id/type '", idOrType, "' for ", ( isRefit ? "Refit" : "Construct" ) );
            // Only one edit hull can be pending; a second request while one is loading is ignored.
            if (!string.IsNullOrEmpty(mPendingControllerIdOrType))
            {
                log.Info( "Trying to load a second controller : ", idOrType, ". Already loading ", mPendingControllerIdOrType );
                return;
            }

            // store refit flag in the dialog context
            Context ctxt = Context.Root.Get("dialog.ShipFactory");
            ctxt["isRefit"] = isRefit ? 1 : 0;

            // Setting null detaches the disposal handler from any previous edit hull before a new
            // one is requested.
            EditHull = null;

            // this could be async based on data. lets not open it instantly
            // so we can show animations and what not before it is finished?
            EnableLoadingIcon( true );
            // The handler must be registered before the refit or edit request is sent, in case the
            // new edit hull arrives during the call.
            RegisterToOnNewEditHull();
            mPendingControllerIdOrType = idOrType;
            mRefit = isRefit;
            ShipFactoryController controller = Singleton<RootView>.Inst.BaseControl.ShipFactory;
            if (isRefit)
            {
                var shipController = Singleton<RootView>.Inst.BaseControl.FindObj<BaseShipController>(idOrType);
                if (shipController != null)
                {
                    shipController.RefitHull(controller.Id, shipController.Id);
                }
                else
                {
                    log.Remote("ERROR.ShipFactoryDialogController.LoadDialogFromIdOrType", "Unable to find refit ship to edit");
                    // The pending id has already been stored, so closing here also ends any
                    // further loading for this dialog.
                    Close();
                    return;
                }
            }
            else
            {
                controller.EditNewHull(idOrType);
            }

            //hide the hull selector button for a refit, it stays visible for a build new, but it is disabled.
            if (mHullSelectorButtonObject != null)
            {
                NGUITools.SetActive( mHullSelectorButtonObject, !isRefit );
            }
        }

        private void OnEditHullDisposed()
        {
            Close();
        }

        private void RegisterToOnNewEditHull()
        {
            UnregisterFromOnNewEditHull();
            Singleton<RootView>.Inst.BaseControl.OnNewEditHull += OnNewEditHull;
        }

        private void UnregisterFromOnNewEditHull()
        {
            Singleton<RootView>.Inst.BaseControl.OnNewEditHull -= OnNewEditHull;
        }

        protected virtual void LoadEditHullDetails(EditHullController controller)
        {
            if (mDoubleIController != null)
            {
                mDoubleIController.Init();
            }
        }

        protected virtual void LoadSlotGroup(string prefabUrl, EditHullController controller)
        {
            if (mDoubleIController != null)
            {
                mDoubleIController.LoadSlotGroup(mPrefabURL, controller);
            }
        }

        /// <summary>
        /// Called when we get a new object added to our base.  We want to
        /// hijack the object that gets added and use that as our edit hull base
        /// </summary>
        /// <param name="objId"></param>
        private void OnNewEditHull(string objId)
        {
            var objCtrlr = Singleton<RootView>.Inst.BaseControl.FindObj(objId);

            DebugUtils.Assert(objCtrlr != null, "Can't find object with id ", objId);

            EditHullController editHull = objCtrlr as EditHullController;
            if (editHull != null)
            {
                // swap the context in with the edit hull to the detail dialog
                string constructedFrom = string.Empty;
                if (objCtrlr.CurrentContext != null && objCtrlr.CurrentContext.TryGetValue<string>("_inherits.Id", out constructedFrom) &&
                    !string.IsNullOrEmpty(constructedFrom))
                {
                    // The new object is accepted if it was built from the pending ship id (refit)
                    // or has the pending hull type (new build); other new objects are ignored.
                    if (constructedFrom == mPendingControllerIdOrType || objCtrlr.CurrentContext.GetValueOrElse("_inherits.type.type", string.Empty) == mPendingControllerIdOrType)
                    {
                        UnregisterFromOnNewEditHull();
                        mPendingControllerIdOrType = string.Empty;
                        EnableLoadingIcon(false);
                        if( mBuildRefitLabel != null )
                        {
                            mBuildRefitLabel.text = ( mRefit ? Context.Root.Process("[/s.refit_ship]") : Context.Root.Process("[/s.build_ship]") );
                        }
                        LoadEditHullDetails(editHull);
                        // EditHull is assigned only after the details are loaded, and from then on
                        // its disposal closes this dialog.
                        EditHull = editHull;

                        DebugUtils.Assert(objCtrlr.CurrentContext != null, "CurrentContext is Null.  Dialog is loading too early");

                        string hullType;

                        // kind of violates abstraction, but i don't know how to show things from ships hull layouts using
                        // only the data region from the objects.xml

                        if (objCtrlr.CurrentContext != null && objCtrlr.CurrentContext.TryGetValue<string>("type.type", out hullType) &&
                            !string.IsNullOrEmpty(hullType))
                        {
                            // The slot layout prefab is chosen by hull type, so every hull type
                            // needs a matching prefab under this path.
                            mPrefabURL = "GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + hullType + ".prefab";
                            LoadSlotGroup(mPrefabURL, editHull);

                            // maybe need to bind to something like the dialog type here?
                            mBuildShipPathComponent.Path = objCtrlr.FullContextStr;

                            // fill in left hand column from the ship equipment type list
                            CreateItems();
                            SetTabs(editHull);

                            // store refit flag in the context
                            objCtrlr.CurrentContext[ "isRefit" ] = ( mRefit ? 1 : 0 );
                        }

                        //Create the fill bar for the ships to show a fill quantity
                        if (mMassProgressBar != null)
                        {
                            mMassProgressBar.InitMassBar();
                        }
                    }
                    else
                    {
                        log.Error( "Edit Hull ID (", constructedFrom, ") didn't match pending ID (", mPendingControllerIdOrType, ")" );
                    }
                }
                else 
                {
                    log.Error( "Edit Hull didn't have a prototype tag (_inherits.id)" );
                }
            }
        }

        /// <summary>
        /// Create the DoubleI list of equipment
        /// </summary>
        public virtual void CreateItems()
        {
            string category;
            // A null category is passed when no edit hull or equip category is available.
            if (EditHull == null || !EditHull.CurrentContext.TryGetValue("type.equipCategory", out category))
            {
                category = null;
            }

            if (mDoubleIController!=null)
            {
                mDoubleIController.CreateItems(Singleton<RootView>.Inst.ShipEquipmentTypeList(), category);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                UnregisterFromOnNewEditHull();
            }
            Context.Root.ClearData("dialog.ShipFactory");
            mChangedListener.OnBindUpdate -= OnLayoutChanged;
            // The edit hull is cancelled unless a build or an accepted resource purchase has
            // cleared mDeleteController.
            if(mDeleteController)
            {
                CancelHullController();
            }
            // A temporary edit hull that never became a real ship is disposed; an existing ship is
            // left alive.
            if (EditHull.IsAlive() && !EditHull.IsAvailableShip)
            {
                EditHull.Dispose();
            }
            EditHull = null;
            Singleton<InputManager>.Inst.WaitTimeForDoubleAction = 0f;

            // if there is pending jobs, they should still finish, but there is no longer 
            // a dialog controller or edit hull that it can be hooked up to
            UnregisterFromBaseController();
            UnregisterFromRootView();
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Needs to populate the tabs with the correct categories.  This will be called from creating dialog as
        /// well as when changing hulls
        /// </summary>
        /// <param name="shipController"></param>
        public void SetTabs( BaseShipController shipController)
        {
            // tell the double-i to display the correct tabs
            List<TBarHelper.SLOT_TYPE> slotType = shipController.GetSlotTypes();
            // Each slot type maps to one tab filter in the same order, so duplicate slot types
            // give duplicate filters.
            TBarHelper.CATEGORY_FILTERS[] filters = new TBarHelper.CATEGORY_FILTERS[slotType.Count];
            for (int i = 0; i < slotType.Count; ++i)
            {
                filters[i] = TabGroupFromSlotType(slotType[i]);
            }
            if (mDoubleIController != null)
            {
                mDoubleIController.FilterTabs(filters, false);
            }
        }

        protected TBarHelper.CATEGORY_FILTERS TabGroupFromSlotType(TBarHelper.SLOT_TYPE type)
        {
            switch (type)
            {
                case TBarHelper.SLOT_TYPE.AM:
                {
                    return TBarHelper.CATEGORY_FILTERS.Armor;
                }
                case TBarHelper.SLOT_TYPE.HI:
                {
                    return TBarHelper.CATEGORY_FILTERS.Shields;
                }
                case TBarHelper.SLOT_TYPE.SP:
                {
                    return TBarHelper.CATEGORY_FILTERS.Special;
                }
                case TBarHelper.SLOT_TYPE.HA:
                {
                    return TBarHelper.CATEGORY_FILTERS.Hanger;
                }
                case TBarHelper.SLOT_TYPE.EX:
                {
                    return TBarHelper.CATEGORY_FILTERS.Resistance;
                }
                case TBarHelper.SLOT_TYPE.MG:
                {
                    return TBarHelper.CATEGORY_FILTERS.Mega;
                }
                // Any slot type without its own case, including weapon slots, maps to the Weapons
                // tab.
                default: // Weapons
                {
                    return TBarHelper.CATEGORY_FILTERS.Weapons;
                }
            }
        }
       
        public void OnHullSelectorPressed()
        {
            GameEventManager.Inst.SpawnShipFactoryHullSelector(false);
        }

        public void OnBuildPressed()
        {
            // Cleared before building so the destroy path does not cancel the hull that is being
            // built.
            mDeleteController = false;
            EditHull.BuildShip( false );

            if( mRefit )
            {
                DialogPackage selPackage = UIManager.Inst.GetDialogPackageWithTag( "Hull Selector" );

                if( selPackage != null && selPackage.IsOpen )
                {
                    global::Game.UIControllers.HullSelector.HullSelectorController hsc = selPackage.Dialog as global::Game.UIControllers.HullSelector.HullSelectorController;
                    if( hsc != null )
                        hsc.ShipRefit( true );
                }
            }

            UIManager.Inst.CloseAll();
        }

        public void OnInstantPressed()
        {
            if (IsDisposed || EditHull == null || EditHull.IsDisposed)
            {
                log.Error("OnInstantPressed: EditHull is null or has been disposed.");
                return;
            }
                        
            int cost = EditHull.CurrentContext.GetValueOrElse("cost.Coins.cost", 0);
            // A positive coin cost must be confirmed first; a cost of zero or less builds
            // instantly at once.
            if (cost > 0)
            {
                if (cost > 0)
                {
                    UIManager.Inst.QueueDialog(new global::Game.UIControllers.SpendConfirmation.InitData.SpendConfirmInitData(cost, Call.Make(OnInstantConfirmed), gameObject, "constructship_instant"));
                }
            }
            else
            {
                mDeleteController = false;
                EditHull.BuildShip( true );
                if( mRefit )
                {
                    DialogPackage selPackage = UIManager.Inst.GetDialogPackageWithTag( "Hull Selector" );

                    if (selPackage != null && !selPackage.IsDisposed && selPackage.IsOpen && 
                        selPackage.Dialog != null && selPackage.Dialog is global::Game.UIControllers.HullSelector.HullSelectorController)
                    {
                        global::Game.UIControllers.HullSelector.HullSelectorController hsc = (global::Game.UIControllers.HullSelector.HullSelectorController)selPackage.Dialog;
                        if (hsc != null)
                            hsc.ShipRefitInstant();
                    }
                }

                UIManager.Inst.CloseAll();
            }
        }

        private void OnInstantConfirmed()
        {
            mDeleteController = false;
            EditHull.BuildShip(true);
            if (mRefit)
            {
                DialogPackage selPackage = UIManager.Inst.GetDialogPackageWithTag("Hull Selector");

                if (selPackage != null && selPackage.IsOpen)
                {
                    global::Game.UIControllers.HullSelector.HullSelectorController hsc = selPackage.Dialog as global::Game.UIControllers.HullSelector.HullSelectorController;
                    if (hsc != null)
                        hsc.ShipRefitInstant();
                }
            }
            UIManager.Inst.CloseAll();
        }

        public void OnBackPressed()
        {
            mAfterBuyResources = false;

            mDeleteController = true;
            Close();
        }

        public void OnClosePressed()
        {
            mDeleteController = true;
            CloseAll();
        }

        public override void Close()
        {
            // After a resource purchase was started, closing closes every dialog, not just this
            // one.
            if (mAfterBuyResources)
            {
                CloseAll();
            }
            else
            {
                base.Close();
            }
        }

        /// <summary>
        /// Calls cancel on the EditHullController (if it is alive)
        /// </summary>
        public void CancelHullController()
        {
            if( EditHull != null )
            {
                EditHull.Cancel();
            }
        }


        /// <summary>
        /// Callback to actually fire off the packet to buy resources
        /// </summary>
        /// <param name="baseControl"></param>
        public void SendPurchaseResourcesCommand(BaseController baseControl)
        {
            // The flag is set before the request so that closing during the purchase uses
            // CloseAll.
            mAfterBuyResources = true;
            baseControl.BaseComms.PurchaseResources(EditHull.Id);
        }

        /// <summary>
        /// DeleteController on false if the player accepted
        /// to spend the resources
        /// </summary>
        /// <param name="isAccepted"></param>
        private void OnBulkPurchaseAccepted(bool isAccepted)
        {
            // An accepted purchase keeps the edit hull on destroy; a declined one restores the
            // normal close behaviour.
            if (isAccepted)
            {
                mDeleteController = false;
            }
            else
            {
                mAfterBuyResources = false;
            }
        }
    }
}
