/*
 * Decides which loot entries the client can show and turns loot data in the root context into
 * lists of context paths. The visibility checks compare an item's minVersion and maxVersion with
 * the loot feature version, and its blueprint version with the supported blueprint_version; some
 * of these paths also drop mission items. GetLootItems walks a table, recursing into nested
 * tables, and can sort the paths it collects. The last two methods parse override messages, split
 * on ';' and ':', into LootTableOverrideData.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Utils
{
    public static class LootHelper
    {
        private static Logger log = Log.GetLoggerForClass(typeof(LootHelper));

        // Return true if the loot table has at least one item that can be displayed in the UI.
        public static bool TableHasValidItem(string tableName)
        {
            // Without a feature set there is no loot version to compare against, so no item counts
            // as valid.
            if (Singleton<RootView>.Inst.GameFeatures == null)
                return false;

            Context lootTable = Context.Root.Get("lootTables." + tableName);
            int lootVersion = Singleton<RootView>.Inst.GameFeatures.GetVersion("loot");
            ContextList items = lootTable.Exists("items") as ContextList;
            if (items != null)
            {
                // Lets check if we have support for this version of blueprints.
                int blueprintVersion = Singleton<RootView>.Inst.GetFeatureVersion("blueprint_version");

                foreach (object o in items.GetValueIterator())
                {
                    Context item = o as Context;
                    // The item's own blueprintVersion takes precedence over its type's; with
                    // neither, the item needs version 0 and passes whenever the supported version
                    // is 0 or more.
                    int itemBPVersion = item == null ? 0 : item.GetValueOrElse("blueprintVersion", item.GetValueOrElse("type.blueprintVersion", 0));
                    // Returns on the first item whose range covers the loot version; unlike
                    // CanDisplayLootItem, this check does not exclude mission items.
                    if (item != null && item.GetValueOrElse("minVersion", 0) <= lootVersion && item.GetValueOrElse("maxVersion", int.MaxValue) >= lootVersion
                        && blueprintVersion >= itemBPVersion)
                        return true;
                }
            }

            return false;
        }

        public static bool CanDisplayLootItem(Context c)
        {
            if (c == null)
                return false;

            // Unlike TableHasValidItem, this reads GameFeatures without a null check, so it
            // expects the feature set to be loaded.
            int lootVersion = Singleton<RootView>.Inst.GameFeatures.GetVersion("loot");
            int blueprintVersion = Singleton<RootView>.Inst.GetFeatureVersion("blueprint_version");
            // Example: a supported blueprint version of 2 and an item whose type has
            // blueprintVersion 3 hide the item; minVersion 2 with no maxVersion passes the range
            // test at loot version 3.
            int itemBPVersion = c.GetValueOrElse("blueprintVersion", c.GetValueOrElse("type.blueprintVersion", 0));
            // Mission items never show; this reads "category" on the item itself, then
            // "type.category" as the list builder does.
            return c.GetValueOrElse("category", c.GetValueOrElse("type.category", string.Empty)) != "mission" // Filter out mission items
                && c.GetValueOrElse("minVersion", 0) <= lootVersion && c.GetValueOrElse("maxVersion", int.MaxValue) >= lootVersion
                && blueprintVersion >= itemBPVersion;
        }

        public static bool CanDisplayLootTable(Context c)
        {
            if (c != null)
            {
                string tag = c.GetValueOrElse("tag", string.Empty);
                string iconName = c.GetValueOrElse("iconName", string.Empty);
                // Only nested loot tables that lack an icon are hidden: tag LootTable with an
                // empty iconName gives false, while any other tag shows even without an icon.
                return !(tag == "LootTable" && string.IsNullOrEmpty(iconName));
            }

            return false;
        }

        public static List<string> GetLootItems(List<string> lootTables, bool sorted = false)
        {
            List<string> result = new List<string>();
            // Paths from each table are concatenated in list order, so the same path coming from
            // two tables appears twice.
            for (int i = 0; i < lootTables.Count; ++i)
                result.AddRange(GetLootItems(lootTables[i]));

            // Sorting runs once over the combined list, so the result is no longer grouped by
            // table.
            if (sorted)
                SortLootItems(result);

            return result;
        }

        public static List<string> GetLootItems(string lootTableId)
        {
            List<string> result = new List<string>();
            int lootVersion = Singleton<RootView>.Inst.GameFeatures.GetVersion("loot");
            Context lootTable = Context.Root.Get("lootTables." + lootTableId);
            // Two table shapes are handled: one with an items list, and one whose keys each hold a
            // child with a type context.
            ContextList lootItems = lootTable.Exists("items") as ContextList;
            if (lootItems == null)
            {

                foreach (string key in lootTable.Keys)
                {
                    // A key counts as an entry only when it has a type context; other keys are
                    // skipped.
                    Context possibleBlueprintConstants = lootTable.Exists(key + ".type") as Context;
                    if (possibleBlueprintConstants != null)
                    {
                        ContextList innerLootItems = possibleBlueprintConstants.Exists("items") as ContextList;
                        if (innerLootItems != null)
                        {
                            // The type context carries its own items list, so it is walked as a
                            // sub-table whose paths read lootTables.<id>.<key>.type.items.<n>.
                            string innerKey = lootTableId + "." + key + ".type";
                            result.AddRange(GetListOfLootTableItems(innerLootItems, lootTable, innerKey, lootVersion));
                        }
                        else
                        {
                            // Otherwise the child itself is the entry. It is kept when its type's
                            // minVersion and maxVersion cover the loot version, and its path is
                            // lootTables.<id>.<key>; the mission and blueprint version checks are
                            // not applied on this path.
                            if(possibleBlueprintConstants.GetValueOrElse("minVersion", 0) <= lootVersion
                                && possibleBlueprintConstants.GetValueOrElse("maxVersion", int.MaxValue) >= lootVersion)
                            result.Add(StringUtil.EmptyStringBuilder
                                .Append("lootTables.")
                                .Append(lootTableId)
                                .Append(".")
                                .Append(key)
                                .ToString());
                        }
                    }
                }
            }
            else
            {
                result.AddRange(GetListOfLootTableItems(lootItems, lootTable, lootTableId, lootVersion));
            }

            return result;
        }

        // Gets a list of loot table items that can be displayed in this version  
        // reference the minVersion and maxVersion values, and if missing default to a value that aligns
        // with how every older version displays it.
        private static List<string> GetListOfLootTableItems(ContextList lootItems, Context lootContext, string lootTableId, int lootVersion)
        {
            List<string> result = new List<string>();
            int blueprintVersion = Singleton<RootView>.Inst.GetFeatureVersion("blueprint_version");
            if (lootItems != null)
            {
                foreach (KeyValuePair<int, object> pair in lootItems.GetKeyValueIterator())
                {
                    // The path prefix is started for each item and the index is appended below;
                    // table t1 with index 2 gives lootTables.t1.items.2.
                    StringBuilder builder = StringUtil.EmptyStringBuilder
                                        .Append("lootTables.")
                                        .Append(lootTableId)
                                        .Append(".items");

                    Context item = pair.Value as Context;
                    // Only type.category is read here, so a category set on the item itself does
                    // not filter it out on this path.
                    if (item != null && item.GetValueOrElse("type.category", string.Empty) != "mission") // Filter out mission items
                    {
                        // Min and max are read on the item or its type; a missing min counts as 0
                        // and a missing max as no upper bound.
                        int itemMinVersion = item.GetValueOrElse("minVersion", item.GetValueOrElse("type.minVersion", 0));
                        int itemMaxVersion = item.GetValueOrElse("maxVersion", item.GetValueOrElse("type.maxVersion", int.MaxValue));
                        int itemBPVersion = item.GetValueOrElse("blueprintVersion", item.GetValueOrElse("type.blueprintVersion", 0));
                        if (itemMinVersion <= lootVersion && itemMaxVersion >= lootVersion && blueprintVersion >= itemBPVersion)
                        {
                            string lootItemType = item.GetValueOrElse("type.type", string.Empty);
                            // When the containing table's type tag is LootTable, each item's
                            // type.type names another loot table, and that table's paths are added
                            // in place of the item's own path.
                            if (lootContext.GetValueOrElse("type.tag", string.Empty) == "LootTable")
                            {
                                builder.Append(".").Append(pair.Key);
                                result.AddRange(GetLootItems(lootItemType));
                            }
                            else
                            {
                                builder.Append(".").Append(pair.Key);
                                result.Add(builder.ToString());
                            }
                        }
                    }
                }
            }

            return result;
        }

        private static void SortLootItems(List<string> lootTableItems)
        {
            // Each path is resolved under the root context on every comparison. The keys are
            // compared in turn: tag in descending order, then tier, rarity, sortOrder, objectorder
            // and type name in ascending order, with missing numbers read as 0.
            lootTableItems.Sort(delegate(string a, string b)
            {
                Context a_c = Context.Root.Get(a);
                Context b_c = Context.Root.Get(b);
                string aTag = a_c.GetValueOrElse("type.tag", string.Empty);
                string bTag = b_c.GetValueOrElse("type.tag", string.Empty);
                if (aTag == bTag)
                {
                    int aTier = a_c.GetValueOrElse("tier", 0);
                    int bTier = b_c.GetValueOrElse("tier", 0);
                    if (aTier == bTier)
                    {
                        int aRarity = a_c.GetValueOrElse("type.rarity", 0);
                        int bRarity = b_c.GetValueOrElse("type.rarity", 0);
                        if (aRarity == bRarity)
                        {
                            int aOrderSort = a_c.GetValueOrElse("type.sortOrder", 0);
                            int bOrderSort = b_c.GetValueOrElse("type.sortOrder", 0);
                            if (aOrderSort == bOrderSort)
                            {
                                int aSort = a_c.GetValueOrElse("type.objectorder", 0);
                                int bSort = b_c.GetValueOrElse("type.objectorder", 0);
                                if (aSort  == bSort)
                                {
                                    string aType = a_c.GetValueOrElse("type.type", string.Empty);
                                    string bType = b_c.GetValueOrElse("type.type", string.Empty);
                                    return aType.CompareTo(bType);
                                }
                                else
                                {
                                    return aSort.CompareTo(bSort);
                                }
                            }
                            else
                            {
                                return aOrderSort.CompareTo(bOrderSort);
                            }
                        }
                        else
                        {
                            return aRarity.CompareTo(bRarity);
                        }
                    }
                    else
                    {
                        return aTier.CompareTo(bTier);
                    }
                }
                else
                {
                    // Comparing b to a reverses the tag order, so Resource sorts before Blueprint.
                    return bTag.CompareTo(aTag);
                }
            });
        }

        /// <summary>
        /// Reads tokens[3] to tokens[7] as name, override type, minimum progress, item overrides
        /// and item removals; an empty token keeps the matching default from
        /// LootTableOverrideData.Empty.
        /// </summary>
        public static LootTableOverrideData CreateNewLootTableOverride(string[] tokens)
        {
            LootTableOverrideData result = LootTableOverrideData.Empty;
            if (tokens.Length >= 8)
            {
                if (!string.IsNullOrEmpty(tokens[3]))
                    result.mName = tokens[3];

                if (!string.IsNullOrEmpty(tokens[4]))
                    result.mOverrideType = tokens[4];

                // An unparseable progress value is logged and set to 0, which is also the value
                // TryParse writes on failure.
                if (!string.IsNullOrEmpty(tokens[5]) && !int.TryParse(tokens[5], out result.mMinimumProgress))
                {
                    log.Error("Failed parse on minimum progress value from LootTableOverrides. Value of ", tokens[5], " for loot override ", result.mName);
                    result.mMinimumProgress = 0;
                }

                if (!string.IsNullOrEmpty(tokens[6]))
                    result.mItemOverrides = CreateItemsForLootTableOverrides(tokens[6]);

                if (!string.IsNullOrEmpty(tokens[7]))
                    result.mItemRemoves = CreateItemsForLootTableOverrides(tokens[7]);
            }
            else
            {
                // With fewer than eight tokens, the Empty value is returned after logging; IsValid
                // reports it as invalid because it has no overrides.
                log.Error("Tokens length is too small to properly parse the message. Tokens.Length = ", tokens.Length);
                log.Remote("ERROR.LootHelper.CreateNewLootTableOverride", "Tokens length is too small to properly parse the message.");
            }
            return result;
        }

        private static LootTableItem[] CreateItemsForLootTableOverrides(string items)
        {
            // Split into individual Items
            string[] itemTokens = items.Split(';');
            // Each ';'-separated entry reads blueprint:tier:minVersion:maxVersion, and only the
            // blueprint is required. "alpha:2:1" gives tier 2, minimum 1 and no maximum; an empty
            // segment, such as one after a trailing ';', gives an item with an empty blueprint.
            LootTableItem[] itemList = new LootTableItem[itemTokens.Length];

            for (int i = 0; i < itemTokens.Length; ++i)
            {
                // Split into values per item.
                string[] itemDetails = itemTokens[i].Split(':');
                LootTableItem item = new LootTableItem
                {
                    mBlueprint = itemDetails[0]
                };

                if (itemDetails.Length > 1)
                {
                    if (!int.TryParse(itemDetails[1], out item.mTier))
                    {
                        log.Error("Failed parse on tier value from LootTableOverrides. Value of ", itemDetails[1], " cannot be converted to an integer for item ", itemDetails[0], ".");
                        log.Remote("ERROR.LootHelper.CreateItemsForLootTableOverrides", "Parsing tier value for LootTableOverrides failed unexpectedly");
                        item.mTier = 0;
                    }

                    // When min is absent, the field keeps the struct default 0; a missing max
                    // means no upper bound, as in the no-tier case below.
                    item.mMaximumVersion = int.MaxValue;
                    if (itemDetails.Length > 2 && !int.TryParse(itemDetails[2], out item.mMinimumVersion))
                    {
                        log.Error("Failed parse on minVersion value from LootTableOverrides. Value of ", itemDetails[2], " cannot be converted to an integer for item ", itemDetails[0], ".");
                        log.Remote("ERROR.LootHelper.CreateItemsForLootTableOverrides", "Parsing minimumVersion value for LootTableOverrides failed unexpectedly");
                        item.mMinimumVersion = 0;
                    }

                    // The reset to int.MaxValue is needed because a failed TryParse has already
                    // set the field to 0, which would exclude every loot version above 0.
                    if (itemDetails.Length > 3 && !int.TryParse(itemDetails[3], out item.mMaximumVersion))
                    {
                        log.Error("Failed parse on maxVersion value from LootTableOverrides. Value of ", itemDetails[3], " cannot be converted to an integer for item ", itemDetails[0], ".");
                        log.Remote("ERROR.LootHelper.CreateItemsForLootTableOverrides", "Parsing maximumVersion value for LootTableOverrides failed unexpectedly");
                        item.mMaximumVersion = int.MaxValue;
                    }
                }
                else
                {
                    // A bare blueprint without ':' gets the same defaults: tier 0 and any version.
                    item.mTier = 0;
                    item.mMinimumVersion = 0;
                    item.mMaximumVersion = int.MaxValue;
                }

                itemList[i] = item;
            }

            return itemList;
        }
    }
}
