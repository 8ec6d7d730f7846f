/*
 * Tracks timed cost multipliers and rewrites costs stored in game-data contexts.
 * AddActivityModifier files each modifier's context path in a list keyed by category, subcategory
 * and currency; the list keeps its lowest multiplier first and, through handlers wired by Init,
 * points the category's subcategory entry under "modifiers" at that best modifier. ModifyCost
 * reads the multiplier through that entry, saves the unmodified cost under baseCost and writes the
 * rounded-up result back. OnModifierEnd and RemoveModifiedCostInfo undo the pointers and the
 * costs.
 */
using Lib.Core.Utils;
using Lib.Core.Logging;
using System;
using System.Collections.Generic;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Game.Controllers;
using UnityEngine;

namespace Game.Utils
{
    public sealed class CostModifier : Singleton<CostModifier>
    {
        #region Constants
        private static Logger log = Log.GetLoggerForClass(typeof(CostModifier));

        /// <summary>
        /// Only MOD_TIME and MOD_COINS are currencies that ModifyCost adjusts; any other currency
        /// passes through unchanged.
        /// </summary>
        public const string MOD_TIME = "time";
        public const string MOD_COINS = "cost";
        public const string MOD_RESOURCES = "resources";
        public const string MOD_AMBER = "amber";

        /// <summary>
        /// Category names; those listed in STATIC_CATEGORY_VALUES get a context under "modifiers"
        /// when Init runs.
        /// </summary>
        public const string MOD_REPAIR_FLEET = "repairfleet";
        public const string MOD_REFIT_SHIP = "refitship";
        public const string MOD_CON_SHIP = "conship";
        public const string MOD_BUILD_MODULE = "build";
        public const string MOD_EDIT_MODULE = "concomp";
        public const string MOD_RESEARCH_NAVAL = "researchNAL";
        public const string MOD_RESEARCH_TACTICAL = "researchTAL";
        public const string MOD_RESEARCH_WEAPONS = "researchWEL";
        public const string MOD_REPAIR_MODULE = "repair";
        public const string MOD_CRAFTING = "craft";
        public const string MOD_UPGRADE = "upgrade";
        public const string MOD_NAME_CHANGE = "name_change";
        public const string MOD_RELOCATE = "relocate";
        public const string MOD_MAX_STORAGE = "max_storage";
        public const string MODIFIER_PATH = "modifiers";
        public const string INTERNAL_PATH = "internal";
        /// <summary>
        /// Expands to "&gt;/modifiers.internal".
        /// </summary>
        public const string INTERNAL_FULL_PATH = ">/" + MODIFIER_PATH + "." + INTERNAL_PATH;
        public const string EMPTY_MODIFIER_PATH = ">/static.emptyModifierValue";
        public const string DEFAULT_SUBCAT_PATH = ">!/static.defaultModifierSubCat";
        /// <summary>
        /// Subcategory name used whenever a modifier or lookup has an empty subcategory.
        /// </summary>
        private const string EMPTY_SUB_CATEGORY = "NONE";
        #endregion // Constants

        /// <summary>
        /// Names of modifier sources, as stored in a modifier's modType value, with their numeric
        /// codes.
        /// </summary>
        public static class ModifierTypes
        {
            /// <summary>
            /// Maps a modType string to its enum number, e.g. "NewPlayerIncentive" gives 2; any
            /// other string, null included, gives UNKOWN_TYPE (0).
            /// </summary>
            public static int GetNumericEquivalent(string type)
            {
                switch(type)
                {
                    case PEAK_PLAY:
                        return (int) ModifierTypesEnumeration.PEAK_PLAY;
                    case NEW_PLAYER_INCENTIVE:
                        return (int) ModifierTypesEnumeration.NEW_PLAYER_INCENTIVE;
                    case VIP_INCENTIVES:
                        return (int) ModifierTypesEnumeration.VIP_INCENTIVES;
                }
                return (int) ModifierTypesEnumeration.UNKOWN_TYPE;
            }

            #region Constants
            public const string PEAK_PLAY = "PeakSpend";
            public const string NEW_PLAYER_INCENTIVE = "NewPlayerIncentive";
            public const string VIP_INCENTIVES = "VIPIncentives";
            #endregion Constants
            
