/*
 * Reports a "store_flow" funnel to the analytics service while the player moves through stacked
 * store dialogs. Opening a dialog pushes its tag: the first open starts a funnel and later opens
 * log steps. Back actions and purchases also log steps. Backing out of the last dialog, or closing
 * all, ends the funnel and re-arms the next open to start a new one. The dialog stack, store
 * session id and two funnel flags are shared by every logging call. Continue, purchase and end
 * events are dropped while no funnel is active. Each payload carries the session id and the joined
 * stack.
 */
using Lib.Core.Utils;
using System.Collections.Generic;
using Lib.Core.Logging;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Engine.Analytics;

namespace Game.Controllers.Managers {
  public sealed class StoreFlowAnalyticsManager : Singleton<StoreFlowAnalyticsManager> {
    /// <summary>
    /// Purchase details passed straight through into the purchase step payload as
    /// "purchaseCategory", "type", "cost" and "quantity".
    /// </summary>
    public struct AnalyticsPurchaseData {
      public string mPurchaseCategory;
      public Dictionary<string, object> mType;
      public Dictionary<string, object> mCost;
      public int mQuantity;

      public AnalyticsPurchaseData(string res, Dictionary<string, object> type, Dictionary<string, object> cost, int quantity) {
        mPurchaseCategory = res;
        mType  = type;
        mCost = cost;
        mQuantity = quantity;
      }
    }
    private enum AnalyticsAction : int {
      DialogOpen,
      DialogBack,
      DialogCloseAll,
      DialogPurchase
    }

    private const string STORE_FLOW_ANALYTICS_NAME = "store_flow";

    private static Logger log = Log.GetLoggerForClass(typeof(StoreFlowAnalyticsManager));

    private Stack<string> mCurrentDialogStack = new Stack<string>();
    /// <summary>
    /// Set from the item market when a funnel starts. It stays -1, or keeps the previous session's
    /// value, when no market controller exists.
    /// </summary>
    private int mStoreSessionId = -1;
    /// <summary>
    /// mIsNewAnalyticsFunnel chooses start versus continue on open; mIsFunnelActive gates every
    /// non-start event. Start flips both, and complete flips them back.
    /// </summary>
    private bool mIsNewAnalyticsFunnel = true;
    private bool mIsFunnelActive = false;

    public void PerformedDialogOpen(string dialogTag) {
      mCurrentDialogStack.Push(dialogTag);
      SendAnalyticsEvent(AnalyticsAction.DialogOpen);
    }

    /// <summary>
    /// The back event is sent before Pop, so SendAnalyticsEvent still counts the dialog being
    /// closed. A tag mismatch is logged, but the top is popped anyway. If the funnel just ended,
    /// the follow-up continue is skipped, which also keeps Peek off the now empty stack.
    /// </summary>
    public void PerformedDialogBackAction(string dialogTag) {
      if (mCurrentDialogStack.Count > 0) {
        SendAnalyticsEvent(AnalyticsAction.DialogBack);
        string poppedItem = mCurrentDialogStack.Pop();
        if (dialogTag != poppedItem) {
          log.Error("Dialog tag for the back button analytics event does not match the expected dialog in the current stack. Expected: ", dialogTag, " Actual: ", poppedItem);
          log.Remote("ERROR.StoreFlowAnalyticsManager.PerformedDialogBackAction", "Dialog tag for the back button analytics event does not match the expected dialog");
        } else {
          LogAnalyticsFunnelContinue("dialog_open", "subsequent_open");
        }
      }
    }

    /// <summary>
    /// Completion is logged before Clear so the payload still lists the open dialogs.
    /// </summary>
    public void PerformedDialogCloseAll() {
      SendAnalyticsEvent(AnalyticsAction.DialogCloseAll);
      mCurrentDialogStack.Clear();
    }

    public void PerformPurchaseWithinDialog(AnalyticsPurchaseData purchaseData) {
      SendAnalyticsEvent(AnalyticsAction.DialogPurchase, purchaseData);
    }

