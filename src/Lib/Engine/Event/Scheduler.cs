using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.Event
{
	/// <summary>
	/// Runs every registered ISchedule once a frame with the time that passed since the previous
	/// frame. A schedule whose OnUpdate returns true is finished: it is removed, then its OnDone is
	/// called. Schedules may register and unregister others while the update runs.
	/// </summary>
	public class Scheduler : Singleton<Scheduler>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(Scheduler));

		private readonly List<ISchedule> mSchedules = new List<ISchedule>();

		/// <summary>
		/// Copy of mSchedules taken at the start of Update, so the list may change while it runs.
		/// </summary>
		private readonly List<ISchedule> mUpdating = new List<ISchedule>();

		public void Register(ISchedule schedule)
		{
			if (schedule == null)
			{
				log.Error("Register called with a null schedule");
				return;
			}
			if (IsRegistered(schedule))
			{
				return;
			}
			mSchedules.Add(schedule);
		}

		public void Unregister(ISchedule schedule)
		{
			int index = IndexOf(schedule);
			if (index >= 0)
			{
				mSchedules.RemoveAt(index);
			}
		}

		public bool IsRegistered(ISchedule schedule)
		{
			return IndexOf(schedule) >= 0;
		}

		/// <summary>
		/// Unregisters and disposes the schedule, then clears the caller's reference. A null
		/// reference is left as it is.
		/// </summary>
		public void SafeUnregisterAndDispose<T>(ref T schedule) where T : class, ISchedule, IDisposable
		{
			if (schedule == null)
			{
				return;
			}
			Unregister(schedule);
			schedule.Dispose();
			schedule = null;
		}

		/// <summary>
		/// Unregisters and disposes the current schedule, then puts the replacement in its place
		/// and registers it.
		/// </summary>
		public void DisposeAndSwapWithNewProcess<T>(ref T current, T replacement) where T : class, ISchedule, IDisposable
		{
			SafeUnregisterAndDispose(ref current);
			current = replacement;
			if (replacement != null)
			{
				Register(replacement);
			}
		}

		/// <summary>
		/// Advances every schedule by the frame time of the TimeManager.
		/// </summary>
		public void Update()
		{
			Update(TimeManager.GetDt());
		}

		public void Update(float dt)
		{
			mUpdating.Clear();
			mUpdating.AddRange(mSchedules);
			for (int i = 0; i < mUpdating.Count; ++i)
			{
				ISchedule schedule = mUpdating[i];
				// One that was unregistered by an earlier schedule of this frame is skipped.
				if (!IsRegistered(schedule))
				{
					continue;
				}
				if (schedule.OnUpdate(dt))
				{
					Unregister(schedule);
					schedule.OnDone();
				}
			}
			mUpdating.Clear();
		}

		public override void Dispose()
		{
			mSchedules.Clear();
			mUpdating.Clear();
			base.Dispose();
		}

		private int IndexOf(ISchedule schedule)
		{
			for (int i = 0; i < mSchedules.Count; ++i)
			{
				if (ReferenceEquals(mSchedules[i], schedule))
				{
					return i;
				}
			}
			return -1;
		}
	}
}
