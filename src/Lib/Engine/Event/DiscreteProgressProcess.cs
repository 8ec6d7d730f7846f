using Lib.Core.Process;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Event
{
	/// <summary>
	/// A ProgressProcess whose published progress moves in a fixed number of equal steps: with 4
	/// steps "cur" reads 0, 0.25, 0.5, 0.75 and 1. The context is written only when a step changes.
	/// </summary>
	public class DiscreteProgressProcess : ProgressProcess
	{
		private int mSteps = 1;
		private float mLastStep = -1f;

		public void Init(Call onComplete, float duration, float completed, Context context, int steps)
		{
			mSteps = Mathf.Max(steps, 1);
			Init(onComplete, duration, completed, context);
		}

		public override void Reset(float duration, float completed, bool update)
		{
			mLastStep = -1f;
			base.Reset(duration, completed, update);
		}

		public override void UpdateProgress()
		{
			if (mContext == null)
			{
				return;
			}
			float step = Mathf.Floor(Progress * mSteps) / mSteps;
			if (step == mLastStep)
			{
				return;
			}
			mLastStep = step;
			mContext[STR_CURRENT] = step;
			mContext[STR_REMAINING] = mDuration * (1f - step);
			mContext[STR_ELAPSED] = mDuration * step;
		}
	}
}
