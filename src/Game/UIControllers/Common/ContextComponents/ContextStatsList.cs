/*
 * Builds a list of stat rows from a bound context. UpdateValue collects pending rows in order: an
 * optional repair line, direct stat strings read from a context list, lines that RootView derives
 * from the processed bind string, and equipment restriction lines. While more rows are pending
 * than m_TotalAllowedStats allows, it drops keys listed in mStatsToRemove, then turns each
 * remaining pending row into a StatsListItem. Rows are pooled in mStatsList by row index: Clear
 * hides them, and AddStatsItem either re-shows and refills the row at an existing index or
 * instantiates a new one under m_TargetPosition.
 */
using Lib.Engine.Components;
using Lib.Core.Utils;
using UnityEngine;
using System;
using Lib.Engine.GameData;
using System.Collections.Generic;
using Game.Controllers;
using Game.Entity;

namespace Game.UIControllers.Common.ContextComponents
{
    public class ContextStatsList : ContextBindComponent 
    {
        public enum ListDirection
        {
            Down,
            Up
        }

        /// <summary>
        /// A pending row. When rows are built, only Text, Alternate and Count are read. Count is
        /// the zero-based row index, which selects the pooled StatsListItem and, for a new row, its
        /// vertical offset.
        /// </summary>
        protected class StatData
        {
            // Add the stat to the list, 
            // Do not add if the stat never existed. We do this because we want to show "--" for some 
            // stats and restrictions^
            internal bool AddStat;
            internal string LocalisationKey;
            internal string Text;
            internal string ReplaceStatValueText;
            internal string IconPath;
            internal bool ShowArrow;
            internal int ArrowDir;
            internal bool Alternate;
            internal int Count;

            internal static StatData New()
            {
                StatData data = new StatData();

                data.AddStat = true;
                data.LocalisationKey = String.Empty;
                data.Text = String.Empty;
                data.ReplaceStatValueText = String.Empty;
                data.IconPath = String.Empty;
                data.ShowArrow = false;
                data.ArrowDir = 0;
                data.Alternate = false;
                data.Count = 0;

                return data;
            }
        }; // StatData

        /// <summary>
        /// Localisation keys of rows that may be dropped, tried in this order, while more than
        /// m_TotalAllowedStats rows are pending; each key is compared with a row's whole text.
        /// </summary>
        protected static readonly string[] mStatsToRemove =
        { 
             "[/s.stats_Hull_SectorSpeed]", 
             "[/s.stats_build_time_finalItemType]", 
             "[/s.stats_build_time_finalItemType]", 
             "[/s.stats_Equip_Mass]",
             "[/s.stats_Equip_MassShipPercent]"
        };

        /// <summary>
        /// Tags that suppress the repair row; UpdateValue compares each one with the context's tag,
        /// completedItem.tag and completedItem.productType.tag.
        /// </summary>
        protected static readonly string[] mStatsHideRepair =
        {
            "Minefield"
        };

        [SerializeField] protected string m_BindString = String.Empty;
        [SerializeField] protected GameObject m_StatsListItemPrefab;
        [SerializeField]
        private UIWidget m_DepthProvider;
        [SerializeField] protected UIWidget m_WidthProvider;
        [SerializeField] protected GameObject m_TargetPosition;
        [SerializeField]
        private UIScrollView m_ScrollView;
        /// <summary>
        /// Row limit used in two places: listed stats are dropped only while the pending count
        /// exceeds it, and GetAdditionalFinalStats uses the room left under it to choose between
        /// per-restriction lines and one summary line.
        /// </summary>
        [SerializeField] protected int m_TotalAllowedStats = 6;
        [SerializeField] protected bool m_UseBothDirectAndBind;
        [SerializeField] protected string m_DirectStatListLocation;
        [SerializeField]
        private ListDirection m_ListDirection;
        [SerializeField]
        private bool m_AlternateBackground;
        [SerializeField]
        private bool m_ShowNoStatsMessage;

