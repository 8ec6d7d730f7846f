using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.UIControllers;
using Lib.Core.Utils;
using Game.Entity;
using Game.Utils;

namespace Game.Controllers.Base
{
	/// <summary>
	/// Client view of announced server maintenance. State is derived only from which timers are
	/// still running, so it can be rebuilt whenever a time update arrives or a timer ends.
	/// </summary>
	public sealed class MaintenanceAnnouncerController : BaseObjectController
	{
		#region Constants


		private const string CONTEXT_NOTIF_THEME = "notifThemeData";
		private const string CONTEXT_POPUP_THEME_ANNOUNCE = "announcePopupThemeData";
		private const string CONTEXT_POPUP_THEME_COMBAT = "combatPopupThemeData";
		private const string CONTEXT_ANNOUNCE_SHOWN = "announceShown";
		private const string CONTEXT_COMBAT_SHOWN = "combatShown";
		private const string CONTEXT_ACTIVE = "active";
		private const string CONTEXT_DURATION = "duration";
		private const string CONTEXT_ANNOUNCE_TIMER = "announceTimer";
		private const string CONTEXT_COMBAT_TIMER = "combatTimer";
		private const string CONTEXT_DISCONNECT_TIMER = "disconnectTimer";
		private const string CONTEXT_STATE = "state";
		private const string CONTEXT_DISCONNECT = "disconnect";

		// Matches server
		private const string EVENT_MAINTENANCE_TIMES = "mt";


		#endregion

		// is the notif theme set, lets cache these since i use them a couple of times
		private bool mAnnounceThemeSet;
		private bool mCombatThemeSet;

		// current state
		private State mCurrentState = State.Disabled;

		// Timing process objects
		private ProgressProcess mAnnounceProgress;
		private ProgressProcess mCombatProcess;
		private ProgressProcess mDisconnectProcess;

		/// <summary>
		/// Declared in escalating order; IsAnnounced relies on that order with a greater-than
		/// comparison, so new values must be inserted in sequence.
		/// </summary>
		public enum State
		{
			Disabled,       // not announced
			PendingAnnounce, // not announced, but user can see a notification
			Announced,       // announcement shown, new battles not allowed, old battles allowed
			CombatDisabled,  // all combat disabled, server bounces all session requests
		}

		private static Logger log = Log.GetLoggerForClass(typeof (MaintenanceAnnouncerController));

		#region Context Wrappers

		/// <summary>
		/// Both wrappers fall back to zero when the server has not written the value, so an unset
		/// context reads as inactive with no duration.
		/// </summary>
		public float Duration { get { return CurrentContext.GetValueOrElse(CONTEXT_DURATION, 0.0F); } }
		public bool IsActive { get { return CurrentContext.GetValueOrElse(CONTEXT_ACTIVE, 0) == 1; } }

		public bool CanShowAnnouncePopup
		{
			// A popup only shows once a theme was configured and the user has not already
			// dismissed it; ClearAnnouncePopup sets the shown flag to 1.
			get { return mAnnounceThemeSet && CurrentContext.GetValueOrElse(CONTEXT_ANNOUNCE_SHOWN, 0) != 1; }
		}

		public bool CanShowCombatPopup
		{
			get { return mCombatThemeSet && CurrentContext.GetValueOrElse(CONTEXT_COMBAT_SHOWN, 0) != 1; }
		}

		public bool AnnounceThemeSet
		{
			get { return mAnnounceThemeSet; }
		}

		public bool CombatThemeSet
		{
			get { return mCombatThemeSet; }
		}

		public bool IsAnnounced
		{
			get { return CurrentState > State.PendingAnnounce; }
		}

		public State CurrentState
		{
			get { return mCurrentState; }
			private set
			{
				// Early return keeps the change event from firing when UpdateState recomputes the
				// same state, which it does on every timer completion.
				if (mCurrentState == value)
				{
					return;
				}
				
				log.Info("Changing state from ", mCurrentState, " to ", value);

				mCurrentState = value;
				// The context holds the enum name as text, so UI bindings see the readable state
				// name rather than a number.
				CurrentContext[CONTEXT_STATE] = value.ToString();
				Controller.TriggerMaintenanceAnnoucementChanged(this);
			}
		}

