/*
 * Fades the label out, swaps in newly processed text, then fades it back in. This runs whenever
 * the bound text changes, and an empty result leaves the label hidden. UpdateValue resets both
 * TweenAlpha tweens, stores the target text and enters the FadeOut state. The FadeOut tween's
 * finish callback, registered in Awake, writes the text and starts FadeIn. FadeIn's callback
 * restores the visible alpha and returns to None. If a tween is not assigned, the matching
 * completion handler is called directly, so the sequence still advances. Each handler checks
 * mState, and a callback that arrives in the wrong state logs an error and changes nothing.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
	/// <summary>
	/// Make sure that the Rect set on Tween is the ui element you want to Enable/Disable.
	/// </summary>
	[AddComponentMenu("Context/Context Fade In\\Out Label Component")]
	[RequireComponent(typeof(UILabel))]
	public sealed class ContextFadeInOutLabelComponent : ContextBindComponent
	{
		/// <summary>
		/// None means no fade is running; FadeOut and FadeIn name the tween whose finish callback
		/// is expected next.
		/// </summary>
		private enum State
		{
			None,
			FadeOut,
			FadeIn,
		}

		/// <summary>
		/// Context string that UpdateValue processes; it is also returned unchanged as the bind
		/// string.
		/// </summary>
		[SerializeField]
		private string SourceText = string.Empty;

        /// <summary>
        /// Last processed text. An unchanged result returns early, so a running fade is not
        /// restarted. It starts empty, so a first result that is also empty triggers no fade at
        /// all.
        /// </summary>
        private string mTargetString = string.Empty;

        [SerializeField]
        private TweenAlpha FadeIn = null;
        [SerializeField]
        private TweenAlpha FadeOut = null;

        private static Logger log = Log.GetLoggerForClass(typeof(ContextFadeInOutLabelComponent));

        private UILabel mLabel;
        /// <summary>
        /// Fetched lazily and cached; it stays null while gameObject is null.
        /// </summary>
        private UILabel Label
        {
            get
            {
                if (mLabel == null && gameObject != null)
                {
                    mLabel = GetComponent<UILabel>();
                }
                return mLabel;
            }
        }

        private UIRect mRect;
        /// <summary>
        /// The widget whose alpha is set directly at the end of each fade. It prefers FadeIn's
        /// cachedRect, otherwise FadeOut's, and caches the first non-null result. If neither tween
        /// is assigned it stays null and both handlers skip the alpha step.
        /// </summary>
        private UIRect Rect
        {
            get
            {
                if (mRect == null)
                {
                    if (FadeIn != null && FadeIn.cachedRect != null)
                    {
                        mRect = FadeIn.cachedRect;
                    }
                    else if (FadeOut != null)
                    {
                        mRect = FadeOut.cachedRect;
                    }
                }
                return mRect;
            }
        }

        /// <summary>
        /// Alpha after fading in: FadeIn's end value, otherwise FadeOut's start value, otherwise 1.
        /// Example: only FadeOut is set, running 1 to 0.2, so VisibleAlpha is 1 and HiddenAlpha is
        /// 0.2.
        /// </summary>
        private float VisibleAlpha
        {
            get
            {
                if (FadeIn != null)
                {
                    return FadeIn.to;
                }
                else if (FadeOut != null)
                {
                    return FadeOut.from;
                }
                return 1f;
            }
        }
        /// <summary>
        /// Alpha after fading out: FadeOut's end value, otherwise FadeIn's start value, otherwise
        /// 0.
        /// </summary>
        private float HiddenAlpha
        {
            get
            {
                if (FadeOut != null)
                {
                    return FadeOut.to;
                }
                else if (FadeIn != null)
                {
                    return FadeIn.from;
                }
                return 0f;
            }
        }

        private State mState = State.None;

		/// <summary>
		/// Rewinds and disables both tweens so neither plays on its own at start. It clears
		/// onFinished before adding the handler, so each tween ends up with exactly one callback
		/// from here. The assert exists because Rect takes the widget from only one of the two
		/// tweens.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
            ResetTween(FadeIn);
            ResetTween(FadeOut);

            if (FadeIn != null)
            {
                FadeIn.onFinished.Clear();
                FadeIn.onFinished.Add(new EventDelegate(OnFadeInComplete));
            }

            if (FadeOut != null)
            {
                FadeOut.onFinished.Clear();
                FadeOut.onFinished.Add(new EventDelegate(OnFadeOutComplete));
            }

            if (FadeIn != null && FadeOut != null)
            {
                DebugUtils.Assert(FadeIn.cachedRect == FadeOut.cachedRect, "Fade in and Fade out need to be updating to the same UI Widgit");
            }
		}

        /// <summary>
        /// Clearing onFinished stops the tweens from calling back into this component after it is
        /// destroyed.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if (FadeIn != null && FadeIn.onFinished != null)
            {
                FadeIn.onFinished.Clear();
            }

            if (FadeOut != null && FadeOut.onFinished != null)
            {
                FadeOut.onFinished.Clear();
            }
        }

        /// <summary>
        /// Leaves the tween at its start value and disabled, so it will not advance or fire
        /// onFinished until PlayForward.
        /// </summary>
        private void ResetTween(TweenAlpha tween)
        {
            if (tween != null)
            {
                tween.ResetToBeginning();
                tween.enabled = false;
            }
        }

		public override string GetBindString()
		{
			return SourceText;
		}

		/// <summary>
		/// Resetting both tweens before starting again cancels any fade in progress. This means a
		/// second change arriving mid-fade restarts from the fade-out step with the newest text.
		/// </summary>
		protected override void UpdateValue(Context context)
		{    
            string newString = context.Process(SourceText);
            if (newString == mTargetString)
            {
                return;
            }

            ResetTween(FadeIn);
            ResetTween(FadeOut);

            mTargetString = newString;
            mState = State.FadeOut;
            if (FadeOut != null)
            {
                FadeOut.PlayForward();
            }
            else
            {
                // With no FadeOut tween, the text swap happens immediately in the same call.
                OnFadeOutComplete();
            }
        }

        /// <summary>
        /// Snaps the widget to the hidden alpha before writing the text, so the new text never
        /// appears at a partial alpha. Non-empty text moves on to the fade-in; empty text stays
        /// hidden and returns to None.
        /// </summary>
        private void OnFadeOutComplete()
        {
            if (mState != State.FadeOut)
            {
                log.Error("Fade out complete but in an invalid state: ", mState);
                return;
            }

            if (Rect != null)
            {
                Rect.alpha = HiddenAlpha;
            }

            Label.text = mTargetString;
            if (mTargetString.Length > 0)
            {
                mState = State.FadeIn;
                // Rewinds and disables FadeOut so it is ready for the next change and cannot fire
                // again during the fade-in.
                ResetTween(FadeOut);
                if (FadeIn != null)
                {
                    FadeIn.PlayForward();
                }
                else
                {
                    OnFadeInComplete();
                }
            }
            else
            {
                mState = State.None;
            }
        }

        /// <summary>
        /// Sets the exact visible alpha rather than relying on the tween's last sampled value.
        /// </summary>
        private void OnFadeInComplete()
        {
            if (mState != State.FadeIn)
            {
                log.Error("Fade in complete but in an invalid state: ", mState);
                return;
            }

            if (Rect != null)
            {
                Rect.alpha = VisibleAlpha;
            }

            mState = State.None;
        }

	}
}
