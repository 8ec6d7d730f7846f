/*
 * Handles research actions for the handheld research item card's cost panel. Start caches the lab
 * module and research id from the paired card. The handlers then send build, accelerate, cancel or
 * resource-purchase requests with those values. A normal start and a finished bulk resource
 * purchase both register controller events if needed and raise the static OnResearchStarted event.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.TBar.Components;

using Lib.Core.Utils;

using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2.Components.Handheld
{
    public class HandheldResearchCostPanel : CostsPanel
    {
        /// <summary>
        /// Card set in the inspector; Start reads the lab and card id from it.
        /// </summary>
        [SerializeField]
        private HandheldResearchItemCard mItemCard;
        private ModuleController mLabController;
        private string mResItemId;

        public delegate void ResearchStarted(string id);
        /// <summary>
        /// Static, so listeners hear every panel's research start, identified by the research id.
        /// </summary>
        public static event ResearchStarted OnResearchStarted;

        /// <summary>
        /// Values are taken once here, so later changes to the card's lab or id are not seen.
        /// </summary>
        void Start()
        {
            mLabController = mItemCard.Lab;
            mResItemId = mItemCard.CardId;
        }

        public void OnResearchClicked()
        {
            // The flag here is false, and the instant handler below passes true.
            Singleton<RootView>.Inst.BaseComms.BuildVia(mLabController.Id, mResItemId, false);
            // We need to register the controller events.
            if (!mRegistered)
            {
                RegisterControllerEvents();
            }
            // The event fires right after the request is sent, without waiting for a reply.
            if (OnResearchStarted != null)
            {
                OnResearchStarted(mResItemId);
            }
        }

        public void OnResearchInstantClicked()
        {
            Singleton<RootView>.Inst.BaseComms.BuildVia(mLabController.Id, mResItemId, true);
        }

        public void OnAccelCurResearchClicked()
        {
            OnAccelCurProcessClicked();
        }

        public void OnCancelCurResearchClicked()
        {
            OnCancelCurProcessClicked();
        }

        /// <summary>
        /// Acts on whatever process the lab is in now, by its current state tag.
        /// </summary>
        public void OnAccelCurProcessClicked()
        {
            Singleton<RootView>.Inst.BaseComms.AccelProcess(mLabController.Id, mLabController.GetCurrentStateTag());
        }

        public void OnCancelCurProcessClicked()
        {
            Singleton<RootView>.Inst.OnCancelProcess(mLabController, mLabController.GetCurrentStateTag());
        }

        /// <summary>
        /// Returning true reports that the purchase request was sent.
        /// </summary>
        protected override bool SendPurchaseResourcesCommand(BaseController baseControl)
        {
            baseControl.BaseComms.PurchaseResourcesForResearch(mLabController.Id, mResItemId);
            return true;
        }

        /// <summary>
        /// After resources are bought, this follows the same steps as a normal start.
        /// </summary>
        protected override void BulkBuyResourcesCompleted()
        {
            // We need to register the controller events.
            if (!mRegistered)
            {
                RegisterControllerEvents();
            }

            if (OnResearchStarted != null)
            {
                OnResearchStarted(mResItemId);
            }
        }
    }
}
