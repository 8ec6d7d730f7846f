/*
 * Shows the confirmation popup for a bulk resource purchase and passes the player's answer back to
 * the purchase controller. LoadBulkBuyResources finds the controller by ID, writes a cost colour,
 * the resource count and the cost into the shared scratch context, and builds a title. It then
 * queues a spend confirmation dialog when the cost is positive, or a generic two-button popup
 * otherwise. Every answer path ends in AcceptPurchase on the controller, with true to buy and
 * false to back out.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers
{
	/// <summary>
	/// This class manages the game side of UI flow, including recieving messages about user input from the UIManager and making calls
	/// to the UIManager.
	/// </summary>
	public partial class GameEventManager : Singleton<GameEventManager>
	{
		#region Functions
	    /// <summary>
	    /// Purchase the resources required.
	    /// </summary>
	    /// <param name="id">Controller ID</param>
	    private void LoadBulkBuyResources(string id)
	    {
	        // When no controller has this ID, the error is logged and no dialog is shown.
	        var c = BaseController.FindObj<BuyBulkResourcesController>(id);
            if (c == null) {
                log.Error("Unable to open bulk buy resources as controller is null");
                return;
            }

	        //Construct the red/orange colours
	        int cur = 0;
	        const string orange = "#ffb659";
	        int resCost = 0, resNeeded = 0;
	        string colour = orange;

            // Orange is the default, and red is chosen only when both lookups succeed and the cost
            // exceeds the current coins. For example, with 50 coins a cost of 80 turns red, while
            // a cost of 40 stays orange. If the coin lookup fails, the colour stays orange.
            if (Context.Root.TryGetValue("/instances.base.Coins.cur", out cur)
                && c.CurrentContext.TryGetValue("resCost", out resCost)
                && resCost > cur)
	        {
                colour ="#ff5959";
	        }

            c.CurrentContext.TryGetValue("totalRes", out resNeeded);
            // These scratch slots are filled before the body string below is processed from the
            // scratch context, so they must keep this order.
            Context.Scratch["s0"] = colour;
            Context.Scratch["i0"] = resNeeded;
            Context.Scratch["i1"] = resCost;

	        var title = string.Empty;
            c.CurrentContext.Process("[purchaserType.name:U] [purchaserType.researchItem.level:L]");
	        var body = Context.Scratch.Process("[/s.dialog_confirmresourcepurchase_visual_body_value]");

	        string level;
            // The level is added to the title only when the research item has one; otherwise only
            // the upper-cased name is used.
            if (c.CurrentContext.TryGetValue("purchaserType.researchItem.level", out level))
            {
                title = c.CurrentContext.Process("[purchaserType.name:U] [purchaserType.researchItem.level:L]");
            }
            else
            {
                title = c.CurrentContext.Process("[purchaserType.name:U]");
            }

	        // A positive cost goes through the spend confirmation. It is given the currently
	        // visible fullscreen dialog object, which is null if there is none, and a key built
	        // from the title. Both callbacks receive the controller itself.
	        if (resCost > 0) {
                var go = (GameObject) null;
                var dialogPackage = UIManager.Inst.GetDialogPackageWithTag(UIManager.Inst.GetCurrentVisibleFullscreenDialogTag());
                if (dialogPackage != null) {
                    go = dialogPackage.DialogObj;
                }

	            UIManager.Inst.QueueDialog(new SpendConfirmation.InitData.SpendConfirmInitData(
	                                           resCost, Call.Make(OnConfirmBulkResourcePurchase, c), go, "resource_purchase_" + title){
	                                               OnCancel = Call.Make(OnCancelBulkResourcePurchase, c),
	                                               AlwaysShow = true,
	                                               TitleTextOverride = title,
	                                               BodyTextOverride = body,
                                                   DialogTagOverride = "Buy Bulk Resources",
	                                               HideDisableCheckbox = true
	                                           });


            } else {
	            //show any other purchase that has 0 cost since the confirmation template will see that and skip itself
	            GenericPopupDialogController.ButtonSetup[] buttons = {
	                new GenericPopupDialogController.ButtonSetup {buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label ="[/s.dialog_confirmresourcepurchase_visual_accept_value]" },
	                new GenericPopupDialogController.ButtonSetup {buttonType = GenericPopupDialogController.ButtonType.GenBlue, label = "[/s.dialog_confirmresourcepurchase_visual_cancel_value]", id="cancel" }
	            };

	            // With zero cost, the generic popup calls back with the pressed button and the
	            // controller ID, so the handler has to look the controller up again.
	            AddPopupDialog(tag:"BULK_BUY_RESOURCES", title:title, message:body, buttonList:buttons,
	                           callback:Call<GameObject>.Make(OnBulkBuyResourcesPress, id), dismissable: true, forceInteractableInTutorial: false);
            }
	    }

	    /// <summary>
	    /// Accept the purchase / close the popup.
	    /// </summary>
	    /// <param name="button">Button pressed</param>
	    /// <param name="id">Controller ID</param>
	    private void OnBulkBuyResourcesPress(GameObject button, string id) {
            var controller = BaseController.FindObj<BuyBulkResourcesController>(id);
            if (controller == null) {
                log.Error("Accept purchase of bulk buy resources as controller is null");
                return;
            }

            // The button's name carries the answer: "ok" accepts, and after the assertion any
            // other name counts as a decline.
            DebugUtils.Assert(button.name == "ok" || button.name == "cancel", "Bulk buy resources button is invalid: ", button.name);
	        controller.AcceptPurchase(button.name == "ok");
	    }

        /// <summary>
        /// Commit the bulk resource purchase
        /// </summary>
        /// <param name="controller"></param>
        private void OnConfirmBulkResourcePurchase(BuyBulkResourcesController controller) {
            // The controller may have been disposed while the dialog was open, and then the answer
            // is dropped.
            if (Disposable.IsNullOrDisposed(controller)) {
                return;
            }

            controller.AcceptPurchase(true);
        }

        /// <summary>
        /// Cancel the bulk resource purchase
        /// </summary>
        /// <param name="controller"></param>
        private void OnCancelBulkResourcePurchase(BuyBulkResourcesController controller)
        {
            // The same disposal check applies here, so a cancel never reaches a disposed
            // controller.
            if (Disposable.IsNullOrDisposed(controller)) {
                return;
            }

            controller.AcceptPurchase(false);
        }
		#endregion
	}

	
}