            public enum ModifierTypesEnumeration
            {
                UNKOWN_TYPE = 0,
                PEAK_PLAY = 1,
                NEW_PLAYER_INCENTIVE = 2,
                VIP_INCENTIVES = 3,

                /// <summary>
                /// Equals 4, the count of the values before it.
                /// </summary>
                TOTAL_TYPES
            }
        } 

        /// <summary>
        /// The root "modifiers" context, set by Init; the category contexts sit beneath it.
        /// </summary>
        private Lib.Engine.GameData.Context mModifierContext;
        /// <summary>
        /// Lists of modifier context paths keyed by GenerateKey, with the best entry first.
        /// </summary>
        private ModifiersListDictionary<string> mActiveModifiersDictionary = new ModifiersListDictionary<string>();
        /// <summary>
        /// Set by Init so the category contexts are created only once.
        /// </summary>
        private bool mInitialised = false;

        public CostModifier()
        {

        }

        /// <summary>
        /// The categories Init creates. SetInternalPathToBestModifier and OnModifierEnd log an
        /// error for a category not present under "modifiers" as a ContextMapWithDefault.
        /// </summary>
        private static readonly string[] STATIC_CATEGORY_VALUES = 
        {
            MOD_REPAIR_FLEET
            , MOD_REFIT_SHIP
            , MOD_CON_SHIP
            , MOD_BUILD_MODULE
            , MOD_EDIT_MODULE
            , MOD_RESEARCH_NAVAL
            , MOD_RESEARCH_TACTICAL
            , MOD_RESEARCH_WEAPONS
            , MOD_REPAIR_MODULE
            , MOD_CRAFTING
            , MOD_UPGRADE
            , MOD_NAME_CHANGE
            , MOD_RELOCATE
            , MOD_MAX_STORAGE
        };

        /// <summary>
        /// Snapshot of one modifier as read from its context; GetModifierList fills every field
        /// except increment, which stays 0.
        /// </summary>
        public class CurrentModifier
        {
            public string category;
            public string subCategory;
            public string currency;
            public float multiplier;
            public int increment;
            public string contextPath;
            public string source;

            public CurrentModifier() {}
        }

        /// <summary>
        /// Handler types for ModifiersListDictionary: one picks the best index in a list, the other
        /// receives the entry moved to the front.
        /// </summary>
        public delegate int GetBestModifierIndexDelgate<ListValueType>(List<ListValueType> modifiersList);
        public delegate void SetInternalPathToBestModifierDelegate<ListValueType>(ListValueType value);

        /// <summary>
        /// Raised with category, subcategory and currency whenever the best-modifier pointers are
        /// written or cleared.
        /// </summary>
        public event ModifierUpdatedDelegate OnModifierUpdated;

        /// <summary>
        /// For each active list, picks the entry with the lowest multiplier among those whose
        /// modType equals costModifierType and reads it into a CurrentModifier. Lists with no
        /// matching entry add nothing, so the result can be empty. Missing fields fall back to
        /// empty strings, "NONE" for subCat and 1 for the multiplier.
        /// </summary>
        public List<CurrentModifier> GetModifierList(string costModifierType)
        {
            List<CurrentModifier> modifierList = new List<CurrentModifier>();
            foreach (List<string> modifierListInDictionary in mActiveModifiersDictionary.ModifiersList)
            {
                int bestModifierIndex;
                if(GetBestModifierIndexPerType(modifierListInDictionary, costModifierType, out bestModifierIndex))
                {
                    string contextPath = modifierListInDictionary[bestModifierIndex];
                    Context modifierContext = Context.Root.Get(contextPath);
                    CurrentModifier modifier = new CurrentModifier();
                    modifier.category = modifierContext.GetValueOrElse("cat", string.Empty);
                    modifier.subCategory = modifierContext.GetNonEmptyStringOrElse("subCat", EMPTY_SUB_CATEGORY);
                    modifier.currency = modifierContext.GetValueOrElse("currency", string.Empty);
                    modifier.multiplier = modifierContext.GetValueOrElse("multiplier", 1f);
                    modifier.contextPath = contextPath;
                    modifier.source = modifierContext.GetValueOrElse("modType", string.Empty);
                    modifierList.Add(modifier);
                }
            }
            return modifierList;
        }

