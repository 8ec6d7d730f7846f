/*
 * Runs the countdowns of a timed encounter, driven by server event tokens. DispatchEvent takes the
 * event name from tokens[2] and parses float durations from fixed token positions.
 * ResponseOnEventTimes clears the running timers, then starts the shop-close, event, start,
 * announce, notification and optional query-delay timers through two StartTimer overloads; both
 * complete at once when the time is not positive. Each completion handler nulls its field, and the
 * state properties read a null field as "finished". Readiness comes from EVENT_HAVE_ALL, which
 * registers an activity with PeakPlay; timer changes are forwarded to PeakPlay only after that.
 */
using System;
using System.Text;
using Game.UIControllers;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Core.Logging;
namespace Game.Controllers.Base
{
	
	public class TimedEncounter : BaseObjectController
	{
		#region Events and helpers

		/// <summary>
		/// Event names compared against tokens[2] in DispatchEvent; each case then reads its
		/// arguments from fixed token indices.
		/// </summary>
		private const string EVENT_PRIZE_EVENT_TIMES = "et";
		private const string EVENT_LOCK_RELOCATE_TIMER = "lrt";
		private const string EVENT_LOCK_ALLIANCE_TIMER = "lat";
		private const string EVENT_FORCE_DELETE = "d";


		/// <summary>
		/// Protected so subclasses can use it; DispatchEvent routes it to the virtual
		/// ResponseOnEventReady.
		/// </summary>
		protected const string EVENT_HAVE_ALL = "end";

		#endregion

		/// <summary>
		/// The *_TIMER keys name sub-contexts that ProgressProcess timers write progress into; the
		/// other keys hold plain values on CurrentContext, such as the 0/1 read and lock flags.
		/// </summary>
		public const string CONTEXT_EVENT_ANNOUNCE_TIMER = "eventAnnounceTimer";
		public const string CONTEXT_SHOP_CLOSE_TIMER = "shopCloseTimer";
		public const string CONTEXT_EVENT_TIMER = "eventTimer";
		public const string CONTEXT_EVENT_START_TIMER = "eventStartTimer";
		public const string CONTEXT_LOCK_RELOCATE_TIMER = "lockRelocateTimer";
		public const string CONTEXT_LOCK_ALLIANCE_TIMER = "lockAllianceTimer";
		public const string CONTEXT_QUERY_DELAY_TIMER = "finalQueryDelayTimer";
		public const string CONTEXT_READ = "read";
		public const string CONTEXT_LOCK_RELOCATE = "lockRelocate";
		public const string CONTEXT_LOCK_ALLIANCE = "lockAlliance";
		public const string CONTEXT_NOTIF_OFFSET = "notifOffset";

		private ProgressProcess mShopCloseTimer;
		private ProgressProcess mEventTimer;
		private ProgressProcess mEventStartTimer;
		private ProgressProcess mEventAnnounceTimer;
		/// <summary>
		/// A ScheduledCall rather than a ProgressProcess, so this timer has no context and writes
		/// no progress data; only its completion matters.
		/// </summary>
		private ScheduledCall mEventNotificationDisplayTimer;

		private ProgressProcess mRelocateLockTimer;
		private ProgressProcess mLockAllianceTimer;

		private ProgressProcess mEventQueryDelayTimer;

		/// <summary>
		/// True from the moment a positive "finalQueryDelay" starts a timer until
		/// OnQueryDelayTimerComplete clears it.
		/// </summary>
		protected bool mHasQueryDelay;

		/// <summary>
		/// -1 means "not read yet". SchedulerId caches the "schId" context value here, and keeps
		/// re-reading while the value is still -1.
		/// </summary>
		private int mSchedulerId = -1;
		private string mActivityId = string.Empty;
	
		/// <summary>
		/// Set only by ResponseOnEventReady; nothing in this class sets it back to false.
		/// </summary>
		private bool mIsReady;