        protected int mNextAvailDepth = -1; 
        protected float mItemHeight = -1;
        /// <summary>
        /// Pool of row components, indexed by row number; rows are hidden rather than removed
        /// between passes.
        /// </summary>
        protected List<StatsListItem> mStatsList; 

        private List<StatData> mStatDataItems; 
    
        protected override void Awake() 
        {
			// Read from the prefab before base.Awake runs, so AddStatsItem already has the row
			// spacing.
			mItemHeight = m_StatsListItemPrefab.GetComponent<UIWidget>().height;
			base.Awake();
        }

		protected void ResetScrollView()
		{
			if(m_ScrollView != null)
			{
				m_ScrollView.ResetPosition();
			}
		}

        public string BindString
        {
            get { return m_BindString; }
            set
            {
                if (m_BindString != value)
                {
                    m_BindString = value;
                    ForceFullRebind();
                }
            }
        }

        public override string GetBindString()
        {
            return BindString;
        }
        
        protected void RemoveAllChildren()
        {
            if (mStatsList == null)
                return;

            // Rows are deactivated, not destroyed, so the pool keeps its length and every row can
            // be reactivated by its index.
            for( int i = mStatsList.Count - 1; i >= 0; --i)
            {
                StatsListItem statsItem = mStatsList[i];
                statsItem.gameObject.SetActive(false);
            }
        }

        protected virtual void Clear() 
        {
            RemoveAllChildren();
            // items take a while to get destroyed so just reset to first available depth
            if( mNextAvailDepth == -1 )
                mNextAvailDepth = NGUITools.CalculateNextDepth( m_DepthProvider.gameObject );

            // The hidden rows stay in mStatsList, so the next pass reuses them by index.
            if( mStatsList == null )
                mStatsList = new List<StatsListItem>();

            mStatDataItems = new List<StatData>();
        }

