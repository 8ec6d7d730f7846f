/*
 * Builds the stat rows for comparing a ship before and after an upgrade. A title row shows the
 * mark level going from base to final, and one row follows for each slot-count context in
 * GameState.SLOT_COUNT_CONTEXTS. Each row's text is made by filling context values into localized
 * templates through the shared scratch context, and its icon comes from a lookup keyed by slot
 * context.
 */
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
	public sealed class ContextShipUpgradeStatsComparisonList : ContextStatsComparisonList
	{
		public ContextShipUpgradeStatsComparisonList()
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			dictionary.Add("turretslots", "ui_icons_stat_dps");
			dictionary.Add("armorslots", "ui_icons_stat_health");
			dictionary.Add("shieldslots", "ui_icons_stat_shield");
			dictionary.Add("specialslots", "ui_icons_stat_special");
			dictionary.Add("hangarslots", "ui_icons_stat_hangar");
			dictionary.Add("resistanceslots", "ui_icons_stat_resistance");
			dictionary.Add("megaslots", "ui_icons_stat_ops");
			this.ICON_FROM_SLOT_CONTEXT = dictionary;
		}

		protected override IEnumerable<ContextStatsList.StatData> GetAdditionalInitialStats(Context baseContext, Context finalContext, Context titleOverrideContext)
		{
			// Either context missing yields null rather than an empty list.
			if (baseContext == null || finalContext == null)
			{
				return null;
			}
			// Room for the title row plus one row per slot context.
			List<ContextStatsList.StatData> list = new List<ContextStatsList.StatData>(1 + GameState.SLOT_COUNT_CONTEXTS.Length);
			// An override context only replaces the base side of the title's level range; the
			// final level still comes from finalContext.
			if (titleOverrideContext != null)
			{
				list.Add(this.GetTitleStat(titleOverrideContext, finalContext));
			}
			else
			{
				list.Add(this.GetTitleStat(baseContext, finalContext));
			}
			foreach (string slotContext in GameState.SLOT_COUNT_CONTEXTS)
			{
				list.Add(this.GetSlotCountStat(baseContext, finalContext, slotContext));
			}
			return list;
		}

		private ContextStatsList.StatData GetSlotCountStat(Context baseContext, Context finalContext, string slotContext)
		{
			int baseCount = baseContext.GetValueOrElse(slotContext, 0);
			int finalCount = finalContext.GetValueOrElse(slotContext, 0);
			ContextStatsList.StatData result = ContextStatsList.StatData.New();
			// With m_OnlyShowDifference set, an unchanged count still returns a row, but with
			// AddStat false and no text or icon.
			result.AddStat = (!this.m_OnlyShowDifference || baseCount != finalCount);
			if (result.AddStat)
			{
				// For a base of 2 turret slots and a final of 3 the difference is 1, which the
				// comparison template formats.
				int difference = finalCount - baseCount;
				// For "turretslots" this builds "[/s.stats_name_turretslots]", which is resolved
				// against the root context to get the label.
				string text = StringUtil.EmptyStringBuilder.Append("[/s.stats_name_").Append(slotContext).Append(']').ToString();
				text = Context.Root.Process(text);
				Context scratch = Context.Scratch;
				// The scratch context is written right before Process reads it, so i0 must be set
				// again on each call.
				scratch["i0"] = difference;
				text = StringUtil.EmptyStringBuilder.Append(text).Append(':').Append(scratch.Process(SLOT_COMPARISON_CONTEXT)).ToString();
				result.Text = text;
				// Slot contexts missing from the lookup get an empty icon path.
				result.IconPath = this.ICON_FROM_SLOT_CONTEXT.GetValueOrElse(slotContext, string.Empty);
			}
			return result;
		}

		private ContextStatsList.StatData GetTitleStat(Context baseContext, Context finalContext)
		{
			string upgradeLabel = Context.Root.Process("[/s.contextbutton_upgrade]");
			Context scratch = Context.Scratch;
			// A missing markLevel shows as 0 on either side of the range.
			scratch["i0"] = baseContext.GetValueOrElse("markLevel", 0);
			scratch["i1"] = finalContext.GetValueOrElse("markLevel", 0);
			string levels = scratch.Process("[/s.dynamic_hull_upgrd_levels]");
			ContextStatsList.StatData result = ContextStatsList.StatData.New();
			result.Text = StringUtil.EmptyStringBuilder.Append(upgradeLabel).Append(':').Append(levels).ToString();
			result.IconPath = "ui_icons_stat_upgrade_gold";
			return result;
		}

		/// <summary>
		/// Writes i0, the slot-count difference, inside a font tag whose colour the template picks
		/// based on i0.
		/// </summary>
		private const string SLOT_COMPARISON_CONTEXT = "<font color = '[i0:s(#6ED24E'>+,#ffb659'>,#FF5959'>)][i0]</font>";

		/// <summary>
		/// Maps each slot context name to the icon shown on its row; it is filled once in the
		/// constructor.
		/// </summary>
		private readonly Dictionary<string, string> ICON_FROM_SLOT_CONTEXT;
	}
}
