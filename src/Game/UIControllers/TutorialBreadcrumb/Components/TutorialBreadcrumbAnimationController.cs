/*
 * Plays a bounce tween when any of a set of context keys holds 1. SetAnimationContextKeys must be
 * called first: it builds the bind string from the keys and forces a rebind. Until then the bind
 * string is empty and UpdateValue returns at once.
 */
namespace Game.UIControllers.TutorialBreadcrumb.Components
{
    using Lib.Core.Utils;
    using Lib.Engine.Components;
    using Lib.Engine.GameData;
    using UnityEngine;

    public sealed class TutorialBreadcrumbAnimationController : ContextBindComponent
    {
        [SerializeField]
        UITweener BounceAnimationTween;

        string mBindString = string.Empty;
        string[] mAnimateKeys;

        public void SetAnimationContextKeys(string[] animationKeys)
        {
            DebugUtils.Assert(animationKeys != null, "animationKeys parameter is null");

            mAnimateKeys = animationKeys;

            var builder = StringUtil.EmptyStringBuilder;
            for (int i = 0; i < animationKeys.Length; i++)
            {
                // The keys {"a", "b"} become "[a][b]".
                builder.Append('[').Append(animationKeys[i]).Append(']');
            }
            mBindString = builder.ToString();
            // Forces a rebind so the new value returned by GetBindString is picked up.
            ForceFullRebind();
        }

        public override string GetBindString()
        {
            return mBindString;
        }

        protected override void UpdateValue(Context context)
        {
            if (string.IsNullOrEmpty(mBindString) || mAnimateKeys == null || BounceAnimationTween == null)
            {
                return;
            }

            int keyValue = 0;
            for (int i = 0, iMax = mAnimateKeys.Length; i < iMax; i++)
            {
                // The first key that reads as the integer 1 plays the tween once from the start
                // and ends the scan; keys that are missing or hold other values are skipped.
                if (context.TryGetValue(mAnimateKeys[i], out keyValue) && 1 == keyValue)
                {
                    BounceAnimationTween.ResetToBeginning();
                    BounceAnimationTween.PlayForward();
                    return;
                }
            }
        }
    }
}