        protected override void UpdateValue(Context context) 
        {
            // Clear hides the rows of the last pass; AddStatsItem shows them again by index and
            // creates only the rows beyond them.
            Clear();

            // Running number of rows added so far. Row n gets index n-1, and in most sections it
            // gets a background when n is even, so the second, fourth and later even rows
            // alternate.
            int statCount = 0;

            // show repair
            string tag = context.GetValueOrElse("tag", string.Empty);
            string completedItemTag = context.GetValueOrElse("completedItem.tag", string.Empty);
            string completedItemProductTag = context.GetValueOrElse("completedItem.productType.tag", String.Empty);
            
            bool hideRepair = false;
            
            for (int i = 0; i < mStatsHideRepair.Length; ++i)
            {
                if (mStatsHideRepair[i] == tag || mStatsHideRepair[i] == completedItemTag || mStatsHideRepair[i] == completedItemProductTag)
                {
                    hideRepair = true;
                    break;
                }
            }

            if (!hideRepair)
            {
                if (m_BindString.Contains("keyStats") || m_BindString.Contains("stats"))
                {
                    // When a finalItemType sub-context exists, its repair.Time is used with the
                    // FinalItemType key; otherwise repair.Time is read from the item itself. Only
                    // a positive time adds a row, so a time of 0 adds nothing.
                    Context finalIType = context.Exists("finalItemType") as Context;
                    if (finalIType != null)
                    {
                        int val = 0;
                        finalIType.TryGetValue("repair.Time", out val);
                        if (val > 0)
                        {
                            statCount++;
                            CreateStatDataItem("[/s.stats_Equip_Repair_FinalItemType]", statCount % 2 == 0, statCount - 1);
                        }
                    }
                    else
                    {
                        int val = 0;
                        context.TryGetValue("repair.Time", out val);

                        if (val > 0)
                        {
                            statCount++;
                            CreateStatDataItem("[/s.stats_Equip_Repair]", statCount % 2 == 0, statCount - 1);
                        }
                    }
                }
            }

            // Add direct stats provided in custom formats [/s.stats]
            bool useDirect = !String.IsNullOrEmpty(m_DirectStatListLocation);

            if (useDirect)
            {
                // Each non-empty string in the list becomes one row. m_AlternateBackground flips
                // the parity, so with it set the first row (statCount 1) gets the background
                // instead of the second.
                IContextList inStatList = context.Exists(m_DirectStatListLocation) as IContextList;
                if (inStatList != null)
                {
                    foreach (object im in inStatList.GetValueIterator())
                    {
                        string lm = im as string;

                        if (!String.IsNullOrEmpty(lm))
                        {
                            statCount++;

                            bool alternate = m_AlternateBackground ? statCount % 2 == 1 : statCount % 2 == 0;
                            CreateStatDataItem(lm, alternate, statCount - 1);
                        }
                    }
                }
                else if (m_ShowNoStatsMessage)
                {
                    // Placeholder row shown when the list is missing; it takes the next index
                    // without advancing statCount and never gets a background.
                    CreateStatDataItem("[/s.stats_HullBonus_No_Stats]", false, statCount);
                }
            }

            // Stats defined in data entries will take 1 line in stats screen.
            if (!useDirect || m_UseBothDirectAndBind)
            {
                // Process context to find desired stats
                string contextBinding = context.Process(BindString);

                // An empty processed bind ends the pass here, before any pending row becomes a
                // StatsListItem and before the scroll view is reset.
                if (String.IsNullOrEmpty(contextBinding))
                    return;

                IEnumerable<string> stats = Singleton<RootView>.Inst.GetStats(contextBinding);

                foreach (var line in stats)
                {
                    statCount++;
                    CreateStatDataItem(line, statCount % 2 == 0, statCount - 1);
                }
            }

            if(ItemHasEquipRestriction(context))
            {
                // Passes the number of rows already pending so that restriction lines can be
                // fitted into the room left. Only each line's Text is kept; its index and
                // background are worked out here.
                IEnumerable<StatData> EquipRestrictions = GetAdditionalFinalStats(context, mStatDataItems.Count);
                foreach(var restriction in EquipRestrictions)
                {
                    statCount++;
                    CreateStatDataItem(restriction.Text, statCount % 2 == 0, statCount - 1);
                }
            }

            //Remove unwanted stats if too many are visible.
            StatData removePair = new StatData();
            int lastIndex = mStatDataItems.Count;
            // For each key, while too many rows are pending, the row with that text is removed,
            // and every row after it moves up one index with its background flipped to keep the
            // alternation. Example: 8 rows, limit 6, match at index 2: rows 3 to 7 become 2 to 6,
            // then the match is removed. If a key has no match, removePair is not in the list, so
            // Remove leaves the list unchanged.
            for (int removeIndex = 0; removeIndex < mStatsToRemove.Length; ++removeIndex)
            {
                if (mStatDataItems.Count > m_TotalAllowedStats)
                {
                    for (int n = 0; n < mStatDataItems.Count; ++n)
                    {
                        if (n > lastIndex)
                        {
                            mStatDataItems[n].Alternate = !mStatDataItems[n].Alternate;
                            mStatDataItems[n].Count--;
                        }
                        if (mStatDataItems[n].Text == mStatsToRemove[removeIndex])
                        {
                            removePair = mStatDataItems[n];
                            lastIndex = n;
                        }
                    }
                    lastIndex = mStatDataItems.Count;
                    mStatDataItems.Remove(removePair);
                }
            }
            
            AddAllStatItemsToGameObject();
			ResetScrollView();
        }

        private bool ItemHasEquipRestriction(Context itemContext)
        {
            return itemContext.Exists("equipRestrictionType") != null;
        }

