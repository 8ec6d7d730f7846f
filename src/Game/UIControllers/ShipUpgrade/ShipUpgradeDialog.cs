/*
 * Init binds the dialog's context and subscribes to the base's ship-upgraded event, OnUpgradeClick
 * sends at most one upgrade request per Init, and the event handler closes the dialog only for the
 * matching ship. OnTaldevexDestroy undoes the subscription and clears the context data Init wrote.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.ShipUpgrade
{
	/// <summary>
	/// Confirms upgrading a ship with an upgrade token: shows the ship and the token, asks the base
	/// server for the upgrade, and once the base reports the ship upgraded runs SuccessCallback and
	/// closes.
	/// </summary>
	public class ShipUpgradeDialog : DialogController
	{
		private const string CONTEXT_STR = "dialog.shipUpgradeConfirm";

		private BaseShipController mShip;
		private string mTokenId = string.Empty;
		/// <summary>
		/// Set by the first valid click so repeated clicks send no second request; only Init resets
		/// it.
		/// </summary>
		private bool mRequested;

		public Call SuccessCallback { get; set; }

		public void Init(BaseShipController ship, string tokenId)
		{
			mShip = ship;
			mTokenId = tokenId ?? string.Empty;
			mRequested = false;

			Context context = Context.Root.Get(CONTEXT_STR);
			// Stored as an absolute path by prefixing "/"; empty when there is no ship.
			context["ship"] = ship != null ? "/" + ship.FullContextStr : string.Empty;
			context["token"] = mTokenId;
			gameObject.SetContext(CONTEXT_STR);

			BaseController baseController = Singleton<RootView>.Inst.BaseControl;
			if (baseController != null)
			{
				// Removing before adding keeps a single subscription when Init runs more than
				// once.
				baseController.OnShipUpgraded -= HandleOnShipUpgraded;
				baseController.OnShipUpgraded += HandleOnShipUpgraded;
			}
		}

		public void OnUpgradeClick()
		{
			if (mRequested || mShip == null || string.IsNullOrEmpty(mTokenId))
			{
				return;
			}

			mRequested = true;
			Singleton<RootView>.Inst.BaseComms.UpgradeShip(mShip.Id, mTokenId);
		}

		private void HandleOnShipUpgraded(BaseShipController ship, string upgradedFromId)
		{
			// Accepts the same ship object, or any ship whose upgradedFromId equals this ship's
			// id.
			if (mShip == null || (ship != mShip && upgradedFromId != mShip.Id))
			{
				return;
			}

			if (SuccessCallback != null)
			{
				SuccessCallback.Process();
			}
			Close();
		}

		protected override void OnTaldevexDestroy()
		{
			BaseController baseController = Singleton<RootView>.Inst.BaseControl;
			if (baseController != null)
			{
				baseController.OnShipUpgraded -= HandleOnShipUpgraded;
			}
			Context.Root.ClearData(CONTEXT_STR);
			SuccessCallback = null;
			mShip = null;
			base.OnTaldevexDestroy();
		}
	}
}
