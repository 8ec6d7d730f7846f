/*
 * Resizes this object's UIWidget to a Vector2 chosen by context conditions, using Default when
 * none match. The widget is looked up on first use and cached. If it cannot be found, an error
 * naming the object's hierarchy path is logged and the size is not applied.
 */
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Lib.Core.Logging;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Conditional Widget Size")]
    [RequireComponent(typeof(UIWidget))]
    public sealed class ContextConditionalWidgetSize : ContextConditionalComponent
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(ContextConditionalWidgetSize));

        [SerializeField]
        private ContextConditionVector2[] Conditions = null;

        /// <summary>
        /// Zero by zero unless set in the inspector.
        /// </summary>
        [SerializeField]
        private Vector2 Default = Vector2.zero;

        private UIWidget mWidget;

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
            DebugUtils.Assert(value is Vector2, "Value is not a Vector2");
            Vector2 size = (Vector2)value;

            // Cache ref
            if(mWidget == null)
            {
                mWidget = GetComponent<UIWidget>();
                if (mWidget == null)
                {
                    log.Error("Unable to find widget on game object: ", StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/').ToString());
                    return;
                }
            }
            // The int casts truncate the size, so (120.9, 40.5) gives a widget of 120 by 40.
            mWidget.width = (int)size.x;
            mWidget.height = (int)size.y;
        }

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			Conditions = CloneConditions<ContextConditionVector2>(otherConditions);
		}
    }
}
