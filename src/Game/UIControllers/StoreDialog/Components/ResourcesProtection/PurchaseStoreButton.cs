/*
 * Buy button for a store item. A click reads the item's id, cost, amount and type names from the
 * context at its path, builds an analytics purchase record, and queues a spend confirmation
 * dialog. Confirming the dialog plays a sound, asks the StoreController to buy the item by id, and
 * reports the purchase record.
 */
namespace Game.UIControllers.StoreDialog.Components.ResourcesProtection
{
    using global::Game.UIControllers.SpendConfirmation.InitData;
    using global::Game.Controllers.Base;
    using global::Game.Controllers.Managers;
    using global::Game.Entity;
    using Lib.Core.Components;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Audio;
    using Lib.Engine.Components;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement; 
    using UnityEngine;
    using System.Collections.Generic;

    public class PurchaseStoreButton : TaldevexBehaviour
    {
        /// <summary>
        /// Points at the context of the store item package this button buys.
        /// </summary>
        public ContextPathComponent mContextPath;

        /// <summary>
        /// Open up a purchasing confirmation dialog.
        /// From this click, we also have the overall context of the whole StoreItem package.
        /// When the purchase is confirmed, the item id and the analytics data are passed to the confirmation handler.
        /// </summary>
        public void OnPurchaseClick()
        {
            // Nothing happens when no StoreController exists.
            StoreController store = Singleton<RootView>.Inst.BaseControl.FindFirstObj<StoreController>();
            if (store != null)
            {
                int id;
                var context = Context.Root.Get(mContextPath.FullContextPath);      
                if (context != null)
                {
                    // A missing id reads as 0, which the check below treats as not purchasable.
                    id = context.GetValueOrElse("id", 0);
                    //build the Purchase analytics data block
                    string itemInternalName = context.GetValueOrElse("resourceType.type", string.Empty);
                    string itemName = context.GetValueOrElse("type.type", string.Empty);
                    // For example, a stored cost of -250 is logged, and shown for confirmation, as
                    // 250.
                    int costAmount = context.GetValueOrElse("cost", 0) * -1; // cost is negative but we want to log positive
                    int quantity = context.GetValueOrElse("amount", 0); 
                    var eventData = new StoreFlowAnalyticsManager.AnalyticsPurchaseData(
                        itemInternalName,
                        new Dictionary<string, object>
                        {
                            {"resourceType", itemName }
                        },
                        new Dictionary<string, object>
                        {
                            {"coinCost",  costAmount.ToString() }
                        },
                        quantity
                    );
                    // The dialog is only queued for a positive id, and its key has the form
                    // "store_purchase_12" for id 12.
                    if (id > 0)
                        Singleton<UIManager>.Inst.QueueDialog(
                            new SpendConfirmInitData(costAmount, Call.Make(OnPurchaseConfirm, id, eventData), this.gameObject, "store_purchase_" + id));
                }
            }
        }

        private void OnPurchaseConfirm(int id, StoreFlowAnalyticsManager.AnalyticsPurchaseData purchaseData)
        {            
                // The store is looked up again at confirm time instead of reusing the one found at
                // click time.
                StoreController store = Singleton<RootView>.Inst.BaseControl.FindFirstObj<StoreController>();
                AudioEngine engine = Singleton<AudioEngine>.Inst;
                engine.Play(engine.GetSoundFromBankName("uicollect", null));
                
                // The purchase is sent first and the analytics record is reported after it.
                store.PurchaseFromStore(id.ToString());
                Singleton<StoreFlowAnalyticsManager>.Inst.PerformPurchaseWithinDialog(purchaseData);
        }
    }
}
