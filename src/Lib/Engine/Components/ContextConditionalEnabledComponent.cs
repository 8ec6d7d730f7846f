/*
 * Turns Targets on and TargetsOpposite off, or the reverse, based on the boolean chosen by its
 * conditions, then raises OnEnabled with that boolean.
 */
namespace Lib.Engine.Components
{
	using Lib.Core.Utils;
	using Lib.Engine.GameData;

	using System;

	using UnityEngine;

	[AddComponentMenu("Context/Context Conditional Enabled")]
	public class ContextConditionalEnabledComponent : ContextConditionalComponent
	{
		public event Action<bool> OnEnabled;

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

		protected override void Awake()
		{
			base.Awake();
			// Seeding from Default gives the Toggle Targets menu command a state to flip before
			// any bind has run.
			this.mCurrentTestState = this.Default;
		}

		protected override void SetResult(Context context, object value)
		{
			DebugUtils.Assert(value is bool, "Value is not a boolean");

			var enabled = (bool)value;
			// Records the applied state so ToggleTargets can invert it.
			this.mCurrentTestState = enabled;
			this.EnableUnityEngineObjects(this.Targets, enabled);
			this.EnableUnityEngineObjects(this.TargetsOpposite, !enabled);

			if (this.OnEnabled != null)
			{
				this.OnEnabled(enabled);
			}
		}

		[ContextMenu("Reset to default")]
		private void ResetToDefault()
		{
			// SetResult ignores its context argument, so these editor commands can apply a state
			// without a bound context.
			this.SetResult(Context.Root, this.Default);
		}

		[ContextMenu("Toggle Targets")]
		private void ToggleTargets()
		{
			this.SetResult(Context.Root, !this.mCurrentTestState);
		}

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			this.Conditions = this.CloneConditions<ContextConditionBool>(otherConditions);
		}

		[SerializeField]
		protected ContextConditionBool[] Conditions;

		[SerializeField]
		private UnityEngine.Object[] Targets;

		[SerializeField]
		private UnityEngine.Object[] TargetsOpposite;

		[SerializeField]
		private bool Default = true;

		private bool mCurrentTestState;
	}
}
