/*
 * Builds a list of stat rows that compare a base object with a final object, both found in a bound
 * data context, and colours the difference between them. UpdateValue resets state and chooses the
 * base and final contexts. It then gathers rows in a fixed order: an optional repair-time row,
 * subclass initial stats, the bound and/or direct stat lists, then final extras such as equip
 * restrictions. Rows are held in mStatDataItems with a shading flag and a slot number, so trimming
 * can shift later rows before any widget is touched. AddAllStatItemsToGameObject then reuses
 * pooled list items or creates new ones. GetStatData computes each row's delta from the stat's
 * data property and renders it through the markup templates.
 */
using System;
using System.Collections.Generic;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Common
{
	public class ContextStatsComparisonList : ContextComponents.ContextStatsList
	{
		/// <summary>
		/// A pending row: the context it renders against, its stat data, whether its background
		/// shading is on, and the slot that decides which pooled item it reuses or where a new item
		/// is placed.
		/// </summary>
		private class StatsItemDetails
		{
			public Context context;
			public StatData statInfo;
			public bool alternate;
			public int count;
		}

		/// <summary>
		/// Path to the base object. A matching entry in m_BasePathConditions overrides it.
		/// </summary>
		[SerializeField]
		protected string m_BaseObjectPath = "type.part1Type";
		[SerializeField]
		protected string m_TitleOverridePath = string.Empty;
		[SerializeField]
		protected string m_FinalObjectPath = "completedItem";
		[SerializeField]
		protected bool m_ShowTextComparison = true;
		[SerializeField]
		protected bool m_ShowArrowComparison = false;
		[SerializeField]
		protected bool m_OnlyShowDifference = false;
		[SerializeField]
		protected UIWidget m_SetWidgetHeight;
		[SerializeField]
		private ConditionAndPath[] m_BasePathConditions;
		private Context mStatCategoriesContext;
		/// <summary>
		/// The root categories context is looked up once and then cached. While the lookup returns
		/// null it is repeated on every access.
		/// </summary>
		private Context StatCategoriesContext
		{
			get
			{
				if (mStatCategoriesContext == null)
				{
					mStatCategoriesContext = Context.Root.Get("dialog.statsCategories");
				}
				return mStatCategoriesContext;
			}
		}
		
		private const string POSITIVE_COLOUR = "#6ED24E";
		private const string NEGATIVE_COLOUR = "#FF5959";
		private const string NO_CHANGE_COLOUR = "#FFB659";
		
		/// <summary>
		/// Each template lists three colours for the scratch value f0, in the order positive,
		/// no-change, negative, then closes the font tag. The _NEG variants use a different
		/// localisation key, and the NO_PERC variants print f0 through the p format instead of a
		/// localised string.
		/// </summary>
		private const string COMPARISON_ONLY_DIFFERENCE = "<font color = '[f0:s("+POSITIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+NEGATIVE_COLOUR+"'>)][/s.stats_percent_comparison]</font>";
		private const string COMPARISON_ONLY_DIFFERENCE_NEG = "<font color = '[f0:s("+POSITIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+NEGATIVE_COLOUR+"'>)][/s.stats_percent_comparison_neg]</font>";
		private const string COMPARISON_ONLY_DIFFERENCE_NO_PERC = "<font color = '[f0:s("+POSITIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+NEGATIVE_COLOUR+"'>)][f0:p]</font>";
		private const string COMPARISON_APPEND_STRING = " (<font color = '[f0:s("+POSITIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+NEGATIVE_COLOUR+"'>)][/s.stats_percent_comparison]</font>)";
		private const string COMPARISON_APPEND_STRING_NO_PERC = " (<font color = '[f0:s("+POSITIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+NEGATIVE_COLOUR+"'>)][f0:p]</font>)";

		/// <summary>
		/// The INVERT set swaps the positive and negative colours and is used for keys listed in
		/// INVERT_STATS.
		/// </summary>
		private const string COMPARISON_INVERT_ONLY_DIFFERENCE = "<font color = '[f0:s("+NEGATIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+POSITIVE_COLOUR+"'>)][/s.stats_percent_comparison]</font>";
		private const string COMPARISON_INVERT_ONLY_DIFFERENCE_NEG = "<font color = '[f0:s("+NEGATIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+POSITIVE_COLOUR+"'>)][/s.stats_percent_comparison_neg]</font>";
		private const string COMPARISON_INVERT_ONLY_DIFFERENCE_NO_PERC = "<font color = '[f0:s("+NEGATIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+POSITIVE_COLOUR+"'>)][f0:p]</font>";
		private const string COMPARISON_INVERT_APPEND_STRING = " (<font color = '[f0:s("+NEGATIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+POSITIVE_COLOUR+"'>)][/s.stats_percent_comparison]</font>)";
		private const string COMPARISON_INVERT_APPEND_STRING_NO_PERC = " (<font color = '[f0:s("+NEGATIVE_COLOUR+"'>+,"+NO_CHANGE_COLOUR+"'>,"+POSITIVE_COLOUR+"'>)][f0:p]</font>)";
		
		private Context mBaseContext;
		private Context mFinalContext;
		/// <summary>
		/// Compared against the full bracketed key with exact string equality, so a key written
		/// without its brackets never matches.
		/// </summary>
		private readonly string[] INVERT_STATS = new string[6]
		{
			"[/s.stats_HullBonus_PassivePercentSpeedBoostMass]", 
			"[/s.stats_HullBonus_PassivePercentWeaponMass]", 
			"[/s.stats_HullBonus_PassivePercentArmorMass]",
			"[/s.stats_HullBonus_PassivePercentShieldMass]",
			"[/s.stats_Weapon_EnemyDefense_Neg]", 
			"[/s.stats_HullBonus_PassivePercentSquadronMass]"
		};
		
		/// <summary>
		/// Recreated by Clear, filled during UpdateValue and emptied by
		/// AddAllStatItemsToGameObject.
		/// </summary>
		private List<StatsItemDetails> mStatDataItems;

		/// <summary>
		/// Subclass hook that returns null when there are no extra rows. Rows are added only when
		/// AddStat is set, and unlike the final extras they skip the ItemHasStatProperty check.
		/// </summary>
		protected virtual IEnumerable<StatData> GetAdditionalInitialStats(Context baseContext, Context finalContext, Context titleOverrideContext)
		{
			return null;
		}

		/// <summary>
		/// One restriction type gives a single hull-specific row. Several types get one row each,
		/// but only if they fit in m_TotalAllowedStats minus the rows already gathered; otherwise
		/// one generic restricted row is added. Example: limit 6, 4 rows already, 3 types: 3 &gt;
		/// 2, so one generic row. An empty type list passes the fit test but adds nothing.
		/// </summary>
		protected override IEnumerable<StatData> GetAdditionalFinalStats(Context finalContext, int currentStatsCount)
		{
			if (finalContext == null)
			{
				return null;
			}
			
			List<StatData> stats = new List<StatData>();
			
			if (finalContext.Exists("equipRestrictionType") != null)
			{
				ContextList equipRestrictionTypes = finalContext.Get("equipRestrictionType") as ContextList;
				if (equipRestrictionTypes.ListCount == 1)
				{
					Context type = equipRestrictionTypes.Get("0");
					StatData typedLockInfo = StatData.New();
					typedLockInfo.Text = type.Process("[/s.stats_hull_specific_restriction]");
					typedLockInfo.IconPath = "ui_icons_status_lock_big";
					stats.Add(typedLockInfo);
				}
				else if (equipRestrictionTypes.ListCount <= m_TotalAllowedStats - currentStatsCount)
				{
					equipRestrictionTypes.ForEachListValue((key, value) =>
					{
						Context type = value as Context;
						StatData typedLockInfo = StatData.New();
						typedLockInfo.Text = type.Process("[/s.stats_hull_multi_restriction]");
						typedLockInfo.IconPath = "ui_icons_status_lock_big";
						stats.Add(typedLockInfo);
					});
				}
				else
				{
					// Add message to show restricted.
					StatData genericLockInfo = StatData.New();
					genericLockInfo.Text = "[/s.stats_restricted]";
					genericLockInfo.IconPath = "ui_icons_status_lock_big";
					stats.Add(genericLockInfo);
				}
			}

			return stats;
		}

		/// <summary>
		/// The pending-row list is reset together with the base list state.
		/// </summary>
		protected override void Clear()
		{
			base.Clear();
			mStatDataItems = new List<StatsItemDetails>();
		}

		protected override void UpdateValue(Context context)
		{
			Clear();

			
			mBaseContext = context.Exists(m_BaseObjectPath) as Context;
			foreach (ConditionAndPath condPath in m_BasePathConditions)
			{
				if (ExpressionManager.Inst.Lookup(condPath.CompiledCondition)(context))
				{
					mBaseContext = context.Exists(condPath.Path) as Context;
				}
			}
			
			mFinalContext = context.Exists(m_FinalObjectPath) as Context;
			
			
			
			
			// index counts the rows gathered so far. Each row gets slot index-1 and is shaded when
			// index is even, so slots 1, 3, 5 get a background. Example: the second row has index
			// 2, slot 1, and is shaded.
			int index = 0;
			string itemTag = context.GetValueOrElse("tag", string.Empty);
			string completedItemTag = context.GetValueOrElse("completedItem.tag", string.Empty);
			string completedProductTypeTag = context.GetValueOrElse("completedItem.productType.tag", string.Empty);
			bool repairIconFound = false;
			// The repair row is suppressed if the item tag, the completed item tag or the
			// completed product type tag appears in mStatsHideRepair.
			for (int i = 0; i < mStatsHideRepair.Length; i++)
			{
				if (mStatsHideRepair[i] == itemTag || mStatsHideRepair[i] == completedItemTag ||
				    mStatsHideRepair[i] == completedProductTypeTag)
				{
					repairIconFound = true;
					break;
				}
			}
			
			if (!repairIconFound)
			{
				// Contains is case-sensitive, so the repair row is considered only when the bind
				// string contains the exact text keyStats or stats.
				if (!this.m_BindString.Contains("keyStats") && !this.m_BindString.Contains("stats"))
				{
					// not required, so skip it.
				}
				else
				{
					// A finalItemType child is preferred. Its repair time is checked and it
					// becomes the row's context, while the text is still processed against the
					// outer context.
					Context itemCtx = context.Exists("finalItemType") as Context;
					if (itemCtx != null)
					{
						int repairTime = 0;
						
						if (itemCtx.TryGetValue("repair.Time", out repairTime) == true && repairTime > 0)
						{
							StatData statData = new StatData();
							statData.Text = context.Process("[/s.stats_Equip_Repair_FinalItemType]");
							statData.IconPath = "ui_icons_stat_time";
							index++;
							CreateStatDataItem(itemCtx, statData, (index % 2 == 0), index - 1);
						}
					}
					else
					{
						int repairTime = 0;
						
						if (context.TryGetValue("repair.Time", out repairTime) == true && repairTime > 0)
						{
							StatData statData = new StatData();
							statData.Text = context.Process("[/s.stats_Equip_Repair]");
							statData.IconPath = "ui_icons_stat_time";
							index++;
							CreateStatDataItem(context, statData, (index % 2 == 0), index - 1);
						}
					}
				}
			}
			
			
			
			
			// The title override is resolved only when a path is configured and is passed only to
			// the subclass hook.
			Context titleOverride = null;
			if (!string.IsNullOrEmpty(m_TitleOverridePath))
			{
				titleOverride = context.Exists(m_TitleOverridePath) as Context;
			}
			

			IEnumerable<StatData> initialStats = GetAdditionalInitialStats(mBaseContext, mFinalContext, titleOverride);
			if (initialStats != null)
			{
				foreach (StatData statdata in initialStats)
				{
					if (statdata.AddStat)
					{
						index++;
						CreateStatDataItem(context, statdata, (index % 2 == 0), index - 1);
					}
				}
			}
			
			
			
			
			
			
			// The bound list runs when no direct list location is set or when both sources are
			// enabled. Bound entries use the relative delta, while direct-list entries use the
			// percentage formula.
			bool hasDirectStatList = !string.IsNullOrEmpty(m_DirectStatListLocation);
			if (!hasDirectStatList || m_UseBothDirectAndBind == true)
			{
				string stats = context.Process(this.BindString);
				if (!string.IsNullOrEmpty(stats))
				{
					// Without a final object the whole context acts as the final one. Both list
					// blocks and the final extras then read values from it.
					if (mFinalContext == null)
					{
						mFinalContext = context;
					}
					
					foreach (string statInfo in
						Singleton<RootView>.Inst.GetStats(stats))
					{
						// A key is skipped unless the final context carries that stat property.
						if (StatsListItem.ItemHasStatProperty(mFinalContext, statInfo) == true)
						{
							StatData statData = GetStatData(context, statInfo, false, true);
							if (statData.AddStat)
							{
								index++;
								CreateStatDataItem(context, statData, (index % 2 == 0), index - 1);
							}
						}
					}
				}
			}
			
			if (hasDirectStatList)
			{
				IContextList stats = context.Exists(m_DirectStatListLocation) as IContextList;
				if (stats != null)
				{
					if (mFinalContext == null)
					{
						mFinalContext = context;
					}
					
					foreach (object value in stats.GetValueIterator())
					{
						string statInfo = value as string;
						if (!string.IsNullOrEmpty(statInfo) && StatsListItem.ItemHasStatProperty(mFinalContext, statInfo) == true)
						{
							StatData statData = GetStatData(context, statInfo, true, true);
							if (statData.AddStat)
							{
								index++;
								CreateStatDataItem(context, statData, (index % 2 == 0), index - 1);
							}
						}
					}
				}
			}
			
			// The rows gathered so far are passed in so restriction rows can be fitted to the
			// remaining capacity. Each returned row's Text must also pass ItemHasStatProperty.
			initialStats = GetAdditionalFinalStats(mFinalContext, mStatDataItems.Count);
			if (initialStats != null)
			{
				foreach (StatData statdata in initialStats)
				{
					if (StatsListItem.ItemHasStatProperty(mFinalContext, statdata.Text) == true)
					{
						if (statdata.AddStat)
						{
							index++;
							CreateStatDataItem(context, statdata, (index % 2 == 0), index - 1);
						}
					}
				}
			}
			
			// For each key in mStatsToRemove, while there are more rows than allowed, the scan
			// records the last row with that key. Each later row moves up one slot with its
			// shading flipped, and the recorded row is removed after the scan. Example: limit 5, 6
			// rows, match at slot 2: slots 3 to 5 become 2 to 4. If nothing matches, Remove finds
			// nothing and the list is unchanged.
			StatsItemDetails removeStat = new StatsItemDetails();
			int removeStatIndex = mStatDataItems.Count;
			for (int j = 0; j < mStatsToRemove.Length; j++)
			{
				if (mStatDataItems.Count > m_TotalAllowedStats)
				{
					for (int i = 0; i < mStatDataItems.Count; i++)
					{
						if (i > removeStatIndex)
						{
							mStatDataItems[i].alternate = !mStatDataItems[i].alternate;
							mStatDataItems[i].count -= 1;
						}
						if (mStatDataItems[i].statInfo.LocalisationKey == mStatsToRemove[j])
						{
							removeStat = mStatDataItems[i];
							removeStatIndex = i;
						}
					}

					// Resetting to Count means the next key's pass shifts nothing until it finds
					// its own match.
					removeStatIndex = mStatDataItems.Count;
					mStatDataItems.Remove(removeStat);
				}
			}
			
			AddAllStatItemsToGameObject();

			if (m_SetWidgetHeight != null)
			{
				// The height is sized from index, the number of rows gathered above.
				m_SetWidgetHeight.height = (int)(mItemHeight * index);
			}
			
			ResetScrollView();
		}
		
		/// <summary>
		/// Only records the row; nothing becomes visible until AddAllStatItemsToGameObject runs.
		/// </summary>
		private void CreateStatDataItem(Context context, StatData statInfo, bool alternate, int count)
		{
			StatsItemDetails stats = new StatsItemDetails();
			stats.context = context;
			stats.statInfo = statInfo;
			stats.alternate = alternate;
			stats.count = count;

			mStatDataItems.Add(stats);
		}
		
		/// <summary>
		/// Applies the rows in slot order, then empties the list so the next update starts fresh.
		/// </summary>
		private void AddAllStatItemsToGameObject()
		{
			foreach (StatsItemDetails stats in mStatDataItems)
			{
				AddStatsItem(stats.context, stats.statInfo, stats.alternate, stats.count);
			}
			
			mStatDataItems.Clear();
		}
		
		/// <summary>
		/// A pooled item at the slot is reused and its shading is set on or off, but it keeps the
		/// position it was given when created. A new item is parented to m_TargetPosition, and its
		/// depth is adjusted by mNextAvailDepth. It is placed mItemHeight times count below the
		/// origin and has its shading only turned off. With a width provider, stretching is
		/// disabled and the provider's width is copied.
		/// </summary>
		private void AddStatsItem(Context context, StatData statInfo, bool alternate, int count)
		{
			if (count < mStatsList.Count && mStatsList[count] != null)
			{
				StatsListItem item = mStatsList[count];
				item.SetComparisonText(statInfo.Text, statInfo.IconPath, statInfo.ReplaceStatValueText);
				
				item.DisplayArrow(statInfo.ShowArrow, statInfo.ArrowDir);
				item.mStatBackground.gameObject.SetActive(alternate);
				item.gameObject.SetActive(true);
			}
			else
			{
				GameObject itemObject = NGUITools.AddChild(this.m_TargetPosition, this.m_StatsListItemPrefab);
				NGUITools.AdjustDepth(itemObject, mNextAvailDepth);
				StatsListItem component = itemObject.GetComponent<StatsListItem>();
				
				if (component != null)
				{
					mStatsList.Add(component);
					if (!alternate)
					{
						component.mStatBackground.gameObject.SetActive(false);
					}
					component.SetComparisonText(statInfo.Text, statInfo.IconPath, statInfo.ReplaceStatValueText);
					
					component.DisplayArrow(statInfo.ShowArrow, statInfo.ArrowDir);
					
					Vector3 localPosition = Vector3.zero;
					localPosition.y = -(mItemHeight * count);
					component.gameObject.transform.localPosition = localPosition;
					
					if (m_WidthProvider != null)
					{
						UIStretch stretch = component.GetComponent<UIStretch>();
						if (stretch != null)
						{
							stretch.enabled = false;
						}
						UIWidget widget = component.GetComponent<UIWidget>();
						if (widget != null)
						{
							widget.width = m_WidthProvider.width;
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds one row from a bracketed localisation key. UpdateValue sets mFinalContext before
		/// calling this, so Process has a context to read from.
		/// </summary>
		private StatData GetStatData(Context context, string statInfo, bool isPercComparison, bool includePercStr)
		{
			StatData statData = StatData.New();
			statData.LocalisationKey = statInfo;
			
			// Strips the brackets to form the category key, for example [/s.stats_Speed] becomes
			// stats_Speed.
			string statInfoString = statInfo.Replace("[/s.", string.Empty).Replace("]", string.Empty); 
			string finalStatText = mFinalContext.Process(statInfo);

			
			Context statsCategoryContext = StatCategoriesContext.Get(statInfoString);
			string statProperty = statsCategoryContext.GetValueOrElse("dataProperty", string.Empty);
			string iconPath = statsCategoryContext.GetValueOrElse("icon", string.Empty);
			// A category icon name is prefixed with ui_icons_, and an empty name stays empty.
			if (!string.IsNullOrEmpty(iconPath))
				iconPath = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("ui_icons_").Append(iconPath).ToString();
			
			// A comparison needs a category with a dataProperty and both contexts present.
			// Otherwise the final text is shown plainly, or the row is dropped when only
			// differences are wanted.
			if (!string.IsNullOrEmpty(statProperty) && mFinalContext != null && mBaseContext != null)
			{
				float finalValue = mFinalContext.GetValueOrElse(statProperty, 0.0f);
				float baseValue = mBaseContext.GetValueOrElse(statProperty, 0.0f);
				
				float delta = 0.0f;
				if (isPercComparison)
				{
					// Percentage form: (final+1)/(base+1)-1. Example: base 0.2, final 0.5 gives
					// 1.5/1.2-1 = 0.25.
					delta = ((finalValue + 1f) / (baseValue + 1f)) - 1f;
				}
				else if (baseValue > finalValue)
				{
					// A decrease is measured against the base: base 10, final 8 gives -0.2. A zero
					// base yields 0 instead of dividing by zero.
					if (baseValue == 0)
					{
						delta = 0.0f;
					}
					else
					{
						delta = - ((baseValue - finalValue) / baseValue);					
					}
				}
				else
				{
					// An increase is measured against the final value: base 8, final 10 gives 2/10
					// = 0.2. A zero final yields 0.
					if (finalValue == 0)
					{
						delta = 0.0f;
					}
					else
					{
						delta = (finalValue - baseValue) / finalValue;
					}
				}
				
				if (delta != 0.0f)
				{
					if (m_ShowArrowComparison)
					{
						statData.ShowArrow = true;
						statData.ArrowDir = delta < 0 ? -1 : 1;
					}
					
					if (m_ShowTextComparison)
					{
						// f0 is a shared scratch slot read by the templates, so it must be written
						// just before each Process call.
						Context.Scratch["f0"] = delta;
						string compareStr = finalStatText;
						
						// In difference-only mode the coloured delta goes into
						// ReplaceStatValueText and Text stays the plain final text. Otherwise the
						// delta is appended in parentheses to the final text.
						if (m_OnlyShowDifference)
						{
							if (Array.IndexOf(INVERT_STATS, statInfo) == -1)
							{
								if (includePercStr)
								{
									// A negative delta uses the _neg localisation key variant.
									if (delta < 0)
									{
										statData.ReplaceStatValueText = Context.Scratch.Process(COMPARISON_ONLY_DIFFERENCE_NEG);
									}
									else
									{
										statData.ReplaceStatValueText = Context.Scratch.Process(COMPARISON_ONLY_DIFFERENCE);
									}
								}
								else
								{
									statData.ReplaceStatValueText = Context.Scratch.Process(COMPARISON_ONLY_DIFFERENCE_NO_PERC);
								}
							}
							else
							{
								if (includePercStr)
								{
									if (delta < 0)
									{
										statData.ReplaceStatValueText = Context.Scratch.Process(COMPARISON_INVERT_ONLY_DIFFERENCE_NEG);
									}
									else
									{
										statData.ReplaceStatValueText = Context.Scratch.Process(COMPARISON_INVERT_ONLY_DIFFERENCE);
									}
									
								}
								else
								{
									statData.ReplaceStatValueText = Context.Scratch.Process(COMPARISON_INVERT_ONLY_DIFFERENCE_NO_PERC);
								}
							}
						}
						else
						{
							if (Array.IndexOf(INVERT_STATS, statInfo) == -1)
							{
								compareStr += Context.Scratch.Process(includePercStr?COMPARISON_APPEND_STRING:COMPARISON_APPEND_STRING_NO_PERC);
							}
							else
							{
								compareStr += Context.Scratch.Process(includePercStr?COMPARISON_INVERT_APPEND_STRING:COMPARISON_INVERT_APPEND_STRING_NO_PERC);
							}
						}
	
						statData.Text = compareStr;
						statData.IconPath = iconPath;
					}
				}
				else 
				{
					// A zero delta can still come from different values, for example base 0 and
					// final -3, which hit the zero guard. Such rows always get an upward arrow.
					if (m_ShowArrowComparison)
					{
						if (baseValue != finalValue)
						{
							statData.ShowArrow = true;
							statData.ArrowDir = 1;
						}
						else
						{
							statData.ShowArrow = false;
						}
					}
					
					if (m_ShowTextComparison)
					{
						statData.Text = finalStatText;
						statData.IconPath = iconPath;
					}
					
					// Unchanged rows are dropped when only differences are shown.
					if (m_OnlyShowDifference)
					{
						statData.AddStat = false;
					}
				}
			}
			else
			{
				if (!m_OnlyShowDifference)
				{
					if (m_ShowArrowComparison)
					{
						statData.ShowArrow = false;
					}
					
					if (m_ShowTextComparison)
					{
						statData.Text = finalStatText;
						statData.IconPath = iconPath;
					}
				}
				else
				{
					statData.AddStat = false;
				}
			}
			
			// Even with text comparison off, the row still shows the final text and the icon.
			if (!m_ShowTextComparison)
			{
				statData.Text = finalStatText;
				statData.IconPath = iconPath;
			}
	
			return statData;
		}
	}
}
