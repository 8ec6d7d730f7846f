/*
 * Handles the support tab's buttons. The customer support button either launches DHCustomerService
 * with the player's id, name and level, or, when USE_DHUNION_CUSTOMER_SERVICE is off, queues the
 * in-game customer support form. The logout button first shows an ok/cancel warning popup and
 * calls Game.Inst.Logout only when the returned object is named "ok".
 */
using System;
using Game.Accounts;
using Game.Data;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Platform.DHUnion;
using Lib.Engine.UIManagement;
using UnityEngine;
using Random = System.Random;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings
{
    public class SupportControlPage : ControlPage
    {
        private static Logger log = Log.GetLoggerForClass(typeof(SupportControlPage));

        public void OnCustomerSupportButtonClicked()
        {
            log.Info("OnCustomerSupportButtonClicked dhu: ", Singleton<Config>.Inst.USE_DHUNION_CUSTOMER_SERVICE);

            if (Singleton<Config>.Inst.USE_DHUNION_CUSTOMER_SERVICE)
            {
                var userInfo = new DHCustomerService.UserInfo()
                {
                    Userid = Singleton<UserAccountManager>.Inst.DH_ID,
                    Nickname = Singleton<RootView>.Inst.BaseControl.PlayerInfo.PlayerName.Replace(' ', '_'),
                    Level = Singleton<RootView>.Inst.BaseControl.PlayerInfo.PlayerLevel
                };

                DHCustomerService.Launch(userInfo);
                // Returning here keeps the in-game support form from opening as well.
                return;
            }

            Singleton<UIManager>.Inst.QueueDialog("CSDialog", "UIAssets/Prefabs/CustomerSupport/CustomerSupportForm.prefab",
                                                  Call<GameObject>.Make(OnCustomerSupportDialogLoaded));
        }


        /// <summary>
        /// Does nothing with the loaded form object.
        /// </summary>
        private void OnCustomerSupportDialogLoaded(GameObject obj)
        {
        }

        public void OnLogoutButtonClicked()
        {
            // OnLogoutButtonWarningResult compares the returned object's name with "ok", which
            // matches the id given here.
            GenericPopupDialogController.ButtonSetup[] buttonList = new GenericPopupDialogController.ButtonSetup[]
            {
                new GenericPopupDialogController.ButtonSetup()
                {
                    buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                    label = "[/s.ok:U]",
                    id = "ok"
                },
                new GenericPopupDialogController.ButtonSetup()
                {
                    buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                    label = "[/s.contextbutton_cancel:U]",
                    id = "cancel"
                },
            };

            Singleton<GameEventManager>.Inst.AddPopupDialog(
                "ACCOUNT_LOGOUT_WARNING",
                "[/s.dialog_mr_title]",
                "[/s.logout_warn]",
                buttonList,
                Call<GameObject>.Make(OnLogoutButtonWarningResult),
                true);
        }

        private void OnLogoutButtonWarningResult(GameObject obj)
        {
            // A null object, "cancel" or any other name leaves the player logged in.
            if (obj != null && obj.name == "ok")
            {
                Game.Inst.Logout();
            }
        }
    }
}
