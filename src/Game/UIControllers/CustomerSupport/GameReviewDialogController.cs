/*
 * Collects a player's game review (a rating slider, a feedback category, an email and a free-text
 * description) and submits it through the customer-support base class, then reports how the dialog
 * ended to a callback. Init must run first: it stores the analytics response code and callback,
 * processes the labels and watermarks through the root game-data context, and pre-fills the email
 * from player settings. The base class reads the Email, SupportCode, Subject and Description
 * overrides. OnSendSupportRequestClick validates the input before calling SubmitSupportMessage.
 * The started and lodged overrides log funnel analytics and show success or failure popups, and
 * the callback fires at most once per Init.
 */
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Analytics;
using Lib.Engine.UIManagement;

using Game.UIControllers.CustomerSupport.Data;
using Game.Entity;

namespace Game.UIControllers.CustomerSupport
{
    public sealed class GameReviewDialogController : CustomerSupportDialogBase
    {
        /// <summary>
        /// Tells the Init callback how the dialog ended: Completed after a successful submission,
        /// Closed from the cancel button, and BackButton from the back-button close path.
        /// </summary>
        public enum ReviewResultType
        {
            Completed = 0,
            Closed,
            BackButton
        }

        [SerializeField]
        private UILabel m_CategoryLabel;
        [SerializeField]
        private UIInput m_EmailLabel;
        [SerializeField]
        private string m_EmailWatermark;
        [SerializeField]
        private UIInput m_DescriptionLabel;
        [SerializeField]
        private string m_DescriptionWatermark;
        [SerializeField]
        private UISlider m_RatingSlider;

        /// <summary>
        /// Holds the serialized default category until OnCategorySelected replaces it. Its
        /// SupportCode must be non-empty before a send is accepted.
        /// </summary>
        [SerializeField]
        private CSSupportCategory m_CurrentSupportCategory;

        private Call<ReviewResultType> mOnCompletedCallback;
        /// <summary>
        /// Is true while the category popup prefab is queued, so repeated clicks cannot queue a
        /// second popup. OnCategoryPopupLoaded clears it.
        /// </summary>
        private bool mLoadingCategoryPopup;

        /// <summary>
        /// Sent as the response code with every funnel log. It stays empty until Init sets it.
        /// </summary>
        private string mResponseCode = string.Empty;

        #region Properties
		/// <summary>
		/// Scales the slider's 0–1 value to a whole percent, for example 0.736 becomes 73.6 and
		/// rounds to 74. The result is returned as a float.
		/// </summary>
		private float RatingAsPercentage
		{
			get { return Mathf.RoundToInt(m_RatingSlider.value * 100.0f); }
		}

		protected override string Email
		{
			get { return m_EmailLabel.value; }
		}

		protected override string SupportCode
		{
			// Sent unchanged for every review whatever category is chosen. The chosen category's
			// code goes into Subject and Description instead.
			get { return "category__feedback_survey"; }
		}

		protected override string Subject
		{
			get
			{
				// Builds the rating and category prefix. For example, rating 74 with category code
				// "abc" gives "74% - abc".
				return StringUtil.EmptyStringBuilder.Append(RatingAsPercentage).Append("% - ").Append(m_CurrentSupportCategory.SupportCode).ToString();
			}
		}

		protected override string Description
		{
			get
			{
				string description = TrimmedValueOrNull(m_DescriptionLabel.value);
				// Returns null when no description text remains, so the rating prefix is never
				// sent on its own.
				if (description == null)
				{
					return null;
				}
				else
				{
					// Uses the same prefix as Subject, then a colon, a blank line and the text.
					// For example, this gives "74% - abc:\n\nGreat game".
					return StringUtil.EmptyStringBuilder.Append(RatingAsPercentage).Append("% - ").Append(m_CurrentSupportCategory.SupportCode).Append(":\n\n").Append(description).ToString();
				}
			}
		}
        #endregion

        /// <summary>
        /// Calling Init again replaces the stored callback, which allows one more result to be
        /// reported. The email field is only overwritten when player settings exist.
        /// </summary>
        public void Init(string responseCode, Call<ReviewResultType> onCompleteCallback)
        {
			mResponseCode = responseCode;
            mOnCompletedCallback = onCompleteCallback;

            m_CategoryLabel.text = Lib.Engine.GameData.Context.Root.Process(m_CurrentSupportCategory.DisplayName);
            m_EmailLabel.defaultText = Lib.Engine.GameData.Context.Root.Process(m_EmailWatermark);
            m_DescriptionLabel.defaultText = Lib.Engine.GameData.Context.Root.Process(m_DescriptionWatermark);

            var playerSettings = Singleton<RootView>.Inst.FrameworkPlayerSettings;
            if (playerSettings != null)
            {
				m_EmailLabel.value = playerSettings.Email;
            }
        }

