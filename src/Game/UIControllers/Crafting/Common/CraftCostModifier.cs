/*
 * Applies craft cost modifiers, first to the item's time and then to a coin instant cost computed
 * from that modified time.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.ResearchDialogV2.Components;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.UIControllers.Crafting.Common
{
	public class CraftCostModifier : ResearchCostModifier
	{
		protected override void HandleOnModifiersUpdated(string category, string subCategory, string currency)
		{
			if (currency != "time")
			{
				return;
			}

			if (category == "craft")
			{
				// Only items with a positive base time cost are updated; a missing value reads as
				// -1 and is skipped.
				int timeCost = Context.Root.GetValueOrElse(mContextPath + ".cost.Time", -1);
				if (timeCost > 0)
				{
					CheckAndApplyCostModifier(mContextPath);
				}
			}
		}

		public override void CheckAndApplyCostModifier(string contextPath)
		{
			mContextPath = contextPath;
			Context itemContext = Context.Root.Get(mContextPath);
			int timeCost = Singleton<CostModifier>.Inst.ModifyCost(itemContext, "time", "craft", string.Empty, COST_TIME_PATH, -1);

			// The coin cost is computed from the already modified time, so the time modifier has
			// to be applied first.
			int baseCoinInstCost = Singleton<RootView>.Inst.CalculateInstantCost(timeCost, 0f);
			Singleton<CostModifier>.Inst.ModifyCost(itemContext, "cost", "craft", string.Empty, "cost.Coins", baseCoinInstCost);
		}
	}
}