    /// <summary>
    /// Non-purchase actions get the zero-initialised struct, with null dictionaries and quantity 0,
    /// which only the purchase case reads.
    /// </summary>
    private void SendAnalyticsEvent(AnalyticsAction actionType, AnalyticsPurchaseData purchaseData = new AnalyticsPurchaseData()) {
      switch (actionType) {
        case AnalyticsAction.DialogOpen:
          if (mIsNewAnalyticsFunnel) {
            LogAnalyticsFunnelStart();
          } else {
            LogAnalyticsFunnelContinue("dialog_open", "subsequent_open");
          }
          break;
        case AnalyticsAction.DialogBack:
          // A stack count of 1 means the last open dialog is being backed out of, so the funnel
          // ends; deeper stacks log a back step.
          if (mCurrentDialogStack.Count == 1) {
            LogAnalyticsFunnelComplete("dialog_closed");
          } else {
            LogAnalyticsFunnelContinue("dialog_back", "back_button_selected");
          }
          break;
        case AnalyticsAction.DialogCloseAll:
          LogAnalyticsFunnelComplete("all_closed");
          break;
        case AnalyticsAction.DialogPurchase:
          LogAnalyticsFunnelPurchase(purchaseData);
          break;
        default:
          log.Error("Unsupported analytics action type: " + actionType.ToString());
          log.Remote("ERROR.StoreFlowAnalyticsManager.SendAnalyticsEvent", "Unsupported analytics action type");
          break;
      }
    }

    /// <summary>
    /// The stack already holds the new tag here, because PerformedDialogOpen pushes before sending.
    /// </summary>
    private void LogAnalyticsFunnelStart() {
      ItemMarketController itemMarketController = Singleton<RootView>.Inst.BaseControl.ItemMarket;
      if (itemMarketController != null) {
        mStoreSessionId = Singleton<RootView>.Inst.BaseControl.ItemMarket.GetStoreSessionId();
      }
      Singleton<AnalyticsService>.Inst.LogFunnel(STORE_FLOW_ANALYTICS_NAME, "start", "new_flow_started", GetAnalyticsReason("new_open"), new Dictionary<string, object>() { { "store_session_id", mStoreSessionId }, { "dialog_stack", GetCurrentDialogStack() } });
      mIsNewAnalyticsFunnel = false;
      mIsFunnelActive = true;
    }

    private void LogAnalyticsFunnelContinue(string stepName, string reason) {
      if (mIsFunnelActive) {
        Singleton<AnalyticsService>.Inst.LogFunnel(STORE_FLOW_ANALYTICS_NAME, "step", stepName, GetAnalyticsReason(reason), new Dictionary<string, object>() { { "store_session_id", mStoreSessionId }, { "dialog_stack", GetCurrentDialogStack() } });
      }
    }

    private void LogAnalyticsFunnelPurchase(AnalyticsPurchaseData purchaseData) {
      if (mIsFunnelActive) {
        Singleton<AnalyticsService>.Inst.LogFunnel(STORE_FLOW_ANALYTICS_NAME, "step", "purchase", GetAnalyticsReason("purchase"),
          new Dictionary<string, object>() {
            { "store_session_id", mStoreSessionId }, 
            { "dialog_stack", GetCurrentDialogStack() }, 
            { "purchaseCategory", purchaseData.mPurchaseCategory },
            { "type", purchaseData.mType },
            { "cost" , purchaseData.mCost },
            { "quantity" , purchaseData.mQuantity }
          }
        );
      }
    }

    private void LogAnalyticsFunnelComplete(string reason) {
      if (mIsFunnelActive) {
        Singleton<AnalyticsService>.Inst.LogFunnel(STORE_FLOW_ANALYTICS_NAME, "end", "ui_flow_concluded", GetAnalyticsReason(reason), new Dictionary<string, object>() { { "store_session_id", mStoreSessionId }, { "dialog_stack", GetCurrentDialogStack() } });
        mIsNewAnalyticsFunnel = true;
        mIsFunnelActive = false;
      }
    }

    /// <summary>
    /// Prefixes the reason with the top dialog tag: top "gems" with "purchase" gives
    /// "gems::purchase". It is reached only while a funnel is active, and an active funnel always
    /// has at least one tag on the stack.
    /// </summary>
    private string GetAnalyticsReason(string reason) {
      return StringUtil.EmptyStringBuilder.Append(mCurrentDialogStack.Peek()).Append("::").Append(reason).ToString();
    }

    /// <summary>
    /// Stack.ToArray lists the top first, so pushing "a" then "b" yields "b::a". An empty stack
    /// yields an empty string.
    /// </summary>
    private string GetCurrentDialogStack() {
      string resultString = string.Empty;
      string[] currentStack = mCurrentDialogStack.ToArray();
      for (int i = 0; i < currentStack.Length; i++) {
        if (i == currentStack.Length - 1) {
          resultString += currentStack[i];
        } else {
          resultString += currentStack[i] + "::";
        }
      }
      return resultString;
    }
  }
}
