/*
 * Sets the sprite name on this object's required UISprite from a string chosen by context
 * conditions. The chosen string is resolved with context.Process before use. Condition values and
 * the default that contain brackets are added to the bind string.
 */
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using System.Text;

namespace Lib.Engine.Components
{
    [RequireComponent(typeof(UISprite))]
    [AddComponentMenu("Context/Context Conditional Sprite")]
    public class ContextConditionalSpriteComponent : ContextConditionalComponent
    {
        [SerializeField]
        protected ContextConditionString[] Conditions = null;

        [SerializeField]
        protected string Default = null;

        /// <summary>
        /// Fetched on the first SetResult and reused afterwards.
        /// </summary>
        private UISprite mSprite;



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

            // Default and each condition Value must be non-null here, because Contains is called
            // on them directly.
            if (Default.Contains("[") && Default.Contains("]"))
                builder.Append(Default);

			return base.SetupAdditionalBinds(builder);
        }

		protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is string, "Value is not a string");
            if(mSprite == null)
			{
                mSprite = GetComponent<UISprite>();
				DebugUtils.Assert(mSprite != null, "Unable to find UISprite component");
            }

            // The resolved name, not the raw condition value, is what gets assigned and compared
            // below.
            string spriteName = context.Process((string)value);
            mSprite.spriteName = spriteName;
            // The sprite is hidden only when the resolved name is exactly "BLANK". Any other name,
            // including an empty one, leaves it enabled.
            mSprite.enabled = spriteName != "BLANK";
        }

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			Conditions = CloneConditions<ContextConditionString>(otherConditions);
		}
    }
}
