/*
 * Colours several widgets from context conditions. The base class picks a matching condition's
 * colour or the Default colour, and SetResult writes it to every non-null entry in Targets.
 */
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Conditional Colour (Multi Target)")]
    public class ContextConditionalMultiTargetColorComponent : ContextConditionalComponent
    {
        [SerializeField]
        protected ContextConditionColor[] Conditions = null;

        [SerializeField]
        protected Color Default;

        /// <summary>
        /// These widgets all receive the same chosen colour, and empty slots are allowed.
        /// </summary>
        [SerializeField]
        protected UIWidget[] Targets = null;
         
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
            DebugUtils.Assert(value is Color, "Value is not a colour");
            Color col = (Color)value;
            int max = Targets.Length;

            for (int i = 0; i < max; ++i)
            {
                // Null entries are skipped rather than dereferenced.
                if (Targets[i] != null)
                {
                    Targets[i].color = col;
                }
            }
        }

        protected override void CopyFrom(ContextCondition[] otherConditions)
        {
            Conditions = CloneConditions<ContextConditionColor>(otherConditions);
        }
    }
}
