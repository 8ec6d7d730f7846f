using System;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	/// <summary>
	/// Controller for a timed reward dialog. It stays alive until every reward day is read, even
	/// after the server asks for dispose.
	/// </summary>
	public class FWRController : BaseObjectController
	{
		/// <summary>
		/// The "state" of a reward day; a collected reward is marked read.
		/// </summary>
		public enum State
		{
			STATUS_UNKNOWN = -1,
			STATUS_MISSED = 0,
			STATUS_READ = 1,
			STATUS_WAITING_FOR_COLLECTION = 2,
			STATUS_NEXT = 3,
			STATUS_FUTURE = 4,
		}

		#region R&F Game Info
		private Lib.Engine.Event.ProgressProcess mTimer;
		
		private bool mMarkForDispose;
		#endregion

		#region Internal State
		private bool mPendingFWRRequest;
		public bool PendingFWRRequest
		{
			get { return mPendingFWRRequest; }
			set { mPendingFWRRequest = value; }
		}
		#endregion
		
		public event Action<string> OnCollected;
		
		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);

			Lib.Engine.Event.ProgressProcess.WriteDefaultData(CurrentContext.Get("timer"));
		}

		public override void Dispose()
		{
			// A live timer means the completion callback never ran, so the controller is told now.
			// Otherwise it would keep waiting on a removed process.
			if (mTimer != null && Lib.Core.Process.Disposable.IsAlive(Controller))
			{
				// Make sure that when this is disposed, the process is removed
				Controller.TriggerOnFWRTimerCompleted(this);
			}

			this.SafeUnRegisterProcess<Lib.Engine.Event.ProgressProcess>(ref mTimer);
			base.Dispose();
		}
		
		public override void OnBasePropertySet(string name, object value)
		{
			//
			//---anytime focus key is updated, we trigger a cached update of the focus reward
			//
			if (name == "focus")
			{
				// This caches a reference path, for example ">/<context>.reward.3" when focus is
				// 3. It is written before the base call so it exists when the base handles the
				// change.
				CurrentContext["focusData"] =  StringUtil.EmptyStringBuilder
					.Append(">/")
					.Append(this.FullContextStr)
					.Append(".reward.")
					.Append(value)
					.ToString();
			}

			base.OnBasePropertySet(name, value);
		}
		
		public override bool DispatchEvent(string[] tokens)
		{
			switch(tokens[2])
			{
			case "d":
				this.Dispose();
				return true;
			case "fwr":
				// A malformed token throws.
				this.ResponseOnOpenDialog(float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), tokens[4] == "1");
				return true;
			case "fwrt":
				this.ResponseOnTimer(float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
				return true;
			case "fwrd":
				this.ResponseOnDispose();
				return true;
			case "fwrc":
				this.ResponseOnCollected(tokens[3]);
				return true;
			}
			
			return base.DispatchEvent(tokens);
		}
		
		private void ResponseOnDispose()
		{
			// If there are reward states, we need to mark for dispose, and dispose after ALL possible requests
			// have been opened by the player
			if (this.FWRCollectionComplete())
			{
				this.Dispose();
			}
			else
			{
				// Mark the controller for dispose and it'll dispose when it's actually safe to do so
				mMarkForDispose = true;
			}
		}
		
		private void ResponseOnOpenDialog(float time, bool forceCollect)
		{
			mPendingFWRRequest = true;
			Controller.TriggerOnFWROpen(this, time, forceCollect);
		}
		
		//
		//---cleared exclusively via rpc
		//
		private void ResponseOnTimer(float time)
		{
			// Clean out the existing timer
			this.SafeUnRegisterProcess(ref mTimer);
			
			// Initialize the phase change progress process
			mTimer = new Lib.Engine.Event.ProgressProcess();
			mTimer.Init(Lib.Core.Process.Call.Make(OnCompleteTimer), time, 0.0f, CurrentContext.Get("timer"));
			mTimer.UpdateProgress(); // Ensure latest process update on resume
			
			// Register the progress process to the scheduler
			Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(mTimer);
			
			// Trigger the finish when the ending phase should happen
			Controller.TriggerOnFWRTimer(this);
		}
		
		private void OnCompleteTimer()
		{
			// Clean out the existing timer
			mTimer = null;

			Controller.TriggerOnFWRTimerCompleted(this);
		}
			
		private void ResponseOnCollected(string reward)
		{		
			if (OnCollected != null)
				OnCollected(reward);

			// A deferred dispose completes only once the final collection leaves every day read.
			if (mMarkForDispose && this.FWRCollectionComplete())
			{
				this.Dispose();
			}
		}

		private bool FWRCollectionComplete()
		{
			int days = -1;

			// When "days" is missing, or a day has no state, collection counts as complete.
			if (CurrentContext.TryGetValue("days", out days))
			{
				for (int i = 0; i < days; ++i)
				{
					Lib.Engine.GameData.Context rewardDay = CurrentContext.Get("reward." + i.ToString());

					int state = -1;
					if (rewardDay.TryGetValue("state", out state))
					{
						if (state != (int)State.STATUS_READ)
							return false;
					}
				}
			}

			return true;
		}

		public void CollectReward(string id)
		{
			this.Comms.MarkRead(this.Id, id);
		}

		public void CollectRange(float min, float max)
		{
			this.Comms.MarkReadMinMax(this.Id, min.ToString(), max.ToString());
		}
	}
}
