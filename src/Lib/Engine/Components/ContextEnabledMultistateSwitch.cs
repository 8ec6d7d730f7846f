/*
 * Sets ButtonEnabled on this object's required MultiStateButton from a boolean chosen by context
 * conditions. Default, true unless changed in the inspector, is used when none match.
 */
using UnityEngine;

using Lib.Engine.GameData;
using Lib.Core.Utils;
using Game.UIControllers.Common.MultiStateButton;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Enabled Multi State Switch")]
    [RequireComponent(typeof(MultiStateButton))]
    public class ContextEnabledMultistateSwitch : ContextConditionalComponent
    {
        [SerializeField]
        protected ContextConditionBool[] Conditions = null;

        [SerializeField]
        private bool Default = true;

        /// <summary>
        /// Fetched on the first SetResult and then reused.
        /// </summary>
        private MultiStateButton mMultiStateButton;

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

            if (mMultiStateButton == null)
            {
                mMultiStateButton = GetComponent<MultiStateButton>();
            }

            // The boolean goes straight to the button found on this object, which RequireComponent
            // keeps present.
            mMultiStateButton.ButtonEnabled = (bool)value;
        }

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			Conditions = CloneConditions<ContextConditionBool>(otherConditions);
		}
    }
}
