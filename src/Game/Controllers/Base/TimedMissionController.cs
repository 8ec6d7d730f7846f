/*
 * Tracks a mission's countdown from base properties. "mission" stores the id, "remaining" starts
 * or resets a ProgressProcess on the "timer" sub-context, and "oneOff" sets a flag. When time runs
 * out, the controller closes the daily mission notification, marks itself timed out and disposes.
 * A "tmis" event or the initial data load shows a notification, but only for a visible mission
 * that has a "type.type" value.
 */
using System;
using Game.UIControllers;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
namespace Game.Controllers.Base
{
	public class TimedMissionController : BaseObjectController
	{
		public const string CONTEXT_TIMER = "timer";
		
		private string mMissionId = null;
		private ProgressProcess mTimer = null;
		private bool mTimedOut = false;
		private bool mOneOff;

		public string MissionId { get { return mMissionId; } }
		public bool TimedOut { get { return mTimedOut; } }

		/// <summary>
		/// The int cast truncates toward zero; the result is 0 when no timer exists.
		/// </summary>
		public int TimeRemaining { get { return mTimer != null ? (int)mTimer.Remaining : 0; } }

		public bool IsOneOff{ get { return mOneOff; } }

		public override void Init(BaseController controller, string context, Boolean isPlacement)
		{
			base.Init(controller, context, isPlacement);
			
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_TIMER));
		}
		
		public override void OnBasePropertySet (string name, object value)
		{
			base.OnBasePropertySet (name, value);

			if (name == "mission")
			{
				mMissionId = value.ToString();
			}
			else if (name == "remaining")
			{
				// Expects a boxed int; unboxing any other type throws.
				int remaining = (int)value;

				if (mTimer != null)
				{
					// An existing timer is reset in place, so a remaining of 0 here does not call
					// OnTimeUp directly.
					mTimer.Reset(remaining, (remaining == 0) ? 1f : 0f, true);
				}
				else if (remaining > 0)
				{
					Lib.Engine.GameData.Context ctx = CurrentContext.Get(CONTEXT_TIMER);
					
					this.SafeUnRegisterProcess(ref mTimer);
					mTimer = new ProgressProcess();
					mTimer.Init(Call.Make(OnTimeUp), remaining, 0f, ctx);
					Scheduler.Inst.Register(mTimer);
				}
				else
				{
					// A remaining of 0 or less with no timer ends the mission at once.
					OnTimeUp();
				}
			}else if(name == "oneOff"){
				// Any nonzero value counts as true.
				mOneOff = (int)value == 0 ? false : true;				
			}
		}
		
		public override bool DispatchEvent (string[] tokens)
		{
			switch (tokens[2])
			{
				case "tmis":
					ShowNewTimedMissionNotification();
					break;
				default:
					break;
			}

			// "tmis" is also passed on to the base controller.
			return base.DispatchEvent(tokens);
		}
		
		public override void Dispose ()
		{
			this.SafeUnRegisterProcess(ref mTimer);
			
			base.Dispose ();
		}

		private void OnTimeUp()
		{
			GameEventManager.Inst.CloseDailyMissionNotification();
			mTimedOut = true;
			Dispose();
		}
		
		private void ShowNewTimedMissionNotification()
		{
			if (!string.IsNullOrEmpty(mMissionId))
			{
				MissionsController missionsController = Controller.FindFirstObj<MissionsController>();

				string missionType;

				if (missionsController != null && missionsController.GetActiveMissionState(mMissionId) == "visible" &&
				    CurrentContext.TryGetValue("type.type", out missionType))
				{
					GameEventManager.Inst.ShowTimedMissionNotification(missionType, mMissionId);
				}
			}
		}
		
		public override void OnInitialBaseDataLoaded()
		{
			base.OnInitialBaseDataLoaded();
			
			ShowNewTimedMissionNotification();			
		}
	}
}
