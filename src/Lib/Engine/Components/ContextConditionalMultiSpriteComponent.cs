/*
 * Drives several sprite widgets from context conditions. Each condition and the default carry an
 * array of sprite-name/widget pairs, and the base class picks one of those arrays as the result.
 * SetupAdditionalBinds appends every sprite name that contains both square brackets to the bind
 * string, then defers to the base class. SetResult writes each pair's sprite name onto that pair's
 * widget.
 */
using UnityEngine;
using Lib.Engine.GameData;
using System.Text;
using Lib.Core.Utils;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Conditional Multi Sprite")]
    public class ContextConditionalMultiSpriteComponent : ContextConditionalComponent
    {
        [SerializeField]
        protected ContextConditionSpriteAndStringArray[] Conditions = null;

        [SerializeField]
        protected SpriteAndString[] Default = null;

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
                foreach (var spriteName in condition.Value)
                {
                    // A name is appended only when it holds both '[' and ']', so "icon_[type]"
                    // goes into the bind string and "icon_fire" does not.
                    if (spriteName.SpriteName.Contains("[") && spriteName.SpriteName.Contains("]"))
                    {
                        builder.Append(spriteName.SpriteName);
                    }
                }
            }

            foreach (var spriteName in Default)
            {
                if (spriteName.SpriteName.Contains("[") && spriteName.SpriteName.Contains("]"))
                {
                    builder.Append(spriteName.SpriteName);
                }
            }

            return base.SetupAdditionalBinds(builder);
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is SpriteAndString[], "Value is not a SpriteAndString[]");

            SpriteAndString[] spriteAndStrings = (SpriteAndString[])value;
            foreach (var sas in spriteAndStrings)
            {
                // A pair with an empty name or no widget is skipped, and that widget keeps its
                // current sprite.
                if (!string.IsNullOrEmpty(sas.SpriteName) && sas.SpriteWidget != null)
                {
                    sas.SpriteWidget.spriteName = sas.SpriteName;
                }
            }
        }

        protected override void CopyFrom(ContextCondition[] otherConditions)
        {
            Conditions = CloneConditions<ContextConditionSpriteAndStringArray>(otherConditions);
        }
    }
}
