/*
 * Draws one PeakPlay entry as a pooled table row, together with a grid of reward cards taken from
 * the row's shared item pool. When the table hands it data, OnCreate binds the row to the entry's
 * context path, fills the reward grid from the entry's "generalLoot" loot table, and writes the
 * parent activity path into the "instances.base.PeakPlay" context. OnReturn gives the cards back
 * and clears the path. The reward list must be empty between these two calls, because OnCreate
 * asserts it.
 */
using Game.Controllers.Base;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace UIControllers.PeakPlay
{
    /// <summary>
    /// Controller displays one event in the dynamic table on the base peakplay objective dialog
    /// </summary>
    class PeakPlayEventItemController : DynamicTaldevexTableItem
    {
        #region Static Members
        private static Logger log = Log.GetLoggerForClass(typeof(PeakPlayEventItemController));
        #endregion

        #region Private Members
        [SerializeField]
        private UIGrid mDisplay = null;

        [SerializeField]
        private GameObject mItemPrefab = null;

        /// <summary>
        /// A value below 1 turns off the reward cards for this row.
        /// </summary>
        [SerializeField]
        private int mDisplayMax = 6;

        //Widget holding depth information to move on top of the card if it has a depth
        [SerializeField]
        private UIWidget m_DepthProvider = null;

        //List of rewards currently being displayed
        private List<GameObject> mRewardList = new List<GameObject>();
        /// <summary>
        /// Set from the row data on each OnCreate and passed on by OnLocateClick.
        /// </summary>
        private string mParentContextPath = string.Empty;
        #endregion


        /// <summary>
        /// This is null when the table's Data isn't a TaldevexRowWithItemPool; the methods below
        /// assume it is one.
        /// </summary>
        public TaldevexRowWithItemPool ItemData { get { return Data as TaldevexRowWithItemPool; } }

        protected override void OnCreate()
        {
            base.OnCreate();
            // A non-empty list here means the previous OnReturn didn't run, which would leave old
            // cards in the grid.
            DebugUtils.Assert(mRewardList.Count == 0, "OnCreate called before OnReturn");
            mActive = true;
            PathComponent.Path = ItemData.ContextPath;

            PopulateTable();
            mParentContextPath = ItemData.ParentContextPath;

            Context virtualContext = Context.Root.Get("instances.base.PeakPlay");
            // For a parent path X the value becomes ">/X". Every row writes the same shared key,
            // so the row created last decides its value.
            virtualContext["activityParent"] = ">/" + mParentContextPath;
        }

        /// <summary>
        /// OnReturn mirrors OnCreate; DepopulateTable empties mRewardList so the assertion in the
        /// next OnCreate holds.
        /// </summary>
        protected override void OnReturn()
        {
            base.OnReturn();
            DepopulateTable();
            PathComponent.Path = string.Empty;
            mActive = false;
        }

        #region Private Methods
        /// <summary>
        /// Method for populating the pack items
        /// </summary>
        public void PopulateTable()
        {
            // c is the entry's context, and its "generalLoot" value names the loot table read
            // below.
            var c = Context.Root.Get(ItemData.ContextPath);
            if (mDisplay == null)
            {
                log.Error("Display not found, cannot display reward");
                return;
            }
            if (mDisplayMax < 1)
            {
                return;
            }
            if (mItemPrefab == null)
            {
                log.Error("Table not found, cannot display");
                return;
            }

            var lootTable = c.GetValueOrElse("generalLoot", string.Empty);
            var ctx = Context.Root.Get("lootTables." + lootTable);
            // A loot table has one of two shapes: a list under "items", where each displayable
            // entry becomes a card, or keyed entries that each have a "type" context and become at
            // most one card each.
            var cValueList = ctx.Exists("items") as ContextList;

            // The shared builder keeps the prefix "/lootTables.<name>.". Each card appends a
            // suffix, sets its context, and then trims the suffix off again.
            StringBuilder sb = StringUtil.EmptyStringBuilder;
            sb.Append("/lootTables.").Append(lootTable).Append(".");

            if (cValueList != null)
            {
                foreach (var item in cValueList.GetKeyValueIterator())
                {
                    Context itemContext = item.Value as Context;
                    if (itemContext != null
                        && LootHelper.CanDisplayLootItem(itemContext)
                        && LootHelper.CanDisplayLootTable(itemContext))
                    {
                        var card = ItemData.ItemPool.GetItem(mDisplay.transform, m_DepthProvider);
                        mRewardList.Add(card);

                        // For table T and key 3 the card path is "/lootTables.T.items.3";
                        // subtracting the 7 characters of "items.3" restores "/lootTables.T.".
                        var itemPath = "items." + item.Key;
                        sb.Append(itemPath);
                        card.SetContext(sb.ToString());
                        sb.Length -= itemPath.Length;
                    }
                }
            }
            else
            {
                foreach (var itemPath in ctx.Keys)
                {
                    var tableContext = ctx.Exists(itemPath + ".type") as Context;
                    if (tableContext != null)
                    {
                        // When the entry has an inner item list, one displayable item is enough to
                        // show a single card for the whole entry; without a list, the type context
                        // itself is checked.
                        bool displayCard = false;
                        var innerTable = tableContext.Exists("items") as ContextList;
                        if (innerTable != null)
                        {
                            foreach (var item in innerTable.GetValueIterator())
                            {
                                if (LootHelper.CanDisplayLootItem(item as Context) &&
                                    LootHelper.CanDisplayLootTable(tableContext))
                                {
                                    displayCard = true;
                                }
                            }
                        }
                        else if (LootHelper.CanDisplayLootItem(tableContext) &&
                                    LootHelper.CanDisplayLootTable(tableContext))
                        {
                            displayCard = true;
                        }
                        if (displayCard)
                        {
                            var card = ItemData.ItemPool.GetItem(mDisplay.transform, m_DepthProvider);
                            mRewardList.Add(card);
                            // The card path is the prefix plus the entry's "type" value, so a type
                            // of X in table T gives "/lootTables.T.X".
                            var lootType = tableContext.GetValueOrElse("type", string.Empty);
                            sb.Append(lootType);
                            card.SetContext(sb.ToString());
                            sb.Length -= lootType.Length;
                        }
                    }
                }
            }

            //Reposition the items
            mDisplay.repositionNow = true;
        }

        /// <summary>
        /// Removes all reward items and returns them to their pool
        /// </summary>
        private void DepopulateTable()
        {
            if (mRewardList != null)
            {
                foreach (GameObject card in mRewardList)
                {
                    // Cards go back to the same pool they were taken from in PopulateTable.
                    ItemData.ItemPool.ReturnToPool(card);
                }
                mRewardList.Clear();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// NGUI callback to adjust the depth provider based the card generated.
        /// </summary>
        /// <param name="go"></param>
        private void AdjustCardDepth(GameObject go)
        {
            NGUITools.AdjustDepth(go, m_DepthProvider.depth);
        }
        #endregion

        /// <summary>
        /// Sends both the entry path and the parent path stored at OnCreate.
        /// </summary>
        public void OnLocateClick()
        {
            Singleton<Game.UIControllers.GameEventManager>.Inst.LocatePeakPlayTarget(ItemData.ContextPath, mParentContextPath);
        }
    }
}
