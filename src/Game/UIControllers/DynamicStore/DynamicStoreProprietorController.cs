using Game.Controllers;
using Game.UIControllers.Common.ScrollingCardDialog;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;
using Game.Controllers.Managers;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.DynamicStore
{
    /// <summary>
    /// Coin store card for the store proprietor, opening the sale info banner.
    /// </summary>
    public class DynamicStoreProprietorController : ScrollingCardController
    {
        #region ScrollableButton Prefab API

        /// <summary>
        /// Gets current Object Controller.
        /// </summary>
        public BuyCoinsController ProprieterController
        {
            get { return mController as BuyCoinsController; }
        }

        public override void Init(int index, string contextPath)
        {
            base.Init(index, "/" + contextPath);
        }

        #endregion

        #region Taldevex Controller API

        /// <summary>
        /// Registers event handlers with the current controller instance
        /// </summary>
        protected override void RegisterControllerEvents()
        {
            base.RegisterControllerEvents();
        }

        /// <summary>
        /// Unregisters event handlers from the current controller instance
        /// </summary>
        protected override void UnregisterControllerEvents()
        {
            base.UnregisterControllerEvents();
        }

        /// <summary>
		/// Shows the popup with Timer and percentage off information
		/// </summary>
		public void OnInfoButtonClick()
        {
            Singleton<UIManager>.Inst.QueueDialog("DynamicOfferInfo", "GameAssets/UI/Prefabs/Desktop/DynamicOffers/SaleInfoBannerDialog.prefab", Call<UnityEngine.GameObject>.Make(OnOfferInfoDialogLoaded), RootView.LAYER_PRIORITY_WARNING_SUB_DIALOGS, 6);
        }

        private void OnOfferInfoDialogLoaded(UnityEngine.GameObject obj)
        {
            // The banner binds to this card's context so it shows the same sale's data.
            obj.SetContext(mController.FullContextStr);
        }

        private bool mDisposing;

        private void OnOfferItemDisposed()
        {
            // Avoid dispose call twice.
            if (mDisposing) { return; }

            UnregisterControllerEvents();
            mController = null;
            mDisposing = true;
        }
        #endregion
    }
}