        /// <summary>
        /// Creates each static category context once, with "_default" pointing at the default
        /// subcategory path so lookups of unlisted subcategories go through it.
        /// </summary>
        public void Init()
        {

            if(!mInitialised)
            {
                mModifierContext = Context.Root.Get(MODIFIER_PATH);
                
                foreach(string category in STATIC_CATEGORY_VALUES)
                {
                    // The factory supplies a ContextMapWithDefault when the category is missing.
                    Context catContext = mModifierContext.Get(category, () => { return new ContextMapWithDefault(); });
                    catContext["_default"] = DEFAULT_SUBCAT_PATH;
                }
                mInitialised = true;
            }
            // Until these handlers are attached, Add neither reorders lists nor writes the
            // best-modifier pointers.
            mActiveModifiersDictionary.FindBestModifierIndex += GetBestModifierIndex;
            mActiveModifiersDictionary.SetToBestModifier += SetInternalPathToBestModifier;
        }

        public override void Dispose()
        {
            base.Dispose();
        }


        /// <summary>
        /// The cost at path with the current modifiers applied, recomputed from its stored base.
        /// </summary>
        public int ModifyCost(Lib.Engine.GameData.Context currentContext, string currency, string category, string subcategory, string path)
        {
            int value = ModifyCost(currentContext, currency, category, subcategory, path, -1);
            return value == -1 ? currentContext.GetValueOrElse<int>(path, -1) : value;
        }

        /// <summary>
        /// Overload that uses the controller's current context.
        /// </summary>
        public int ModifyCost(BaseObjectController controller, string currency, string category, string subcategory, string path, int value)
        {
            return ModifyCost(controller.CurrentContext, currency, category, subcategory, path, value);
        }

        /// <summary>
        /// Changes only time and coin costs in a known category; returns the cost written to path,
        /// or value unchanged otherwise.
        /// </summary>
        public int ModifyCost(Lib.Engine.GameData.Context currentContext, string currency, string category, string subcategory, string path, int value)
        {
            if(!mInitialised)
            {
                Init();
            }
            if(currency == MOD_TIME || currency == MOD_COINS)
            {
                log.Info("COSTMOD : Modify Costs for ", currency, " - ", category, ":", subcategory, " PATH:", path, " = ", value);
                Context catExists = mModifierContext.Exists(category) as Context;
                if(catExists!=null)
                {
                    // -1 means recompute. The saved unmodified cost is preferred so that an
                    // already multiplied cost is not multiplied again; the current value at path
                    // is the fallback.
                    if(value == -1)
                    {
                        Context baseCostHook = currentContext.Exists("baseCost") as Context;
                        if (baseCostHook != null)
                        {
                            value = baseCostHook.GetValueOrElse<int>(path, -1);
                        }
                        if (value == -1)
                        {
                            value = currentContext.GetValueOrElse<int>(path, -1);
                        }
                    }
                    if(value == -1)
                    {
                        log.Remote("CRITICAL.CostModifier.ModifyCost", "COSTMOD : Value is -1, no previous costmod stored in baseCost");
                    }
                    // The multiplier is read from the given subcategory, or "NONE" when it is empty.
                    float value_multiplier = catExists.GetValueOrElse<float>((string.IsNullOrEmpty(subcategory) ? EMPTY_SUB_CATEGORY : subcategory) + "." + "value" + "." + currency, 0f);
                    // A missing or zero multiplier counts as no modifier.
                    if(value_multiplier>0)
                    {
                        // The unmodified cost is saved first so that a later recompute or
                        // RemoveModifiedCostInfo can start from it.
                        currentContext["baseCost" + "." + path] = value;
                        // Rounds up: 0.75 × 100 gives 75, and 0.33 × 10 gives 3.3, so 4.
                        int newValue = Mathf.CeilToInt(value_multiplier * (float)value);
                        log.Info("COSTMOD : Adjusting Cost by ", value_multiplier, " to ", newValue);
                        currentContext[path] = newValue;
                        return newValue;
                    }
                    else
                    {
                        // With no active modifier the base is written back, which restores a cost
                        // that an ended modifier had lowered.
                        currentContext[path] = value;
                        return value;
                    }
                }
                else if (value == -1)
                {
                    RemoveModifiedCostInfo(currentContext, path);    
                }
            }
            return value;
        }

        public void RemoveModifiedCostInfo(BaseObjectController controller, string path)
        {
            RemoveModifiedCostInfo(controller.CurrentContext, path);
        }

