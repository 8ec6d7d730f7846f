/*
 * Moves this object's local position to a Vector3 chosen by context conditions, falling back to
 * Default, which is the origin unless set in the inspector.
 */
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Conditional Position")]
    public class ContextConditionalPositionComponent : ContextConditionalComponent
    {
        [SerializeField]
        private ContextConditionVector3[] Conditions = null;

        [SerializeField]
        private Vector3 Default = Vector3.zero;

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
            DebugUtils.Assert(value is Vector3, "Value is not a Vector3");
            // The int casts truncate each component toward zero rather than rounding, so (10.7,
            // -3.6, 0.2) becomes (10, -3, 0).
            Vector3 pos = (Vector3)value;
            // make sure we are in pixel-perfect space as we are using Widgets.
            transform.localPosition = new Vector3((int)pos.x, (int)pos.y, (int)pos.z);
        }

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			Conditions = CloneConditions<ContextConditionVector3>(otherConditions);
		}
    }
}
