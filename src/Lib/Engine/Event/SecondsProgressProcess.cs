using UnityEngine;

namespace Lib.Engine.Event
{
	/// <summary>
	/// A ProgressProcess that writes its context only when the remaining time passes a whole
	/// second, and once more on completion, instead of on every update.
	/// </summary>
	public class SecondsProgressProcess : ProgressProcess
	{
		private float mLastSecond = -1f;

		public override void Reset(float duration, float completed, bool update)
		{
			mLastSecond = -1f;
			base.Reset(duration, completed, update);
		}

		public override void UpdateProgress()
		{
			float second = Mathf.Ceil(Remaining);
			if (second == mLastSecond)
			{
				return;
			}
			mLastSecond = second;
			base.UpdateProgress();
		}
	}
}