        /// <summary>
        /// Writes baseCost.&lt;path&gt; back to path when a baseCost context exists. Without
        /// baseCost nothing changes; with baseCost but no entry for path, only a remote log is
        /// sent.
        /// </summary>
        public void RemoveModifiedCostInfo(Context currentContext, string path)
        {
            Context baseCostHook = currentContext.Exists("baseCost") as Context;
            if (baseCostHook != null)
            {
                log.Info("COSTMOD : Removing the cost Modifiers and reseting the cost to default");
                int clearValue = baseCostHook.GetValueOrElse<int>(path, -1);
                if(clearValue != -1)
                {
                    currentContext[path] = clearValue;
                }
                else
                {
                    log.Remote("CRITICAL.CostModifier.ModifyCost", "COSTMOD : Missing previous cost information for PATH:", path);
                }
            }
        }

        /// <summary>
        /// Unpacks a CurrentModifier into the full overload.
        /// </summary>
        public void AddActivityModifier(string id, CurrentModifier modifierToAdd)
        {
            AddActivityModifier(id, modifierToAdd.category, modifierToAdd.subCategory, modifierToAdd.currency, modifierToAdd.multiplier, modifierToAdd.contextPath, modifierToAdd.source);
        }

        /// <summary>
        /// Files contextPath under
        /// "internal:&lt;category&gt;:&lt;subCategory&gt;:&lt;currency&gt;". Only contextPath is
        /// stored, so the multiplier and source arguments are just logged here; they are later read
        /// back from the context at contextPath.
        /// </summary>
        public void AddActivityModifier(string id, string category, string subCategory, string currency, float multiplier, string contextPath, string source)
        {
            if(!mInitialised)
            {
                Init();
            }
            // Only an exactly empty subCategory is replaced by "NONE"; null is not.
            if (subCategory == string.Empty)
            {
                log.Info("COSTMOD : Modifiers with empty subCategories are not supported, expecting \"" + EMPTY_SUB_CATEGORY + "\" if not subcategory to be specified.  Category:", category, " SubCategory:", subCategory);
                subCategory = EMPTY_SUB_CATEGORY;
            }
            log.Info("COSTMOD : New Modifier ", category, " : ", subCategory, " (", id, ") ", contextPath);
            log.Trace("COSTMOD => New Modifier ", category, " : ", subCategory, " (", id, ") ", contextPath);
            log.Trace("Modifies ", currency, " by ", multiplier, " from ", source);

            // Adding also reorders the list and, once Init has wired the handlers, repoints the
            // subcategory at the best modifier.
            mActiveModifiersDictionary.Add(GenerateKey(category, subCategory, currency, ":"), contextPath);
        }

        /// <summary>
        /// The best modifier is the one with the lowest multiplier, a missing multiplier counting
        /// as 1; ties keep the earlier index. Example: multipliers [0.9, 0.8, 0.8] give index 1.
        /// Callers pass non-empty lists; an empty list returns 0.
        /// </summary>
        private int GetBestModifierIndex(List<string> modifiersList)
        {
            float bestModdingValue = 1f;
            int valueIndex = 0;
            for(int i = 0; i < modifiersList.Count; i++)
            {
                Context contextOfModifierInList = Context.Root.Get(modifiersList[i]);
                float valueOfModifierInList = contextOfModifierInList.GetValueOrElse("multiplier", 1.0f);
                if((i == 0) || bestModdingValue > valueOfModifierInList)
                {
                    bestModdingValue = valueOfModifierInList;
                    valueIndex = i;
                }
            }
            return valueIndex;
        }

        /// <summary>
        /// Works like GetBestModifierIndex but only over entries whose modType equals
        /// costModifierType; returns false with index 0 when none match.
        /// </summary>
        private bool GetBestModifierIndexPerType(List<string> modifiersList, string costModifierType, out int bestModifierIndex)
        {
            float bestModdingValue = 0f;
            bool typeHasBeenFound = false;
            bool hasFoundValue = false;
            bestModifierIndex = 0;
            for (int i = 0; i < modifiersList.Count; i++)
            {
                Context contextOfModifierInList = Context.Root.Get(modifiersList[i]);
                if (costModifierType == contextOfModifierInList.GetValueOrElse("modType", string.Empty))
                {
                    float valueOfModifierInList = contextOfModifierInList.GetValueOrElse("multiplier", 1.0f);
                    if (!typeHasBeenFound || bestModdingValue > valueOfModifierInList)
                    {
                        bestModdingValue = valueOfModifierInList;
                        bestModifierIndex = i;
                        typeHasBeenFound = true;
                    }
                    hasFoundValue = true;
                }
            }
            return hasFoundValue;
        }

