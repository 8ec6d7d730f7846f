using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Engine.GameData;

namespace Lib.Engine.Event
{
	/// <summary>
	/// Runs many countdowns in one schedule. Each countdown is keyed by a context, whose "rem" it
	/// keeps up to date, or by an id, and calls its completion call when it reaches zero. It stays
	/// registered until disposed.
	/// </summary>
	public class MultiProgressProcess : Disposable, ISchedule
	{
		private class Entry
		{
			public Context Context;
			public string Id;
			public float Remaining;
			public Call OnComplete;
		}

		private readonly List<Entry> mEntries = new List<Entry>();
		private readonly List<Entry> mCompleted = new List<Entry>();

		public void Init()
		{
			mEntries.Clear();
		}

		public void AddProcess(Context context, float remaining, Call onComplete)
		{
			RemoveProcess(context);
			mEntries.Add(new Entry { Context = context, Remaining = remaining, OnComplete = onComplete });
			WriteDefaultData(context, remaining);
		}

		public void AddProcess(string id, float remaining, Call onComplete)
		{
			RemoveProcess(id);
			mEntries.Add(new Entry { Id = id, Remaining = remaining, OnComplete = onComplete });
		}

		public void RemoveProcess(Context context)
		{
			mEntries.RemoveAll(e => e.Context != null && e.Context == context);
		}

		public void RemoveProcess(string id)
		{
			mEntries.RemoveAll(e => e.Id != null && e.Id == id);
		}

		public bool OnUpdate(float dt)
		{
			if (IsDisposed)
			{
				return true;
			}
			for (int i = mEntries.Count - 1; i >= 0; --i)
			{
				Entry entry = mEntries[i];
				entry.Remaining -= dt;
				if (entry.Remaining <= 0f)
				{
					entry.Remaining = 0f;
					mEntries.RemoveAt(i);
					mCompleted.Add(entry);
				}
				if (entry.Context != null)
				{
					entry.Context[ProgressProcess.STR_REMAINING] = entry.Remaining;
				}
			}
			// The calls run after the walk, so they may add or remove countdowns.
			for (int i = 0; i < mCompleted.Count; ++i)
			{
				if (mCompleted[i].OnComplete != null)
				{
					mCompleted[i].OnComplete.Process();
				}
			}
			mCompleted.Clear();
			return false;
		}

		public void OnDone()
		{
		}

		public override void Dispose()
		{
			mEntries.Clear();
			mCompleted.Clear();
			base.Dispose();
		}

		public static void WriteDefaultData(Context context, float remaining)
		{
			context[ProgressProcess.STR_REMAINING] = remaining;
		}
	}
}
