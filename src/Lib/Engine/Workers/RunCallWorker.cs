/*
 * Runs a Call once on its first DoWork and reports completion; clearing the field before Process
 * means later or re-entrant DoWork calls never run it again.
 */
using Lib.Core.Process;
using Lib.Core.Worker;
using UnityEngine;

namespace Lib.Engine.Workers {
	public class RunCallWorker : Worker {

		private Call mCallback;

		public RunCallWorker(Call callback){
			mCallback = callback;
		}

		public override WorkResult DoWork()
		{
			if (mCallback != null){
				Call callback = mCallback;
				mCallback = null;
				callback.Process();
			}
			return WorkResult.Completed;
		}
	}
}
