/*
 * Tracks a commerce module's upgrade progress and gold banking through its context. Init writes
 * default progress values. Dispatch hands "gma" message fields to ResponseOnInstanceActivity, and
 * DispatchEvent turns "b" events into OnGoldBanked. When the upgrade-points or required-points
 * keys are written, the display percentage is recomputed and clamped. Writes to canUpgrade tell
 * the parent controller whether an upgrade is ready.
 */
using System;
using Game.Event;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Controllers.Base
{
    // New Goldmine Controller, code handling goldmine/Commerce upgrade.
    public class GoldMineController : ModuleController
    {
        // <summary>
        // This even will get notified when player click on GoldMine/Commerce Module to bank gold.
        // </summary>
        public event Action<int> OnGoldBanked;

        /// <summary>
        /// Context keys that this controller writes and watches in OnBasePropertySet.
        /// </summary>
        public const string STR_CAN_UPGRADE = "canUpgrade";
        public const string STR_REQUIRED_POINTS = "requiredPoints";
        public const string STR_UPGRADE_POINTS = "upgradePoints";
        public const string STR_DISPLAY_PERC = "displayPerc";

        private static Logger log = Log.GetLoggerForClass(typeof(GoldMineController));

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            // default state.
            CurrentContext[STR_CAN_UPGRADE] = 0;
            // Copied from the type's upgrade target, or -1 if absent. OnBasePropertySet treats any
            // value of 0 or less as having no percentage and shows 0%.
            CurrentContext[STR_REQUIRED_POINTS] = CurrentContext.GetValueOrElse("type.upgradesTo.requiredUpgradePoints",-1);
            CurrentContext[STR_UPGRADE_POINTS] = 0f;
            CurrentContext[STR_DISPLAY_PERC] = StringUtil.FormatPercentageStrInt("0");

            GoldProductionProcess.WriteDefaultData(CurrentContext.Get("prod"));
        }

        public override bool Dispatch(string[] tokens)
        {
            switch (tokens[0])
            {
                case "gma":
                    // Fields are read by position: tokens[3] is a float parsed with the invariant
                    // culture, so "1.5" parses in any locale. tokens[4] is an int, and tokens[5]
                    // equal to "1" gives true. A malformed number throws.
                    ResponseOnInstanceActivity(tokens[2], Int32.Parse(tokens[4]), Single.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), tokens[5] == "1");
                    return true;
                default:
                    return base.Dispatch(tokens);
            }
        }

        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
                case "b": // bank
                    ResponseOnBankedResources(tokens[3]);
                    return true;
                default:
                    return base.DispatchEvent(tokens);
            }
        }


        private void ResponseOnBankedResources(string amountStr)
        {
            // The amount is parsed only when a listener is attached. A non-numeric amount is
            // logged and no event fires.
            if (OnGoldBanked != null)
            {
                Int32 amount;
                if (Int32.TryParse(amountStr, out amount))
                    OnGoldBanked(amount);
                else
                    log.Error("Failed converting banked amount to string: ", amountStr);
            }
        }

        public override void OnBasePropertySet(string name, object value)
        {
            switch (name)
            {
                case STR_CAN_UPGRADE:
                    // Only a value of exactly 1 reports the module as ready; any other int reports
                    // it as not ready.
                    Controller.TriggerGoldMineReadyForUpgrade(this, (int)value == 1);
                    break;
                case STR_UPGRADE_POINTS: // shares updating same params with required upgrade.
                case STR_REQUIRED_POINTS:
                    float currentPoints, requiredPoints;
                    // Both keys must already be readable as floats, or the percentage is left
                    // unchanged.
                    if (CurrentContext.TryGetValue(STR_UPGRADE_POINTS, out currentPoints)
                        && CurrentContext.TryGetValue(STR_REQUIRED_POINTS, out requiredPoints))
                    {
                        if (requiredPoints <= 0) // <= 0 represent infinite upgrade points required.
                        {
                            CurrentContext[STR_DISPLAY_PERC] = StringUtil.FormatPercentageStrInt("0");
                        }
                        else
                        {
                            // For example, 45 of 120 points gives 37.5, floored to 37%; 150 of 120
                            // gives 125, clamped to 100%.
                            var fPerc = Mathf.FloorToInt((currentPoints / requiredPoints) * 100.0f);
                            int perc = Mathf.Clamp(fPerc, 0, 100);
                            CurrentContext[STR_DISPLAY_PERC] = StringUtil.FormatPercentageStrInt(perc);
                        }
                    }

                    break;
            }

            // The base handler runs only after the display percentage has been written.
            base.OnBasePropertySet(name, value);
        }
    }
}
