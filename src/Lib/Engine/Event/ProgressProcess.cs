using Lib.Core.Process;
using Lib.Engine.GameData;

namespace Lib.Engine.Event
{
	/// <summary>
	/// A Process that publishes its state to a context each update, for the UI to bind to:
	/// "duration", "cur" (the completed fraction), "rem" and "elapsed" (seconds).
	/// </summary>
	public class ProgressProcess : Process
	{
		public const string STR_DURATION = "duration";
		public const string STR_CURRENT = "cur";
		public const string STR_REMAINING = "rem";
		public const string STR_ELAPSED = "elapsed";

		protected Context mContext;

		public virtual void Init(Call onComplete, float duration, float completed, Context context)
		{
			mContext = context;
			Init(onComplete, duration, completed);
		}

		public override void Reset(float duration, float completed, bool update)
		{
			if (mContext != null && !mCompleteAndResetDisabled)
			{
				mContext[STR_DURATION] = duration;
			}
			base.Reset(duration, completed, update);
		}

		public override void UpdateProgress()
		{
			if (mContext == null)
			{
				return;
			}
			mContext[STR_CURRENT] = Progress;
			mContext[STR_REMAINING] = Remaining;
			mContext[STR_ELAPSED] = Elapsed;
		}

		public override void Dispose()
		{
			mContext = null;
			base.Dispose();
		}

		/// <summary>
		/// Writes the values of a timer that is not running, so bindings show no countdown.
		/// </summary>
		public static void WriteDefaultData(Context context)
		{
			context[STR_DURATION] = 0f;
			context[STR_CURRENT] = 0f;
			context[STR_REMAINING] = 0f;
			context[STR_ELAPSED] = 0f;
		}
	}
}