        /// <summary>
        /// Writes two pointers from the best modifier's category, currency and subcategory.
        /// internal.&lt;cat&gt;.&lt;sub&gt;, created with a default pointing to the empty modifier
        /// value, gets "value" (for time) or the currency name pointing at the modifier. The
        /// category's subcategory entry then points at that internal context. Example: a
        /// build/NONE/time modifier at P gives internal.build.NONE.value = "&gt;/P" and build.NONE
        /// = "&gt;/modifiers.internal.build.NONE".
        /// </summary>
        private void SetInternalPathToBestModifier(string bestModifierPath)
        {
            if (string.IsNullOrEmpty(bestModifierPath))
                return;

            Context bestModifierContext = Context.Root.Get(bestModifierPath);
            string category = bestModifierContext.GetValueOrElse("cat", string.Empty);
            string currency = bestModifierContext.GetValueOrElse("currency", string.Empty);
            string subCategory = bestModifierContext.GetNonEmptyStringOrElse("subCat", EMPTY_SUB_CATEGORY);

            ContextMapWithDefault categoryContext = mModifierContext.Exists(category) as ContextMapWithDefault;

            if (categoryContext != null)
            {
                string internalPathAndSubCat = GetInternalPath(category, subCategory, ".");
                Context modifierForSubCategory = mModifierContext.Exists(internalPathAndSubCat) as Context;
                if (modifierForSubCategory == null)
                {
                    modifierForSubCategory = mModifierContext.Get(internalPathAndSubCat, () => { return new ContextMapWithDefault(); });
                    modifierForSubCategory["_default"] = ">!/static.emptyModifierValue";
                }
                modifierForSubCategory[currency == MOD_TIME ? "value" : currency] = ">/" + bestModifierPath;
                categoryContext[subCategory] = ">/" + MODIFIER_PATH + "." + internalPathAndSubCat;
                
                if(OnModifierUpdated != null)
                {
                    OnModifierUpdated(category, subCategory, currency);
                }
            }
            else
            {
                log.Error("COSTMOD : Framework sent unknown modifier category :", category);
            }
        }

        /// <summary>
        /// Runs when the modifier at path ends. If the subcategory's stored pointer equals "&gt;/"
        /// + path, the subcategory entry and the internal entry are cleared and listeners are told.
        /// The path is then removed from its list in every case, so any remaining modifier moves to
        /// the front and its pointers are written again.
        /// </summary>
        public void OnModifierEnd(string category, string subCategory, string path, string currency = MOD_TIME)
        {
            // Before Init nothing has been filed, so there is nothing to undo.
            if(!mInitialised)
            {
                return;
            }
            if(subCategory == string.Empty)
            {
                subCategory = EMPTY_SUB_CATEGORY;
            }
            log.Info("COSTMOD : OnModifierEnd - ", category, " : ", subCategory, " ( ", path, ") ");
            ContextMapWithDefault categoryContext = mModifierContext.Exists(category) as ContextMapWithDefault;
            if (categoryContext != null)
            {    
                // Time pointers sit at <sub>.value and other currencies at <sub>.<currency>.value;
                // the raw stored string is compared, not a resolved value.
                string valuePtr = currency == MOD_TIME ? categoryContext.GetRawValue(subCategory + ".value") as string : categoryContext.GetRawValue(subCategory + "." + currency + ".value") as string;
                if(valuePtr == ">/" + path)
                {
                    log.Info("COSTMOD : OnModifierEnd - Clearing data");
                    categoryContext.ClearData(subCategory);
                    mModifierContext.ClearData(GenerateKey(category, subCategory, currency));
                    
                    if(OnModifierUpdated != null)
                    {
                        OnModifierUpdated(category, subCategory, currency);
                    }
                }
            }
            else
            {
                log.Error("COSTMOD : Framework sent unknown modifier category :", category);
            }
            // Runs after the clearing so that the next best modifier, if any, rewrites the
            // pointers just removed.
            mActiveModifiersDictionary.RemoveModifier(GenerateKey(category, subCategory, currency, ":"), path);
        }