		/// <summary>
		/// apiResponseData may be null, in which case the analytics parameters stay null. On
		/// success the dialog reports Completed and closes. On failure it stays open without
		/// invoking the callback, so the player can try again.
		/// </summary>
		protected override void OnSupportRequestLodged(bool success, Dictionary<string, object> apiResponseData)
		{
            Dictionary<string, object> analyticsRatingParams = null;
			if (apiResponseData != null)
			{
				// Each key is read with a fallback ("Unknown" for the ticket, false for success
				// and error), so these three entries are always present.
				analyticsRatingParams = new Dictionary<string, object>
				{
					{ "TicketId", apiResponseData.GetValueOrElse("ticket", "Unknown") },
					{ "TicketResult", apiResponseData.GetValueOrElse("success", false) },
					{ "TicketSubmitError", apiResponseData.GetValueOrElse("error", false) }
				};

				object message;
				// The message entry is added only when the response has a non-null value for it.
				if (apiResponseData.TryGetValue("message", out message) && message != null)
				{
					analyticsRatingParams.Add("TicketSubmitMessage", message);
				}
			}

			if (success)
			{
				Singleton<GameEventManager>.Inst.AddPopupDialog("CS_SUCCESS", "[/s.dialog_mr_title]", "[/s.customer_support_send_success]", GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue), null, true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, string.Empty);
				Singleton<AnalyticsService>.Inst.LogFunnel("rate_game", "step", "feedback_send_complete", mResponseCode, analyticsRatingParams);

				// The result is reported before Close. SendCompleteResponse clears the callback,
				// so a later close path cannot report a second result.
				SendCompleteResponse(ReviewResultType.Completed);
				Close();
			}
			else
			{
				Singleton<AnalyticsService>.Inst.LogFunnel("rate_game", "step", "feedback_send_failed", mResponseCode, analyticsRatingParams);

				Singleton<GameEventManager>.Inst.AddPopupDialog("CS_FAILED", "[/s.dialog_mr_title]", "[/s.customer_support_failed]", GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue), null, true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, string.Empty);
			}
		}

		protected override void OnSupportRequestStarted()
		{
			// Logs the raw 0–1 slider value, not the rounded percentage used in Subject.
			Singleton<AnalyticsService>.Inst.LogFunnel("rate_game", "step", "feedback_send_start", mResponseCode, new Dictionary<string, object>
			{
				{ "Category", m_CurrentSupportCategory.SupportCode },
				{ "Rating", m_RatingSlider.value }
			});
			
			base.OnSupportRequestStarted();
		}

		/// <summary>
		/// Checks the category first and then the description; either failure shows a message and
		/// returns without submitting. The email is not checked here.
		/// </summary>
		public void OnSendSupportRequestClick()
		{
            var supportCode = m_CurrentSupportCategory.SupportCode;
            if (string.IsNullOrEmpty(supportCode))
            {
                DisplayMissingInfoMessage("[/s.customer_support_missing_category]");
                return;
            }
            
            var description = TrimmedValueOrNull(m_DescriptionLabel.value);
            if (string.IsNullOrEmpty(description))
            {
                DisplayMissingInfoMessage("[/s.customer_support_missing_description]");
                return;
            }

            SubmitSupportMessage();
		}

		public void ShowCategoryPopup()
		{
            // Ignores clicks while a previously queued popup is still loading.
            if (mLoadingCategoryPopup)
            {
                return;
            }
            mLoadingCategoryPopup = true;
            Singleton<UIManager>.Inst.QueueDialog("Control Settings Popup", "UIAssets/Prefabs/Platforms/HandheldDevice/CustomerSupport/Handheld-GameReviewCategoryPopup.prefab", Call<GameObject>.Make(OnCategoryPopupLoaded), RootView.LAYER_WARNING_DIALOGS, 0);
        }

        private void OnCategoryPopupLoaded(UnityEngine.GameObject obj)
        {
            // Reset before the component lookup, so a prefab without the controller still allows
            // another attempt.
            mLoadingCategoryPopup = false;
            var controller = obj.GetComponent<CustomerSupportCategoryPopupController>();
            if (controller != null)
            {
                // The player's choice comes back through OnCategorySelected.
                controller.Init(Lib.Core.Process.Call<CSSupportCategory>.Make(OnCategorySelected));
            }
        }

        private void OnCategorySelected(CSSupportCategory categoryType)
        {
            m_CurrentSupportCategory = categoryType;
            // Refreshes the label the same way Init does, so it always shows the current category.
            m_CategoryLabel.text = Lib.Engine.GameData.Context.Root.Process(m_CurrentSupportCategory.DisplayName);
        }

        /// <summary>
        /// Invokes the callback and then clears it, which limits each Init to one reported result.
        /// </summary>
        private void SendCompleteResponse(ReviewResultType result)
        {
            if (mOnCompletedCallback != null)
            {
                mOnCompletedCallback.Process(result);
                mOnCompletedCallback = null;
            }
        }

        public void OnCancelReviewButtonPressed()
        {
            SendCompleteResponse(ReviewResultType.Closed);
            Close();
        }

        /// <summary>
        /// Reports BackButton before the base close runs.
        /// </summary>
        public override void BackButtonClose()
        {
            SendCompleteResponse(ReviewResultType.BackButton);
            base.BackButtonClose();
        }
    }
}
