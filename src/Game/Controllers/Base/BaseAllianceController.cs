/*
 * Tracks the player's alliance state in this object's context and turns server event codes into
 * failure popups and events. Init seeds the context with defaults. Property changes then keep it
 * current: a new alliance id clears the "current" subtree and, for a real alliance, points it at
 * the alliance instance path. A new join time restarts a leave countdown. The countdown is held in
 * mLeaveTimer, which the completion callback, ClearTimers and Dispose all release.
 */
using Lib.Core.Logging;

namespace Game.Controllers.Base
{
    public class BaseAllianceController : BaseObjectController
    {
        /// <summary>
        /// "0" means no alliance: Init seeds the context with it, and a property set to it leaves
        /// "current" cleared.
        /// </summary>
        public const string INVALID_ALLIANCE_ID = "0";
        public const string INVALID_ALLIANCE_TAG = "0";
        private const string ALLIANCE_ID_CONTEXT_KEY = "allianceId";
        /// <summary>
        /// Name of the property whose value is the join time, in milliseconds, as a string; setting
        /// it restarts the leave countdown.
        /// </summary>
        private const string JOIN_TYPE_CONTEXT_KEY = "joinTime";
        /// <summary>
        /// Sub-context passed to the progress process so that the leave countdown's progress can be
        /// read there.
        /// </summary>
        public const string CONTEXT_LEAVE_TIME = "leaveTimer";
        private const string CONTEXT_MEMBERS = "current.info.members";

        /// <summary>
        /// The running leave countdown, or null once it has finished.
        /// </summary>
        private Lib.Engine.Event.ProgressProcess mLeaveTimer;

        /// <summary>
        /// Receives the new id, which is INVALID_ALLIANCE_ID when the player has left or has no
        /// alliance.
        /// </summary>
        public event System.Action<string> OnAllianceSet;
        public event System.Action OnFailedCreate;
        public event System.Action OnFailedJoin;
        public event System.Action OnFailedLeave;
        public event System.Action OnFailedKick;
        public event System.Action OnFailedEditName;

        /// <summary>
        /// Gives readers of the context a clear busy flag, no alliance and zero members before any
        /// property is set.
        /// </summary>
        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
            CurrentContext["busy"] = 0;
            CurrentContext[ALLIANCE_ID_CONTEXT_KEY] = INVALID_ALLIANCE_ID;
            CurrentContext[CONTEXT_MEMBERS] = 0;
        }

        public override void Dispose()
		{
			SafeUnRegisterProcess(ref mLeaveTimer);
            base.Dispose();
		}

		void ClearTimers()
        {
            SafeUnRegisterProcess(ref mLeaveTimer);
        }

        /// <summary>
        /// Registers a progress process with the scheduler that calls onComplete after the given
        /// time, in seconds as the leave countdown passes it; the caller keeps the returned handle
        /// so it can unregister it.
        /// </summary>
        Lib.Engine.Event.ProgressProcess StartTimer(float time, Lib.Engine.GameData.Context context, Lib.Core.Process.Call onComplete)
        {
            Lib.Engine.Event.ProgressProcess process = new Lib.Engine.Event.ProgressProcess();
            process.Init(onComplete, time, 0.0f, context);
            Lib.Core.Utils.Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(process);
            return process;
        }
		