		private static readonly Logger log = Log.GetLoggerForClass(typeof(TimedEncounter));
		
		public event TimedEncounterEventDelegate OnShopClosed;
		public event TimedEncounterEventDelegate OnEventCompleted;
		public event TimedEncounterEventDelegate OnEventStarted;
		public event TimedEncounterEventDelegate OnEventAnnounced;
		public event TimedEncounterEventDelegate OnNotificationDisplay;

		public event TimedEncounterEventDelegate OnQueryDelayTimer;

		/// <summary>
		/// Raised only on a forced delete, after Dispose has already run.
		/// </summary>
		public event Action OnForceDisposed;

		public bool IsRead 
		{
			get
			{
				// A missing key reads as 0, which counts as unread.
				return CurrentContext.GetValueOrElse(CONTEXT_READ, 0) == 1;
			}
		}
		public bool EventAnnounced 
		{ 
			get
			{
				// The timer properties below treat a null field as finished. A field is also null
				// before any event times arrive and after ClearTimers, so these properties report
				// true in those states too.
				return mEventAnnounceTimer == null;
			}
		}
		public bool EventNotifDisplayed
		{
			get
			{
				return mEventNotificationDisplayTimer == null;
			}
		}
		public bool EventStarted 
		{ 
			get
			{
				return mEventStartTimer == null;
			}
		}
		
		public bool EventCompleted
		{
			get
			{
				return mEventTimer == null;
			}
		}
		
		public bool ShopClosed
		{
			get
			{
				return mShopCloseTimer == null;
			}
		}
		
		public bool IsActive
		{
			get
			{
				// Active means the start countdown has finished and the shop-close countdown is
				// still running.
				return EventStarted && !ShopClosed;
			}
		}

		public bool IsQueryDelayComplete
		{
			get
			{
				// Needs both the event countdown finished and no query delay pending; mHasQueryDelay
				// is cleared when the query delay timer completes.
				return !mHasQueryDelay && EventCompleted;
			}
		}

		public int SchedulerId
		{
			get
			{
				if (mSchedulerId == -1)
				{
					mSchedulerId = CurrentContext.GetValueOrElse("schId", -1);
				}
				return mSchedulerId;
			}
		}
		
		public string CategoryId
		{
			get
			{
				return CurrentContext.GetValueOrElse("catId", string.Empty);
			}
		}

		public bool IsReady
		{
			get
			{
				return mIsReady;
			}
		}

		public string ActivityId
		{
			get
			{
				return mActivityId;
			}
		}

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);

			// Starts as read with both locks off. MarkRead only sends a read once this value has
			// been set back to 0.
			CurrentContext[CONTEXT_READ] = 1;
			CurrentContext[CONTEXT_LOCK_RELOCATE] = 0;
			CurrentContext[CONTEXT_LOCK_ALLIANCE] = 0;

