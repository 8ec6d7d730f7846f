/*
 * Shows one damage-type resistance as a filled sprite between a minimum and a maximum value.
 * Setting DamageTypeContextPath looks that path up under Context.Root and builds the current-value
 * bind from its "dataName" entry. It then initialises the binds, applies colours from the
 * "damageTypeColour" entry and forces a full rebind. UpdateValue does nothing until that
 * initialisation has set mInitialised.
 */
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Damage Type Resistance")]
    [RequireComponent(typeof(UISprite))]
    class ContextDamageTypeResistanceComponent : ContextBindComponent
    {
        [SerializeField]
        private string m_MinValueContext = "0";

        [SerializeField]
        private string m_MaxValueContext = "1";
        /// <summary>
        /// Set by DamageTypeContextPath to the bracketed dataName, so a dataName of "fire" gives
        /// "[fire]". It is empty before that.
        /// </summary>
        private string mCurValueContext = string.Empty;

        [SerializeField]
        private UISprite m_OutlineSprite;
        [SerializeField]
        private UISprite m_FillSprite;
        [SerializeField]
        private UISprite m_MiddleSprite;

        private float mMinValue = 0;
        private float mMaxValue = 1;
        private float mCurrentValue = 0;
        private UISprite mProgressSprite;
        private string mBindString;
        private string mDamageTypeContextPath;
        private Color32 mDamageTypeColour;
        private bool mInitialised;



        public string DamageTypeContextPath
        {
            set
            {
                mDamageTypeContextPath = value;

                // If the path does not resolve to a Context, the setter stores the path and does
                // nothing else.
                Context context = Context.Root.Exists(mDamageTypeContextPath) as Context;
                if (context != null)
                {
                    string curValueName = context.GetValueOrElse("dataName", string.Empty);
                    mCurValueContext = StringUtil.EmptyStringBuilder.Append("[").Append(curValueName).Append("]").ToString();

                    InitComponent();

                    // When the entry is missing, the string passed as the fallback is converted
                    // instead.
                    mDamageTypeColour = Color32Utils.ToColor32(context.GetValueOrElse("damageTypeColour", "0xFFFFFF"));
                    SetupSpriteColours();
                    ForceFullRebind();
                }
            }
        }

        public override string GetBindString()
        {
            return mBindString;
        }

        /// <summary>
        /// Binds min, current and max, in that order, into one bind string. Each
        /// SetupOptionalBindFloat call may rewrite its context field and sets that value's
        /// fallback. base.Awake runs only after the bind string exists and mInitialised is set.
        /// </summary>
        public void InitComponent()
        {
            mProgressSprite = GetComponent<UISprite>();

            var builder = StringUtil.EmptyStringBuilder;
            SetupOptionalBindFloat(builder, m_MinValueContext, out m_MinValueContext, out mMinValue, 0);
            SetupOptionalBindFloat(builder, mCurValueContext, out mCurValueContext, out mCurrentValue, 0);
            SetupOptionalBindFloat(builder, m_MaxValueContext, out m_MaxValueContext, out mMaxValue, 1);

            mBindString = builder.ToString();
            mInitialised = true;

            // Call awake so binding will work properly 
            base.Awake();
        }

        protected override void UpdateValue(Context context)
        {
            if (mInitialised)
            {
                float windowMinValue = GetOptionalBindFloat(context, m_MinValueContext, mMinValue);
                float windowMaxValue = GetOptionalBindFloat(context, m_MaxValueContext, mMaxValue);
                float currentValue = GetOptionalBindFloat(context, mCurValueContext, mCurrentValue);

                float windowDelta = (windowMaxValue - windowMinValue);

                // Example: min 0, max 50 and current 20 give a fill of 0.4. When min equals max,
                // the fill is set to full instead of dividing by zero.
                if (Mathf.Abs(windowDelta) > 0)
                    mProgressSprite.fillAmount = (currentValue - windowMinValue) / windowDelta;
                else
                    mProgressSprite.fillAmount = 1;

                // Set alpha based on value
                if (currentValue <= 0)
                {
                    // Zero or negative resistance stays visible but faded to 0.2 alpha.
                    mProgressSprite.alpha = 0.2f;
                }
                else
                {
                    mProgressSprite.alpha = 1f;
                }
            }
        }

        private void SetupSpriteColours()
        {
            mProgressSprite.color = mDamageTypeColour;

            if (m_OutlineSprite != null)
            {
                // The outline doubles each channel, so a red channel of 100 becomes 200/255.
                m_OutlineSprite.color = new Color((mDamageTypeColour.r * 2f) / 255f, (mDamageTypeColour.g * 2f) / 255f, (mDamageTypeColour.b * 2f) / 255f);
            }

            if (m_FillSprite != null)
            {
                // The fill uses the base colour at 0.3 alpha.
                m_FillSprite.color = mDamageTypeColour;
                m_FillSprite.alpha = 0.3f;
            }

            if (m_MiddleSprite != null)
            {
                // The middle uses a fifth of each channel, so a red channel of 100 becomes 20/255,
                // a much darker shade.
                m_MiddleSprite.color = new Color((mDamageTypeColour.r / 5f) / 255f, (mDamageTypeColour.g / 5f) / 255f, (mDamageTypeColour.b / 5f) / 255f);
            }
        }
    }
}
