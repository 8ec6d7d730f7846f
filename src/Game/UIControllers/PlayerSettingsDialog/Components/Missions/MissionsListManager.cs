/*
 * Builds and orders an accordion list of missions from context path strings. InitListFromData adds
 * an item per path, and ReloadList syncs the list by removing items whose key is gone and adding
 * new ones. The key is the last dot-separated segment of the path, and alliance missions use a
 * separate prefab. SortList then gives each item a sortable name made from its context values.
 * When no valid default exists, it picks the item whose name sorts first as DefaultKey and
 * repositions the table. SelectItem also records the selection in the root context.
 */
using Game.UIControllers.Common.AccordionList;
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Lib.Core;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Missions
{
    /// <summary>
    /// Missions List Manager
    /// </summary>
    public class MissionsListManager : AccordionListManager
    {
        #region Fields...

        /// <summary>
        /// Bucket prefixes, lower sorting first; each value is one digit, so the prefix is always
        /// one character.
        /// </summary>
        private static int TIMED_ORDER_INDEX = 0;
        /// <summary>
        /// Done
        /// </summary>
        private static int SCRIPT_COMPLETE_ORDER_INDEX = 1;
        private static int COMBAT_COMPLETE_ORDER_INDEX = 2;
        private static int COMPLETE_ORDER_INDEX = 3;
        /// <summary>
        /// Active
        /// </summary>
        private static int SCRIPT_ORDER_INDEX = 4;
        private static int COMBAT_ORDER_INDEX = 5;
        private static int BASEFLEET_ORDER_INDEX = 6;
        /// <summary>
        /// Used when a mission's type context has no missionType value.
        /// </summary>
        private const string MISSION_TYPE_DEFAULT = "default";
        private const string MISSION_TYPE_ALLIANCE = "alliance";

        #endregion

        #region Editor assigned...

        [SerializeField]
        private GameObject mAllianceTabPrefab;

        [SerializeField]
        private TableRepositionComponent mTableReposition;

        #endregion

        #region Public methods...

        /// <summary>
        /// Sort list!
        /// </summary>
        public override void SortList()
        {
            // Declared outside the loop, so an item that matches no branch below reuses the
            // previous item's bucket, or 0 for the first item.
            int orderIndex = 0;

            int counter = 0;

            // One slot per item, but only items whose context resolves fill one; the other slots
            // stay null.
            string[] sortedValues = new string[mListItems.Count];

            for (Dictionary<string, AccordionListItem>.Enumerator enumerator = mListItems.GetEnumerator(); enumerator.MoveNext(); )
            {
                var listItem = enumerator.Current.Value;

                Lib.Engine.Components.ContextPathComponent criteriaPath = listItem.mContextPath;
                // Items whose context is not found are skipped and keep their current name.
                Context criteria = Context.Root.Get(criteriaPath.Path);

                if (null != criteria)
                {
                    string category;
                    criteria.TryGetValue("type.category", out category);
                    
                    string state;
                    criteria.TryGetValue("state", out state);

                    int displayOrder = 0;
                    criteria.TryGetValue("type.displayorder", out displayOrder);

                    string missionId;
                    criteria.TryGetValue("type.missionId", out missionId);

                    System.Text.StringBuilder nameBuilder = StringUtil.EmptyStringBuilder;

                    //Sort Order
                    // 0: Time Trigger Missions
                    // 1: Inactive Completed Script Missions
                    // 2: Inactive Completed Combat Missions
                    // 3: Inactive Completed Fleet Missions
                    // 4: Active Script Missions
                    // 5: Active Combat Missions
                    // 6: Active Fleet & Non Completed Missions

                    // Time Trigger Missions
                    if (category == "TIMED")
                    {
                        orderIndex = TIMED_ORDER_INDEX;
                    }
                    // Inactive Completed Missions
                    else if (state == "complete")
                    {
                        if (category == "COMBAT")
                        {
                            orderIndex = COMBAT_COMPLETE_ORDER_INDEX;
                        }
                        else if (category == "SCRIPT")
                        {
                            orderIndex = SCRIPT_COMPLETE_ORDER_INDEX;
                        }
                        else
                        {
                            orderIndex = COMPLETE_ORDER_INDEX;
                        }
                    }
                    // Active Missions
                    else if (state == "visible" || state == "read")
                    {
                        if (category == "COMBAT")
                        {
                            orderIndex = COMBAT_ORDER_INDEX;
                        }
                        else if (category == "SCRIPT")
                        {
                            orderIndex = SCRIPT_ORDER_INDEX;
                        }
                        else
                        {
                            orderIndex = BASEFLEET_ORDER_INDEX;
                        }
                    }

                    // Key is bucket, display order zero-padded to ten digits, "0000_", id. Padding
                    // keeps string comparison in numeric order, so order 2 sorts before order 12.
                    nameBuilder.Append(orderIndex);
                    // Bucket 4, display order 12 and id MIS_A give "400000000120000_MIS_A".
                    nameBuilder.Append(displayOrder.ToString("D10"));
                    nameBuilder.Append("0000_");
                    nameBuilder.Append(missionId);

                    // The key becomes the GameObject name; the default selection below matches it
                    // back by that name.
                    listItem.name = nameBuilder.ToString();

                    sortedValues[counter] = nameBuilder.ToString();
                    counter++;
                }
            }

            // A default already set and still present is kept, so a caller-supplied start mission
            // wins over sort order. Otherwise the names are sorted in place, case-insensitively
            // with the invariant culture, and the first item whose name equals the lowest one
            // becomes the default.
            if (string.IsNullOrEmpty(DefaultKey) || !mListItems.ContainsKey(DefaultKey))
            {
                System.Array.Sort(sortedValues, System.StringComparer.InvariantCultureIgnoreCase);

                for (Dictionary<string, AccordionListItem>.Enumerator enumerator = mListItems.GetEnumerator(); enumerator.MoveNext(); )
                {
                    var listItem = enumerator.Current.Value;

                    if (sortedValues[0] == listItem.name)
                    {
                        DefaultKey = enumerator.Current.Key;
                        break;
                    }
                }
            }

            if (null != mListItemTable)
            {
                mListItemTable.repositionNow = true;
            }

            if (null != mTableReposition)
            {
                mTableReposition.Reposition();
            }
        }
        
        /// <summary>
        /// Select Item!
        /// </summary>
        /// <param name="name"></param>
        public override void SelectItem(string name)
        {
            // The chosen key is also written to "/hud.lastSelectedMission" in the root context.
            base.SelectItem(name);
            Context.Root["/hud.lastSelectedMission"] = name;
        }

        #endregion

        #region Protected methods...

        /// <summary>
        /// Init List From Data
        /// </summary>
        public override void InitListFromData(string[] contexts)
        {
            // Init runs lazily on first use.
            if (!mInitialised)
            {
                Init();
            }

            for (int i = 0; i < contexts.Length; ++i)
            {
                // The last segment is the item key: "a.b.MIS_7" gives "MIS_7".
                var pathElements = contexts[i].Split('.');
                AccordionListItem newItem = null;

                string missionType = GetMissionTypeFromContext(contexts[i]);
                if(missionType == MISSION_TYPE_ALLIANCE)
                {
                    newItem = AddListItem(mAllianceTabPrefab, contexts[i], pathElements[pathElements.Length - 1]);
                }
                else
                {
                    newItem = AddListItem(contexts[i], pathElements[pathElements.Length - 1]);
                }

                // A null item from AddListItem is skipped and gets no tab setup.
                if (newItem != null)
                {
                    SetUpTab(newItem, contexts[i]);
                }
            }

            SortList();
            // Asks for the default item to be selected after the list is built.
            mSelectDefault = true;
        }

        /// <summary>
        /// Reload List!
        /// </summary>
        public override void ReloadList(string[] contexts)
        {
            // Clearing DefaultKey makes SortList choose the first sorted item again after every
            // reload.
            CloseCurrentSelected();

            DefaultKey = string.Empty;
            List<string> toRemove = new List<string>();

            //Remove all with no context
            for (Dictionary<string, AccordionListItem>.Enumerator enumerator = mListItems.GetEnumerator(); enumerator.MoveNext(); )
            {
                var listKey = enumerator.Current.Key;
                bool add = true;

                for (int i = 0; i < contexts.Length; ++i)
                {
                    var pathElements = contexts[i].Split('.');
                    string name = pathElements[pathElements.Length - 1];
                    if (listKey == name)
                    {
                        add = false;
                    }
                }

                if (add)
                {
                    toRemove.Add(listKey);
                }
            }
            // Removal happens after the enumeration has ended, because changing a Dictionary while
            // enumerating it throws.
            for (int i = toRemove.Count - 1; i >= 0; --i)
            {
                AccordionListItem newItem = mListItems[toRemove[i]];
                mListItems.Remove(toRemove[i]);
                NGUITools.Destroy(newItem.gameObject);
            }

            //Add the new ones
            for (int i = 0; i < contexts.Length; ++i)
            {
                var pathElements = contexts[i].Split('.');
                string name = pathElements[pathElements.Length - 1];
                // Existing items are kept as they are; only keys not yet present get a new item
                // and tab setup.
                if (!mListItems.ContainsKey(name))
                {
                    AccordionListItem newItem = null;

                    string missionType = GetMissionTypeFromContext(contexts[i]);
                    if(missionType == MISSION_TYPE_ALLIANCE)
                    {
                        newItem = AddListItem(mAllianceTabPrefab, contexts[i], name);
                    }
                    else
                    {
                        newItem = AddListItem(contexts[i], name);
                    }

                    if (newItem != null)
                    {
                        SetUpTab(newItem, contexts[i]);
                    }
                }
            }

            SortList();
            mSelectDefault = true;
        }

        /// <summary>
        /// Get Mission Type From context
        /// </summary>
        private string GetMissionTypeFromContext(string contextString)
        {
            string missionType;
            Context typeContext = Context.Root.Get(contextString + ".type");

            if(!typeContext.TryGetValue("missionType", out missionType))
            {
                missionType = MISSION_TYPE_DEFAULT;
            }

            return missionType;
        }

        /// <summary>
        /// Random.Range with int bounds (0, 2) returns 0 or 1, so each type is picked about half
        /// the time; the value is written on the given context itself.
        /// </summary>
        private void DEBUGApplyRandomMissionTypeAttribute(string contextString)
        {
            Context context = Context.Root.Get(contextString);
            string missionType = MISSION_TYPE_DEFAULT;

            if(Random.Range(0,2) == 0)
            {
               missionType = MISSION_TYPE_ALLIANCE;
            }

            context["missionType"] = missionType;
        }

        #endregion
    }
}
