/*
 * Runs a coin-spend confirmation dialog. InitDialog stores the caller's SpendConfirmInitData and
 * seeds a "showWarning" flag (1 or 0) in the "dialog.goldSpendConfirm" context; the warning
 * checkbox toggles that flag and ShowWarning reads it back. Confirm, cancel and back each log one
 * "spend_confirm" funnel end event and set mPlayerActionClosedDialog, so the destroy hook logs
 * "dialog_forced_closed" only when the dialog went away some other way. Confirm runs OnConfirm
 * before closing, while cancel and back go through BackButtonClose, which picks OnConfirm or
 * OnCancel. InitDialog must run first, since every other method reads mData or mSpendContext.
 */
using System.Collections.Generic;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;
using Lib.Core.Process;
using Game.UIControllers.SpendConfirmation.InitData;
using Lib.Engine.ClientSettings;


namespace Game.UIControllers.SpendConfirmation
{
    class SpendConfirmationPopupController : DialogController, IPropertyInitialisableDialog<SpendConfirmInitData>
    {
        /// <summary>
        /// Player setting that keeps the checkbox choice; InitDialog reads it and
        /// OnConfirmSpendClick writes it, both only when the "enable_spend_warning" feature is on.
        /// </summary>
        private const string PLAYER_SETTINGS_CONFIRM_KEY = "base.enablecoinspendwarning";
        private SpendConfirmInitData mData;
        private Context mSpendContext;
        /// <summary>
        /// Set by every player-driven exit so the destroy hook can tell a player close from a
        /// forced one.
        /// </summary>
        private bool mPlayerActionClosedDialog;

        public void InitDialog(SpendConfirmInitData data)
        {
            mData = data;
            mSpendContext = Context.Root.Get("dialog.goldSpendConfirm");

            // With the feature off, the warning starts shown and the saved setting is ignored.
            bool showWarning = true;
            if (Singleton<RootView>.Inst.IsFeatureEnabled("enable_spend_warning"))
            {
                // If feature is enabled and setting is not seen, set the default to true, otherwise get the value from setting.
                showWarning = Singleton<ClientSettingsManager>.Inst.GetSettingOrElse(PLAYER_SETTINGS_CONFIRM_KEY, true);
            }
            // Kept as an int because OnShowWarningClick flips it with 1 - value: true is stored as
            // 1 and false as 0.
            mSpendContext["showWarning"] = (showWarning ? 1 : 0);
        }

        public void OnConfirmSpendClick()
        {
            Singleton<AnalyticsService>.Inst.LogFunnel("spend_confirm", "end", "confirm_click", mData.AnalyticsReason, new Dictionary<string, object>()
            {
                {"uielement", mData.GameObjectPath},
                {"coins", mData.Cost},
                {"show_warning", ShowWarning()},
            });
            // Set before closing so OnTaldevexDestroy does not log a second, "dialog_forced_closed"
            // end event.
            mPlayerActionClosedDialog = true;
            // Only the confirm path saves the checkbox, so toggling it and then cancelling leaves
            // the saved setting unchanged.
            if (Singleton<RootView>.Inst.IsFeatureEnabled("enable_spend_warning"))
            {
                Singleton<ClientSettingsManager>.Inst.SetSetting(PLAYER_SETTINGS_CONFIRM_KEY, ShowWarning());
            }
            // The spend process runs before Close, while the dialog is still open.
            if (mData.OnConfirm != null)
            {
                mData.OnConfirm.Process();
            }
            Close();
        }

        public void OnCancelSpendClick()
        {
            Singleton<AnalyticsService>.Inst.LogFunnel("spend_confirm", "end", "cancel_click", mData.AnalyticsReason, new Dictionary<string, object>()
            {
                {"uielement", mData.GameObjectPath},
                {"coins", mData.Cost},
                {"show_warning", ShowWarning()},
            });
            mPlayerActionClosedDialog = true;
            // BackButtonClose chooses between OnCancel and OnConfirm and then closes.
            BackButtonClose();
        }

        public void OnBackButtonClick()
        {
            Singleton<AnalyticsService>.Inst.LogFunnel("spend_confirm", "end", "back_click", mData.AnalyticsReason, new Dictionary<string, object>()
            {
                {"uielement", mData.GameObjectPath},
                {"coins", mData.Cost},
                {"show_warning", ShowWarning()},
            });
            mPlayerActionClosedDialog = true;
            BackButtonClose();
        }

        public override void BackButtonClose()
        {

            // A dialog with the cancel button hidden and a cost of 0 or less treats back or cancel
            // as acceptance and runs OnConfirm. Any other case runs OnCancel; for example,
            // HideCancel with a cost of 50 still runs OnCancel.
            if (mData.HideCancel && mData.Cost <= 0)
            {
                if (mData.OnConfirm != null)
                {
                    mData.OnConfirm.Process();
                }
            }
            else
            {
                if (mData.OnCancel != null)
                {
                    mData.OnCancel.Process();
                }
            }

            base.BackButtonClose();
        }


        public void OnShowWarningClick()
        {
            // A missing key reads as 1 (shown), so the first toggle sets 0; 1 - x swaps 1 and 0.
            int showWarning = mSpendContext.GetValueOrElse("showWarning", 1);

            mSpendContext["showWarning"] = 1 - showWarning;

            // Logs the state after the flip.
            Singleton<AnalyticsService>.Inst.LogUI("enable_coin_spend_warning", new Dictionary<string, object>()
            {
                {"show_warning", ShowWarning()},
                {"uielement", StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/').ToString()}
            });
        }

        private bool ShowWarning()
        {
            // Any stored value other than 1 counts as off.
            return mSpendContext.GetValueOrElse("showWarning", 1) == 1;
        }

        protected override void OnTaldevexDestroy()
        {
            // Fallback to log Funnel analytics event if player skipped an action
            // This is about the coin spend warning box closed without any specific action
            if (!mPlayerActionClosedDialog)
            {
                Singleton<AnalyticsService>.Inst.LogFunnel("spend_confirm", "end", "dialog_forced_closed", mData.AnalyticsReason, new Dictionary<string, object>()
                {
                    {"uielement", mData.GameObjectPath},
                    {"coins", mData.Cost},
                    {"show_warning", ShowWarning()},
                });
                // Marks the end event as logged, so a repeated call would not log it again.
                mPlayerActionClosedDialog = true;
            }
            base.OnTaldevexDestroy();
        }


    }
}
