using Lib.Core.Process;

namespace Lib.Engine.Event
{
	/// <summary>
	/// Calls a Call once, after a delay in seconds counted over the Scheduler's updates.
	/// </summary>
	public class ScheduledCall : Disposable, ISchedule
	{
		private Call mCall;
		private float mRemaining;

		public ScheduledCall(Call call, float delay)
		{
			mCall = call;
			mRemaining = delay;
		}

		public bool OnUpdate(float dt)
		{
			if (IsDisposed)
			{
				return true;
			}
			mRemaining -= dt;
			return mRemaining <= 0f;
		}

		public void OnDone()
		{
			if (IsDisposed || mCall == null)
			{
				return;
			}
			Call call = mCall;
			mCall = null;
			call.Process();
		}

		public override void Dispose()
		{
			mCall = null;
			base.Dispose();
		}
	}
}