		/// <summary>
		/// tokens[2] holds the event code. The codes listed here return true; any other code
		/// returns false and is not passed to the base class.
		/// </summary>
		public override bool DispatchEvent(string[] tokens)
		{
			switch(tokens[2])
            {
                // A tokens[3] of "0" means the name change was refused; any other value shows
                // nothing.
                case "an":
                    // validate that the change went through
                    if(tokens[3] == "0")
                    {
                        //notify the user
                        Lib.Core.Utils.Singleton<global::Game.UIControllers.GameEventManager>.Inst.AddErrorPopupDialog(
                                    //button
                                    "ALLI_NAME_CHANGE_FAILED",
                                    //title
                                    "[/s.dialog_atkv_title]",
                                    //message    
                                    "[/s.alliance_name_unavailable]",
                                    //buttons
                                    GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red),
                                    //close call
                                    null);
                    }
                    return true;
                // Both "crf" and "fca" raise OnFailedCreate and then clear busy, so listeners
                // still see busy set; they differ only in message and button colour.
                case "crf":
                    if (this.OnFailedCreate != null)
                        this.OnFailedCreate();
                    CurrentContext["busy"] = 0;

                    //notify the user
                    Lib.Core.Utils.Singleton<global::Game.UIControllers.GameEventManager>.Inst.AddErrorPopupDialog(
                                //button
                                "ALLI_CREATE_FAILED",
                                //title
                                "[/s.dialog_atkv_title]",
                                //message
                                "[/s.alliance_create_failed]",
                                //buttons
                                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red),
                                //close call
                                null);
                    return true;
                // Only shows a popup: it neither raises OnFailedJoin nor clears busy.
                case "jf":
                    //notify the user
                    Lib.Core.Utils.Singleton<global::Game.UIControllers.GameEventManager>.Inst.AddErrorPopupDialog(
                                //button
                                "ALLI_JOIN_FAILED",
                                //title
                                "[/s.dialog_atkv_title]",
                                //message
                                "[/s.alliance_join_fail]",
                                //buttons
                                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red),
                                //close call
                                null);
                    return true;
                // Uses the plain popup rather than the error popup, with a blue button.
                case "jr":
                    //notify the user
                    Lib.Core.Utils.Singleton<global::Game.UIControllers.GameEventManager>.Inst.AddPopupDialog(
                                //button
                                "ALLI_REQ_INVITE",
                                //title
                                "[/s.dialog_atkv_title]",
                                //message
                                "[/s.alliance_private_request]",
                                //buttons
                                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                                //close call
                                null,
                                //destroy on tap outside
                                true);
                    return true;
                case "fca":
                    if (this.OnFailedCreate != null)
                        this.OnFailedCreate();
                    CurrentContext["busy"] = 0;

                    //notify the user
                    Lib.Core.Utils.Singleton<global::Game.UIControllers.GameEventManager>.Inst.AddErrorPopupDialog(
                                //button
                                "ALLI_FAIL_CREATE",
                                //title
                                "[/s.dialog_atkv_title]",
                                //message
                                "[/s.alliance_locked_civil_war]",
                                //buttons
                                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                                //close call
                                null);
                    return true;
                // Raises OnFailedJoin but leaves busy as it was.
                case "fja":
                    if (this.OnFailedJoin != null)
                        this.OnFailedJoin();

                    //notify the user
                    Lib.Core.Utils.Singleton<global::Game.UIControllers.GameEventManager>.Inst.AddErrorPopupDialog(
                                //button
                                "ALLI_FAIL_JOIN",
                                //title
                                "[/s.dialog_atkv_title]",
                                //message
                                "[/s.alliance_locked_civil_war]",
                                //buttons
                                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                                //close call
                                null);
                    return true;

                // Listeners run before busy is cleared, as in the create failure cases.
                case "fla":
                    if (this.OnFailedLeave != null)
                        this.OnFailedLeave();

                    CurrentContext["busy"] = 0;

                    //notify the user
                    Lib.Core.Utils.Singleton<global::Game.UIControllers.GameEventManager>.Inst.AddErrorPopupDialog(
                                //button
                                "ALLI_FAIL_LEAVE",
                                //title
                                "[/s.dialog_atkv_title]",
                                //message
                                "[/s.alliance_locked_civil_war]",
                                //buttons
                                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                                //close call
                                null);
                    return true;
                // Raises OnFailedKick with a popup; busy is not touched.
                case "fka":
                    if (this.OnFailedKick != null)
                        this.OnFailedKick();

                    //notify the user
                    Lib.Core.Utils.Singleton<global::Game.UIControllers.GameEventManager>.Inst.AddErrorPopupDialog(
                                //button
                                "ALLI_FAIL_KICK",
                                //title
                                "[/s.dialog_atkv_title]",
                                //message
                                "[/s.alliance_locked_civil_war]",
                                //buttons
                                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                                //close call
                                null);
                    return true;
                // Unlike the other failures, busy is cleared before the event, so OnFailedEditName
                // listeners already see 0; no popup is shown.
                case "anpf":
                    CurrentContext["busy"] = 0;

                    if (this.OnFailedEditName != null)
                        this.OnFailedEditName();
                    return true;
            }
            return false;
        }

		
		/// <summary>
		/// The base class runs first, then two property names get extra handling here.
		/// </summary>
		public override void OnBasePropertySet(string name, object value)
		{
            base.OnBasePropertySet(name, value);

            switch (name)
            {
				case ALLIANCE_ID_CONTEXT_KEY:
					// The value must be a string, or the cast throws.
					string allianceId = (string)value;

					//clear the current data
					this.CurrentContext.ClearData("current");

                    // For a real alliance, "current" becomes a string made of ">/" followed by the
                    // alliance instance path; for "0" it stays cleared.
                    if(allianceId != INVALID_ALLIANCE_ID)
                    {
                        //simplify the path so objects can find it
                        var builder = Lib.Core.Utils.StringUtil.EmptyStringBuilder;
                        builder.Append(">/").Append(AllianceController.INSTANCE_CONTEXT_PATH);
                        this.CurrentContext["current"] = builder.ToString();
                    }						

					//notify the event
					if(OnAllianceSet != null)
					{
						// Raised after the context update, so handlers see the new "current"
						// value.
						OnAllianceSet(allianceId);
                    }
					break;
                case JOIN_TYPE_CONTEXT_KEY:
                    // Any earlier countdown stops first, so a repeated join time never leaves two
                    // timers running.
                    ClearTimers();
                    string leaveTime;
                    // If this config value is missing, no countdown starts.
                    if(Lib.Engine.GameData.Context.Root.TryGetValue("objects.BaseAlliance.joinDurationMin", out leaveTime))
                    {
                        // A value that is not a string gives null, which Convert.ToInt64 turns
                        // into 0, and a join time of 0 skips the timer below.
                        long joinTime =  System.Convert.ToInt64(value as string);
                        long currentTime = Lib.Core.Utils.OSTime.GetUTCTimeMilli();
                        // Milliseconds elapsed since joining.
                        long diff = currentTime - joinTime;
                        // The config value is in minutes and is converted to milliseconds; e.g. 1
                        // gives 60000 ms.
                        long leaveSpan = System.Convert.ToInt64(leaveTime) * 60 * 1000;

                        // A countdown starts only when the config is nonzero, the join time is
                        // known and the window has not passed. For example, a config of 60 gives
                        // 3,600,000 ms; joined 600,000 ms ago, that leaves 3,000,000 ms, so the
                        // timer runs for 3000 s.
                        if(leaveSpan != 0 && joinTime != 0 && leaveSpan > diff)
                        {
                            // Integer division drops the part under a second.
                            mLeaveTimer = StartTimer((leaveSpan - diff)/1000, this.CurrentContext.Get(CONTEXT_LEAVE_TIME), Lib.Core.Process.Call.Make(OnCompleteLeaveCountdown) );
                        }
                    }
                    break;
			}
		}

        /// <summary>
        /// The countdown has finished, so the handle is dropped and a later ClearTimers has nothing
        /// to unregister.
        /// </summary>
        void OnCompleteLeaveCountdown()
        {
            mLeaveTimer = null;
        }
    }
}
