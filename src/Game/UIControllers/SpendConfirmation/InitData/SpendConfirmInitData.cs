/*
 * Describes one coin-spend confirmation dialog and decides whether it should appear at all. The
 * constructor stores the cost, the confirm callback, the analytics reason and the hierarchy path
 * of the triggering GameObject. It also fills the dialog.goldSpendConfirm context with the cost,
 * default flags and processed title, body and button texts, which the setters can override before
 * the dialog loads. CanLoadDialog either lets the dialog load or runs the confirm callback at once
 * and returns false. DialogWillBeQueued logs the open step of the spend_confirm funnel.
 */
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Entity;

namespace Game.UIControllers.SpendConfirmation.InitData
{
    internal class SpendConfirmInitData : DialogInitProperties
    {
        /// <summary>
        /// Costs at or below this value count as free.
        /// </summary>
        const int MIN_COST_THRESHHOLD = 0;

        const string TEXT_BODY = "[/s.spend_confirmation_dialog_cost_message]";
        const string TEXT_TITLE = "[/s.spend_confirmation_dialog_title:U]";
        const string TEXT_CANCEL = "[/s.common_cancel]";
        const string TEXT_CONFIRM = "[/s.common_confirm]";

        int mCost;
        Call mOnConfirm;
        Call mOnCancel;
        string mGameObjectPath;
        string mAnalyticsReason;
        bool mAlwaysShow;
        bool mShowZeroAsFree;
        Context mContext;
        bool mHideCancel;

        public SpendConfirmInitData(int cost, Call onConfirm, UnityEngine.GameObject gameObj, string reason)
        {
            mCost = cost;
            mOnConfirm = onConfirm;
            // A null GameObject records fixed text instead of a hierarchy path, so analytics still
            // receive a uielement value.
            mGameObjectPath = gameObj == null ? "No Game Object Path" : StringUtil.EmptyStringBuilder.AppendHierarchy(gameObj, '/').ToString();
            mAnalyticsReason = reason;

            mContext = Context.Root.Get("dialog.goldSpendConfirm");
            mContext["Coins"] = cost;
            // Flags are stored in the context as 1 or 0, matching the setters below.
            mContext["hideCheckbox"] = 0;
            mContext["showZeroAsFree"] = 0;
            mContext["title"] = mContext.Process(TEXT_TITLE);
            mContext["text"] = mContext.Process(TEXT_BODY);
            mContext["hideCancel"] = 0;
            mContext["cancelText"] = mContext.Process(TEXT_CANCEL);
            mContext["confirmText"] =  mContext.Process(TEXT_CONFIRM);
        }

        public override bool CanLoadDialog()
        {
            // A free cost skips the dialog and confirms at once unless ShowZeroAsFree is set.
            // Example: cost 0 without ShowZeroAsFree runs OnConfirm and returns false; with it
            // set, cost 0 goes on to the checks below.
            if(mCost <= MIN_COST_THRESHHOLD && !mShowZeroAsFree)
            {
                if (mOnConfirm != null)
                {
                    mOnConfirm.Process();
                }
                return false;
            }

            // AlwaysShow bypasses the feature flag and the client setting. Otherwise the dialog
            // shows only when enable_spend_warning is on, base.enablecoinspendwarning is true
            // (read as true when unset) and cost is above zero. Example: cost 0 with
            // ShowZeroAsFree but without AlwaysShow falls through to the final branch and confirms
            // without a dialog.
            if(AlwaysShow)
            {
                return base.CanLoadDialog();
            }
            else if(Singleton<RootView>.Inst.IsFeatureEnabled("enable_spend_warning") && 
                Singleton<ClientSettingsManager>.Inst.GetSettingOrElse("base.enablecoinspendwarning", true) && mCost > MIN_COST_THRESHHOLD)
            {
                return base.CanLoadDialog();
            }
            else
            {
                // Even when the dialog is skipped, the confirm callback still runs.
                if (mOnConfirm != null)
                {
                    mOnConfirm.Process();
                }
                return false;
            }
        }

        public string TitleTextOverride { set { mContext["title"] = mContext.Process(value); } }
        public string BodyTextOverride { set { mContext["text"] = mContext.Process(value); } }
        public bool HideDisableCheckbox { set { mContext["hideCheckbox"] = value ? 1 : 0; } }
        public bool AlwaysShow { get { return mAlwaysShow; } set { mAlwaysShow = value; } }
        /// <summary>
        /// This value is read only by the zero-cost check in CanLoadDialog.
        /// </summary>
        public bool ShowZeroAsFree { set { mShowZeroAsFree = value; } }
        public int Cost { get { return mCost; } }
        public Call OnConfirm { get { return mOnConfirm; } }
        public string GameObjectPath { get { return mGameObjectPath; } }
        public Call OnCancel { get { return mOnCancel; } set { mOnCancel = value; } }
        /// <summary>
        /// Keeps the field and the context flag in step.
        /// </summary>
        public bool HideCancel { get { return mHideCancel; } set { mContext["hideCancel"] = value ? 1 : 0; mHideCancel = value; } }
        public string CancelTextOverride { set { mContext["cancelText"] = mContext.Process(value); } }
        public string ConfirmTextOverride { set { mContext["confirmText"] = mContext.Process(value); } }
        public string AnalyticsReason { get { return mAnalyticsReason; } }

        public override void DialogWillBeQueued()
        {
            // Logs the funnel step with the triggering element's path and the coin cost, then
            // continues queuing.
            Singleton<AnalyticsService>.Inst.LogFunnel("spend_confirm", "start", "open_dialog", mAnalyticsReason, new Dictionary<string, object>() { {"uielement",mGameObjectPath}, {"coins",mCost} });
            base.DialogWillBeQueued();
        }
    }
}
