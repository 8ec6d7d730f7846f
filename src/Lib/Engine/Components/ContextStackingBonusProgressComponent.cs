/*
 * Draws a stacking bonus bar from bound values: a threshold marker, an active bar sized by a
 * positive count and a destroyed bar sized by the positive plus negative count. All three are
 * scaled against the background sprite's width over the range max minus min. Awake turns the
 * inspector fields into bind keys with fallback values and builds the bind string. Each context
 * update reads the current values and then resizes or hides each optional part.
 */
using System;
using UnityEngine;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
    /// <summary>
    /// This class adds activated stacking bar, destroyed stacking bar into the progress bar
    /// </summary>
    [AddComponentMenu("Context/Stacking Bonus Progress")]
    internal class ContextStackingBonusProgressComponent : ContextBindComponent
    {
        #region Private Variable
        private static readonly Logger log = Log.GetLoggerForClass(typeof(ContextStackingBonusProgressComponent));

        [SerializeField]
        private GameObject m_MinIndicatorObject;
        [SerializeField]
        private UISprite m_BackgroundSprite;
        [SerializeField]
        private UISprite m_DestroyedProgressBar;
        [SerializeField]
        private UISprite m_ActiveProgressBar;

        /// <summary>
        /// Awake overwrites these inspector strings with the out values from the optional-bind
        /// setup, so after Awake they hold what that setup returned rather than the typed text.
        /// </summary>
        [SerializeField]
        private string m_MinValue;
        [SerializeField]
        private string m_MaxValue;
        [SerializeField]
        private string m_RequiredThreshold;
        [SerializeField]
        private string m_NegativeCount;
        [SerializeField]
        private string m_PositiveCount;
        [SerializeField]
        private string m_PositiveBarColour;

        private string mBindString;
        /// <summary>
        /// Fallback values filled in by Awake: 1 for the required threshold and 0 for the other
        /// floats.
        /// </summary>
        private float mMinValueDefault;
        private float mMaxValueDefault;
        private float mRequiredThresholdDefault;
        private float mNegativeCountDefault;
        private float mPositiveCountDefault;
        private string mPositiveBarColourDefault;

        #endregion Private Variable
        #region Override Methods
        protected override void Awake()
        {
            base.Awake();

            // Set up Optional Binds
            var stringBuilder = StringUtil.EmptyStringBuilder;
            // All six setups share one builder, and its final text becomes the bind string that
            // GetBindString returns.
            SetupOptionalBindFloat(stringBuilder, m_MinValue, out m_MinValue, out mMinValueDefault, 0f);
            SetupOptionalBindFloat(stringBuilder, m_MaxValue, out m_MaxValue, out mMaxValueDefault, 0f);
            SetupOptionalBindFloat(stringBuilder, m_RequiredThreshold, out m_RequiredThreshold, out mRequiredThresholdDefault, 1f);
            SetupOptionalBindFloat(stringBuilder, m_NegativeCount, out m_NegativeCount, out mNegativeCountDefault, 0f);
            SetupOptionalBindFloat(stringBuilder, m_PositiveCount, out m_PositiveCount, out mPositiveCountDefault, 0f);
            SetupOptionalBindString(stringBuilder, m_PositiveBarColour, out m_PositiveBarColour, out mPositiveBarColourDefault);

            // Find The Bind String
            mBindString = stringBuilder.ToString();
        }

        public override string GetBindString()
        {
            return mBindString;
        }

        protected override void UpdateValue(Context context)
        {
            UpdateProgressComponent(context);
        }
        #endregion Override Methods
        #region Private Methods
        /// <summary>
        /// Update the progress component that are required threshold, min indicator object, negative and positive count
        /// </summary>
        /// <param name="context"></param>
        private void UpdateProgressComponent(Context context)
        {
            // Get current Min value
            float minValue = GetOptionalBindFloat(context, m_MinValue, mMinValueDefault);

            // Get current Max value
            float maxValue = GetOptionalBindFloat(context, m_MaxValue, mMaxValueDefault);

            // Get current Required Threshold value
            float requiredThreshold = GetOptionalBindFloat(context, m_RequiredThreshold, mRequiredThresholdDefault);

            // Check whether the Max value is 0 first
            if (maxValue == 0f)
            {
                // An unbound max falls back to 0 and lands here. Returning early leaves all three
                // parts as the previous update left them.
                log.Error("Max value for ContextStackingBonusProgressContext set incorrectly. This value cannot be set to 0. Max: ", maxValue);
                log.Remote("ERROR.ContextStackingBonusProgressContext.UpdateProgressComponent", "Max value is set incorrectly. This value cannot be set to 0.");
                return;
            }

            // Update Required Threshold Value
            if (m_MinIndicatorObject != null)
            {
                if (requiredThreshold > 0)
                {
                    m_MinIndicatorObject.SetActive(true);
                    // Maps the threshold to an x offset: its fraction of the range times the
                    // width, minus half the width. The min is not subtracted from the threshold
                    // itself. Example: width 200, range 0 to 10, threshold 3 gives 60 - 100 = -40.
                    // A threshold of 10 gives +100.
                    float minIndicatorPosition = (m_BackgroundSprite.width * (requiredThreshold / (maxValue - minValue))) - (m_BackgroundSprite.width * 0.5f);
                    Vector3 localPosition = new Vector3(minIndicatorPosition, m_BackgroundSprite.transform.position.y, m_MinIndicatorObject.transform.position.z);
                    m_MinIndicatorObject.transform.localPosition = localPosition;
                }
                else
                {
                    m_MinIndicatorObject.SetActive(false);
                }
            }

            // Get current Positive count
            float positiveCount = GetOptionalBindFloat(context, m_PositiveCount, mPositiveCountDefault);

            // Get current Postive Bar Colour
            string positiveBarColour = GetOptionalBindString(context, m_PositiveBarColour, mPositiveBarColourDefault);

            // Update Active Progress
            if (m_ActiveProgressBar != null)
            {
                // A count of 0 or less hides the bar instead of giving it a zero or negative
                // width.
                if (positiveCount > 0)
                {
                    m_ActiveProgressBar.gameObject.SetActive(true);
                    m_ActiveProgressBar.color = Color32Utils.ToColor32(positiveBarColour);
                    // Width is the positive share of the range times the background width,
                    // truncated to int. Example: width 200, range 0 to 10, count 4.5 gives 90.
                    m_ActiveProgressBar.width = (int)(m_BackgroundSprite.width * (positiveCount / (maxValue - minValue)));
                }
                else
                {
                    m_ActiveProgressBar.gameObject.SetActive(false);
                }
            }

            // Get current Negative count
            float negativeCount = GetOptionalBindFloat(context, m_NegativeCount, mNegativeCountDefault);

            // Update Destroyed Progress
            if (m_DestroyedProgressBar != null)
            {
                if (negativeCount > 0)
                {
                    m_DestroyedProgressBar.gameObject.SetActive(true);
                    // The destroyed bar measures positive plus negative, so it is wider than the
                    // active bar by the negative share. Example: width 200, range 0 to 10,
                    // positive 4 and negative 2 give 120, against the active bar's 80. The
                    // positive count adds to this width even when the active bar is hidden.
                    m_DestroyedProgressBar.width = (int)(m_BackgroundSprite.width * ((positiveCount + negativeCount) / (maxValue - minValue)));
                }
                else
                {
                    m_DestroyedProgressBar.gameObject.SetActive(false);
                }
            }
        }
        #endregion Private Methods
    }
}
