/*
 * Drives a mass progress bar built on ContextProgressComponent. InitMassBar reads the initial and
 * maximum mass from the context at FullContextPath, stops any lerp, lays out the bar and shows the
 * starting text. The foreground width follows the current value over mPreviousMax. The negative
 * sprite and the initial pointer mark the initial mass, and any of them fills the full width once
 * its value exceeds the max. The negative sprite is shown only while the displayed value is at or
 * below the initial mass. ResetBarPositions reruns whenever the background sprite's onChange
 * fires, and it is unsubscribed on destroy.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using ReadOnlyContext = Lib.Engine.GameData.Context;

using UnityEngine;

namespace Lib.Engine.Components
{
    public class ContextMassProgressBar : ContextProgressComponent
    {
        [SerializeField]
        protected UISprite mInitialPointer = null;

        private int mInitialMass;
        private int mMaxMass;

        protected override void Start()
        {
            base.Start();
            InitMassBar();
            // Removing before adding keeps a second Start call from registering the handler twice.
            mBarBackgroundSprite.onChange -= ResetBarPositions;
            mBarBackgroundSprite.onChange += ResetBarPositions;
        }

        protected override void OnTaldevexDestroy()
        {
            mBarBackgroundSprite.onChange -= ResetBarPositions;
            base.OnTaldevexDestroy();
        }

        public void InitMassBar()
        {
            // If no Context exists at the path, both masses keep their previous values, which
            // start at 0.
            Context cxt = ReadOnlyContext.Root.Exists(FullContextPath) as Context;
            if(cxt != null)
            {
                mInitialMass = cxt.GetValueOrElse(mDefaultCurValueContext, 0);
                mMaxMass = cxt.GetValueOrElse(mDefaultMaxValueContext, 0);
            }
            mLerping = false;
            ResetBarPositions();
            SetDisplayText(mInitialMass);
        }

        /// <summary>
        /// Writes the value as i0 and mMaxMass as i1 into the scratch context, then formats them
        /// through the string at /s.dynamic_tons_display.
        /// </summary>
        protected override void SetDisplayText(float value)
        {
            if (mLabel != null)
            {
                Context cxt = Context.Scratch;
                cxt["i0"] = (int)value;
                cxt["i1"] = mMaxMass;
                mLabel.text = cxt.Process("[/s.dynamic_tons_display]");
            }
        }

        protected override void InitBarPosition()
        {
            if (mNegativeSprite != null)
            {
                if (mInitialMass <= mPreviousMax)
                {
                    mNegativeSprite.width = (int)(mInitialMass / mPreviousMax * mBarBackgroundSprite.width);
                }
                else
                {
                    mNegativeSprite.width = mBarBackgroundSprite.width;
                }
            }
        }

        /// <summary>
        /// Example: value 150, mPreviousMax 600 and a background width 200 give FloorToInt(0.25 ×
        /// 200) = 50, after which CheckMinimumSpriteWidth is applied.
        /// </summary>
        protected override void SetBarPosition(float value)
        {
            if (mBarForegroundSprite != null)
            {
                if (value <= mPreviousMax)
                {
                    mBarForegroundSprite.width = Mathf.FloorToInt(value / mPreviousMax  * mBarBackgroundSprite.width);
                    CheckMinimumSpriteWidth(mBarForegroundSprite);
                }
                else
                {
                    mBarForegroundSprite.width = mBarBackgroundSprite.width;
                }

                // Hides the negative sprite once the displayed value rises above the initial mass.
                // SetActive is called only when the state actually changes.
                bool shouldBeActive = value <= mInitialMass;
                if(mNegativeSprite != null && mNegativeSprite.gameObject.activeSelf != shouldBeActive)
                {
                    NGUITools.SetActive(mNegativeSprite.gameObject, shouldBeActive);
                }
            }
        }

        /// <summary>
        /// Called when the animation ends, so the text and foreground width reflect
        /// mPreviousCurrent.
        /// </summary>
        protected override void SetFinalPositions()
        {
            SetDisplayText(mPreviousCurrent);
            if (mPreviousCurrent <= mPreviousMax)
            {
                mBarForegroundSprite.width = (int)((mPreviousCurrent / mPreviousMax) * mBarBackgroundSprite.width);
            }
            else
            {
                mBarForegroundSprite.width = mBarBackgroundSprite.width;
            }
        }

        /// <summary>
        /// Recomputes every width and position from the current background width, which is why it
        /// is tied to the background's onChange.
        /// </summary>
        private void ResetBarPositions()
        {
            if (mPreviousCurrent <= mPreviousMax)
            {
                mBarForegroundSprite.width = (int)((mPreviousCurrent / mPreviousMax) * mBarBackgroundSprite.width);
            }
            else
            {
                mBarForegroundSprite.width = mBarBackgroundSprite.width;
            }

            if (mNegativeSprite != null)
            {
                // Pins the negative sprite's x to 0 and keeps its y and z, so its width is
                // measured from the bar's origin.
                mNegativeSprite.transform.localPosition = new Vector3(0.0f,
                                                                mNegativeSprite.transform.localPosition.y,
                                                                mNegativeSprite.transform.localPosition.z);
                if (mInitialMass <= mPreviousMax)
                {
                    mNegativeSprite.width = (int)(mInitialMass / mPreviousMax * mBarBackgroundSprite.width);
                }
                else
                {
                    mNegativeSprite.width = mBarBackgroundSprite.width;
                }
            }

            // Places the pointer at the initial mass's x position along the bar, clamped to the
            // bar's end.
            if (mInitialPointer != null)
            {
                if (mInitialMass <= mPreviousMax)
                {
                    mInitialPointer.transform.localPosition = new Vector3((int)((mInitialMass / mPreviousMax) * mBarBackgroundSprite.width),
                                                                           mInitialPointer.transform.localPosition.y,
                                                                           mInitialPointer.transform.localPosition.z);
                }
                else
                {
                    mInitialPointer.transform.localPosition = new Vector3(mBarBackgroundSprite.width,
                                                                           mInitialPointer.transform.localPosition.y,
                                                                           mInitialPointer.transform.localPosition.z);
                }
            }
        }
    }
}
