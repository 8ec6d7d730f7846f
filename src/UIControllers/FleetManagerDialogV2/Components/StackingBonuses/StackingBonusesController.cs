/*
 * Builds the stacking bonuses of one fleet into the ContextList at "/dialog.StackingBonuses" and
 * opens the dialog that shows it. SetFleet walks every ship of the fleet and each of its equipped
 * components. From each object's type context it reads the "stackingBonuses" list and tallies
 * every bonus tag into a BonusInformation, keeping active and destroyed counts apart. After the
 * walk each bonus computes its stacked value and, if it has a bonus context, is written out as a
 * list entry with its tallies and the items it applies to. Init must run before SetFleet, because
 * the list and the tag dictionary are created there.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Controllers.Managers;
using Game.UIControllers.Common.Tab;

namespace UIControllers.FleetManagerDialogV2.Components.StackingBonuses
{
    internal class StackingBonusesController : SyviTia
    {
        public const string ACTIVE_STACKING_BONUSES_CONTEXT_PATH = "/dialog.StackingBonuses";

        private ContextList mStackingBonusesContext;
        /// <summary>
        /// Keyed by bonus tag; rebuilt from scratch on each SetFleet.
        /// </summary>
        private Dictionary<string, BonusInformation> mBonusesCollection;

        public StackingBonusesController()
        {

        }

        public void Init()
        {
            // Reuses the list if the path already exists, otherwise creates it, so repeated Init
            // calls share the same list.
            mStackingBonusesContext = Context.Root.Get(ACTIVE_STACKING_BONUSES_CONTEXT_PATH, ()=>{return new ContextList("StackingBonuses");}) as ContextList;
            mBonusesCollection = new Dictionary<string, BonusInformation>();
        }

        public void SetFleet(BaseFleetController fleetController)
        {
            CalculateStackingBonuses(fleetController);
        }

        public void OpenFleetBonusesDialog()
        {
            Singleton<UIManager>.Inst.QueueDialog(new FleetBonusesDialogInitData(){ContextPath = ACTIVE_STACKING_BONUSES_CONTEXT_PATH});
        }

        private void CalculateStackingBonuses(BaseFleetController fleetController)
        {
            // Both are emptied first so entries from a previous fleet are not mixed into the new
            // one.
            mStackingBonusesContext.ClearData("CLEARALL");
            mBonusesCollection.Clear();

            Dictionary<int, BaseShipController> shipCollection = fleetController.getFleetShips();
            bool shipDestroyed = false;
            // objectId numbers ships and components in one running sequence: a first ship with two
            // components gets 1, its components 2 and 3, and the next ship 4.
            int objectId = 0;

            foreach (BaseShipController ship in shipCollection.Values)
            {
                objectId++;
                // A ship with no "health" value counts as destroyed, since the default 0 meets the
                // <= 0 test; its components take the ship's flag.
                shipDestroyed = ship.CurrentContext.GetValueOrElse("health", 0f) <= 0f;
                CheckContextForStackingBonuses(ship.CurrentContext.Exists("type") as Context, shipDestroyed, objectId);

                foreach(EquipedComponent component in ship.Equipment)
                {
                    objectId++;
                    CheckContextForStackingBonuses(component.Component.CurrentContext.Exists("type") as Context, shipDestroyed, objectId);
                }
            }

            // Values are computed only after every object is tallied, because the stacked value
            // depends on the full active count.
            foreach (BonusInformation bonusInfo in mBonusesCollection.Values)
            {
                bonusInfo.CalculateStackValue();
                SetBonusContext(bonusInfo);
            }
        }

        private void CheckContextForStackingBonuses(Context context, bool shipDestroyed, int objectId)
        {
            // Objects without a type context or without a "stackingBonuses" list add nothing, and
            // list entries that are not contexts are skipped.
            if (context != null)
            {
                ContextList stackingBonuses = context.Exists("stackingBonuses") as ContextList;

                if (stackingBonuses != null)
                {
                    foreach (object bonusObject in stackingBonuses.GetValueIterator())
                    {
                        Context bonusContext = bonusObject as Context;

                        if (bonusContext != null)
                        {
                            string bonusType = bonusContext.GetValueOrElse("type", string.Empty);
                            string bonusTag = bonusContext.GetValueOrElse("bonusTag", string.Empty);
                            string compatibleBonusTags = bonusContext.GetValueOrElse("compatibleBonusTags", string.Empty);
                            // The item string is the object type, the destroyed flag as "True" or
                            // "False", and the running id, e.g. "laser,False,3";
                            // SetApplicableItemsContext splits it on commas, so the type must not
                            // contain one.
                            string item = StringUtil.EmptyStringBuilder.Append(context.GetValueOrElse("type", string.Empty))
                                                                       .Append(",")
                                                                       .Append(shipDestroyed)
                                                                       .Append(",")
                                                                       .Append(objectId)
                                                                       .ToString();

                            // The bonus's own tag is counted only when both type and tag are
                            // present; its compatible tags are processed either way.
                            if (!string.IsNullOrEmpty(bonusType) && !string.IsNullOrEmpty(bonusTag))
                            {
                                UpdateBonuses(bonusTag, bonusType, item, shipDestroyed);
                            }

                            // Each compatible tag other than the bonus's own is tallied with no
                            // type, so it gains a context only if another entry names it as its
                            // own tag with a type. Spaces are stripped, so " shield" counts as
                            // "shield". An empty compatibleBonusTags splits into one empty tag,
                            // tallied under "", which never gets a context and is not written out.
                            string[] compatibleBonusTagsArr = compatibleBonusTags.Split(',');

                            for(int j = 0; j < compatibleBonusTagsArr.Length; j++)
                            {
                                string compatableBonusTag = compatibleBonusTagsArr[j].Replace(" ", string.Empty);

                                if (compatableBonusTag != bonusTag)
                                {
                                    UpdateBonuses(compatableBonusTag, string.Empty, item, shipDestroyed);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void UpdateBonuses(string bonusTag, string bonusType, string itemType, bool shipDestroyed)
        {
            // For a known tag the context is filled in only the first time a type arrives;
            // IsContextSet stays true even when the "objects." lookup found nothing, so the lookup
            // is not retried.
            if (mBonusesCollection.ContainsKey(bonusTag))
            {
                if (!mBonusesCollection[bonusTag].IsContextSet && !string.IsNullOrEmpty(bonusType))                
                {
                    mBonusesCollection[bonusTag].BonusContext = Context.Root.Exists("objects." + bonusType) as Context;
                }

                mBonusesCollection[bonusTag].IncrementBonusTally(shipDestroyed);

                if (!string.IsNullOrEmpty(itemType))
                {
                    mBonusesCollection[bonusTag].AddApplicableItemType(itemType);
                }
            }
            else
            {
                BonusInformation bonusInfo;

                // A new tag gets a looked-up context when a type is known; otherwise it stays
                // unset so a later call can attach one.
                if (!string.IsNullOrEmpty(bonusType))
                {
                    bonusInfo = new BonusInformation(Context.Root.Exists("objects." + bonusType) as Context);
                }
                else
                {
                    bonusInfo = new BonusInformation();
                }

                if (!string.IsNullOrEmpty(itemType))
                {   
                    bonusInfo.AddApplicableItemType(itemType);
                }

                bonusInfo.IncrementBonusTally(shipDestroyed);
                mBonusesCollection.Add(bonusTag, bonusInfo);
            }
        }

        private void SetBonusContext(BonusInformation bonusInfo)
        {
            // Bonuses seen only as compatible tags, or whose context was not found, have no
            // context and get no entry.
            if (bonusInfo.BonusContext != null)
            {
                Context bonusEntry = mStackingBonusesContext.Get("NEW");
                string bonusType = bonusInfo.BonusContext.GetValueOrElse("type", string.Empty);

                bonusEntry["type"] = bonusType;
                bonusEntry["redirect"] = ">!/objects." + bonusType;
                bonusEntry["activeTally"] = bonusInfo.ActiveTally;
                bonusEntry["destroyedTally"] = bonusInfo.DestroyedTally;
                // StackedValue stays 0 unless CalculateStackValue found both stack limits and
                // enough active stacks.
                bonusEntry["value"] = bonusInfo.StackedValue;

                bonusInfo.SetApplicableItemsContext(bonusEntry);
            }
        }

        /// <summary>
        /// Per-tag accumulator; mContextSet tells UpdateBonuses whether a context has been
        /// assigned, even a null one.
        /// </summary>
        private class BonusInformation : SyviTia
        {
            private Context mBonusContext;
            private List<string> mApplicableItems;
            private int mActiveBonusTally;
            private int mDestroyedTally;
            private float mBonusStackedValue;
            private bool mContextSet;

            public BonusInformation(Context context)
            {
                mBonusContext = context;
                mContextSet = true;
                mApplicableItems = new List<string>();
            }

            public BonusInformation()
            {
                mContextSet = false;
                mApplicableItems = new List<string>();
            }

            public Context BonusContext
            {
                get { return mBonusContext; }
                set 
                {
                    mBonusContext = value;
                    mContextSet = true;
                }
            }

            public int ActiveTally
            {
                get { return mActiveBonusTally; }
            }

            public int DestroyedTally
            {
                get { return mDestroyedTally; }
            }

            public float StackedValue
            {
                get { return mBonusStackedValue; }
            }

            public bool IsContextSet
            {
                get { return mContextSet; }
            }
            
            /// <summary>
            /// Objects on destroyed ships go to a separate count that CalculateStackValue does not
            /// use.
            /// </summary>
            public void IncrementBonusTally(bool shipDestroyed)
            {
                if (shipDestroyed)
                {
                    mDestroyedTally += 1;
                }
                else
                {
                    mActiveBonusTally += 1;
                }
            }

            public void AddApplicableItemType(string itemType)
            {
                mApplicableItems.Add(itemType);
            }

            public void CalculateStackValue()
            {
                if (mBonusContext != null)
                {
                    int minStacks = mBonusContext.GetValueOrElse("bonusMinStacks", -1);
                    int maxStacks = mBonusContext.GetValueOrElse("bonusMaxStacks", -1);

                    // Both limits must be present and non-negative, or the value keeps its
                    // previous value (0 on a fresh object). Example: min 2, max 3, effect 0.05: an
                    // active tally of 4 gives 3 × 0.05 = 0.15, and a tally of 1 gives 0.
                    if (minStacks >= 0 && maxStacks >= 0)
                    {
                        if (mActiveBonusTally < minStacks)
                        {
                            mBonusStackedValue = 0f;
                        }
                        else
                        {
                            // The effect is read at "bonusEffectRedirect." followed by the bonus's
                            // own "bonusEffectContextPath" value; a missing value gives 0.
                            float effectValue = mBonusContext.GetValueOrElse("bonusEffectRedirect." + mBonusContext.GetValueOrElse("bonusEffectContextPath", string.Empty), 0f);

                            mBonusStackedValue = Math.Min(mActiveBonusTally, maxStacks) * effectValue;
                        }
                    }
                }
            }
            
            public void SetApplicableItemsContext(Context bonusContext)
            {
                // Reuses the entry's applicableItems list if present, otherwise creates it, then
                // adds one entry per recorded item in tally order, so an object counted twice for
                // a tag appears twice.
                ContextList applicableItemsContext = bonusContext.Get("applicableItems", ()=>{return new ContextList("applicableItems");}) as ContextList;

                for(int i = 0; i < mApplicableItems.Count; i++)
                {
                    string[] split = mApplicableItems[i].Split(',');
                    Context itemEntry = applicableItemsContext.Get("NEW");

                    // shipDestroyed is stored as the string "True" or "False", not as a bool.
                    itemEntry["type"] = split[0];
                    itemEntry["shipDestroyed"] = split[1];
                    itemEntry["id"] = split[2];
                }
            }
        }
    }
}