        /// <summary>
        /// Chooses one of three forms. A single restriction gives one specific line for index 0.
        /// Several that fit in m_TotalAllowedStats - currentStatsCount slots give one line per key.
        /// Otherwise there is one summary line. Example with limit 6 and 4 rows pending: 2
        /// restrictions give two lines, while 3 give the summary line.
        /// </summary>
        protected virtual IEnumerable<StatData> GetAdditionalFinalStats(Context context, int currentStatsCount)
        {
            List<StatData> addedStats = new List<StatData>();
            var equipRestrictionTypes = context.Get("equipRestrictionType") as ContextList;
            if (equipRestrictionTypes.ListCount == 1)
            {
                StatData specificRestriction = new StatData();
                specificRestriction.Text = "[/s.stats_hull_specific_restriction@equipRestrictionType.0]";
                addedStats.Add(specificRestriction);
            }
            else if (equipRestrictionTypes.ListCount <= m_TotalAllowedStats - currentStatsCount)
            {
                foreach(string equipRestrictionIndex in equipRestrictionTypes.Keys)
                {
                    StatData restriction = new StatData();
                    restriction.Text = StringUtil.EmptyStringBuilder.Append("[/s.stats_hull_multi_restriction@equipRestrictionType.").Append(equipRestrictionIndex).Append("]").ToString();
                    addedStats.Add(restriction);
                }
            }
            else
            {
                StatData restrictedData = new StatData();
                restrictedData.Text = "[/s.stats_restricted]";
                addedStats.Add(restrictedData);
            }

            return addedStats;
        }

        private void CreateStatDataItem(string statInfo, bool alternate, int count)
        {
            StatData statData = new StatData();
            statData.Text = statInfo;
            statData.Alternate = alternate;
            statData.Count = count;
            mStatDataItems.Add(statData);
        }

        private void AddAllStatItemsToGameObject()
        {
            foreach (var statData in mStatDataItems)
            {
                AddStatsItem(statData.Text, statData.Alternate, statData.Count);
            }
            mStatDataItems.Clear();
        }

        private void AddStatsItem(string statInfo, bool alternate, int count)
        {
            // Reuse path: a pooled row at this index keeps the position it got when it was
            // created; only its label width, background and text are refreshed.
            if (count < mStatsList.Count && mStatsList[count] != null)
            {
                StatsListItem item = mStatsList[count];
                item.gameObject.SetActive(true);
                item.ResetLabelWidth();
                item.mStatBackground.gameObject.SetActive(alternate);
                item.SetText(statInfo);
                item.ReprocessLabelText();
            }
            else
            {
                // New row: it is parented to m_TargetPosition at the depth computed in Clear, and
                // it joins the pool only if the prefab carries a StatsListItem.
                GameObject go = NGUITools.AddChild(m_TargetPosition, m_StatsListItemPrefab);
                NGUITools.AdjustDepth(go, mNextAvailDepth);
                StatsListItem item = go.GetComponent<StatsListItem>();

                if (item != null)
                {
                    mStatsList.Add(item);

                    // A new row's background is only ever switched off here; when alternate is
                    // true, it keeps the prefab's state.
                    if (alternate == false)
                    {
                        item.mStatBackground.gameObject.SetActive(false);
                    }
                    
                    item.SetText(statInfo);

                    Vector3 pos = Vector3.zero;
                    UIWidget baseWidget = m_TargetPosition.GetComponent<UIWidget>();

                    // Offsets by row index using the prefab height. With height 30, Up puts index
                    // 0 at y 30 and index 2 at y 90, while Down puts them at 0 and -60. Up also
                    // needs a widget on m_TargetPosition, otherwise the row stays at y 0.
                    if (m_ListDirection == ListDirection.Up && baseWidget != null) 
                    {
                        pos.y = mItemHeight * (count + 1);
                    }
                    else if (m_ListDirection == ListDirection.Down) 
                    {
                        pos.y = -(mItemHeight * count);
                    }
                    item.gameObject.transform.localPosition = pos;

                    // With a width provider, the row's stretch is disabled so that the fixed width
                    // copied from the provider is not overridden.
                    if (m_WidthProvider != null)
                    {
                        UIStretch stretch = item.GetComponent<UIStretch>();
                        if (stretch != null)
                        {
                            stretch.enabled = false;
                        }

                        UIWidget w = item.GetComponent<UIWidget>();
                        if (w != null)
                        {
                            w.width = m_WidthProvider.width;
                        }
                    }
                }
            }
        }
    }
}
