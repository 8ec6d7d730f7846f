/*
 * Component behind a buy-resources button. A click takes the base controller from RootView and
 * passes it to Callback. Only when a callback actually ran does it subscribe to the first
 * BuyBulkResourcesController's purchase event. When that event fires, the handler unsubscribes
 * before doing anything else. On a successful purchase it can close a configured parent dialog.
 * Subclasses can change what is sent and what happens on completion by overriding the two virtual
 * methods.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.Common.GetResourcesComponent
{
	// attach this to game objects that want to "Buy Resources"
	public class GetResourcesComponent : TaldevexBehaviour
	{
		private BuyBulkResourcesController mBulkResourcesStore;

		[SerializeField] private bool mCloseParentOnComplete = false;
		[SerializeField] private DialogController mParentDialog;

		public Call<BaseController> Callback;

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			// Detaches from the store so a purchase event fired after destruction does not reach
			// this component.
			UnRegisterBulkResourceStore();
		}

		#region Bulk Resource Purchase

		private void RegisterToBulkResourceStore(BuyBulkResourcesController controller)
		{
			// Dropping any earlier subscription first keeps the handler attached to at most one
			// store, even after repeated clicks.
			UnRegisterBulkResourceStore();
			
			mBulkResourcesStore = controller;
			if (mBulkResourcesStore != null)
			{
				mBulkResourcesStore.OnPurchaseBulkResources += OnBulkBuyResourcesCompleted;
			}
		}

		private void UnRegisterBulkResourceStore()
		{
			if (mBulkResourcesStore != null)
			{
				mBulkResourcesStore.OnPurchaseBulkResources -= OnBulkBuyResourcesCompleted;
				mBulkResourcesStore = null;
			}
		}

		#endregion

		public void OnBuyResourcesButtonClicked()
		{
			BaseController baseControl = RootView.Inst.BaseControl;
			if (baseControl != null && SendPurchaseResourcesCommand(baseControl))
			{
				RegisterToBulkResourceStore(baseControl.FindFirstObj<BuyBulkResourcesController>());
			}
		}

		protected virtual bool SendPurchaseResourcesCommand(BaseController baseControl)
		{
			if (Callback != null)
			{
				Callback.Process(baseControl);
				return true;
			}

			return false;
		}

		#region Callbacks

		private void OnBulkBuyResourcesCompleted(bool purchased)
		{
			DebugUtils.Assert(mBulkResourcesStore != null, "OnBulkBuyResourcesCompleted: mBulkResourcesStore is null");
			// Unsubscribing here makes each click's subscription one-shot, whether the purchase
			// succeeded or was cancelled.
			UnRegisterBulkResourceStore();

			if (purchased)
			{
				BulkBuyResourcesCompleted();
			}
		}

		protected virtual void BulkBuyResourcesCompleted()
		{
			if (mCloseParentOnComplete && mParentDialog != null)
			{
				mParentDialog.Close();
			}
		}
		#endregion
	}
}
