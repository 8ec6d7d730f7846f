/*
 * Gathers a visual's effect groups into one runtime list. Init clones the groups stored on this
 * object, then walks ExternalFxGroups depth first, cloning the groups of each object's
 * FxGroupsBehaviourParams and following that component's own external list. After gathering, any
 * item whose Skin holds a comma-separated list becomes one item per distinct skin name.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Math;
using System.Linq;

namespace Lib.Engine.Params
{
    [Serializable]
    public class FxGroupsParams
    {
        [SerializeField]
        private List<FxGroupParams> FxGroups;

        [SerializeField]
        private List<GameObject> ExternalFxGroups;

        /// <summary>
        /// Result of Init, in gathering order: this object's groups first, then external ones.
        /// Stays null when both serialized lists are null.
        /// </summary>
        [NonSerialized]
        public List<FxGroupParams> GroupList;

        /// <summary>
        /// Appends a clone of each group in src order, so the skin expansion below edits the
        /// entries held in GroupList.
        /// </summary>
        private void AddRangeClone(List<FxGroupParams> src)
        {
            // add clones to GroupList; a null list adds nothing
            for (int i=0; src != null && i < src.Count; i++)
            {
                GroupList.Add(src[i].Clone());
            }
        }

        public void Init(string resourceName)
        {
            if (FxGroups != null || ExternalFxGroups != null)
            {
                GroupList = new List<FxGroupParams>();

                // Add all fx groups in this object
                AddRangeClone(FxGroups);

                // Add all external fx groups
                AddFxGroupsParams(ExternalFxGroups);

                // handle skin prefixes for comma separated value
                for (int i=0; i < GroupList.Count; i++)
                {
                    FxGroupParams group = GroupList[i];

                    // The count is taken before the loop, so clones appended below are not
                    // revisited; each of them holds a single skin name anyway.
                    int itemCount = group.Items.Count;
                    for (int j=0; j < itemCount; j++)
                    {
                        FxGroupParams.Item item = group.Items[j];
                        if (item.Skin.Contains(","))
                        {
                            // handle skin prefix
                            var values = item.Skin.Split(',').ToList();
                            for (int k=0; k < values.Count; k++)
                            {
                                values[k] = values[k].Trim();
                            }

                            // Example: "gold, red,,gold" trims to gold, red, "", gold, then loses
                            // the empty entry and the repeat, leaving gold and red. If nothing is
                            // left, as with ",", the item keeps its Skin string.
                            values = values.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

                            // save first, and clone the rest
                            bool first = true;
                            // The item takes the first name in place, and each further name goes
                            // on a clone appended to the end of the same group.
                            foreach (string skin in values)
                            {
                                if (first)
                                {
                                    first = false;
                                    item.Skin = skin;
                                }
                                else
                                {
                                    FxGroupParams.Item itemClone = item.Clone();
                                    itemClone.Skin = skin;

                                    group.Items.Add(itemClone);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each object, its own groups are cloned before its external objects are visited, so
        /// nested groups follow their parent's groups in GroupList.
        /// </summary>
        private void AddFxGroupsParams(List<GameObject> list)
        {
            if (list != null)
            {
                for (int i=0; i < list.Count; i++)
                {
                    var gameObject = list[i];
                    if (gameObject != null)
                    {
                        var fgb = gameObject.GetComponent<FxGroupsBehaviourParams>();
                        if (fgb != null)
                        {
                            // Add FxGroups in this behaviour
                            var fxGroupsParams = fgb.FxGroups;
                            if (fxGroupsParams != null)
                            {
                                AddRangeClone(fxGroupsParams.FxGroups);

                                // Add external FxGroups
                                if (fxGroupsParams.ExternalFxGroups != null && fxGroupsParams.ExternalFxGroups.Count > 0)
                                {
                                    AddFxGroupsParams(fxGroupsParams.ExternalFxGroups);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
