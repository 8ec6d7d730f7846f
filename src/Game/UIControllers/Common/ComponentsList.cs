/*
 * Fills an NGUI table with one text row per component slot found under a context, reusing row
 * objects where it can and destroying any surplus. Start builds the list from the attached context
 * path, and InitComponentsList can be called again with another path to update the rows in place.
 * For each slot, AddComponentItem either rewrites row count-1 or creates a new row from the
 * prefab. New rows take their depth from mNextAvailDepth so they draw above the root dialog's
 * widgets.
 */
using Game.UIControllers.Common;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;


namespace Game.UIControllers.Common
{
    public class ComponentsList : Lib.Core.Components.TaldevexBehaviour
    {
        [SerializeField]
        private GameObject mRootDialog;

        [SerializeField]
        private GameObject mStatsListItemPrefab;

        [SerializeField]
        private UITable mStatsTable;

        public Lib.Engine.Components.ContextPathComponent mContextPath;

        /// <summary>
        /// -1 means no depth has been computed yet; otherwise it holds the depth given to newly
        /// created rows.
        /// </summary>
        private int mNextAvailDepth = -1;
        private List<StatsListItem> mStatsList;

        private void Start()
        {
            if (mContextPath != null)
            {
                InitComponentsList(mContextPath.FullContextPath);
            }

            mStatsTable.repositionNow = true;
        }

        public void InitComponentsList(string itemContextString)
        {
            int currRootDepth = mRootDialog.GetComponent<UIWidget>().depth;

            // if not initialized or new root dialog depth is greater than our items depth on record (new higher panel added)
            if (mNextAvailDepth == -1 || currRootDepth > mNextAvailDepth) 
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(mRootDialog);
            }

            if (mStatsList == null)
            {
                mStatsList = new List<StatsListItem>();
            }

            Context itemContext = Context.Root.Get(itemContextString);
            int count = 0;
            // Only keys containing "row" that carry a contextPath produce a row. The row text is
            // the referenced component's processed name and level, a colon, then the slot's
            // processed quantity multiplier. count numbers rows from 1, so the 2nd, 4th and later
            // even rows get the alternating background, and the row index passed on is count-1.
            foreach (string style in itemContext.Keys)
            {
                if (style.Contains("row"))
                {
                    Context slotContext = itemContext.Get(style);
                    string componentContextPath;
                    if (slotContext.TryGetValue("contextPath", out componentContextPath))
                    {
                        count += 1;
                        Context componentContext = Context.Root.Get(componentContextPath);
                        string statInfo = StringUtil.EmptyStringBuilder.Append(componentContext.Process("[/s.nameandlevel]")).Append(":").Append(slotContext.Process("[/s.pack_quantityComponentMultiplier]")).ToString();
                        AddComponentItem(itemContext, statInfo, count % 2 == 0, count-1);
                    }
                }                
            }

            mStatsTable.repositionNow = true;

            // Rows left over from an earlier, longer call are removed from the end back to index
            // count. For example, 3 rows after a call that made 5 destroys the 4th and 5th.
            if (count < mStatsList.Count) // clear out any unnecessary items here
            {
                for (int i = mStatsList.Count - 1; i >= count; i--)
                {
                    StatsListItem item = mStatsList[i];
                    mStatsList.Remove(item);
                    NGUITools.Destroy(item.gameObject);
                }
            }

            mStatsTable.UpdateNow();
        }

        private void ClearItems()
        {
            for (int i = mStatsList.Count - 1; i >= 0; i--)
            {
                StatsListItem item = mStatsList[i];
                mStatsList.Remove(item);
                NGUITools.Destroy(item.gameObject);
            }
        }

        private void AddComponentItem(Context c, string statInfo, bool alternate, int count)
        {
            // Reuses the row at this index and sets its background both ways, since an earlier
            // call may have left it on or off.
            if (count < mStatsList.Count && mStatsList[count] != null)
            {
                mStatsList[count].mStatBackground.gameObject.SetActive(alternate);
                mStatsList[count].SetText(statInfo);
                return;
            }

            // A new row is tracked only if the prefab carries a StatsListItem. Its background
            // stays on only for even rows.
            GameObject statItemGo = NGUITools.AddChild(mStatsTable.gameObject, mStatsListItemPrefab);
            NGUITools.AdjustDepth(statItemGo, mNextAvailDepth);
            StatsListItem item = statItemGo.GetComponent<StatsListItem>();
            if (item != null)
            {
                mStatsList.Add(item);
                if (!alternate)
                {
                    item.mStatBackground.gameObject.SetActive(false);
                }
                item.SetText(statInfo);
            }
        }
    }
}
