/*
 * Keeps a research entry's time and coin costs in step with the CostModifier singleton. Init
 * records the context path and subscribes to modifier updates. CheckAndApplyCostModifier maps the
 * entry's techType to a category, applies the time modifier at cost.Time, turns the result into an
 * instant cost and applies that at cost.Coins. Dispose unsubscribes and removes the entry's
 * modified cost info.
 */
using Game.Utils;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Lib.Core.Utils;

namespace Game.UIControllers.ResearchDialogV2.Components
{
    public class ResearchCostModifier : Disposable
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(ResearchCostModifier));

        protected string mContextPath = string.Empty;
        protected const string COST_TIME_PATH = "cost.Time";

        public void Init(string contextPath)
        {
            mContextPath = contextPath;
            RegisterToCostModifier();
        }

        private void RegisterToCostModifier()
        {
            // Removing the handler first stops a repeated Init from subscribing it twice; removing
            // a handler that was never added does nothing.
            UnRegisterToCostModifier();
            Singleton<CostModifier>.Inst.OnModifierUpdated += HandleOnModifiersUpdated;
        }

        private void UnRegisterToCostModifier()
        {
            Singleton<CostModifier>.Inst.OnModifierUpdated -= HandleOnModifiersUpdated;
        }

        /// <summary>
        /// BLU yields an empty category without a warning. A missing techType reads as Invalid and,
        /// like any other unknown value, logs a warning and yields an empty category. An empty
        /// category makes CheckAndApplyCostModifier return without changes.
        /// </summary>
        private string FindResearchCategory()
        {
            string techType = Context.Root.GetValueOrElse(mContextPath + ".techType", "Invalid");
            switch (techType)
            {
                case "NAL":
                    return "researchNAL";
                case "WEL":
                    return "researchWEL";
                case "TAL":
                    return "researchTAL";
                case "BLU":
                    return string.Empty;
            }

            log.Warn("Unexpected tech type at Context path:", mContextPath, "Research techType: ", techType);
            return string.Empty;
        }

        protected virtual void HandleOnModifiersUpdated(string category, string subCategory, string currency)
        {
            if (currency != "time")
            {
                return;
            }

            // Reapplies only for time modifiers in this entry's category and only when cost.Time
            // is positive; a missing value reads as -1 and is skipped.
            if (category == FindResearchCategory())
            {
                if (Context.Root.GetValueOrElse(mContextPath + "." + COST_TIME_PATH, -1) > 0)
                {
                    CheckAndApplyCostModifier(mContextPath);
                }
            }
        }

        public virtual void CheckAndApplyCostModifier(string contextPath)
        {
            // Also replaces the stored path, so later modifier updates and Dispose act on this
            // path.
            mContextPath = contextPath;
            Context ctx = Context.Root.Get(mContextPath);
            string category = FindResearchCategory();

            if (string.IsNullOrEmpty(category))
            {
                return;
            }

            int modifiedTime = Singleton<CostModifier>.Inst.ModifyCost(ctx, 
                "time", 
                category, 
                string.Empty, 
                COST_TIME_PATH, -1);

            // The coin cost is derived from the already modified time, so this step must follow
            // the time modification.
            int modifiedCost = Singleton<RootView>.Inst.CalculateInstantCost(modifiedTime, 0f);

            Singleton<CostModifier>.Inst.ModifyCost(ctx,
                "cost",
                category,
                string.Empty,
                "cost.Coins",
                modifiedCost);
        }

        public override void Dispose()
        {
            UnRegisterToCostModifier();
            Singleton<CostModifier>.Inst.RemoveModifiedCostInfo(Context.Root.Get(mContextPath), COST_TIME_PATH);
            base.Dispose();
        }

        public void RemoveCostModifiedInfo()
        {
            Singleton<CostModifier>.Inst.RemoveModifiedCostInfo(Context.Root.Get(mContextPath), COST_TIME_PATH);
        }
    }
}
