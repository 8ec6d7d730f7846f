/*
 * Shows one hull in the handheld ship factory hull selector. Init enables the hull button from the
 * card context's "cb" value and subscribes to research and blueprint completion, whose handlers
 * re-run that check and re-initialise the research item. Destruction removes the subscriptions.
 * Selecting the ship opens the Ship Factory dialog on the hull type and closes the selector.
 */
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ResearchDialogV2.Components.Handheld;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.ShipFactoryDialog;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.ShipFactoryHullSelectorDialog.Components.Handheld
{
	public class HandheldSFHullItemCard : global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController
	{
		[SerializeField]
		private global::Game.UIControllers.Common.MultiStateButton.MultiStateButton mHullButton;

		[SerializeField]
		private global::Game.UIControllers.ResearchDialogV2.Components.Handheld.HandheldResearchItem mResearch;

		[SerializeField]
		private global::HandheldSFHullSelectorStatsPanel mStatsPanel;

		public override void Init(int index, string contextPath)
		{
			base.Init(index, contextPath);
			CheckHullAvailability();
			RegisterToGlobalEvents();
			mResearch.Init(contextPath);
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			UnregisterFromGlobalEvents();
		}

		private void RegisterToGlobalEvents()
		{
			// Removing first means a repeated Init does not leave either handler subscribed twice.
			UnregisterFromGlobalEvents();
			ResearchItem.OnResearchComplete += HandleOnResearchCompleted;
			mStatsPanel.OnBlueprintCompleted += HandleOnBlueprintCompleted;
		}

		private void UnregisterFromGlobalEvents()
		{
			ResearchItem.OnResearchComplete -= HandleOnResearchCompleted;
			// The stats panel may be unassigned or already destroyed by the time the card is torn
			// down.
			if (mStatsPanel != null)
			{
				mStatsPanel.OnBlueprintCompleted -= HandleOnBlueprintCompleted;
			}
		}

		public void OnShipSelected()
		{
			// Each step fails silently: a missing context or Ship Factory dialog leaves both
			// dialogs as they are, and this selector closes only after the hull type has been
			// passed to the factory dialog.
			Context context = Context.Root.Exists(ContextPath) as Context;
			if (context != null)
			{
				DialogPackage dialogPackage = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Ship Factory");
				if (dialogPackage != null && dialogPackage.Dialog != null)
				{
					ShipFactoryDialogController shipFactoryDialogController = dialogPackage.Dialog as ShipFactoryDialogController;
					if (shipFactoryDialogController != null)
					{
						shipFactoryDialogController.LoadDialogFromShipType(context.GetValueOrElse("type", string.Empty));
						mParentDialogController.Close();
					}
				}
			}
		}

		private void CheckHullAvailability()
		{
			Context context = Context.Root.Exists(ContextPath) as Context;
			if (context != null)
			{
				int value;
				// Only a value of exactly 1 enables the button; a missing key or any other value
				// disables it, and a missing context leaves it unchanged.
				if (context.TryGetValue("cb", out value) && value == 1)
				{
					mHullButton.ButtonEnabled = true;
				}
				else
				{
					mHullButton.ButtonEnabled = false;
				}
			}
		}

		/// <summary>
		/// This handler runs for any completed research, not only this hull's, so the check runs
		/// again every time.
		/// </summary>
		protected void HandleOnResearchCompleted()
		{
			CheckHullAvailability();
			mResearch.Init(ContextPath);
		}

		private void HandleOnBlueprintCompleted()
		{
			CheckHullAvailability();
			mResearch.Init(ContextPath);
		}
	}
}
