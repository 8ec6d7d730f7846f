using Game.Controllers.Base;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.ShipFactory.Components.Mobile;

using Lib.Engine.UIManagement;

using UnityEngine;


namespace Game.UIControllers.Common.BlueprintPopupDialog.Mobile
{
	/// <summary>
	/// Minimal popup that binds a blueprint item to its controller and closes itself after Buy All.
	/// </summary>
	public class MobileBlueprintPopupDialog : DialogController
	{
		[SerializeField]
		private MobileBlueprintItem mBlueprintItem;

        private BaseObjectController mItemController;

		public void Init (BlueprintController controller)
		{
			gameObject.SetContext( controller.FullContextStr);

			// No null check, so the serialized item must be assigned.
			mBlueprintItem.SetController( controller);

			// Register for each blueprint piece acquisition - we want to close the dialog after Buy All
			BuyBlueprint.OnBuyAllBlueprintPieces += OnBuyAllBlueprintPieces;
		}

		protected override void OnTaldevexDestroy ()
		{
			base.OnTaldevexDestroy ();

			// Unsubscribe
			BuyBlueprint.OnBuyAllBlueprintPieces -= OnBuyAllBlueprintPieces;
		}

		private void OnBuyAllBlueprintPieces()
		{
			// Buy all has completed
			Close();
		}
	}
}
