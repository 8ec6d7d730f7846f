/*
 * Sets the enabled state of two groups of MultiStateButtons from a boolean chosen by context
 * conditions. Targets receive the value and TargetsOpposite receive its negation, with Default
 * used when no condition matches.
 */
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Game.UIControllers.Common.MultiStateButton;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Conditional Multistate Switch")]
    public class ContextConditionalMultistateSwitch : ContextConditionalComponent
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(ContextConditionalMultistateSwitch));

        [SerializeField]
        protected ContextConditionBool[] Conditions = null;


        [SerializeField]
        private MultiStateButton[] Targets = null;

        /// <summary>
        /// These buttons are driven with the inverse of the result, so one group is enabled while
        /// the other is disabled.
        /// </summary>
        [SerializeField]
        private MultiStateButton[] TargetsOpposite = null;

        [SerializeField]
        private bool Default = true;


		protected override ContextCondition[] AllConditions
		{
			get { return Conditions; }
		}

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is bool, "Value is not a boolean");
            bool enable = (bool)value;
            SetArrayActive(Targets, enable);
            SetArrayActive(TargetsOpposite, !enable);

        }

        /// <summary>
        /// Takes Object[], so any array of Unity objects can be passed. A null or empty array does
        /// nothing and null entries are skipped. Entries that are not a MultiStateButton are logged
        /// as errors and left unchanged.
        /// </summary>
        private void SetArrayActive(Object[] objs, bool enabled)
        {
            if (objs == null || objs.Length == 0)
            {
                return;
            }

            for (int j = 0, jmax = objs.Length; j < jmax; ++j)
            {
                if (objs[j] != null)
                {
                    if (objs[j] is MultiStateButton)
                    {
                        ((MultiStateButton)objs[j]).ButtonEnabled = enabled;
                    }
                    else
                    {
                        log.Error("Target type not MultiStateButton : ", objs[j].GetType().Name);
                    }
                }
            }
        }

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			Conditions = CloneConditions<ContextConditionBool>(otherConditions);
		}
    }
}
