/*
 * Restarts a bounce tween when the bound context reports any of its animate keys with the value 1.
 * UpdateValue does nothing until the bind string, the key list and the tween are all set.
 */
using Lib.Engine.Components;
using Lib.Engine.GameData;

using UnityEngine;

namespace Game.UIControllers.ModuleCTA
{
    class ModuleCTAQueueIcon : ContextBindComponent
    {
        private string mBindString = string.Empty;

        [SerializeField]
        private UITweener BounceAnimationTween;

        private string[] mAnimateKeys;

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

            int aFlag = 0;
            for (int i = 0, count = mAnimateKeys.Length; i < count; ++i)
            {
                // Stops at the first key whose value is 1, so several flagged keys in one update
                // still restart the tween once.
                if (context.TryGetValue(mAnimateKeys[i], out aFlag) && aFlag == 1)
                {
                    BounceAnimationTween.ResetToBeginning();
                    BounceAnimationTween.PlayForward();
                    break;
                }
            }
        }
    }
}
