/*
 * Handles server event tokens for a timed base encounter. Three kinds of token arrive: a warp-gate
 * close countdown, a target sector and a sector lock time, and each writes its value into the
 * encounter's context. The countdown runs as a scheduled ProgressProcess that calls the base
 * controller when it finishes. Init must run first, because it creates the theme context and seeds
 * the timer context that DispatchEvent writes into. The root path
 * instances.base.BaseEncounterEvent redirects to this encounter from the completed start countdown
 * until the event countdown completes. Outside that window it points at the static default.
 */
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Base
{
    public sealed class BaseEncounterEventController : TimedEncounter
    {
        private const string WARP_GATE_CLOSE_TIME_OFFSET = "wgc";
        private const string TARGET_SECTOR = "ets";
        private const string SECTOR_LOCK_TIME = "slt";

        private const string WARP_GATE_CLOSE_TIMER_CONTEXT = "warpGateCloseCounter";

        /// <summary>
        /// Resolves through the instances.base.BaseEncounterEvent redirect into the
        /// warpGateCloseCounter context that this class hands to its ProgressProcess. It therefore
        /// reaches this encounter's timer only while that redirect is in place.
        /// </summary>
        public const string REMAINING_WARPGATE_LOCK_CONTEXT_PATH =
            "/instances.base.BaseEncounterEvent.warpGateCloseCounter.rem";

        /// <summary>
        /// Redirect value written to the root path whenever no encounter holds it. It points at the
        /// static encounter context.
        /// </summary>
        public const string DEFAULT_BASE_ENCOUNTER_CONTEXT = ">!/static.baseEncounterEvent";
        private Context mPeakPlayThemeContext;
        private ProgressProcess mWarpGateCloseCount;
        private GameObject mCountdownObject;

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            // Shared theme entry keyed by this encounter's Id. The countdown length is also
            // written here when a countdown starts.
            mPeakPlayThemeContext = Context.Root.Get("Event.ppthemes." + Id);
            mPeakPlayThemeContext["activityName"] = "[/s.sectorui_baseevent_theme]";
            // Seeds the counter context with default data, so it has its fields before any
            // countdown token arrives.
            ProgressProcess.WriteDefaultData(CurrentContext.Get(WARP_GATE_CLOSE_TIMER_CONTEXT));
            CurrentContext["targetSector"] = 0;
            CurrentContext["sectorLockTime"] = 0f;
        }


        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);
        }


        public override bool DispatchEvent(string[] tokens)
        {
            // tokens[2] holds the event code, and each value case reads its argument from
            // tokens[3]. A disposed controller or a missing argument returns false. A parse
            // failure still returns true, so the token counts as handled while the context stays
            // unchanged.
            switch (tokens[2])
            {
                case WARP_GATE_CLOSE_TIME_OFFSET:
                    if (!Disposable.IsNullOrDisposed(Controller) && tokens.Length > 3)
                    {
                        int time = 0;
                        if (int.TryParse(tokens[3], out time))
                        {
                            // Drops any running countdown before building a new one, so a repeated
                            // token restarts the timer rather than running two processes at once.
                            this.SafeUnRegisterProcess(ref mWarpGateCloseCount);
                            mWarpGateCloseCount = new ProgressProcess();
                            // The process calls OnWarpGateCountComplete when done and is given the
                            // same counter context that Init seeded.
                            mWarpGateCloseCount.Init(
                                Call.Make(OnWarpGateCountComplete),
                                time,
                                0,
                                CurrentContext.Get(WARP_GATE_CLOSE_TIMER_CONTEXT));
                            Singleton<Scheduler>.Inst.Register(mWarpGateCloseCount);
                            mPeakPlayThemeContext["warpGateClose"] = time;
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }

                case TARGET_SECTOR:
                    if (!Disposable.IsNullOrDisposed(Controller) && tokens.Length > 3)
                    {
                        int sector = 0;
                        if (int.TryParse(tokens[3], out sector))
                        {
                            CurrentContext["targetSector"] = sector;
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }

                case SECTOR_LOCK_TIME:
                    if (!Disposable.IsNullOrDisposed(Controller) && tokens.Length > 3)
                    {
                        float lockTime = 0f;
                        // Parsed with the invariant culture so a decimal point reads the same in
                        // every locale. The value is stored scaled by 60, so "1.5" becomes 90.
                        if (float.TryParse(tokens[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lockTime))
                        {
                            CurrentContext["sectorLockTime"] = lockTime * 60f;
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }

                case EVENT_HAVE_ALL:
                    ResponseOnCompletedData();
                    return true;
            }

            return base.DispatchEvent(tokens);
        }

        public override void Dispose()
        {
            // Reads the Id through the current redirect and resets it only if it still names this
            // encounter. This keeps a newer encounter's redirect from being cleared when an older
            // one is disposed.
            if (Context.Root.GetValueOrElse("instances.base.BaseEncounterEvent.Id", string.Empty) == Id)
            {
                Context.Root["instances.base.BaseEncounterEvent"] = DEFAULT_BASE_ENCOUNTER_CONTEXT;
            }

            Object.Destroy(mCountdownObject);
            this.SafeUnRegisterProcess(ref mWarpGateCloseCount);
            base.Dispose();
        }


        protected override void OnCompleteEventStartCountdown(bool playSound)
        {
            // Points the shared root path at this encounter's full context, so readers of
            // instances.base.BaseEncounterEvent see this instance.
            Context.Root["instances.base.BaseEncounterEvent"] = ">!/" + FullContextStr;
            base.OnCompleteEventStartCountdown(playSound);
        }


        protected override void OnCompleteEventCountdown(bool playSound)
        {
            Context.Root["instances.base.BaseEncounterEvent"] = DEFAULT_BASE_ENCOUNTER_CONTEXT;
            base.OnCompleteEventCountdown(playSound);
        }

        private void ResponseOnCompletedData()
        {
            Controller.PeakPlay.SetEventActivityTheme(Id, ActivityId);
        }

        private void OnBaseEncounterCountdownLoaded(GameObject obj)
        {
            mCountdownObject = obj;
        }

        private void OnWarpGateCountComplete()
        {
            // Cleared before notifying the controller, so a later Dispose or restart does not try
            // to unregister a process that has already finished.
            mWarpGateCloseCount = null;
            Controller.TriggerWarpGateClosed();
        }
    }
}
