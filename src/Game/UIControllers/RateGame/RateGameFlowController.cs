/*
 * Drives the rate-game prompt from start to finish. Init schedules a RateGameDialogSpawnerProcess;
 * when that process calls back, a popup is queued whose buttons depend on the rate_game_feedback
 * feature: rate, feedback and no thanks, or rate, remind later and no thanks. Button responses,
 * closing the popup, and the feedback form's result all end in CompleteFlow, except the form's
 * back button, which reopens the popup. CompleteFlow logs a funnel step, marks the controller
 * complete for final outcomes, invokes the completion callback and disposes this object.
 * mResponseCode is carried into every funnel log and into the review form.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.Event;
using Lib.Engine.Platform.DHUnion;
using Lib.Engine.UIManagement;
using Game.Comms.Platform;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.CustomerSupport;
using UnityEngine;

namespace Game.UIControllers.RateGame
{
    public sealed class RateGameFlowController : Disposable
    {
        private static Logger log = Log.GetLoggerForClass(typeof(RateGameFlowController));

        private string mResponseCode = string.Empty;
        /// <summary>
        /// Non-null only while the popup is open and hooked; each handler clears it first, so
        /// closing the popup and responding to it cannot both complete the flow.
        /// </summary>
        private GenericPopupDialogController mPopupController;
        private Call<RateGameFlowController> mOnComplete;

        /// <summary>
        /// The owned scheduled process; Dispose unregisters it and Init replaces any earlier one.
        /// </summary>
        private RateGameDialogSpawnerProcess mRateGameDialogSpawner;

        public override void Dispose()
        {
            // Covers a flow disposed before the spawner finished, so the pending process is
            // unregistered and disposed rather than left running.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mRateGameDialogSpawner);
            base.Dispose();
        }

        public void Init(Call<RateGameFlowController> callbackOnCompleted, string responseCode)
        {
            log.Info("Launching rate game flow: ", responseCode);

            mOnComplete = callbackOnCompleted;
            mResponseCode = responseCode;

            var spawner = new RateGameDialogSpawnerProcess(responseCode, Call<RateGameDialogSpawnerProcess>.Make(OnRateGameDialogSpawnerComplete));
            // Calling Init again disposes the earlier spawner, so only the newest spawner can open
            // the popup.
            Singleton<Scheduler>.Inst.DisposeAndSwapWithNewProcess(ref mRateGameDialogSpawner, spawner);
        }

        private void OnRateGameDialogSpawnerComplete(RateGameDialogSpawnerProcess spawner)
        {
            // Callbacks from a spawner that has since been replaced are ignored.
            if (ReferenceEquals(spawner, mRateGameDialogSpawner))
            {
                mRateGameDialogSpawner = null; // has been disposed
                log.Info("Spawner completed, launching popup");
                // The phase labels the funnel entry: "start" here and "step" when the popup is
                // reopened from the feedback form.
                LoadInitialRateGamePopup("start");
            }
        }

        private void LoadInitialRateGamePopup(string phase)
        {
            GenericPopupDialogController.ButtonSetup[] buttonList = null;
            string prefab;
            
            if (Singleton<RootView>.Inst.IsFeatureEnabled("rate_game_feedback"))
            {
                prefab = "UIAssets/Prefabs/UI/Popups/FeaturePicturePopupDialogWithClose.prefab";
                buttonList = new GenericPopupDialogController.ButtonSetup[]
                {
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.Gold,
                        id = "ratenow",
                        label = "[/s.yes:U]"
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        id = "feedback",
                        label = "[/s.send_feedback:U]"
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        id = "nothanks",
                        label = "[/s.no_thanks:U]"
                    },
                };
            }
            else
            {
                prefab = "UIAssets/Prefabs/UI/Popups/FeaturePicturePopupDialog.prefab";
                buttonList = new GenericPopupDialogController.ButtonSetup[]
                {
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.Gold,
                        id = "ratenow",
                        label = "[/s.rate_now:U]"
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        id = "remindlater",
                        label = "[/s.remind_later:U]"
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        id = "nothanks",
                        label = "[/s.no_thanks:U]"
                    },

                };
            }

            Singleton<AnalyticsService>.Inst.LogFunnel("rate_game", phase, "open_dialog", mResponseCode);
            // buttonList is bound into the load callback, so OnPopupLoaded adds exactly the set
            // chosen above.
            Singleton<UIManager>.Inst.QueueDialog("RateGame", prefab, Call<GameObject>.Make(OnPopupLoaded, buttonList), RootView.LAYER_PRIMARY_DIALOGS, 300);
        }

        private void OnPopupLoaded(GameObject popup, GenericPopupDialogController.ButtonSetup[] buttonList)
        {
            mPopupController = popup.GetComponent<GenericPopupDialogController>();
            // Init receives the button count, and then each button is added in array order.
            mPopupController.Init("[/s.rate_dialog_title:U]", "[/s.rate_dialog_description]",
                Call<GameObject>.Make(OnRateGamePopupResponse),
                buttonList.Length,
                string.Empty,
                false);
            for (var i = 0; i < buttonList.Length; i++)
                mPopupController.AddButton(buttonList[i]);
            mPopupController.IsDismissable = true;
            // Closing the popup without a recognised response reaches OnPopupClosed and ends the
            // flow as a cancel.
            mPopupController.OnDialogClosed += OnPopupClosed;
        }

        private void OnPopupClosed()
        {
            // Null means a button response already unhooked this handler, so the flow completes
            // only once.
            if (mPopupController != null)
            {
                mPopupController = null;
                CompleteFlow(false, "close_popup");
            }
        }

        private void OnRateGamePopupResponse(GameObject go)
        {
            if (mPopupController != null)
            {
                // Unhooking first stops the popup's own close from also running the cancel path in
                // OnPopupClosed.
                mPopupController.OnDialogClosed -= OnPopupClosed;
                mPopupController = null;
            }

            log.Info("Button selected: ", go.name);

            // Without a rate-game controller the method returns here without completing the flow,
            // calling back or disposing.
            if (Singleton<RootView>.Inst.RateGameControl == null)
            {
                log.Remote("ERROR.RateGameFlowController.OnRateGamePopupResponse", "Recieved rate dialog response but rate game controller does not exist");
                return;
            }

            // The cases match the button ids set in LoadInitialRateGamePopup.
            switch (go.name)
            {
                case "ratenow":
                    log.Info("User has selected rate now");

                    IPlatformComms comms = Singleton<RootView>.Inst.PlatformComms;
                    DebugUtils.Assert(comms != null, "Cannot open store if platform comms is null");
                    if (comms != null)
                        comms.GotoGameInStore();

                    // The flow completes as "rate" whether or not comms existed to open the store.
                    CompleteFlow(true, "rate");
                    break;

                case "nothanks":
                    log.Info("User has selected no thanks");
                    CompleteFlow(true, "no");
                    break;

                case "remindlater":
                    log.Info("User has selected remind later");
                    // markComplete is false, so RateGameControl.MarkComplete is not called.
                    CompleteFlow(false, "remind");
                    break;

                case "feedback":
                    log.Info("User has selected send feedback");
                    Singleton<AnalyticsService>.Inst.LogFunnel("rate_game", "step", "feedback", mResponseCode);
					// Feedback does not complete the flow here; completion waits for
					// OnGameReviewFormResult.
					Singleton<UIManager>.Inst.QueueDialog("GameReview", "UIAssets/Prefabs/Platforms/HandheldDevice/CustomerSupport/Handheld-GameReviewForm.prefab", Call<GameObject>.Make(OnGameReviewFormDialogLoaded));

                    break;

                default:
                    log.Remote("ERROR.RateGameFlowController.OnRateGamePopupResponse", "Unknown rate game dialog response: ", go.name);
                    CompleteFlow(false, "error");
                    break;
            }
        }

        private void OnGameReviewFormDialogLoaded(GameObject dialogObj)
        {
            GameReviewDialogController controller = dialogObj.GetComponent<GameReviewDialogController>();
            controller.Init(mResponseCode, Call<GameReviewDialogController.ReviewResultType>.Make(OnGameReviewFormResult));
        }

        private void OnGameReviewFormResult(GameReviewDialogController.ReviewResultType result)
        {
            log.Info("Game review form completed with result: ", result);

            switch (result)
            {
                case GameReviewDialogController.ReviewResultType.Completed:
                    CompleteFlow(true, "feedback_completed");
                    break;

                case GameReviewDialogController.ReviewResultType.Closed:
                    CompleteFlow(false, "feedback_closed");
                    break;

                case GameReviewDialogController.ReviewResultType.BackButton:
                    Singleton<AnalyticsService>.Inst.LogFunnel("rate_game", "step", "feedback_back", mResponseCode);
                    // Back reopens the rate popup with phase "step", so the flow stays alive.
                    LoadInitialRateGamePopup("step");
                    break;

                default:
                    log.Remote("ERROR.RateGameFlowController.OnGameReviewFormResult", "Unknown review result: ", result);
                    CompleteFlow(false, "error");
                    break;
            }
        }

        void CompleteFlow(bool markComplete, string stepName)
        {
            log.Info("Flow completed. markComplete: ", markComplete, ", Step: ", stepName);

            // For example, CompleteFlow(false, "remind") logs the funnel entry ("rate_game",
            // "cancel", "remind", response code).
            var result = markComplete ? "end" : "cancel";
            Singleton<AnalyticsService>.Inst.LogFunnel("rate_game", result, stepName, mResponseCode);
            
            if (markComplete)
            {
                var controller = Singleton<RootView>.Inst.RateGameControl;
                // The controller may already be gone or disposed, so MarkComplete runs only on a
                // live instance.
                if (Disposable.IsAlive(controller))
                    controller.MarkComplete();
            }

            if (mOnComplete != null)
                mOnComplete.Process(this);

            // Disposing last also tears down any leftover spawner; this object must not be used
            // after the callback returns.
            Dispose();
        }
    }
}