        /// <summary>
        /// Gives "internal.&lt;category&gt;.&lt;subCategory&gt;", e.g. "internal.build.NONE".
        /// </summary>
        private string GetInternalPath(string category, string subCategory, string seperator = ".")
        {
            return StringUtil.EmptyStringBuilder.Append(INTERNAL_PATH).Append(seperator).Append(category).Append(seperator).Append(subCategory).ToString();
        }

        /// <summary>
        /// With the default separator gives
        /// "internal:&lt;category&gt;:&lt;subCategory&gt;:&lt;currency&gt;", e.g.
        /// "internal:build:NONE:time".
        /// </summary>
        private string GenerateKey(string category, string subCategory, string currency, string seperator = ":")
        {
            return StringUtil.EmptyStringBuilder.Append(INTERNAL_PATH).Append(seperator).Append(category).Append(seperator).Append(subCategory).Append(seperator).Append(currency).ToString();
        }

        /// <summary>
        /// Keyed lists whose best entry is kept at index 0 while FindBestModifierIndex is
        /// subscribed; a list that empties is removed with its key.
        /// </summary>
        public class ModifiersListDictionary<ListValueType>
        {
            private Dictionary<string, List<ListValueType>> mInternalDictionary = new Dictionary<string, List<ListValueType>>();

            public ModifiersListDictionary() { }

            public event SetInternalPathToBestModifierDelegate<ListValueType> SetToBestModifier;
            
            public event GetBestModifierIndexDelgate<ListValueType> FindBestModifierIndex;

            /// <summary>
            /// A duplicate is not added again, but the best entry is still recomputed and
            /// SetToBestModifier is raised.
            /// </summary>
            public void Add(string categoryKey, ListValueType value)
            {
                List<ListValueType> modifierList;

                if (mInternalDictionary.TryGetValue(categoryKey, out modifierList))
                {
                    if (!modifierList.Contains(value))
                    {
                        modifierList.Add(value);
                        log.Trace("Added new modifier to list with contextpath: ", value);
                    }
                }
                else
                {
                    modifierList = new List<ListValueType>();
                    modifierList.Add(value);
                    mInternalDictionary.Add(categoryKey, modifierList);
                    log.Trace("Added new modifier to list with contextpath: ", value);
                }
                if (FindBestModifierIndex != null && modifierList != null)
                {
                    MoveItemAtIndexToFront(modifierList, FindBestModifierIndex(modifierList));
                }
            }

            /// <summary>
            /// Shifts the entries before index one place right and puts the chosen one first,
            /// keeping the others' order: [A, B, C] with index 2 becomes [C, A, B].
            /// SetToBestModifier is raised even when index is 0.
            /// </summary>
            private void MoveItemAtIndexToFront(List<ListValueType> list, int index)
            {
                ListValueType listValue = list[index];
                if (index != 0)
                {
                    log.Trace("Replacing the current set offer: ", list[0], " to this superior offer: ", listValue);
                    for (int i = index; i > 0; i--)
                    {
                        list[i] = list[i - 1];
                    }
                    list[0] = listValue;
                }
                if (SetToBestModifier != null)
                {
                    SetToBestModifier(listValue);
                }
            }

            /// <summary>
            /// Removing an absent key or value changes nothing; the best entry is recomputed only
            /// while entries remain.
            /// </summary>
            public void RemoveModifier(string categoryKey, ListValueType value)
            {
                List<ListValueType> modifierList;

                if (mInternalDictionary.TryGetValue(categoryKey, out modifierList))
                {
                    modifierList.Remove(value);

                    if (modifierList.Count == 0)
                    {
                        mInternalDictionary.Remove(categoryKey);
                    }
                    else if (FindBestModifierIndex != null)
                    {
                        MoveItemAtIndexToFront(modifierList, FindBestModifierIndex(modifierList));
                    }
                }
            }

            /// <summary>
            /// The dictionary's live value collection, one list per key.
            /// </summary>
            public IEnumerable<List<ListValueType>> ModifiersList
            {
                get
                {
                    return mInternalDictionary.Values;
                }
            }
        }
    }
}
