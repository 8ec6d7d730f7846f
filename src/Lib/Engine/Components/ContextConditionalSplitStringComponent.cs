/*
 * Passes a string chosen by context conditions to the ContextStringSplitComponent on the same
 * object, which RequireComponent keeps present. Condition values and the default that contain both
 * square brackets are appended to the bind string before the base class adds its own binds.
 */
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using System.Text;

namespace Lib.Engine.Components
{
    [RequireComponent(typeof(ContextStringSplitComponent))]
    public class ContextConditionalSplitStringComponent : ContextConditionalComponent
    {
        [SerializeField]
		protected ContextConditionString[] Conditions = null;

        [SerializeField]
		protected string Default = null;

        /// <summary>
        /// Found on the first SetResult and cached for later calls.
        /// </summary>
        private ContextStringSplitComponent mSplitComp;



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
                if (condition.Value.Contains("[") && condition.Value.Contains("]"))
                {
                    builder.Append(condition.Value);
                }
            }

            // Contains is called directly on Default and on each condition Value, so they must be
            // non-null strings, even empty ones, when binds are set up.
            if (Default.Contains("[") && Default.Contains("]"))
                builder.Append(Default);

			return base.SetupAdditionalBinds(builder);
        }

		protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is string, "Value is not a string");
            
            if(mSplitComp == null)
			{
                mSplitComp = GetComponent<ContextStringSplitComponent>();
				DebugUtils.Assert(mSplitComp != null, "Unable to find UILabel component");
            }

            // The value is handed over as written, without context.Process, so bracketed text
            // reaches the split component unresolved.
            mSplitComp.SetText((string)value);
        }

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			Conditions = CloneConditions<ContextConditionString>(otherConditions);
		}
    }
}
