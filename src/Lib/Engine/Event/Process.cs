using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Event
{
	/// <summary>
	/// A timer run by the Scheduler. It counts the elapsed time of each update toward its duration
	/// and, once the duration is reached, ends and calls its completion call a single time.
	/// While paused the elapsed time stands still.
	/// </summary>
	public class Process : Disposable, ISchedule
	{
		protected Call mOnComplete;
		protected float mDuration;
		protected float mElapsed;
		protected bool mPaused;
		protected float mMaxElapsed = float.MaxValue;

		/// <summary>
		/// Set while completion is held back: the timer then neither completes nor takes resets.
		/// </summary>
		protected bool mCompleteAndResetDisabled;

		public float Duration
		{
			get { return mDuration; }
		}

		public float Elapsed
		{
			get { return mElapsed; }
		}

		public float Remaining
		{
			get { return Mathf.Max(mDuration - mElapsed, 0f); }
		}

		/// <summary>
		/// The completed fraction, 0 to 1. A timer without duration counts as complete.
		/// </summary>
		public float Progress
		{
			get { return mDuration > 0f ? Mathf.Clamp01(mElapsed / mDuration) : 1f; }
		}

		public bool IsPaused
		{
			get { return mPaused; }
		}

		/// <summary>
		/// The elapsed time does not grow past this, which holds the timer short of completing.
		/// </summary>
		public float MaxElapsed
		{
			get { return mMaxElapsed; }
			set { mMaxElapsed = value; }
		}

		/// <summary>
		/// completed is the fraction of the duration that has already passed.
		/// </summary>
		public virtual void Init(Call onComplete, float duration, float completed = 0f)
		{
			mOnComplete = onComplete;
			Reset(duration, completed, false);
		}

		/// <summary>
		/// Restarts the timer with a new duration and completed fraction. With update set, a timer
		/// that is already complete calls its completion call at once.
		/// </summary>
		public virtual void Reset(float duration, float completed, bool update)
		{
			if (mCompleteAndResetDisabled)
			{
				return;
			}
			mDuration = duration;
			mElapsed = duration * Mathf.Clamp01(completed);
			UpdateProgress();
			if (update && Remaining <= 0f)
			{
				OnDone();
			}
		}

		public void Reset(float duration)
		{
			Reset(duration, 0f, true);
		}

		public void Pause(bool paused)
		{
			mPaused = paused;
		}

		public void DisableCompleteAndReset(bool disabled)
		{
			mCompleteAndResetDisabled = disabled;
		}

		/// <summary>
		/// Publishes the timer's state; a plain timer has nothing to publish.
		/// </summary>
		public virtual void UpdateProgress()
		{
		}

		public virtual bool OnUpdate(float dt)
		{
			if (IsDisposed)
			{
				return true;
			}
			if (!mPaused)
			{
				mElapsed = Mathf.Min(mElapsed + dt, Mathf.Min(mDuration, mMaxElapsed));
			}
			UpdateProgress();
			return Remaining <= 0f && !mCompleteAndResetDisabled;
		}

		public virtual void OnDone()
		{
			if (IsDisposed || mOnComplete == null || Remaining > 0f || mCompleteAndResetDisabled)
			{
				return;
			}
			// Cleared before the call, so a completion that resets this timer starts it afresh.
			Call onComplete = mOnComplete;
			mOnComplete = null;
			onComplete.Process();
		}

		public override void Dispose()
		{
			mOnComplete = null;
			base.Dispose();
		}
	}
}
