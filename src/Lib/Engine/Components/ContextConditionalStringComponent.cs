/*
 * Sets the text of this object's required UILabel from a string chosen by context conditions,
 * resolving it with context.Process first. Condition values and the default that contain both '['
 * and ']' are appended to the bind string ahead of the base class's binds.
 */
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using System.Text;

namespace Lib.Engine.Components
{
    [RequireComponent(typeof(UILabel))]
    [AddComponentMenu("Context/Context Conditional String")]
    public class ContextConditionalStringComponent : ContextConditionalComponent
    {
        [SerializeField]
		protected ContextConditionString[] Conditions = null;

        [SerializeField]
		protected string Default = null;

        /// <summary>
        /// Fetched on the first SetResult and reused afterwards.
        /// </summary>
        private UILabel mLabel;



        protected override ContextCondition[] AllConditions
		{
            get { return Conditions; }
		}

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override StringBuilder SetupAdditionalBinds(StringBuilder builder)
        {
            for (int i = 0, max = Conditions.Length; i < max; ++i)
            {
                var condition = Conditions[i];
                // Only strings with both brackets are bound. Plain text such as "Ready" is left
                // out of the bind string.
                if (condition.Value.Contains("[") && condition.Value.Contains("]"))
                {
                    builder.Append(condition.Value);
                }
            }

            if (Default.Contains("[") && Default.Contains("]"))
                builder.Append(Default);

			return base.SetupAdditionalBinds(builder);
        }

		protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is string, "Value is not a string");

            if(mLabel == null)
			{
                mLabel = GetComponent<UILabel>();
				DebugUtils.Assert(mLabel != null, "Unable to find UILabel component");
            }

            // The label shows the processed string, so bracketed parts are resolved against the
            // current context.
            mLabel.text = context.Process((string)value);
        }

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			Conditions = CloneConditions<ContextConditionString>(otherConditions);
		}
    }
}
