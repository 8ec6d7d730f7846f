/*
 * Tracks a meta escalation's phase state, driven by server tokens, and publishes it into the data
 * context for display. Init seeds default context values. Dispatch routes "ph" and "phc" tokens
 * and passes all others to the base class. ResponseOnConstAttr links the object to its
 * BaseMetaEscalationController by scheduler and category id and stores a redirect to it.
 * ResponseOnPhase then builds the phase info path through that redirect, writes rage, wave and
 * timer values, marks the object ready once, and raises OnPhaseChanged on a phase change.
 * ResponseOnPhaseComplete maps a completion code to a PhaseCompleteType and raises
 * OnPhaseCompleted.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Controllers.Interfaces;

namespace Game.Controllers.Meta {
    public class MetaEscalationController : MetaObjectController, INoVisualEntity {
        public enum PhaseCompleteType {
            Success, // 0
            Fail, // 1
            Abort // 2
        }

        public delegate void OnPhaseChangedEventDelegate(MetaEscalationUtils.Phase oldPhase, MetaEscalationUtils.Phase newPhase);

        public delegate void OnPhaseCompletedEventDelegate(MetaEscalationUtils.Phase phase, PhaseCompleteType completeType);

        private static Logger log = Log.GetLoggerForClass(typeof(MetaEscalationController));

        /// <summary>
        /// Context key whose value is "&gt;/" plus the base controller's full context path; the
        /// phaseInfo path is built through this key.
        /// </summary>
        public const string CTX_BASE_REDIR = "baseInfo";

        public const string CTX_SCHEDULER_ID = "schId";
        public const string CTX_CATEGORY_ID = "catId";
        public const string CTX_PHASE_TIMER = "timer";
        public const string CTX_PHASE_TYPE = "phase";
        public const string CTX_PHASE_INFO = "phaseInfo";
        public const string CTX_REQUIRED_RAGE = "reqRage";
        public const string CTX_CURRENT_RAGE = "rage";
        public const string CTX_WAVE_INDEX = "waveIndex";
        public const string CTX_WAVE_REQUIRED_RAGE = "waveReqRage";
        public const string CTX_WAVE_CURRENT_RAGE = "waveCurRage";
        public const string CTX_HAS_PHASE_TIMER = "hasPhaseTimer";

        private MetaEscalationUtils.Phase mCurrentPhase;
        private BaseMetaEscalationController mBaseEscalation;
        private bool mIsReady;

        public event OnPhaseChangedEventDelegate OnPhaseChanged;

        public event OnPhaseCompletedEventDelegate OnPhaseCompleted;

        public BaseMetaEscalationController BaseEscalationController {
            get {
                return mBaseEscalation;
            }
        }
        public MetaEscalationUtils.Phase CurrentPhase {
            get {
                return mCurrentPhase;
            }
        }

        public string SchedulerId {
            get {
                return CurrentContext.GetValueOrElse(CTX_SCHEDULER_ID, string.Empty);
            }
        }
        public string CategoryId {
            get {
                return CurrentContext.GetValueOrElse(CTX_CATEGORY_ID, string.Empty);
            }
        }
        public bool IsReady {
            get {
                return mIsReady;
            }
        }

        /// <summary>
        /// Seeds defaults so bound values exist before the first phase message arrives. The wave
        /// index of -1 matches the default Dispatch uses when that token is absent.
        /// </summary>
        public override void Init(MetaController controller, string contextStr) {
            base.Init(controller, contextStr);

            this.CurrentContext[CTX_SCHEDULER_ID] = string.Empty;
            this.CurrentContext[CTX_CATEGORY_ID] = string.Empty;
            this.CurrentContext[CTX_PHASE_TYPE] = string.Empty;
            
            this.CurrentContext[CTX_REQUIRED_RAGE] = 0;
            this.CurrentContext[CTX_CURRENT_RAGE] = 0;
            this.CurrentContext[CTX_WAVE_INDEX] = -1;
            this.CurrentContext[CTX_WAVE_REQUIRED_RAGE] = 0;
            this.CurrentContext[CTX_WAVE_CURRENT_RAGE] = 0;
            CurrentContext[CTX_HAS_PHASE_TIMER] = 0;

            ProgressProcess.WriteDefaultData(this.CurrentContext.Get(CTX_PHASE_TIMER));
        }

        /// <summary>
        /// For "ph", tokens[2] is the phase name, [3] the phase id, and [4] and [5] the total and
        /// elapsed milliseconds. Those two are parsed with the invariant culture so "1500.5" reads
        /// the same under any locale. Tokens 6 to 10 are optional and take the defaults given.
        /// </summary>
        public override bool Dispatch(string[] tokens) {
            switch (tokens[0]) {
                case "ph":
                    this.ResponseOnPhase(
                        tokens[2], 
                        tokens[3], 
                        float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture),
                        float.Parse(tokens[5], System.Globalization.CultureInfo.InvariantCulture),
                        GetOptionalArg(tokens, 6, 0),
                        GetOptionalArg(tokens, 7, 0),
                        GetOptionalArg(tokens, 8, -1),
                        GetOptionalArg(tokens, 9, 0),
                        GetOptionalArg(tokens, 10, 0)
                    );
                    return true;
                case "phc":
                    // For "phc", tokens[2] is the phase name, [3] the phase id and [4] an integer
                    // completion code.
                    ResponseOnPhaseComplete(tokens[2], tokens[3], int.Parse(tokens[4]));
                    return true;
                default:
                    return base.Dispatch(tokens);
            }
        }

        protected override void ResponseOnConstAttr(string[] tokens) {
            base.ResponseOnConstAttr(tokens);

            string schedulerId = tokens[2];
            string categoryId = tokens[3];

            this.CurrentContext[CTX_SCHEDULER_ID] = schedulerId;
            this.CurrentContext[CTX_CATEGORY_ID] = categoryId;

            // The match needs both the category and scheduler ids. When none is found, the method
            // logs locally and remotely and returns before CTX_BASE_REDIR is set.
            mBaseEscalation = Singleton<RootView>.Inst.BaseControl.FindObj<BaseMetaEscalationController>(e => e.CategoryId == categoryId && e.SchedulerId == schedulerId);
            if (! Disposable.IsAlive(mBaseEscalation)) {
                log.Error("Failed to find base data for meta escalation. SchedulerId: ", schedulerId, ", ActivityId: ", categoryId);
                log.Remote("ERROR.MetaEscalationController.ResponseOnConstAttr", "Failed to find base data for meta escalation.");
                return;
            }

            this.CurrentContext[CTX_BASE_REDIR] = ">/" + mBaseEscalation.FullContextStr;
        }

        private void ResponseOnPhaseComplete(string serverPhaseType, string phaseId, int completionCode) {
            MetaEscalationUtils.Phase phase = MetaEscalationUtils.PhaseNameToEnum(serverPhaseType);

            // Codes of 0 and above mean Success and -1 means Fail; anything below -1, such as -2,
            // stays Abort.
            PhaseCompleteType type = PhaseCompleteType.Abort;
            if (completionCode >= 0) {
                type = PhaseCompleteType.Success;
            }
            else if (completionCode == -1) {
                type = PhaseCompleteType.Fail;
            }

            if (OnPhaseCompleted != null) {
                OnPhaseCompleted(phase, type);
            }
        }

        private void ResponseOnPhase(string serverPhaseType, string phaseId, float timeMs, float elapsedMs, int reqRage, int rage, int waveIndex, int waveRageRequired, int waveRage) {
            // The old phase is kept so the change event can compare it after mCurrentPhase is
            // overwritten.
            MetaEscalationUtils.Phase previousPhase = mCurrentPhase;
            this.mCurrentPhase = MetaEscalationUtils.PhaseNameToEnum(serverPhaseType);

            CurrentContext[CTX_PHASE_TYPE] = this.mCurrentPhase.ToString();
            // With FullContextStr "meta.esc" and phase id "p3", this gives
            // ">/meta.esc.baseInfo.phases.<phase>.p3", where <phase> is the enum's name.
            this.CurrentContext[CTX_PHASE_INFO] = ">/" + FullContextStr + "." + CTX_BASE_REDIR + ".phases." + mCurrentPhase + "." + phaseId;
            this.CurrentContext[CTX_CURRENT_RAGE] = rage;
            this.CurrentContext[CTX_REQUIRED_RAGE] = reqRage;

            this.CurrentContext[CTX_WAVE_INDEX] = waveIndex;
            this.CurrentContext[CTX_WAVE_REQUIRED_RAGE] = waveRageRequired;
            this.CurrentContext[CTX_WAVE_CURRENT_RAGE] = waveRage;

            // A timer runs only for a positive duration that has not yet elapsed. For example,
            // 60000 ms total with 15000 ms elapsed gives 60 s at 0.25 progress. Otherwise the
            // timer gets duration -1 and the flag is cleared.
            if (timeMs > 0f && elapsedMs < timeMs) {
                float totalTimeSec = timeMs/1000f;
                float elapsedTimeSec = elapsedMs/1000f;
                float elapsedPct = elapsedTimeSec/totalTimeSec;

                this.SetTimer(totalTimeSec, elapsedPct, CTX_PHASE_TIMER, 0);

                this.CurrentContext[CTX_HAS_PHASE_TIMER] = 1;
            }
            else {
                this.SetTimer(-1f, 0f, CTX_PHASE_TIMER, 0);

                this.CurrentContext[CTX_HAS_PHASE_TIMER] = 0;
            }

            // Readiness is signalled to the controller only on the first phase message; later
            // messages do not trigger it again.
            if (!this.mIsReady) {
                mIsReady = true;
                Controller.TriggerOnMetaEscalationReady(this);
            }

            // The first message is compared against the enum's default value, so no event fires if
            // the first phase equals that default.
            if (OnPhaseChanged != null && previousPhase != mCurrentPhase) {
                OnPhaseChanged(previousPhase, mCurrentPhase);
            }
        }
    }
}