		#endregion

		#region BaseController Interaction

		/// <summary>
		/// Write the initial state and the default data for the various timers
		/// </summary>
		/// <param name="controller"></param>
		/// <param name="context"></param>
		/// <param name="isPlacement"></param>
		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);

			// revert this back to enum value
			CurrentContext[CONTEXT_STATE] = this.mCurrentState.ToString();

			// write default data for the progress displays
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_ANNOUNCE_TIMER));
			// Default data is written for all three timers so the progress displays have values
			// before any maintenance times arrive.
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_COMBAT_TIMER));
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_DISCONNECT_TIMER));
		}

		public override void Dispose()
		{
			// Timers are unregistered before base disposal so no scheduler callback runs against a
			// disposed controller.
			ClearTimers();
			base.Dispose();
		}

		public override bool DispatchEvent(string[] tokens)
		{
			switch (tokens[2])
			{
				case EVENT_MAINTENANCE_TIMES:
					// Expects tokens 3 to 5 as announce, combat and disconnect seconds remaining;
					// a missing or non-numeric token throws here.
					ResponseOnTimes(float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[5], System.Globalization.CultureInfo.InvariantCulture));
					return true;
				default:
					return base.DispatchEvent(tokens);
			}
		}

		/// <summary>
		/// After the core stuff just update the welcome and combat theme contexts.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="value"></param>
		public override void OnBasePropertySet(string name, object value)
		{
			switch (name)
			{
				case "notifTheme":
					// An empty or null notif theme is not special-cased, unlike the popup themes,
					// so a default redirect path is always supplied.
					GameContextUtils.CreateRedirect(value.ToString(), "/themes.maint.notif", CurrentContext, CONTEXT_NOTIF_THEME,
													">!/themes.maint.notif.MAINT_NOTIF_THEME_DEFAULT", true);
					break;

				case "announcePopupTheme":
					// is it set
					string announcePopupValue = value as string;
					// An empty theme name marks the popup as unavailable, which also makes
					// CanShowAnnouncePopup false.
					if (string.IsNullOrEmpty(announcePopupValue))
					{
						mAnnounceThemeSet = false;
					}
					else
					{
						mAnnounceThemeSet = true;
						GameContextUtils.CreateRedirect(value.ToString(), "/themes.maint.popup", CurrentContext, CONTEXT_POPUP_THEME_ANNOUNCE,
														">!/themes.maint.popup.MAINT_POPUP_THEME_MAINT_ANNOUNCE", true);
					}
					break;

				case "combatPopupTheme":
					// is it set
					string combatPopupValue = value as string;
					if (string.IsNullOrEmpty(combatPopupValue))
					{
						mCombatThemeSet = false;
					}
					else
					{
						mCombatThemeSet = true;
						GameContextUtils.CreateRedirect(value.ToString(), "/themes.maint.popup", CurrentContext, CONTEXT_POPUP_THEME_COMBAT,
														">!/themes.maint.popup.MAINT_POPUP_THEME_MAINT_COMBAT", true);
					}
					break;

				case CONTEXT_ACTIVE:
					// Unboxes directly to int, so the value must arrive as a boxed int; any value
					// other than 1 stops all timers and drops to Disabled.
					if ((int) value != 1)
					{
						this.ClearTimers();
						this.UpdateState();
					}
					break;
			}

			base.OnBasePropertySet(name, value);
		}

		#endregion

		#region Maintenance State Changes

		/// <summary>
		/// A new time update has come through
		/// </summary>
		private void ResponseOnTimes(float announceTime, float combatTime, float disconnectTime)
		{
			// Once the disconnect time has passed, old timers are deliberately left running and
			// the state is not touched.
			if (disconnectTime <= 0.0f)
			{
				log.Warn("Maintainence has entered disconnect period, not display notification as we should be disconnected soon");

				// dont want to do anything, if the server is shutting down then we need
				// to leave the user in whatever state they are in.
				return;
			}

			// now set up timers
			this.ClearTimers();

			// A time of zero or less creates no timer, so that phase counts as already over. For
			// example, announce 0, combat 120 and disconnect 300 lands directly in Announced.
			this.SetupOptionalTimer(ref this.mAnnounceProgress, CONTEXT_ANNOUNCE_TIMER, announceTime, Call.Make(this.ResponseOnAnnounceProcessCompleted));
			this.SetupOptionalTimer(ref this.mCombatProcess, CONTEXT_COMBAT_TIMER, combatTime, Call.Make(this.ResponseOnCombatTimerCompleted));
			this.SetupOptionalTimer(ref this.mDisconnectProcess, CONTEXT_DISCONNECT_TIMER, disconnectTime, Call.Make(this.ResponseOnDisconnectTimerCompleted));

			// we dont actually know what state we are in, as things might of finished in the bg
			UpdateState();
		}

		/// <summary>
		/// Setup a timer...
		/// </summary>
		/// <param name="process"></param>
		/// <param name="time"></param>
		/// <param name="callback"></param>
		private void SetupOptionalTimer(ref ProgressProcess process, string context, float time, Call callback)
		{
			// When time is not positive the ref field stays as ClearTimers left it, null, and
			// UpdateState reads that as finished.
			if (time > 0.0f)
			{
				process = new ProgressProcess();
				process.Init(callback, time, 0.0f, this.CurrentContext.Get(context));
				Singleton<Scheduler>.Inst.Register(process);
			}
		}

		private void ResponseOnAnnounceProcessCompleted()
		{
			// The field is nulled before UpdateState so the finished timer no longer counts toward
			// the earlier state.
			this.mAnnounceProgress = null;
			this.UpdateState();
		}

		private void ResponseOnCombatTimerCompleted()
		{
			this.mCombatProcess = null;
			this.UpdateState();
		}

		private void ResponseOnDisconnectTimerCompleted()
		{
			this.mDisconnectProcess = null;

			// Reaching the disconnect time only drops the connection when the context disconnect
			// flag is 1; otherwise the client stays connected.
			if (CurrentContext.GetValueOrElse(CONTEXT_DISCONNECT, 0) == 1)
			{
				log.Info("Maintenance completed, requesting shutdown");
				Game.Inst.OnCommsDisconnection("MaintenanceAnnouncerController: Disconnection Timer Completed", "dc");
			}
			else
			{
				log.Info("Maintenance completed, not disconnecting users");
			}
		}

		/// <summary>
		/// If the current user wants to clear the popup data..
		/// </summary>
		public void ClearAnnouncePopup()
		{
			CurrentContext[CONTEXT_ANNOUNCE_SHOWN] = 1;
			// The dismissal is also reported to the server so it is remembered beyond this client
			// context.
			Comms.MarkRead(Id, "announce");
		}

		/// <summary>
		/// If the current user wants to clear the popup data..
		/// </summary>
		public void ClearCombatPopup()
		{
			CurrentContext[CONTEXT_COMBAT_SHOWN] = 1;
			Comms.MarkRead(Id, "combat");
		}

		/// <summary>
		/// Cancel all of the timers
		/// </summary>
		private void ClearTimers()
		{
			SafeUnRegisterProcess(ref this.mAnnounceProgress);
			SafeUnRegisterProcess(ref this.mCombatProcess);
			SafeUnRegisterProcess(ref this.mDisconnectProcess);
		}

		/// <summary>
		/// our state may of changed...
		/// </summary>
		private void UpdateState()
		{
			// Checks run from the earliest phase: a running announce timer wins over a running
			// combat timer, and no timers while active means combat is disabled.
			if (!this.IsActive)
			{
				CurrentState = State.Disabled;
			}
			else if (this.mAnnounceProgress != null)
			{
				CurrentState = State.PendingAnnounce;
			}
			else if (this.mCombatProcess != null)
			{
				CurrentState = State.Announced;
			}
			else
			{
				CurrentState = State.CombatDisabled;
			}
		}

		#endregion
	}
}
