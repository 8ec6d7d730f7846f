/*
 * Upgrade-dialog panel for upgrades that need an item, switching between a start-mission section
 * and an in-progress section. It reads the dependency item from its own context path, scans
 * missions whose key contains "UPG" for one that unlocks that item, and repeats the scan on every
 * missions change. Its buttons start the mission, open the missions dialog at the found mission,
 * or offer to buy the item through a confirmation popup.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.UpgradeModuleDialog.Components
{
    public class UpgradeMissionPanel : DetailsPanel
    {
        [SerializeField]
        private GameObject mStartMissionSection;
        
        [SerializeField]
        private GameObject mInProgressMissionSection;
        
        private string mModuleId;
        private MissionsController mMissionsController;
        private string mMissionName = string.Empty;
        /// <summary>
        /// Stays empty until the context at the panel's path holds a "type";
        /// OnGetDependencyItemClicked does nothing while it is empty.
        /// </summary>
        private string mDependencyItem = string.Empty;
        private Context mDependencyItemContext;

        /// <summary>
        /// Detaches from the missions controller that InitUpgradeMissionPanel found.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            mMissionsController.OnMissionsChanged -= HandleOnMissionChanged;
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Remove-then-add keeps one subscription when the panel is initialised more than once.
        /// </summary>
        public void InitUpgradeMissionPanel(ModuleController controller)
        {
            mModuleId = controller.Id;
            mMissionsController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();
            mMissionsController.OnMissionsChanged -= HandleOnMissionChanged;
            mMissionsController.OnMissionsChanged += HandleOnMissionChanged;
            GetMissionAndDependencyItemName();
        }
        
        public void OnStartMissionClicked()
        {
            Singleton<RootView>.Inst.BaseComms.TriggerModuleUpgradeMission(mModuleId);
            // Recomputes the sections at once instead of waiting for the missions-changed event.
            GetMissionAndDependencyItemName();
        }

        public void OnViewMissionClicked()
        {
            Singleton<GameEventManager>.Inst.SpawnMissionsDialog(mMissionName);
        }

        public void OnGetDependencyItemClicked()
        {
            if (string.IsNullOrEmpty(mDependencyItem))
            {
                return;
            }
            
            GenericPopupDialogController.ButtonSetup[] buttons = {
                new GenericPopupDialogController.ButtonSetup
                {
                    buttonType = GenericPopupDialogController.ButtonType.Gold,
                    id = "ok",
                    label = "[/s.purchase:U]"
                },
                new GenericPopupDialogController.ButtonSetup
                {
                    buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                    label = "[/s.dialog_confirmresourcepurchase_visual_cancel_value:U]",
                    id = "cancel"
                }
            };
            // The cost is shown in "#ff5959" only when both values are known and the cost exceeds
            // current coins, e.g. 500 against 300; a -1 for either keeps the default color.
            int currentCredits = Context.Root.GetValueOrElse("/instances.base.Coins.cur", -1);
            int cost = mDependencyItemContext.GetValueOrElse("cost.Coins", -1);
            string itemName = mDependencyItemContext.GetValueOrElse("name", string.Empty);
            string costColor = "#ffb659";
            if (currentCredits >= 0 && cost >= 0 && cost > currentCredits)
            {
                costColor = "#ff5959";
            }
            
            // Scratch slots s0, s1 and i1 supply the confirm_purchase_item text processed in the
            // call below, so they must be set before it.
            Context.Scratch["s0"] = costColor;
            Context.Scratch["s1"] = itemName;
            Context.Scratch["i1"] = cost;
            
            Singleton<GameEventManager>.Inst.AddPopupDialog("PURCHASE_ITEM", "[/s.purchase:U]", 
                Context.Scratch.Process("[/s.confirm_purchase_item]"), buttons, Call<GameObject>.Make(GetDependencyItemConfirmation), true, false);
        }

        /// <summary>
        /// Compares the clicked object's name with the "ok" id given above; any other button sends
        /// nothing.
        /// </summary>
        private void GetDependencyItemConfirmation(GameObject g)
        {
            string ok = g.name;
            if (ok == "ok")
            {
                Singleton<RootView>.Inst.BaseComms.PurchaseDependencyItem(mDependencyItem);
            }
        }
        
        /// <summary>
        /// For each mission with "UPG" in its key whose "type.item" contains the item type, the key
        /// becomes mMissionName and the in-progress flag follows that mission's state: true unless
        /// the state is empty or "hide". With several matches, the last one visited wins; with an
        /// empty item type, every non-empty "type.item" matches.
        /// </summary>
        private void GetMissionAndDependencyItemName()
        {
            mDependencyItemContext = Context.Root.Get(mContextPath.FullContextPath);
            if (mDependencyItemContext != null)
            {
                mDependencyItem = mDependencyItemContext.GetValueOrElse("type", string.Empty);
            }
            bool hasCurrentMissionUnlockingItem = false;
            foreach (string key in mMissionsController.CurrentContext.Keys)
            {
                if (key.Contains("UPG"))
                {
                    Context c = mMissionsController.CurrentContext.Get(key);
                    string itemUnlocked = c.GetValueOrElse("type.item", string.Empty);
                    string missionStatus = c.GetValueOrElse("state", string.Empty);
                    
                    if (!string.IsNullOrEmpty(itemUnlocked) && itemUnlocked.Contains(mDependencyItem))
                    {
                        mMissionName = key;

                        if (!string.IsNullOrEmpty(missionStatus) && missionStatus != "hide")
                        {
                            hasCurrentMissionUnlockingItem = true;
                            continue;
                        }

                        hasCurrentMissionUnlockingItem = false;
                    }
                }
            }

            // The two sections always show opposite states; either one may be left unassigned.
            if (mStartMissionSection != null)
            {
                NGUITools.SetActive(mStartMissionSection, !hasCurrentMissionUnlockingItem);
            }

            if (mInProgressMissionSection != null)
            {
                NGUITools.SetActive(mInProgressMissionSection, hasCurrentMissionUnlockingItem);
            }
        }

        private void HandleOnMissionChanged()
        {
            GetMissionAndDependencyItemName();
        }
    }
}
