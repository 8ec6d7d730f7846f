/*
 * Runs a timed process through its base progress logic and, on each update, writes into the
 * context key curPow the stored power scaled by the remaining progress.
 */
using System;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Event
{
	public class AsteroidProcess : ProgressProcess
	{
		private float mPower;

		public AsteroidProcess()
			: base()
		{

		}

		public void Init(
			Call onComplete,
			float duration,
			float completed,
			Context context,
			float power)
		{
			mPower = power;

			base.Init(onComplete, duration,
				completed, context);
		}

		public override void UpdateProgress()
		{
			base.UpdateProgress();

			// The cast truncates: Progress 0.25 with power 200 gives 150, and 0.3 with power 7
			// gives 4.
			mContext["curPow"] = (int)((1f - Progress) * mPower);
		}
	}
}
