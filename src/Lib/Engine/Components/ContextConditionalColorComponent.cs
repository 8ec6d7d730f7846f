/*
 * Colors a UIWidget on the same GameObject with the value of the first matching color condition,
 * or with Default when none match.
 */
namespace Lib.Engine.Components
{
	using Lib.Core.Utils;
	using Lib.Engine.GameData;
	using UnityEngine;

	[AddComponentMenu("Context/Context Conditional Colour")]
	[RequireComponent(typeof(UIWidget))]
	public class ContextConditionalColorComponent : ContextConditionalComponent
	{
		protected override ContextCondition[] AllConditions
		{
			get
			{
				return this.Conditions;
			}
		}

		protected override object GetDefaultResult()
		{
			return this.Default;
		}

		protected override void SetResult(Context context, object value)
		{
			DebugUtils.Assert(value is Color, "Value is not a colour");

			// The widget is looked up on first use and then cached.
			if (this.mWidgit == null)
			{
				this.mWidgit = this.GetComponent<UIWidget>();
				DebugUtils.Assert(this.mWidgit != null, "Unable to find UIWidget");
			}

			var result = (Color)value;

			// Keeps the widget's current alpha: a result of (1,0,0,1) on a widget at alpha 0.5
			// becomes (1,0,0,0.5).
			if (this.UseAlphaFromWidget)
			{
				result.a = this.mWidgit.color.a;
			}

			this.mWidgit.color = result;
		}

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			this.Conditions = this.CloneConditions<ContextConditionColor>(otherConditions);
		}

		[SerializeField]
		protected bool UseAlphaFromWidget;

		[SerializeField]
		protected ContextConditionColor[] Conditions;

		[SerializeField]
		protected Color Default;

		private UIWidget mWidgit;
	}
}
