/*
 * Manages the blueprint store's categories, each a BlueprintCategory holding a BlueprintGroup.
 * Whole-list operations loop over every entry in mSwitchCategories: the show-all filter, collapse
 * reset, tween setup, switch setup, and lookup by id or by item name. Most of them skip all work
 * when that map is null. ToggleShowAllBlueprints hides categories left with no visible blueprint
 * and then reruns load completion and repositioning. The first selection of a category for which
 * HoldsCategory is true replaces the "select a blueprint" prompt with the details view.
 */
using UnityEngine;
using System.Collections.Generic;
using Game.UIControllers.Common.ContextSwitch;
using Lib.Core.Utils;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintCategoryManager : SwitchCategoryManager
    {
        public GameObject mSelectBlueprint;
        public GameObject mDetails;
        /// <summary>
        /// Shared by every SortCategories call, which increments it so names follow call order.
        /// </summary>
        private int mOrder;

        public override void SelectCategory(int s, string selectedCategory)
        {
            // The first pick of a held category swaps the "select a blueprint" prompt for the
            // details view.
            if (mSelectBlueprint.activeSelf && HoldsCategory(selectedCategory))
            {
                mSelectBlueprint.SetActive(false);
                mDetails.SetActive(true);
            }

            base.SelectCategory(s, selectedCategory);
        }

        public bool ToggleShowAllBlueprints(bool show)
        {
            if (mSwitchCategories != null)
            {
                bool enabled = false;
                foreach (KeyValuePair<string, SwitchCategory> kv in mSwitchCategories)
                {
                    BlueprintCategory blueprintCategory = kv.Value as BlueprintCategory;
                    bool active = blueprintCategory.ShowAllBlueprints(show);
                    // A category is hidden when its group left no blueprint visible.
                    blueprintCategory.gameObject.SetActive(active);
                    if (active)
                    {
                        enabled = true;
                    }
                }
                // Runs after all visibility changes so the base load-complete and reposition steps
                // see the hidden categories.
                DataLoadComplete();
                ExecuteReposition();
                // True when at least one category kept a visible blueprint; with no category map
                // it returns true.
                return enabled;
            }
            return true;
        }

        public void ToggleCollapse()
        {
            if (mSwitchCategories != null)
            {
                foreach (KeyValuePair<string, SwitchCategory> kv in mSwitchCategories)
                {
                    BlueprintCategory blueprintCategory = kv.Value as BlueprintCategory;
                    // The background is reactivated for every category, and those marked Collapsed
                    // have Collapse applied again.
                    blueprintCategory.mSwitchGroup.BackgroundWidget.gameObject.SetActive(true);
                    if (blueprintCategory.Collapsed)
                    {
                        blueprintCategory.Collapse();
                    }
                }
            }
        }

        public void SetTweenData()
        {
            if (mSwitchCategories != null)
            {
                foreach (KeyValuePair<string, SwitchCategory> kv in mSwitchCategories)
                {
                    BlueprintCategory blueprintCategory = kv.Value as BlueprintCategory;
                    blueprintCategory.InitTweenHeight();
                }
            }
        }

        public void SelectSwitch(string id)
        {
            if (mSwitchCategories != null)
            {
                foreach (KeyValuePair<string, SwitchCategory> kv in mSwitchCategories)
                {
                    BlueprintCategory blueprintCategory = kv.Value as BlueprintCategory;
                    Blueprint blueprint = blueprintCategory.GetSwitchById(id) as Blueprint;
                    if (blueprint != null)
                    {
                        // Each category holding a switch with this id is selected in turn.
                        SelectCategory(blueprint.Index, blueprint.Category);
                    }
                }
            }
        }

        public void InitSwitches()
        {
            if (mSwitchCategories != null)
            {
                foreach (KeyValuePair<string, SwitchCategory> kv in mSwitchCategories)
                {
                    BlueprintCategory blueprintCategory = kv.Value as BlueprintCategory;
                    blueprintCategory.mSwitchGroup.AllSwitchesAdded();
                }
            }
        }

        public override void SortCategories(SwitchCategory s, string context, string cat)
        {
            this.mOrder++;
            // For example, a third call with s named "Cat" and cat "Ships" gives "10003CatShips";
            // the 10000 offset keeps the number at five digits for counts up to 89999.
            s.gameObject.name = StringUtil.EmptyStringBuilder.Append(this.mOrder + 10000).Append(s.name).Append(cat).ToString();
        }

        public Blueprint GetItemByName(string item)
        {
            foreach (KeyValuePair<string, SwitchCategory> kv in mSwitchCategories)
            {
                // Looks the item up as "objects." plus its name, such as "objects.Frigate"; the
                // first category that has it wins.
                ContextSwitch switch2 = GetSwitch(kv.Key, StringUtil.EmptyStringBuilder.Append("objects.").Append(item).ToString());
                if (switch2 != null)
                {
                    return switch2 as Blueprint;
                }
            }
            return null;
        }
    }
}
