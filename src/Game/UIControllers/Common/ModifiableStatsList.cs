/*
 * Compares a controller's current stat values with a snapshot taken earlier and writes, for each
 * stat name, four flags back into the controller's context. These are _var for the percent change,
 * _neg for a decrease, _delta for a non-trivial change and _default for no change. SetController
 * swaps controllers and calls the register and deregister hooks, which subclasses override.
 * CacheStatsList takes the snapshot and then runs UpdateStatsListVariation, which can be called
 * again later to refresh the flags against that snapshot. mModifiableValues must be filled and a
 * controller set before caching.
 */
using Game.Controllers.Base;
using Lib.Core.Components;
using Lib.Core.Utils;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.Common
{
    public class ModifiableStatsList : TaldevexBehaviour
    {
        /// <summary>
        /// Stat names, used as context keys and as prefixes for the _var, _neg, _delta and _default
        /// keys.
        /// </summary>
        protected string[] mModifiableValues;
        /// <summary>
        /// The baseline snapshot that every later comparison measures against, keyed by stat name.
        /// </summary>
        protected Dictionary<string, float> mCachedValues;
        protected BaseObjectController mController;

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            if (mController != null)
            {
                DeregisterControllerEvents();
            }
        }
        /// <summary>
        /// The old controller is deregistered before the swap, so its events are not left wired to
        /// this list; registration runs for the new value even if it is null.
        /// </summary>
        public virtual void SetController(BaseObjectController baseObjectController)
        {
            if (mController != null)
            {
                DeregisterControllerEvents();
            }
            mController = baseObjectController;
            RegisterControllerEvents();
        }

        /// <summary>
        /// Both hooks are empty here; subclasses subscribe and unsubscribe their controller events
        /// in them.
        /// </summary>
        protected virtual void RegisterControllerEvents() { }
        protected virtual void DeregisterControllerEvents() { }

        protected virtual void CacheStatsList()
        {
            if (mModifiableValues == null)
            {
                return;
            }

            // The first call only creates the dictionary. Later calls first reset every stat's
            // four keys to the neutral values var 0, neg 0, delta 0 and default 1.
            if (mCachedValues == null)
            {
                mCachedValues = new Dictionary<string, float>();
            }
            else
            {
                for (int i = 0; i < mModifiableValues.Length; i++)
                {
                    string currentValueString = mModifiableValues[i];
                    StringBuilder builder = StringUtil.EmptyStringBuilder;
                    // The first key is appended straight onto the shared builder, and Empty()
                    // clears it before each following key.
                    mController.CurrentContext[builder.Append(currentValueString).Append("_var").ToString()] = 0;
                    mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_neg").ToString()] = 0;
                    mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_delta").ToString()] = 0;
                    mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_default").ToString()] = 1;
                }
            }

            for (int i = 0; i < mModifiableValues.Length; i++)
            {
                float tmpFloat;
                if (mController.CurrentContext.TryGetValue(mModifiableValues[i], out tmpFloat))
                {
                    mCachedValues[mModifiableValues[i]] = tmpFloat;
                }
                else
                {
                    // The key is logged and left out of the cache, so
                    // UpdateStatsListVariation then skips it.
                    Debug.LogError(mModifiableValues[i] + " is not set, or not an int");
                }
            }

            // Run right after the snapshot, every cached stat equals its baseline and so gets the
            // neutral flags.
            UpdateStatsListVariation();
        }

        /// <summary>
        /// Stats missing from either the context or the cache are skipped, and their four keys keep
        /// whatever values they held before.
        /// </summary>
        protected virtual void UpdateStatsListVariation()
        {
            if (mCachedValues == null || mModifiableValues == null)
            {
                return;
            }

            for (int i = 0; i < mModifiableValues.Length; i++)
            {
                StringBuilder builder = StringUtil.EmptyStringBuilder;
                string currentValueString = mModifiableValues[i];
                float tmpFloat;
                float cachValue;
                if (mController.CurrentContext.TryGetValue(currentValueString, out tmpFloat) && mCachedValues.TryGetValue(currentValueString, out cachValue))
                {
                    if (tmpFloat != cachValue)
                    {
                        int percentDiff;
                        // A current value of 0 reports 0 percent. Otherwise the change is measured
                        // against the cached value: cached 50 gives 20 for a current value of 60
                        // and also 20 for 40, with the direction carried by _neg.
                        if (tmpFloat == 0)
                        {
                            percentDiff = 0;
                        }
                        else if (cachValue < tmpFloat)
                        {
                            percentDiff = Mathf.RoundToInt(((tmpFloat - cachValue) / cachValue) * 100.0f);
                        }
                        else
                        {
                            percentDiff = Mathf.RoundToInt(((cachValue - tmpFloat) / cachValue) * 100.0f);
                        }

                        if (tmpFloat == cachValue)
                        {
                            mController.CurrentContext[builder.Append(currentValueString).Append("_var").ToString()] = 0;
                            mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_neg").ToString()] = 0;
                            mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_delta").ToString()] = 0;
                            mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_default").ToString()] = 1;
                        }
                        else
                        {
                            mController.CurrentContext[builder.Append(currentValueString).Append("_var").ToString()] = percentDiff;
                            mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_neg").ToString()] = tmpFloat < cachValue ? 1 : 0;
                            // _delta is 0 when either value is 0 or the percent rounds to 0; for
                            // example, cached 1000 and current 1004 gives 0.4 percent, which
                            // rounds to 0.
                            mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_delta").ToString()] = tmpFloat == 0 || cachValue == 0 || percentDiff == 0 ? 0 : 1;
                            mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_default").ToString()] = 0;
                        }
                    }
                    else
                    {
                        // An unchanged value writes the same neutral flags as the reset in
                        // CacheStatsList.
                        mController.CurrentContext[builder.Append(currentValueString).Append("_var").ToString()] = 0;
                        mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_neg").ToString()] = 0;
                        mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_delta").ToString()] = 0;
                        mController.CurrentContext[builder.Empty().Append(currentValueString).Append("_default").ToString()] = 1;
                    }
                }
            }
        }
    }
}
