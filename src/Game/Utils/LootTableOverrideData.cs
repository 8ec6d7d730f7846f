/*
 * Holds one parsed loot table override and applies it to a loot table context. ModifyExisting
 * updates or appends entries by blueprint and removes the listed ones; any other override type
 * rebuilds the items list from the overrides alone. Empty is the starting value the parser fills
 * in.
 */
using Lib.Engine.GameData;

namespace Game.Utils
{
    public struct LootTableOverrideData
    {
        #region Members
        public string mName;
        public string mOverrideType;
        public int mMinimumProgress;

        public LootTableItem[] mItemOverrides;
        public LootTableItem[] mItemRemoves;
        #endregion

        #region Properties
        /// <summary>
        /// Both arrays start empty, so IsValid and WriteValuesToContext can read Length without a
        /// null check; mOverrideType stays null, which is handled like any type other than
        /// ModifyExisting.
        /// </summary>
        public static LootTableOverrideData Empty
        {
            get
            {
                LootTableOverrideData tableOverride = new LootTableOverrideData();
                tableOverride.mName = string.Empty;
                tableOverride.mMinimumProgress = 0;
                tableOverride.mItemOverrides = new LootTableItem[] { };
                tableOverride.mItemRemoves = new LootTableItem[] { };
                return tableOverride;
            }
        }

        public bool IsValid
        {
            get
            {
                // ModifyExisting passes with updates or removals alone; other types, which build
                // the list only from overrides, need at least one override.
                if (mOverrideType == "ModifyExisting")
                {
                    return mItemOverrides.Length > 0 || mItemRemoves.Length > 0;
                }
                else
                {
                    return mItemOverrides.Length > 0;
                }
            }
        }
        #endregion

        #region Public Methods
        public void WriteValuesToContext(Context lootTableContext)
        {
            // The minimum progress is written for every override type, and is 0 when none was
            // parsed.
            lootTableContext["minimumProgressRequired"] = mMinimumProgress;

            if (mOverrideType == "ModifyExisting")
            {
                // Get is given a factory that builds a ContextList named items; if the stored
                // value is another type, the as cast yields null and the list is left unchanged.
                var lootItems = lootTableContext.Get("items", () => { return new ContextList("items"); }) as ContextList;

                if (lootItems != null)
                {
                    // Override or add items.
                    for (int i = 0; i < mItemOverrides.Length; ++i)
                    {
                        bool itemUpdated = false;
                        LootTableItem item = mItemOverrides[i];

                        // Search for it in the existing items list.
                        foreach (object itemObject in lootItems.GetValueIterator())
                        {
                            // The direct cast expects every entry to be a Context and throws
                            // InvalidCastException otherwise.
                            Context lootItem = (Context)itemObject;
                            string itemBlueprint = lootItem.GetValueOrElse("type.type", string.Empty);
                            // Entries are matched by type.type against the blueprint, and every
                            // matching entry is updated, not just the first.
                            if (itemBlueprint == item.mBlueprint)
                            {
                                lootItem["tier"] = item.mTier;
                                lootItem["minVersion"] = item.mMinimumVersion;
                                lootItem["maxVersion"] = item.mMaximumVersion;
                                itemUpdated = true;
                            }
                        }

                        // Not found so add this item.
                        if (!itemUpdated)
                        {
                            // An unmatched override is appended through the "NEW" key, with type
                            // set to ">!/objects." followed by the blueprint.
                            Context newLootItem = lootItems.Get("NEW");

                            // Normal add if it doesn't exist.
                            newLootItem["type"] = ">!/objects." + item.mBlueprint;
                            newLootItem["tier"] = item.mTier;
                            newLootItem["minVersion"] = item.mMinimumVersion;
                            newLootItem["maxVersion"] = item.mMaximumVersion;
                        }
                    }

                    // Remove items.
                    for (int i = 0; i < mItemRemoves.Length; ++i)
                    {
                        // Removals run after updates, so a blueprint listed in both ends up
                        // removed.
                        foreach (object itemObject in lootItems.GetValueIterator())
                        {
                            Context lootItem = itemObject as Context;

                            if (lootItem != null)
                            {
                                string itemBlueprint = lootItem.GetValueOrElse("type.type", string.Empty);
                                if (itemBlueprint == mItemRemoves[i].mBlueprint)
                                {
                                    lootItems.RemoveValue(itemObject);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                var lootItems = lootTableContext.Get("items", () => { return new ContextList("items"); }) as ContextList;

                // This branch calls ClearData with "CLEARALL" and then adds one entry per
                // override; mItemRemoves is not read here.
                lootItems.ClearData("CLEARALL");
                for (int i = 0; i < mItemOverrides.Length; ++i)
                {
                    Context lootItem = lootItems.Get("NEW");
                    lootItem["type"] = ">!/objects." + mItemOverrides[i].mBlueprint;
                    lootItem["tier"] = mItemOverrides[i].mTier;
                    lootItem["minVersion"] = mItemOverrides[i].mMinimumVersion;
                    lootItem["maxVersion"] = mItemOverrides[i].mMaximumVersion;
                }
            }
        }
        #endregion
    }
}
