/*
 * Builds a pooled list of stat rows for one item context, read from a stat-group key chosen by
 * mStatType. InitStatsList stages candidate rows in mStatDataItems in display order: an optional
 * repair row, then the configured stats whose data exists, then equip-restriction rows. It trims
 * listed entries when the count exceeds m_TotalAllowedStats and writes the rest into StatsListItem
 * instances by zero-based slot, reusing earlier rows and creating prefab children for the
 * remainder. Surplus rows from an earlier, longer list are destroyed, the table is repositioned
 * and OnStatsListInitted is raised; mStatsList persists so the same list can be re-pointed at
 * another item.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;

using Game.Entity;

namespace Game.UIControllers.Common
{
	public sealed class StatsList : TaldevexBehaviour
	{
		/// <summary>
		/// Member names are used verbatim through ToString() as the key in the item context that
		/// holds the stats string, so renaming a member changes which data is read.
		/// </summary>
		private enum StatType
		{
			stats,
			keyStats,
			commonStats,
			bonusStats,
		}
		#region start of proper

		[SerializeField]
		private GameObject							mRootDialog;
		[SerializeField]
		private GameObject 			                mStatsListItemPrefab;
		[SerializeField]
		private UITable								mStatsTable;
		[SerializeField]
		private TaldevexTableComponent 					m_TaldevexTable;
		[SerializeField]
		private StatType								mStatType = StatType.stats;
		[SerializeField]
		private ContextPathComponent					mContextPath;
		[SerializeField]
		private bool 								m_AlternateBackground;
		
		//How many stat items to display in this list
		[SerializeField]
        private int                             m_TotalAllowedStats = 6;
			
		/// <summary>
		/// Stat keys dropped from the staged rows, but only while the row count is above
		/// m_TotalAllowedStats; each array entry is processed once and removes at most one row.
		/// </summary>
		private static readonly string[]			mStatsToRemove =
		{
                "[/s.stats_Hull_SectorSpeed]",
                "[/s.stats_build_time_finalItemType]",
                "[/s.stats_build_time_finalItemType]"
            ,"[/s.stats_Equip_Mass]", "[/s.stats_Equip_MassShipPercent]"
		};

        /// <summary>
        /// Item tags for which no repair-time row is added; each is compared with the item's tag,
        /// its completedItem tag and its completed item's product type tag.
        /// </summary>
        private static readonly string[]            mStatsHideRepair =
        {
            "Minefield"
        };

		public ContextPathComponent ContextPath
		{
			get { return mContextPath; }
			set { mContextPath = value; }
		}

        /// <summary>
        /// Parent for new row objects, chosen in the same order of preference RepositionTable uses:
        /// the UITable, then the TaldevexTableComponent, then this object.
        /// </summary>
        public GameObject ContainerObject
        {
            get
            {
                if ( mStatsTable != null )
                {
                    return mStatsTable.gameObject;
                }

                if ( m_TaldevexTable != null )
                {
                    return m_TaldevexTable.gameObject;
                }

                return gameObject;
            }
        }	
		
		/// <summary>
		/// -1 means no depth has been computed yet; InitStatsList recomputes it in that case, or
		/// when the root dialog's depth has risen above the cached value.
		/// </summary>
		private int									mNextAvailDepth = -1;
		/// <summary>
		/// Row components kept across calls; index i holds the row shown at position i, which is
		/// what StatData.count addresses.
		/// </summary>
		private List<StatsListItem>					mStatsList;

        /// <summary>
        /// One pending row: its display key, whether its background sprite is shown, and its
        /// zero-based slot in mStatsList.
        /// </summary>
        private class StatData
        {
            public string statInfo;
            public bool alternate;
            public int count;
        }

        /// <summary>
        /// Staging list filled during InitStatsList and emptied by AddAllStatItemsToGameObject, so
        /// it is empty between calls.
        /// </summary>
        private List<StatData> mStatDataItems;

        

        /// <summary>
        /// Raised at the end of every InitStatsList call, including when the context has no value
        /// for the selected stat group.
        /// </summary>
        public Action OnStatsListInitted;

        /// <summary>
        /// Without a context path nothing is built here until InitStatsList is called with a path;
        /// the table is repositioned either way.
        /// </summary>
        private void Start()
        {
            if ( mContextPath != null )
            {
                InitStatsList( mContextPath.FullContextPath );
            }

            RepositionTable();
        }
		
		private void RepositionTable()
		{
			if ( mStatsTable != null )
			{
				// repositionNow is set as well as calling Reposition, so the UITable also lays out
				// again on its own update.
				mStatsTable.repositionNow = true;

				mStatsTable.Reposition();
			}
			else if ( m_TaldevexTable != null )
			{
                m_TaldevexTable.FullReposition();
			}
		}

        /// <summary>
        /// Returns null for a null context, otherwise a possibly empty list of restriction rows.
        /// One restriction gives a hull-specific row; several give one row per list key if they fit
        /// in the slots left (m_TotalAllowedStats - currentStatsCount), else one generic restricted
        /// row. Example: with 6 allowed and 4 rows staged, 2 restrictions produce 2 rows and 3
        /// produce the single generic row.
        /// </summary>
        private IEnumerable<string> GetAdditionalFinalStats(Context itemContext, int currentStatsCount)
		{
			if ( itemContext == null )
			{
				return null;
			}

			List<string> stats = new List<string>();
			if ( ItemHasEquipRestriction( itemContext ) )
            {
                ContextList restrictionContext = itemContext.Get("equipRestrictionType") as ContextList;
				if ( restrictionContext.ListCount == 1 )
                {
                    stats.Add("[/s.stats_hull_specific_restriction@equipRestrictionType.0]");
                }
                else if (restrictionContext.ListCount <= m_TotalAllowedStats - currentStatsCount)
                { 
                    restrictionContext.ForEachListValue((key, value) =>
                    {
                        stats.Add(string.Format("[/s.stats_hull_multi_restriction@equipRestrictionType.{0}]", key));
                    });
                }
                else
                {
                    stats.Add("[/s.stats_restricted]");
                }
			}

			return stats;
        }

        private bool ItemHasEquipRestriction(Context itemContext)
        {
			// Exists yields null when the key is absent, so any non-null result means the item
			// carries restriction data.
			return (itemContext.Exists("equipRestrictionType") != null);
        }
		
		public void InitStatsList(string itemContextString)
        {
            // mRootDialog must carry a UIWidget; its depth decides whether the cached next depth
            // is stale.
            int rootDepth = mRootDialog.GetComponent<UIWidget>().depth;
		    if ( mNextAvailDepth == -1 || rootDepth > mNextAvailDepth )
		    {
		        mNextAvailDepth = NGUITools.CalculateNextDepth( mRootDialog );
		    }
		
		    if ( mStatsList == null )
		    {
		        mStatsList = new List<StatsListItem>();
		    }

            if (mStatDataItems == null)
            {
                mStatDataItems = new List<StatData>();
            }

			// The stat group string is looked up under the key named by mStatType; when it is
			// missing, no rows are touched and only the callback fires.
			Context statsContext = Context.Root.Get( itemContextString );
			string statsToDisplay;
			if ( statsContext.TryGetValue( mStatType.ToString(), out statsToDisplay ) )
            {
                int statsCreated = 0;

                var itemTag = statsContext.GetValueOrElse("tag", string.Empty);
                var itemTagCompl = statsContext.GetValueOrElse("completedItem.tag", string.Empty);
                var itemProdType = statsContext.GetValueOrElse("completedItem.productType.tag", string.Empty);

                bool hideRepair = false;
                // A match of any of the three tags against mStatsHideRepair suppresses the repair
                // row.
                for( int i=0; i<mStatsHideRepair.Length; ++i )
                {
                    if ( mStatsHideRepair[i] == itemTag || mStatsHideRepair[i] == itemTagCompl ||
                          mStatsHideRepair[i] == itemProdType )
                    {
                        hideRepair = true;
                        break;
                    }
                }

                if ( !hideRepair )
                {
                    // Repair rows are only considered for the stats and keyStats groups; an item
                    // with a finalItemType context takes its repair time from there, otherwise
                    // from itself, and a time of 0 or less adds no row.
                    if ( mStatType == StatType.stats || mStatType == StatType.keyStats )
                    {
                        var finalItemTypeContext = statsContext.Exists("finalItemType") as Context;

                        if (finalItemTypeContext != null)
                        {
                            int repairTime = 0;
                            if (finalItemTypeContext.TryGetValue("repair.Time", out repairTime) && repairTime > 0)
                            {
                                ++statsCreated;
                                // Shading alternates by row number: with m_AlternateBackground
                                // set, rows 1, 3, 5 show the background, otherwise rows 2, 4, 6;
                                // statsCreated - 1 is the zero-based slot.
                                bool alternateBackground = m_AlternateBackground ? statsCreated % 2 == 1 : statsCreated % 2 == 0;
                                CreateStatDataItem("[/s.stats_Equip_Repair_FinalItemType]", alternateBackground, statsCreated - 1);
                            }
                        }
                        else
                        {
                            int repairTime = 0;
                            if (statsContext.TryGetValue("repair.Time", out repairTime) && repairTime > 0)
                            {
                                ++statsCreated;
                                bool alternateBackground = m_AlternateBackground ? statsCreated % 2 == 1 : statsCreated % 2 == 0;
                                CreateStatDataItem("[/s.stats_Equip_Repair]", alternateBackground, statsCreated - 1);
                            }
                        }
                    }
                }

                // RootView turns the group string into display keys; each key becomes a row only
                // if the item has the data its stat category points at, and numbering continues
                // after any repair row.
                foreach (var statDisplayKey in Singleton<RootView>.Inst.GetStats(statsToDisplay))
				{
					if ( StatsListItem.ItemHasStatProperty( statsContext, statDisplayKey ) )
                    {
                        ++statsCreated;
						bool alternateBackground = m_AlternateBackground ? statsCreated % 2 == 1 : statsCreated % 2 == 0;
						CreateStatDataItem(statDisplayKey, alternateBackground, statsCreated-1);
                    }
                }
				
				// The count of rows already staged limits how many restriction rows may be listed
				// individually.
				IEnumerable<string> additionalStats = GetAdditionalFinalStats(statsContext, mStatDataItems.Count );
				if ( additionalStats != null )
				{
					foreach( var extraStat in additionalStats )
					{
						if ( StatsListItem.ItemHasStatProperty( statsContext, extraStat ) )
						{
							++statsCreated;
							bool alternateBackground = m_AlternateBackground ? statsCreated % 2 == 1 : statsCreated % 2 == 0;
                            CreateStatDataItem(extraStat, alternateBackground, statsCreated-1);
						}
					}
				}

                // A pass that finds no match removes nothing, since tmpStatData is then either
                // this fresh object or a row already removed.
                StatData tmpStatData = new StatData();
                // firstItem stays at the list count until a match is found, so only rows after the
                // matched one are renumbered.
                int firstItem = mStatDataItems.Count;
                //Go through statData and delete a few things based on which parameters.
                for(int removeCounter = 0; removeCounter < mStatsToRemove.Length; ++ removeCounter)
                {
                    // Nothing is removed once the list is at or below m_TotalAllowedStats. For a
                    // match, every later row moves up one slot and its shading flips, keeping the
                    // stripes continuous. Example: 8 rows, 6 allowed, mass key at index 3: rows 4
                    // to 7 take slots 3 to 6 with flipped shading, row 3 is removed and 7 rows
                    // remain.
                    if (mStatDataItems.Count > m_TotalAllowedStats)
                    {
                        //Go through our stat data items
                        for(int i = 0; i < mStatDataItems.Count; ++i)
                        {
                            //Add x off our alternate index, since we moved stat names, this changes the alternate colour
                            if (i > firstItem)
                            {
                                mStatDataItems[i].alternate = !mStatDataItems[i].alternate;
                                mStatDataItems[i].count--;
                            }

                            //Check if this is a stat that we want to get rid off
                            if (mStatDataItems[i].statInfo == mStatsToRemove[removeCounter])
                            {
                                tmpStatData = mStatDataItems[i];
                                firstItem = i;
                            }
                        }

                        //Reset this since we have to alternate the background
                        firstItem = mStatDataItems.Count;

                        //Finally remove it
                        mStatDataItems.Remove(tmpStatData);
                    }
                }
				
				// The row count is taken before AddAllStatItemsToGameObject empties the staging
				// list; it marks where surplus pooled rows begin.
				statsCreated = mStatDataItems.Count;
				AddAllStatItemsToGameObject();

		        // Rows beyond the new count, left from an earlier longer list, are destroyed from
		        // the end so indices below statsCreated stay valid.
		        if ( statsCreated < mStatsList.Count )
		        {
			        for ( int i = mStatsList.Count - 1; i >= statsCreated; --i )
			        {
				        StatsListItem statsListItem = mStatsList[i];
				        mStatsList.Remove( statsListItem );
				        NGUITools.Destroy( statsListItem.gameObject );
			        }
		        }

				RepositionTable();
			}

            if ( OnStatsListInitted != null )
            {
                OnStatsListInitted();
            }
		}

        /// <summary>
        /// Destroys every pooled row and empties mStatsList; mStatsList is created in
        /// InitStatsList, so that must have run first.
        /// </summary>
        public void ClearItems()
        {
            for (int i = mStatsList.Count - 1; i >= 0; --i)
            {
                StatsListItem statsListItem = mStatsList[i];
                mStatsList.Remove(statsListItem);
                NGUITools.Destroy(statsListItem.gameObject);
            }
        }

        private void CreateStatDataItem(string statInfo, bool alternate, int count)
        {
            StatData tmpStatData = new StatData();
            tmpStatData.statInfo = statInfo;
            tmpStatData.alternate = alternate;
            tmpStatData.count = count;
            mStatDataItems.Add(tmpStatData);
        }

        /// <summary>
        /// Writes staged rows in order, then clears the staging list for the next InitStatsList
        /// call.
        /// </summary>
        private void AddAllStatItemsToGameObject()
        {
            foreach(StatData data in mStatDataItems)
            {
                AddStatsItem(data.statInfo, data.alternate, data.count);
            }

            mStatDataItems.Clear();
        }

        /// <summary>
        /// An existing row at slot count is reused by updating its background and text; otherwise a
        /// prefab instance is added under ContainerObject, depth-adjusted and appended. New rows
        /// keep the prefab's background state and only turn it off when not alternate. An instance
        /// without a StatsListItem component is not tracked in mStatsList.
        /// </summary>
        private void AddStatsItem(string statInfo, bool alternate, int count)
        {
            if (count < mStatsList.Count && mStatsList[count] != null)
            {
                mStatsList[count].mStatBackground.gameObject.SetActive(alternate);
                mStatsList[count].SetText(statInfo);
            }
            else
            {
                var item = NGUITools.AddChild(ContainerObject, mStatsListItemPrefab);
                NGUITools.AdjustDepth(item, mNextAvailDepth);

                StatsListItem statsListItem = item.GetComponent<StatsListItem>();
                if (statsListItem != null)
                {
                    mStatsList.Add(statsListItem);
                    if (!alternate)
                        statsListItem.mStatBackground.gameObject.SetActive(false);

                    statsListItem.SetText(statInfo);
                }
            }
        }
        #endregion
	}
}
