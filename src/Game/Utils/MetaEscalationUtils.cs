/*
 * Maps phase name strings to the Phase enum through a fixed lookup table; an unknown name is
 * logged remotely and treated as Idle.
 */
using System.Collections.Generic;
using Lib.Core.Logging;

namespace Game.Utils
{
    public static class MetaEscalationUtils
    {
        public enum Phase
        {
            Idle,
            Trigger,
            Rage,
            Boss
        }

        static private Logger log = Log.GetLoggerForClass(typeof(MetaEscalationUtils));

        static private Dictionary<string, Phase> sPhaseToEnum = new Dictionary<string, Phase>()
        {
            {"idle", Phase.Idle},
            {"meta_escalation_trigger_phase", Phase.Trigger},
            {"meta_escalation_rage_phase", Phase.Rage},
            {"meta_escalation_boss_phase", Phase.Boss}
        };

        static public Phase PhaseNameToEnum(string phaseName)
        {
            Phase phase;
            // A null phaseName makes the dictionary lookup throw ArgumentNullException; any other
            // unknown name, including one in a different case, falls back to Idle.
            if (!sPhaseToEnum.TryGetValue(phaseName, out phase))
            {
                log.Remote("ERROR.MetaEscalationUtils.PhaseNameToEnum", "Unknown phase: ", phaseName);
                phase = Phase.Idle;
            }
            return phase;
        }
    }
}
