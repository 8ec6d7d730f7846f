/*
 * Plays UITweener animations selected by context conditions. AllTweeners caches every distinct
 * non-null tweener referenced by any condition. On each result, the tweeners in that set are
 * disabled, and those that were running but are no longer selected are rewound. Each tweener in
 * the chosen array is then rewound and played forward. Two inspector flags decide whether inactive
 * and already-running tweeners are reset when the result changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
    public sealed class ContextConditionalTween : ContextConditionalComponent
    {
        [SerializeField]
        private ContextConditionTween[] Conditions = null;

        [SerializeField]
        private UITweener[] Default = null;
        /// <summary>
        /// Backing list for AllTweeners. It is rebuilt whenever it is null or mCachedTweensDirty is
        /// set.
        /// </summary>
        private List<UITweener> mAllTweeners = null;

        [SerializeField]
        private bool ResetInactiveTweenersOnChange = true;

        [SerializeField]
        private bool ResetActiveTweenersOnChange = true;

        private List<UITweener> AllTweeners
        {
            get
            {
                if (mAllTweeners == null || mCachedTweensDirty)
                {
                    mAllTweeners = new List<UITweener>();
                    mCachedTweensDirty = false;

                    // Only condition tweeners are collected. A tweener that appears only in
                    // Default is not in this set, so the reset pass never disables it.
                    foreach (var condition in Conditions)
                    {
                        foreach (UITweener tween in condition.Value)
                        {
                            if (tween != null && !mAllTweeners.Contains(tween))
                            {
                                mAllTweeners.Add(tween);
                            }
                        }
                    }
                }

                return mAllTweeners;
            }
        }

        /// <summary>
        /// Starts true so the first read of AllTweeners builds the list. The getter clears it after
        /// each rebuild.
        /// </summary>
        private bool mCachedTweensDirty = true;

        protected override ContextCondition[] AllConditions
        {
            get { return Conditions; }
        }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is UITweener[], "value is not a UITweener[]");
            UITweener[] activeTweeners = value as UITweener[];

            // When this flag is off, tweeners outside the new result keep running, and only the
            // play pass below runs.
            if (ResetInactiveTweenersOnChange)
            {
                foreach (UITweener tween in AllTweeners)
                {
                    if (tween.enabled)
                    {
                        if (activeTweeners == null || !activeTweeners.Contains(tween))
                        {
                            tween.ResetToBeginning();
                        }
                    }

                    // Every tweener in the set is disabled here, including those in the new
                    // result. The play pass below then sees them as disabled and restarts them.
                    tween.enabled = false;
                }
            }

            if (activeTweeners != null)
            {
                foreach (UITweener tween in activeTweeners)
                {
                    if (tween != null)
                    {
                        // Example: with ResetActiveTweenersOnChange false and the reset pass
                        // skipped, a tweener that is already enabled keeps playing uninterrupted.
                        // A disabled one is still rewound and played.
                        if (!tween.enabled || ResetActiveTweenersOnChange)
                        {
                            tween.ResetToBeginning();
                            tween.PlayForward();
                        }
                    }
                }
            }
        }

        protected override void CopyFrom(ContextCondition[] otherConditions)
        {
            Conditions = CloneConditions<ContextConditionTween>(otherConditions);
        }
    }
}
