using Lib.Core.Process;

namespace Lib.Engine.Event
{
	/// <summary>
	/// Calls a Call every interval seconds for as long as it is registered and not disposed.
	/// </summary>
	public class RepeatingProcess : Disposable, ISchedule
	{
		private Call mCall;
		private float mInterval;
		private float mUntilNext;

		public RepeatingProcess(Call call, float interval)
		{
			mCall = call;
			mInterval = interval;
			mUntilNext = interval;
		}

		public bool OnUpdate(float dt)
		{
			if (IsDisposed)
			{
				return true;
			}
			mUntilNext -= dt;
			if (mUntilNext <= 0f)
			{
				// The next interval counts from now, so a long frame fires the call only once.
				mUntilNext = mInterval;
				mCall.Process();
			}
			return IsDisposed;
		}

		public void OnDone()
		{
		}

		public override void Dispose()
		{
			mCall = null;
			base.Dispose();
		}
	}
}
