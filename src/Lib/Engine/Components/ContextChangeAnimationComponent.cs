/*
 * Plays or triggers an animation when the integer chosen by its conditions changes between
 * updates.
 */
namespace Lib.Engine.Components
{
	using Lib.Engine.GameData;

	using UnityEngine;

	[AddComponentMenu("Context/Context Change Animation")]
	public class ContextChangeAnimationComponent : ContextConditionalComponent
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
			var result = (int)value;

			// The first value after a reset is only recorded, so binding does not animate. Because
			// -1 is also stored, the sequence 2, -1, 3 records 2, skips -1, then treats 3 as a
			// fresh start and does not play.
			if (this.mLastValue == -1)
			{
				this.mLastValue = result;
				return;
			}

			if (result != -1 &&
				this.mLastValue != result)
			{
				if (this.m_IsTrigger)
				{
					this.m_Animator.SetTrigger(this.AnimationName);
				}
				else
				{
					this.m_Animator.enabled = true;
					// Enables the animator and restarts the state on layer 0 from time zero.
					this.m_Animator.Play(this.AnimationName, 0, 0f);
				}
			}

			this.mLastValue = result;
		}

		protected override void CopyFrom(ContextCondition[] otherConditions)
		{
			this.Conditions = this.CloneConditions<ContextConditionInt>(otherConditions);
		}

		[SerializeField]
		private bool m_IsTrigger;

		[SerializeField]
		private Animator m_Animator;

		[SerializeField]
		private int Default = -1;

		[SerializeField]
		private string AnimationName = "SinglePulseAnimation";

		[SerializeField]
		protected ContextConditionInt[] Conditions;

		private int mLastValue = -1;
	}
}
