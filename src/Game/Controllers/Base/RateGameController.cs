/*
 * Schedules a one-time rate-game prompt from incoming event tokens. DispatchEvent handles the
 * "rgp" token at index 2. It reads a delay and a response code and keeps one scheduler timer per
 * response code in mActiveTimers. When a timer fires, or when the delay is zero or less,
 * TriggerDisplayEvent raises OnTriggerRateGame. It then sets mHasTriggered and drops every timer,
 * and after that all events go straight to the base handler. MarkEventRead and MarkComplete pass
 * the response code or the controller Id to Comms, but only while the controller is not disposed.
 */
namespace Game.Controllers.Base
{
    using System.Collections.Generic;
    using Lib;
    using Lib.Core;
    using Lib.Core.Logging;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Event;
    using Lib.Engine.GameData;
    using global::Game.Controllers.Interfaces;

    public class RateGameController : BaseObjectController
    {
        public delegate void TriggerRateGameDialogDelegate(string responseCode);

        private const string EVENT_START_TIMER = "rgp";
        private static Logger log = Log.GetLoggerForClass(typeof(RateGameController));
        public event TriggerRateGameDialogDelegate OnTriggerRateGame;
        /// <summary>
        /// Set only after a subscriber has received the trigger. Once true, start-timer events fall
        /// through to the base handler and later triggers are ignored.
        /// </summary>
        private bool mHasTriggered;
        /// <summary>
        /// Maps each response code to its pending timer. It is created lazily on the first
        /// start-timer event and set back to null when all timers are disposed.
        /// </summary>
        private Dictionary<string, Process> mActiveTimers;

        public RateGameController() : base()
        {
        }

        public override void Dispose()
        {
            this.DisposeAllTimers();
            base.Dispose();
        }

        private void DisposeAllTimers()
        {
            if (this.mActiveTimers != null)
            {
                foreach(Process p in this.mActiveTimers.Values)
                {
                    // Copied to a local because a foreach iteration variable can't be passed by
                    // ref.
                    Process timer = p;
                    this.SafeUnRegisterProcess(ref timer);    
                }
                // Set to null rather than cleared, so the next start-timer event creates a new
                // map.
                this.mActiveTimers = null;
            }
        }
        #region Event Handling

        public override bool DispatchEvent(string[] tokens)
        {
            if (this.mHasTriggered)
            {
                return base.DispatchEvent(tokens);
            }

            // Event definitions
            switch (tokens[2])
            {
                case EVENT_START_TIMER:
                {
                    // Needs at least five tokens: index 3 holds the delay in seconds-like units as
                    // parsed below, and index 4 holds the response code.
                    if (tokens.Length < 5)
                    {
                        log.Remote("ERROR.RateGameController.StartTimerEvent", "Invalid number of parameters on start timer event");
                        return true;
                    }

                    float time;
                    // Invariant culture makes a value such as "2.5" parse the same whatever the
                    // device locale.
                    if (!float.TryParse(tokens[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out time))
                    {
                        log.Remote("ERROR.RateGameController.StartTimerEvent", "Invalid time parameter");
                        return true;
                    }

                    string responseCode = tokens[4];
                    if (this.mActiveTimers == null)
                    {
                        this.mActiveTimers = new Dictionary<string, Process>();
                    }

                    // Dispose of old timers for response codes that 
                    // are no longer relevant
                    Process existingTimer;
                    // A repeated code replaces its earlier timer. For example, a second "rgp"
                    // event for code X with delay 30 restarts X's countdown at 30 instead of
                    // leaving two timers running.
                    if (this.mActiveTimers.TryGetValue(responseCode, out existingTimer))
                    {
                        this.mActiveTimers.Remove(responseCode);
                        this.SafeUnRegisterProcess(ref existingTimer);
                    }

                    // Zero or negative delays, such as "0" or "-1", trigger at once without
                    // creating a timer.
                    if (time <= 0)
                    {
                        log.Info("Triggering immediately as time is ", time);
                        this.TriggerDisplayEvent(responseCode);
                    }
                    else
                    {
                        Process newTimer = new Process();
                        newTimer.Init(Call.Make<string>(this.TriggerDisplayEvent, responseCode), time, 0);
                        this.mActiveTimers.Add(responseCode, newTimer);
                        Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(newTimer);
                    }

                    // Malformed start-timer events also return true, so they are consumed here and
                    // never reach the base handler.
                    return true;
                }
                default:
                    return base.DispatchEvent(tokens);
            }
        }

        #endregion

        private void TriggerDisplayEvent(string responseCode)
        {
            if (this.mHasTriggered)
            {
                return;
            }

            // Removes this code's timer from the map, whether that timer fired or the trigger came
            // directly from a non-positive delay.
            Process existingTimer;
            if (this.mActiveTimers != null && this.mActiveTimers.TryGetValue(responseCode, out existingTimer))
            {
                this.mActiveTimers.Remove(responseCode);
                this.SafeUnRegisterProcess(ref existingTimer);
            }

            // With no subscriber, nothing is marked and the other codes' timers stay pending, so a
            // later timer can still trigger once a listener is attached.
            if (this.OnTriggerRateGame != null)
            {
                this.OnTriggerRateGame(responseCode);
                this.mHasTriggered = true;
                // Cancels the remaining codes' timers, because only one prompt is ever raised.
                this.DisposeAllTimers();
            }
        }

        public void MarkEventRead(string responseCode)
        {
            // Guards against calls made after Dispose: the error is logged remotely and nothing is
            // sent to Comms.
            if (this.IsDisposed)
            {
                log.Remote("ERROR.RateGameController.MarkEventRead", "Attempted to mark a rate game event as read from a disposed controller");
                return;
            }

            this.Comms.MarkRead(this.Id, responseCode);
        }

        public void MarkComplete()
        {
            if (this.IsDisposed)
            {
                log.Remote("ERROR.RateGameController.MarkEventRead", "Attempted to complete rate game from a disposed controller");
                return;
            }

            this.Comms.Cancel(this.Id);
        }
    }
}
