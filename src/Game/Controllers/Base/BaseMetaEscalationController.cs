/*
 * Tracks a meta escalation event: its category and scheduler ids, a text theme, and per-phase data
 * sent by the server as phi tokens. Property updates build an activity id of the form
 * category-scheduler and put a theme name into the shared theme context under Event.ppthemes. The
 * end token then hands that activity id to the controller's PeakPlay. Each phi token is written
 * under phases.<phase>.<item>, given a theme redirect and a one-based index, and then filled by a
 * parser for its phase.
 */
using Game.Utils;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
    public sealed class BaseMetaEscalationController : BaseObjectController
    {
        public const string CTX_PHASES = "phases";

        private const string CTX_PHASE_INDEX = "phaseIndex";

        private const string EVENT_PHASE_INFO = "phi";
        /// <summary>
        /// Handled by ResponseOnCompletedData, which publishes mActivityId as it stands, so catId
        /// and schId should be set before this token.
        /// </summary>
        private const string EVENT_HAVE_ALL = "end";

        private static Logger log = Log.GetLoggerForClass(typeof(BaseMetaEscalationController));

        private Context mPeakPlayThemeContext;
        private string mActivityId = string.Empty;

        public string CategoryId
        {
            get { return CurrentContext.GetValueOrElse("catId", string.Empty); }
        }


        public string SchedulerId
        {
            get { return CurrentContext.GetValueOrElse("schId", string.Empty); }
        }


        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
            mPeakPlayThemeContext = Context.Root.Get("Event.ppthemes." + Id);
            mPeakPlayThemeContext["activityName"] = string.Empty;
        }


        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            switch (name)
            {
                // Either id rebuilds the activity id from both current values, so their order of
                // arrival does not matter. For example, catId A and schId 7 give A-7; until both
                // arrive, one side is empty.
                case "schId":
                case "catId":
                    mActivityId = StringUtil.EmptyStringBuilder.Append(CategoryId).Append('-').Append(SchedulerId)
                        .ToString();
                    break;
                case "textTheme":
                    // Redirects textThemeData to the named entry under
                    // themes.metaEscalation.textThemes, passing MET_ESC_TXT_DEFAULT as the
                    // fallback. The resolved name is then written to the shared theme context.
                    GameContextUtils.CreateRedirect(value.ToString(), "/themes.metaEscalation.textThemes",
                        CurrentContext, "textThemeData", ">!/themes.metaEscalation.textThemes.MET_ESC_TXT_DEFAULT",
                        true);
                    mPeakPlayThemeContext["activityName"] = CurrentContext.Process("[textThemeData.name]");
                    break;
            }
        }


        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
                case EVENT_PHASE_INFO:
                    // A phi token carries the index, phase name, item id, phase theme and a
                    // semicolon-separated packet in tokens[3] through tokens[7].
                    ResponseOnPhaseInfo(int.Parse(tokens[3]), tokens[4], tokens[5], tokens[6], tokens[7].Split(';'));
                    return true;
                case EVENT_HAVE_ALL:
                    ResponseOnCompletedData();
                    return true;
            }

            return base.DispatchEvent(tokens);
        }

        private void ResponseOnCompletedData()
        {
            Controller.PeakPlay.SetEventActivityTheme(Id, mActivityId);
        }


        private void ResponseOnPhaseInfo(int index, string categoryId, string itemId, string phaseTheme,
            string[] clientPacket)
        {
            MetaEscalationUtils.Phase phase = MetaEscalationUtils.PhaseNameToEnum(categoryId);

            // The path is phases.<phase enum name>.<item id>, so phase Rage with item w1 gives
            // phases.Rage.w1.
            Context phaseContext = CurrentContext
                .Get(StringUtil.EmptyStringBuilder.Append(CTX_PHASES).Append('.').Append(phase).Append('.').Append(itemId)
                    .ToString());
            GameContextUtils.CreateRedirect(phaseTheme, "/themes.metaEscalation.phaseThemes", phaseContext,
                "phaseThemeData", ">!/themes.metaEscalation.phaseThemes.MET_ESC_PHS_DEFAULT", true);
            // Stored one-based, so a server index of 0 becomes 1.
            phaseContext[CTX_PHASE_INDEX] = index + 1;

            switch (phase)
            {
                case MetaEscalationUtils.Phase.Trigger:
                    ResponseOnPhaseTrigger(phaseContext, clientPacket);
                    break;
                case MetaEscalationUtils.Phase.Rage:
                    ResponseOnPhaseRage(phaseContext, clientPacket);
                    break;
                case MetaEscalationUtils.Phase.Boss:
                    ResponseOnPhaseBoss(phaseContext, clientPacket);
                    break;
                default:
                    // An unknown phase is logged remotely, but its context, redirect and index
                    // have already been written.
                    log.Remote("WARN.BaseMetaEscalation.ResponseOnPhaseInfo", "Unable to process info for phase: ",
                        phase);
                    break;
            }
        }


        private void ResponseOnPhaseTrigger(Context phaseContext, string[] clientPacket)
        {
            // The packet holds the display time as an invariant-culture float, followed by the
            // rage requirement.
            phaseContext["displayAtTimeRemaining"] = float.Parse(clientPacket[0], System.Globalization.CultureInfo.InvariantCulture);
            phaseContext["rageReq"] = int.Parse(clientPacket[1]);
        }


        private void ResponseOnPhaseRage(Context phaseContext, string[] clientPacket)
        {
            phaseContext["displayAtTimeRemaining"] = float.Parse(clientPacket[0], System.Globalization.CultureInfo.InvariantCulture);
            int numWaves = int.Parse(clientPacket[1]);
            int reqRage = int.Parse(clientPacket[2]);
            phaseContext["numWaves"] = numWaves;
            phaseContext["reqRage"] = reqRage;
            // The waves list is created on first use with numWaves capacity, and ClearData runs
            // before refilling, so a repeated phi token rebuilds the waves instead of appending to
            // them.
            ContextList waves = phaseContext.Get("waves", () => new ContextList(numWaves, "waves"));
            waves.ClearData("CLEARALL");

            // Wave requirements are colon-separated in packet field 3 and become cumulative
            // ranges: 10:20:30 gives 0-10, 10-30 and 30-60, each also carrying the phase total.
            // The wave count follows the split, not numWaves.
            string[] wavePackets = clientPacket[3].Split(':');
            int progress = 0;
            foreach (string wavePacket in wavePackets)
            {
                int waveReq = int.Parse(wavePacket);
                Context wave = waves.Get("NEW");
                wave["reqRage"] = waveReq;
                wave["rageStart"] = progress;
                wave["rageEnd"] = progress + waveReq;
                wave["totalRage"] = reqRage;
                progress += waveReq;
            }
        }

        private void ResponseOnPhaseBoss(Context bossContext, string[] clientPacket)
        {
        }
    }
}
