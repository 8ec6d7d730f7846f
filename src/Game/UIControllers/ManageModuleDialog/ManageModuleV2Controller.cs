using UnityEngine;
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.Event;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.ManageModuleDialog
{
    /// <summary>
    /// Dialog for refitting one module: shows its slot layout and equipment tabs, and on close
    /// either commits the refit (build or instant) or cancels the edit controller.
    /// </summary>
    public class ManageModuleV2Controller : DialogController
    {
        #region typedefs ////////////////////////////////////////////////
        #endregion ////////////////////////////////////////////////

        #region private members //////////////////////////////////////////////

        /// <summary>
        /// The 3D Modal Holder for this scene
        /// </summary>
        [SerializeField]
        protected DoubleiController mDoubleIController;

        /// <summary>
        /// binder for the current path in the th component for hiding
        /// while a construction is in progress
        /// </summary>
        [SerializeField]
        protected ContextPathComponent mBuildPathComponent;

        /// <summary>
        /// The get resources dialog navigation for this scene
        /// </summary>
        [SerializeField]
        protected global::Game.UIControllers.Common.GetResourcesComponent.GetResourcesComponent mGetResourcesComponent;

        /// <summary>
        /// A reference to all the build buttons in the scene, used to disable when module hasn't changed
        /// </summary>
        [SerializeField]
        protected global::Game.UIControllers.Common.MultiStateButton.MultiStateButton[] mBuildButtons;

        /// <summary>
        /// A context binder to listen for chagnes in the current layout
        /// </summary>
        [SerializeField]
        protected ContextBindDispatchComponent mChangedListener;

        /// <summary>
        /// The current  build controller
        /// </summary>
        protected BaseController mController;

        /// <summary>
        /// The current edit module controller to use for building
        /// </summary>
        protected EditModuleController mEditModuleController;

        /// <summary>
        /// URL for the currently selected module layout
        /// </summary>
        protected string mPrefabURL;

        /// <summary>
        /// delete controller after close
        /// </summary>
        protected bool mDeleteController = true;
        #endregion //////////////////////////////////////////////

        #region private methods /////////////////////////////////////////////
        /// <summary>
        /// Awake is called when the script instance is being loaded.
        /// </summary>
        protected override void Awake()
        {
            // Resource purchases from the get-resources component are sent against the module
            // being edited.
            this.mGetResourcesComponent.Callback = Call<BaseController>.Make(this.SendPurchaseResourcesCommand);

            // Build buttons follow the layout's "changed" flag, so they are re-evaluated on every
            // bind update.
            this.mChangedListener.OnBindUpdate += this.OnLayoutChanged;

            // This shortens the double-action wait while the dialog is open; OnTaldevexDestroy sets
            // it back to 0 on teardown.
            InputManager.Inst.WaitTimeForDoubleAction = 0.1f;

            base.Awake();
        }

        public EditModuleController EditModuleController
        {
            get { return mEditModuleController; }
        }

        /// <summary>
        /// Enables the build buttons when the current module layout has changed
        /// </summary>
        private void OnLayoutChanged(Context context)
        {
            int changed;
            // With no edit controller or no "changed" value the buttons keep their current state;
            // only the value 1 enables them.
            if (mEditModuleController != null && mEditModuleController.CurrentContext.TryGetValue("changed", out changed))
            {
                for (int a = 0; a < this.mBuildButtons.Length; a++)
                {
                    this.mBuildButtons[a].ButtonEnabled = changed == 1;
                }
            }
        }

        /// <summary>
        /// Loads the dialog from module controller.
        /// </summary>
        /// <param name="controller">Controller.</param>
        public virtual void LoadDialogFromController(EditModuleController controller)
        {
            mEditModuleController = controller;

            // Loading needs the module type in the context, so it waits for OnTypeReady when the
            // type is not yet known.
            if (controller.IsTypeReady)
            {
                Load();
            }
            else
            {
                // The handler unsubscribes itself, and OnTaldevexDestroy also removes it in case the
                // dialog dies first.
                controller.OnTypeReady += HandleOnTypeReady;
            }
        }

        protected virtual void HandleOnTypeReady()
        {
            mEditModuleController.OnTypeReady -= HandleOnTypeReady;
            Load();
        }

        protected virtual void Load()
        {
            if (mDoubleIController != null)
            {
                this.mDoubleIController.Init();
            }
            // The prefab URL is worked out before LoadSlotGroup, which uses it; an empty URL means
            // no valid module.
            mPrefabURL = GetModulePrefab(mEditModuleController);

            if (mDoubleIController != null)
            {
                this.mDoubleIController.LoadSlotGroup(this.mPrefabURL, mEditModuleController);
            }

            // Binding the build path to this module lets that component hide while a construction
            // is in progress.
            this.mBuildPathComponent.Path = this.mEditModuleController.FullContextStr;

            //--- create items -------------------------------------
            this.CreateItems();

            //--- create item tabs -----------------
            this.SetTabs(this.mEditModuleController);
        }


        /// <summary>
        /// Refreshes the dialog without reloading panel, just to show a slight difference in button text
        /// </summary>
        /// <param name="controller">Controller.</param>
        public virtual void ReloadDialogFromController(EditModuleController controller)
        {
            mEditModuleController = controller;

            if (controller.IsTypeReady)
            {
                Reload();
            }else{
                // This handler is not removed in OnTaldevexDestroy, only when it fires.
                controller.OnTypeReady += HandleOnReloadReady;
            }
        }

        private void HandleOnReloadReady()
        {
            mEditModuleController.OnTypeReady -= HandleOnReloadReady;
            Reload();
        }

        /// <summary>
        /// Unlike Load, this keeps the slot group and items and only rebinds the controller and
        /// path.
        /// </summary>
        protected virtual void Reload () {
            if (mDoubleIController != null)
            {
                this.mDoubleIController.UpdateSlotGroupController(mEditModuleController);
            }
            this.mBuildPathComponent.Path = this.mEditModuleController.FullContextStr;
            this.mBuildPathComponent.ForceFullRebind();
        }

        /// <summary>
        /// Determines the module prefab for a given selected building in the current build making this dialog
        /// </summary>
        /// <returns>The module prefab.</returns>
        /// <param name="selectedModule">Selected module.</param>
        protected String GetModulePrefab(EditModuleController selectedModule)
        {
            string slot;
            // An explicit slotLayout name takes priority over the name built from type and level.
            if (selectedModule.CurrentContext.TryGetValue("type.slotLayout", out slot) && !string.IsNullOrEmpty(slot))
            {
                //-- lets try to build the path from that first -----------
                return StringUtil.EmptyStringBuilder.Append("GameAssets/UI/Prefabs/Shared/ModuleLayouts/").Append(slot).Append(".prefab").ToString();
            }

            string type;
            int level;

            //-- if no type, or no level, we don't have a valid module so nothing to fetch
            if (selectedModule.CurrentContext.TryGetValue("type.type", out type) && selectedModule.CurrentContext.TryGetValue("type.level", out level))
            {
                // Levels map to a layout bucket: 1-3 use "01", 4-6 "04", 7-9 "07" and 10 or more
                // "10"; for example level 5 gives "04".
                string lvlStr = "10";

                if (selectedModule.GetContextMenuTag() == "Outpost")
                { 
                    // Outposts use the actual level with a leading zero, so level 3 gives "03";
                    // level 10 would give "010".
                    lvlStr = "0"+level;
                }else if (selectedModule.GetContextMenuTag() == "Minefield")
                {
                    lvlStr = "10";
                }
                else if (level < 4)
                {
                    lvlStr = "01";
                }
                else if (level >= 4 && level < 7)
                {
                    lvlStr = "04";
                }
                else if (level >= 7 && level < 10)
                {
                    lvlStr = "07";
                }
                else
                {
                    lvlStr = "10";
                }

                // The last two characters of the type are dropped and replaced by the bucket, so a
                // type ending in "05" at level 8 becomes the same prefix ending in "07". Types
                // shorter than two characters throw here.
                type = type.Substring(0, type.Length - 2);

                System.Text.StringBuilder sb = StringUtil.EmptyStringBuilder;
                // The shared builder is reset here before use; the slotLayout branch above appends
                // to it without resetting.
                sb.Length = 0;
                return sb.Append("GameAssets/UI/Prefabs/Shared/ModuleLayouts/").Append(type).Append(lvlStr).Append(".prefab").ToString();
            }
            else
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Extracts submodules from ship and stores in Root, then does filtering.
        /// </summary>
        public void CreateItems()
        {
            string equipCat;
            // A null category is passed on when the module has none.
            if (mEditModuleController == null || !mEditModuleController.CurrentContext.TryGetValue("type.equipCategory", out equipCat))
            {
                equipCat = null;
            }
            if (mDoubleIController != null)
            {
                this.mDoubleIController.CreateItems(RootView.Inst.ModuleComponentTypeList(), equipCat);
            }
        }

        /// <summary>
        /// Generates the possible tabs based on the current module
        /// </summary>
        /// <param name="moduleController">Module controller.</param>
        public void SetTabs(ModuleController moduleController)
        {
            // Get the possible types for this module 
            List<TBarHelper.SLOT_TYPE> possibleTypes = moduleController.GetSlotTypes();
            // There is one tab per slot type, in the same order, and duplicates stay if several
            // slot types map to one category.
            TBarHelper.CATEGORY_FILTERS[] tabs = new TBarHelper.CATEGORY_FILTERS[possibleTypes.Count];
            for (var i = 0; i < possibleTypes.Count; i++)
            {
                tabs[i] = TabGroupFromSlotType(possibleTypes[i]);
            }

            if (mDoubleIController != null)
            {
                // Filter the tabs to the possible categories
                this.mDoubleIController.FilterTabs(tabs, false);
            }
        }

        private TBarHelper.CATEGORY_FILTERS TabGroupFromSlotType(TBarHelper.SLOT_TYPE type)
        {
            switch (type)
            {
                case TBarHelper.SLOT_TYPE.AM:
                    return TBarHelper.CATEGORY_FILTERS.Armor;

                case TBarHelper.SLOT_TYPE.HI:
                    return TBarHelper.CATEGORY_FILTERS.Shields;

                case TBarHelper.SLOT_TYPE.SP:
                    return TBarHelper.CATEGORY_FILTERS.Special;

                case TBarHelper.SLOT_TYPE.HA:
                    return TBarHelper.CATEGORY_FILTERS.Hanger;
            }

            // Any slot type not listed, weapon slots included, falls back to the Weapons tab.
            return TBarHelper.CATEGORY_FILTERS.Weapons;
        }
        #endregion /////////////////////////////////////////////
        
        
        #region public methods /////////////////////////////////////////////
        #region Dialog Behaviour Methods
        /// <summary>
        /// Handle the dialog close action
        /// </summary>
        public override void Close()
        {
            // Unless a build was started, closing cancels the pending edit so its changes are
            // dropped.
            if (mDeleteController)
            {
                DeleteModuleController();
            }
            base.Close();
        }

        protected override void OnTaldevexDestroy()
        {
            if (mChangedListener != null)
            {
                this.mChangedListener.OnBindUpdate -= this.OnLayoutChanged;
            }
            // Restores the default double-action wait that Awake changed.
            InputManager.Inst.WaitTimeForDoubleAction = 0.0f;

            if (mEditModuleController != null)
            {
                mEditModuleController.OnTypeReady -= HandleOnTypeReady;
            }

            base.OnTaldevexDestroy();
        }
        #endregion
        
        #region Click Callbacks
        /// <summary>
        /// The player has pressed build from the dialog.
        /// </summary>
        public void OnBuildPressed()
        {
            // Cleared before Close so the refit just requested is not cancelled straight away.
            mDeleteController = false;
            this.mEditModuleController.RefitModule(false);
            this.Close();
        }

        /// <summary>
        /// The player has pressed the instant button
        /// </summary>
        public void OnInstantPressed()
        {
            int modeleCoins = mEditModuleController.CurrentContext.GetValueOrElse("cost.Coins.cost", 0);
            // A zero or missing coin cost skips the spend confirmation and refits at once.
            if (modeleCoins > 0)
            {
                UIManager.Inst.QueueDialog(new SpendConfirmInitData(modeleCoins, Call.Make(OnConfirmInstantEdit), gameObject,"editmodule_instant"));
            }else{
                OnConfirmInstantEdit();
            }
        }

        private void OnConfirmInstantEdit()
        {
            mDeleteController = false;
            this.mEditModuleController.RefitModule(true);
            this.Close();
        }

        /// <summary>
        /// The player has closed the dialog prematurely.
        /// </summary>
        public void OnClosePressed()
        {
            // Set explicitly so closing always cancels the edit, even after an earlier path
            // cleared the flag.
            mDeleteController = true;
            this.Close();
        }

        public void DeleteModuleController()
        {
            mEditModuleController.Cancel();
        }

        public void OnExistingProcessInstantPressed()
        {
            // Acts on the module already in the "edit" build queue, not on the one shown in this
            // dialog.
            ModuleController ctrl = RootView.Inst.BaseControl.GetCurrentBuildingModule("edit");
            if (ctrl != null)
            {
                // The instant cost comes from the global edit build queue; when it is zero the
                // process is accelerated without confirmation.
                int instantCost = Context.Root.GetValueOrElse("/buildqueues.edit.build.instCost", 0);
                if (instantCost > 0)
                {
                    UIManager.Inst.QueueDialog(new SpendConfirmInitData(instantCost, Call.Make(OnConfirmInstantProcess,ctrl), gameObject,"edit_accelerateblocker"));
                }else{
                    OnConfirmInstantProcess(ctrl);
                }
            }
        }

        public void OnConfirmInstantProcess(ModuleController m)
        {
            if (m != null)
            {
                RootView.Inst.BaseComms.AccelProcess(m.Id, m.GetCurrentStateTag());
            }
        }

        public void OnExistingProcessCancelPressed()
        {
            ModuleController ctrl = RootView.Inst.BaseControl.GetCurrentBuildingModule("edit");
            if (ctrl != null)
            {
                RootView.Inst.OnCancelProcess(ctrl,null);
            }
        }

        public void SendPurchaseResourcesCommand(BaseController baseControl)
        {
            baseControl.BaseComms.PurchaseResources(this.mEditModuleController.Id);
        }
        #endregion
        #endregion
    }
}
