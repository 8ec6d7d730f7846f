/*
 * Builds the confirmation dialog for recycling a module and works out which warning text to show
 * before the player confirms. Init reads the base's current and maximum amounts for each resource
 * and the module's own storage and refund values. From these it finds how much would spill over
 * once the module's storage is gone, writes that amount into the "dialog.recycle" context for the
 * text, and records whether the refund would be lost. OnRecycleClicked later passes the module and
 * that flag to the current base view, so Init must run first.
 */
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.RecycleModuleDialog
{
    public class RecycleModuleController : DialogController
    {
        public ContextLabelComponent RecycleInfoText;

        /// <summary>
        /// The module being recycled; Init sets it and OnRecycleClicked hands it to the base view.
        /// </summary>
        private ModuleController mController;

        /// <summary>
        /// True when adding the refund would push void, ore or rads past its maximum. Zyn is not
        /// part of this check.
        /// </summary>
        private bool mRefundLost;

        public void Init(ModuleController controller)
        {
            mController = controller;
            
            // Scratch context whose "resAmount" value feeds the warning text. It is cleared again
            // at the end of Init.
            Context context = Context.Root.Get("dialog.recycle");

            string recycleTxt = "[/s.recycledialog_standard]";

            // Modules that hold a "prod" entry get the miner wording unless a storage case below
            // replaces it.
            if (mController.CurrentContext.Exists("prod") != null)
            {
                recycleTxt = "[/s.recycledialog_miner]";
            }

            gameObject.SetContext(mController.FullContextStr);

            int globalStorage;

            int radAmount = 0;
            int oreAmount = 0;
            int zynAmount = 0;
            int voidAmount = 0;

            int maxRadAmount = 0;
            int maxOreAmount = 0;
            int maxZynAmount = 0;
            int maxVoidAmount = 0;

            Context baseContext = Context.Root.Get("instances.base");

            baseContext.TryGetValue("Rads.cur", out radAmount);
            baseContext.TryGetValue("Ore.cur", out oreAmount);
            baseContext.TryGetValue("Zyn.cur", out zynAmount);
            baseContext.TryGetValue("Rads.max", out maxRadAmount);
            baseContext.TryGetValue("Ore.max", out maxOreAmount);
            baseContext.TryGetValue("Zyn.max", out maxZynAmount);
            baseContext.TryGetValue("Void.cur", out voidAmount);
            baseContext.TryGetValue("Void.max", out maxVoidAmount);

            // A positive result is overflow already past capacity and a negative one is free room.
            // For example, 120 ore with a maximum of 100 gives 20, and 80 ore gives -20.
            int totalLostOre = oreAmount - maxOreAmount;
            int totalLostRad = radAmount - maxRadAmount;
            int totalLostVoid = voidAmount - maxVoidAmount;
            int totalLostZyn = zynAmount - maxZynAmount;

            int refundedOre = 0;
            int refundedRad = 0;
            int refundedVoid = 0;

            mController.CurrentContext.TryGetValue("type.refund.Ore", out refundedOre);
            mController.CurrentContext.TryGetValue("type.refund.Rads", out refundedRad);
            mController.CurrentContext.TryGetValue("type.refund.Void", out refundedVoid);

            // Only modules with a positive "type.globalStorage" change the loss figures; for the
            // rest the text stays standard or miner.
            if (mController.CurrentContext.TryGetValue("type.globalStorage", out globalStorage) && globalStorage > 0)
            {
                bool isVoidStorage = false;
                string storageType = null;

                if (mController.CurrentContext.TryGetValue("type.globalStorageType", out storageType) && storageType == "Void")
                {
                    isVoidStorage = true;
                }

                string producesResourceType = null;
                mController.CurrentContext.TryGetValue("produces", out producesResourceType);

                if (isVoidStorage)
                {
                    //We are removing special / storage
                    totalLostVoid += globalStorage;
                    // Removing a void store takes its capacity away, so the loss is the current
                    // overflow plus that capacity. With 50 void, a maximum of 100 and 80 storage,
                    // the loss is -50 + 80 = 30.
                    if (totalLostVoid > 0)
                    {
                        //This is a storage so we need to know how much will be lost
                        context["resAmount"] = totalLostVoid;
                        recycleTxt = "[/s.recycledialog_antimatter_full]";
                    }

                }
                else
                {
                    //We are removing credits or ore storage, add it to the total loss
                    totalLostRad += globalStorage;
                    totalLostOre += globalStorage;
                    totalLostZyn += globalStorage;

                    if (totalLostRad > 0 || totalLostOre > 0 || totalLostZyn > 0)
                    {
                        int resAmount = 0;

                        if (totalLostRad > 0)
                        {
                            // When the module names a produced resource, only that resource's loss
                            // is counted. With no named resource, every positive loss adds up. For
                            // example, 500 of 600 rads with 200 storage gives a loss of 100. Ore
                            // at 50 of 600 gives -350, which is skipped, so resAmount is 100.
                            if (string.IsNullOrEmpty(producesResourceType) || producesResourceType == "Rads")
                            {
                                resAmount += totalLostRad;
                            }
                        }

                        if (totalLostOre > 0)
                        {
                            if (string.IsNullOrEmpty(producesResourceType) || producesResourceType == "Ore")
                            {
                                resAmount += totalLostOre;
                            }
                        }

                        if (totalLostZyn > 0)
                        {
                            if (string.IsNullOrEmpty(producesResourceType) || producesResourceType == "Zyn")
                            {
                                resAmount += totalLostZyn;
                            }
                        }

                        //This is a storage so we need to know how much will be lost
                        context["resAmount"] = resAmount;
                        recycleTxt = "[/s.recycledialog_storage_full]";

                        //Remove storage amount to check if we are over on void
                        totalLostVoid = voidAmount - maxVoidAmount;
                    }
                    else
                    {
                        // Storage removal with no overflow still uses storage wording, just
                        // without an amount.
                        recycleTxt = "[/s.recycledialog_storage]";
                    }
                }
            }

            // The refund adds to stock as well, so it counts toward overflow. For example, ore at
            // 90 of 100 with a refund of 20 gives 10, and the refund is marked as lost.
            totalLostVoid += refundedVoid;
            totalLostOre += refundedOre;
            totalLostRad += refundedRad;

            // The text must be processed here, before the context is cleared below, so that
            // "resAmount" can be filled in.
            RecycleInfoText.SetText(context.Process(recycleTxt));

            mRefundLost = totalLostVoid > 0 || totalLostOre > 0 || totalLostRad > 0;

            // Need to make sure that the upgrade dowm the stack cost panel gets turned back on.

            DialogPackage dialogPackage = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Upgrade Module");

            // Toggle on the upgrade cost panel if needed.

            if (dialogPackage?.IsOpen ?? false)
            {
                // Reopens the cost panel of an open upgrade dialog. The cast assumes that the
                // dialog tagged "Upgrade Module" is an UpgradeModuleController.
                UpgradeModuleDialog.UpgradeModuleController upgradeController = (UpgradeModuleDialog.UpgradeModuleController)dialogPackage.Dialog;

                if (upgradeController != null && upgradeController.mCostPanel != null)
                {
                    upgradeController.mCostPanel.gameObject.SetActive(true);
                }
            }

            // Clear the "dialog.recycle" context.
            Context.Root.ClearData("dialog.recycle");
        }

        public void OnRecycleClicked()
        {
            // The recycle only reaches the base when the current view is a BaseView; other views
            // just close the dialog.
            CloseAll();

            if (Singleton<RootView>.Inst.CurrentView is BaseView)
            {
                BaseView view = Singleton<RootView>.Inst.CurrentView as BaseView;
                view.RecycleBuilding(mController, mRefundLost);
            }

            Close();
        }

        public void OnCancelClicked()
        {
            Close();
        }
    }
}