			// load in timer progress data
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_SHOP_CLOSE_TIMER));
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_EVENT_TIMER));
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_EVENT_START_TIMER));
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_EVENT_ANNOUNCE_TIMER));
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_LOCK_RELOCATE_TIMER));
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_LOCK_ALLIANCE_TIMER));
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_QUERY_DELAY_TIMER));
		}

		public override void Dispose()
		{
			// The lock timers are outside ClearTimers, so they survive event-time updates. They
			// are released only here and when a new lock duration replaces them.
			this.SafeUnRegisterProcess(ref mRelocateLockTimer);
			this.SafeUnRegisterProcess(ref mLockAllianceTimer);

			ClearTimers();

			// The PeakPlay activity is removed only while both the controller and PeakPlay are
			// alive. Otherwise the delete call is skipped.
			if (Disposable.IsAlive(Controller))
			{
				PeakPlayController peakPlayController = Controller.PeakPlay;

				if (Disposable.IsAlive(peakPlayController))
				{
					peakPlayController.DeleteActivityForTimedEncounter(this);
				}
			}

			base.Dispose();
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);

			if (name == "schId" || name == "catId")
			{
				// The id is rebuilt whenever either part is set. For example, CategoryId "x" with
				// SchedulerId 12 gives "x-12". If catId arrives before schId, the id is built with
				// -1 and replaced when schId is set.
				mActivityId = StringUtil.EmptyStringBuilder.Append(CategoryId).Append('-').Append(SchedulerId).ToString();
			}
		}

		#region Main process dispatch code.

		public override bool DispatchEvent(string[] tokens)
		{
			// A null token array is logged and reported as handled, so the base class never sees
			// it.
			if(tokens == null)
			{
				log.Remote("ERROR.TimedEncounter.DispatchEvent", "DispatchEvent failed: tokens is null.");
				return true;
			}

            // Callers must supply at least three tokens. The cases below read further indices, up
            // to tokens[8] for event times.
            string eventName = tokens[2];
            
			switch (eventName)
			{
				case EVENT_LOCK_RELOCATE_TIMER:
				{
					float time = 0;
					// The invariant culture makes "1.5" parse the same on every device locale. On
					// failure the event is still reported as handled and the running lock timer is
					// left untouched.
					if (float.TryParse(tokens[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out time))
					{
						ResponseOnLockRelocateTimer(time);
					}
					else
					{
						log.Error("DispatchEvent Lock relocate timer parse failed: ", tokens[3]);
						log.Remote("ERROR.TimedEncounter.DispatchEvent", "DispatchEvent Lock relocate timer parse failed.");
					}
					return true;
				}
					
				case EVENT_LOCK_ALLIANCE_TIMER:
				{
					float time = 0;
					if (float.TryParse(tokens[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out time))
					{
						ResponseOnLockAllianceTimer(time);
					}
					else
					{
						log.Error("DispatchEvent Lock alliance timer parse failed: ", tokens[3]);
						log.Remote("ERROR.TimedEncounter.DispatchEvent", "DispatchEvent Lock alliance timer parse failed.");
					}
					return true;
				}

				// Token layout: [3] start, [5] event, [6] shop close, [7] announce, [8]
				// notification display; tokens[4] is not read. The first failed parse returns
				// before ClearTimers, so the previous timers keep running.
				case EVENT_PRIZE_EVENT_TIMES:
				{
					float shopCloseTimer = 0;
					float eventTimer = 0;
					float eventStartTimer = 0;
					float announceTimer = 0;
					float notifTimer = 0;

					if (!float.TryParse(tokens[6], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out shopCloseTimer))
					{
						log.Error("Dispatch Prize Event Timers -> shop close timer parse failed: ", tokens[6]);
						log.Remote("ERROR.TimedEncounter.DispatchEvent", "Dispatch Prize Event Timers -> shop close timer parse failed.");
						return true;
					}
					if (!float.TryParse(tokens[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out eventTimer))
					{
						log.Error("Dispatch Prize Event Timers -> event timer parse failed: ", tokens[5]);
						log.Remote("ERROR.TimedEncounter.DispatchEvent", "Dispatch Prize Event Timers -> event timer parse failed.");
						return true;
					}
					if (!float.TryParse(tokens[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out eventStartTimer))
					{
						log.Error("Dispatch Prize Event Timers -> event start timer parse failed: ", tokens[3]);
						log.Remote("ERROR.TimedEncounter.DispatchEvent", "Dispatch Prize Event Timers -> event start timer parse failed.");
						return true;
					}
					if (!float.TryParse(tokens[7], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out announceTimer))
					{
						log.Error("Dispatch Prize Event Timers -> announce timer parse failed: ", tokens[7]);
						log.Remote("ERROR.TimedEncounter.DispatchEvent", "Dispatch Prize Event Timers -> announce timer parse failed.");
						return true;
					}
					if (!float.TryParse(tokens[8], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out notifTimer))
					{
						log.Error("Dispatch Prize Event Timers -> notif display timer parse failed: ", tokens[8]);
						log.Remote("ERROR.TimedEncounter.DispatchEvent", "Dispatch Prize Event Timers -> notif display timer parse failed.");
						return true;
					}

					ResponseOnEventTimes(shopCloseTimer, eventTimer, eventStartTimer, announceTimer, notifTimer);
					return true;
				}
				
				case EVENT_FORCE_DELETE:
					{
						log.Info("Timed encounter being forcefully disposed by base server");
						// Dispose runs before listeners are told, so they already see the
						// encounter as disposed.
						Dispose();
						if(OnForceDisposed != null)
						{
							OnForceDisposed.Invoke();
						}
						return true;
					}
					
				case EVENT_HAVE_ALL:
					{
						ResponseOnEventReady();
						return true;
					}
			}
			
			// Unrecognised event names fall through to the base controller.
			return base.DispatchEvent(tokens);
		}

		#endregion
		
		#region Event handlers

		private void ResponseOnLockRelocateTimer(float time)
		{
			// A new lock duration restarts the timer. A duration of 0 or less completes at once
			// and sets the lock flag to 1.
			this.SafeUnRegisterProcess(ref mRelocateLockTimer);

			mRelocateLockTimer = StartTimer(time, CurrentContext.Get(CONTEXT_LOCK_RELOCATE_TIMER),
				Call.Make(OnLockRelocateTimerComplete));
		}

		private void ResponseOnLockAllianceTimer(float time)
		{
			this.SafeUnRegisterProcess(ref mLockAllianceTimer);

			mLockAllianceTimer = StartTimer(time, CurrentContext.Get(CONTEXT_LOCK_ALLIANCE_TIMER),
				Call.Make(OnLockAllianceTimerComplete));
		}

		#region Timers

		private void ResponseOnEventTimes(float shopCloseTimer, float eventTimer, float eventStartTimer, float announceTimer, float notifDisplayTimer)
		{
			// Chances are that is possible that these timers are already set, and we're just getting updates on them, so clear them
			ClearTimers();

			log.Info("Start event timers: shopCloseTimer[",shopCloseTimer,"] eventTimer[",eventTimer,"] eventStartTimer[",eventStartTimer,"] notifDisplayTimer[",notifDisplayTimer,"]");

			if (CurrentContext == null)
			{
				log.Warn ("Trying to Get from a null CurrentContext");
				OnEventTimesUpdated();
				return;
			}
		
			// The shop timer goes first. If its time is not positive, OnCompleteShopCountdown runs
			// synchronously and disposes the encounter. The ShopClosed check then returns before
			// any other timer starts and before OnEventTimesUpdated runs.
			mShopCloseTimer = StartTimer(shopCloseTimer, CurrentContext.Get(CONTEXT_SHOP_CLOSE_TIMER),
				Call.Make(OnCompleteShopCountdown));

			if (ShopClosed)
			{
				return;
			}

			// playSound is false only for a time of exactly 0, so an already-expired countdown
			// completes silently; a negative time also completes at once but with sound. When
			// several times are zero, the callbacks fire in this order: completed, started,
			// announced, notification.
			mEventTimer = StartTimer(eventTimer, CurrentContext.Get(CONTEXT_EVENT_TIMER),
				Call.Make((bool playSound) => OnCompleteEventCountdown(playSound), eventTimer != 0));

			mEventStartTimer = StartTimer(eventStartTimer, CurrentContext.Get(CONTEXT_EVENT_START_TIMER),
				Call.Make((bool playSound) => OnCompleteEventStartCountdown(playSound), eventStartTimer != 0));
			
			mEventAnnounceTimer = StartTimer(announceTimer, CurrentContext.Get(CONTEXT_EVENT_ANNOUNCE_TIMER), 
				Call.Make((bool playSound) => OnCompleteEventAnnounceTimer(playSound), announceTimer != 0));

			mEventNotificationDisplayTimer = StartTimer(notifDisplayTimer, Call.Make((bool playSound) => OnNotificationDisplayTimerComplete(playSound), notifDisplayTimer != 0));

			// For example, a start in 3600 and a notification in 600 store an offset of 3000. A
			// notification later than the start clamps the offset to 0.
			CurrentContext[CONTEXT_NOTIF_OFFSET] = Math.Max(0, eventStartTimer - notifDisplayTimer);

			// Only a positive "finalQueryDelay" starts the delay timer. It starts together with
			// the other timers and always completes with playSound true.
			float queryDelay = CurrentContext.GetValueOrElse("finalQueryDelay", 0f);

			if (queryDelay > 0)
			{
				mHasQueryDelay = true;
				mEventQueryDelayTimer = StartTimer(queryDelay, CurrentContext.Get(CONTEXT_QUERY_DELAY_TIMER),
					Call.Make((bool playSound) => OnQueryDelayTimerComplete(playSound), true));
			}

			// Forwarded to PeakPlay only once the encounter is ready.
			OnEventTimesUpdated();
		}

		protected virtual void ResponseOnEventReady()
		{
			// If any of these is missing, the method returns early and mIsReady stays false, so
			// timer updates are never forwarded.
			if (Disposable.IsNullOrDisposed(Controller) || Disposable.IsNullOrDisposed(Controller.PeakPlay) || CurrentContext == null)
			{
				log.Error ("ResponseOnEventReady called, but Controller, PeakPlay or CurrentContext is null or disposed");
				return;
			}

			// The default theme string is used when the context has no "rawActTheme".
			Controller.PeakPlay.CreateActivityForTimedEncounter(this, CurrentContext.GetValueOrElse("rawActTheme", "ACTIVITY_THEME_CIVIL_WAR_DEFAULT"));
			Controller.PeakPlay.UpdateUnreadContext();
			// Set only after the activity exists, so OnEventTimesUpdated never reaches PeakPlay
			// before it has the activity.
			mIsReady = true;
		}
		#endregion
		#endregion
		#region Timers

		/// <summary>
		/// Clears every event timer but not the two lock timers.
		/// </summary>
		private void ClearTimers()
		{
			this.SafeUnRegisterProcess(ref mShopCloseTimer);
			this.SafeUnRegisterProcess(ref mEventTimer);
			this.SafeUnRegisterProcess(ref mEventStartTimer);
			this.SafeUnRegisterProcess(ref mEventAnnounceTimer);

			this.SafeUnRegisterProcess(ref mEventNotificationDisplayTimer);

			this.SafeUnRegisterProcess(ref mEventQueryDelayTimer);
		}

		/// <summary>
		/// A time of 0 or less runs onComplete synchronously and returns null. The callback has
		/// already nulled the caller's field, so assigning the null result keeps the field null.
		/// </summary>
		private ScheduledCall StartTimer(float time, Call onComplete)
		{
			if(time <= 0)
			{
				if(onComplete != null)
				{
					onComplete.Process();
				}
				return null;
			}
			
			ScheduledCall timer = new ScheduledCall(onComplete, time);
			Scheduler.Inst.Register(timer);
			return timer;
		}

		/// <summary>
		/// Besides the same immediate completion, a non-positive time also resets the context's
		/// progress data.
		/// </summary>
		private ProgressProcess StartTimer(float time, Lib.Engine.GameData.Context context, Call onComplete)
		{
			if(time <= 0)
			{
				ProgressProcess.WriteDefaultData(context);
				if(onComplete != null)
				{
					onComplete.Process();
				}
				return null;
			}

			ProgressProcess timer = new ProgressProcess();
			timer.Init(onComplete, time, 0f, context);
			Scheduler.Inst.Register(timer);
			return timer;
		}

		protected virtual void OnEventTimesUpdated()
		{
			if (IsReady)
			{
				Controller.PeakPlay.OnTimedEncounterTimersChanged(this);
			}
		}

		/// <summary>
		/// Closing the shop ends the encounter: listeners and the controller are told first, then
		/// Dispose clears the remaining timers and removes the PeakPlay activity.
		/// </summary>
		private void OnCompleteShopCountdown()
		{
			mShopCloseTimer = null;
			
			if(OnShopClosed != null)
			{
				OnShopClosed(this, true);
			}
			Controller.TriggerEventShopClosed(this, true);
			
			Dispose();
		}

		protected virtual void OnCompleteEventCountdown(bool playSound)
		{
			mEventTimer = null;

			// When the event ends, both lock flags return to 0, undoing what the lock timers set.
			CurrentContext[CONTEXT_LOCK_RELOCATE] = 0;
			CurrentContext[CONTEXT_LOCK_ALLIANCE] = 0;
			
			if(OnEventCompleted != null)
			{
				OnEventCompleted(this, playSound);
			}
			Controller.TriggerEventCompleted(this, playSound);
		}

		protected virtual void OnCompleteEventStartCountdown(bool playSound)
		{
			mEventStartTimer = null;
			if(OnEventStarted != null)
			{
				OnEventStarted(this, playSound);
			}
			Controller.TriggerEventStarted(this, playSound);
		}

		protected virtual void OnCompleteEventAnnounceTimer(bool playSound)
		{
			mEventAnnounceTimer = null;
			if(OnEventAnnounced != null)
			{
				OnEventAnnounced(this, playSound);
			}
		}			

		private void OnNotificationDisplayTimerComplete(bool playSound)
		{
			mEventNotificationDisplayTimer = null;
			if(OnNotificationDisplay != null)
			{
				OnNotificationDisplay(this, playSound);
			}
		}

		private void OnLockRelocateTimerComplete()
		{
			mRelocateLockTimer = null;
			// The lock flag turns to 1 only when the lock countdown runs out.
			CurrentContext[CONTEXT_LOCK_RELOCATE] = 1;
		}

		private void OnLockAllianceTimerComplete()
		{
			mLockAllianceTimer = null;
			CurrentContext[CONTEXT_LOCK_ALLIANCE] = 1;
		}

		/// <summary>
		/// Clearing mHasQueryDelay here is what lets IsQueryDelayComplete turn true once the event
		/// countdown has also finished.
		/// </summary>
		protected virtual void OnQueryDelayTimerComplete(bool playSound)
		{
			mEventQueryDelayTimer = null;
			mHasQueryDelay = false;
			if(OnQueryDelayTimer != null)
			{
				OnQueryDelayTimer(this, playSound);
			}
		}
		#endregion
		#region Read

		public void MarkRead()
		{
			// Comms.ReadAll is sent only on the change from unread to read; repeated calls do
			// nothing.
			if (CurrentContext.GetValueOrElse(CONTEXT_READ, 0) == 0)
			{
				CurrentContext[CONTEXT_READ] = 1;
				Comms.ReadAll(Id);
			}
		}

		#endregion
		#region Info

		public override void GetInfo(StringBuilder stringBuilder)
		{
			base.GetInfo(stringBuilder);
			
			//Info values
			if(mEventAnnounceTimer != null)
			{
				stringBuilder.Append("\tAnnounce : ").Append(mEventAnnounceTimer.Remaining).Append("\n");
			}
			if(mEventStartTimer != null)
			{
				stringBuilder.Append("\tEventStart : ").Append(mEventStartTimer.Remaining).Append("\n");
			}
			if(mEventTimer != null)
			{
				stringBuilder.Append("\tEvent : ").Append(mEventTimer.Remaining).Append("\n");
			}
			if(mShopCloseTimer != null)
			{
				stringBuilder.Append("\tShopClosed : ").Append(mShopCloseTimer.Remaining).Append("\n");
			}
		}
		#endregion
	}
}
