/*
 * Holds one diplomatic relation of the alliance: a stance toward a target alliance id. Every
 * property update, and disposal, reports the relation to the controller through
 * UpdateDiplomacyStances, and setting a valid target raises OnTargetCreated.
 */
using System;
using Lib.Core.Utils;

namespace Game.Controllers.Alliance
{
    public class AllianceRelationsController : AllianceObjectController
    {
        /// <summary>
        /// Marks that there is no target; strings compare by value, so any "-1" counts as invalid.
        /// </summary>
        public static string INVALID_TARGET = "-1";

        public enum Stances
        {
            REMOVE_FRIENDLY = -1,
            NEUTRAL = 0,
            AT_WAR = 1,
            ON_ALERT = 2,
            FRIENDLY = 3
        }

        public event Action<AllianceRelationsController> OnTargetCreated;

        Stances mStance = Stances.NEUTRAL;
        public Stances Stance { get { return mStance; } }

        string mTarget = INVALID_TARGET;
        public string Target
        {
            get
            {
                return mTarget;
            }
            set
            {
                mTarget = value;
                // Raised on every set to a valid target, including a repeat of the same id.
                if (mTarget != INVALID_TARGET && OnTargetCreated != null)
                {
                    OnTargetCreated(this);
                }
            }
        }

        public override void Init (AllianceController controller, string context)
        {
            base.Init(controller, context);
        }

        public override void Dispose ()
        {
            // Reset to NEUTRAL and reported before the base disposal, so the controller sees the
            // relation end as neutral.
            mStance = Stances.NEUTRAL;
            Controller.UpdateDiplomacyStances(this);
            base.Dispose();
        }

        public override void OnAlliancePropertySet (string name, object value)
        {
            base.OnAlliancePropertySet(name, value);

            if (name == "stance")
            {
                mStance = (Stances)((int)value);
            }
            else if (name == "target")
            {
                Target = (string)value;
            }

            // Runs for every property, not only stance and target.
            Controller.UpdateDiplomacyStances(this);
        }

        public string GetRelationString ()
        {
            // REMOVE_FRIENDLY and any unlisted value fall back to the neutral text.
            switch (mStance)
            {
                case Stances.AT_WAR:
                    return Lib.Engine.GameData.Context.Scratch.Process("[/s.alliance_dialog_war]");

                case Stances.ON_ALERT:
                    return Lib.Engine.GameData.Context.Scratch.Process("[/s.alliance_dialog_alert]");

                case Stances.NEUTRAL:
                    return Lib.Engine.GameData.Context.Scratch.Process("[/s.alliance_dialog_neutral]");

                case Stances.FRIENDLY:
                    return Lib.Engine.GameData.Context.Scratch.Process("[/s.alliance_dialog_friendly]");

                default:
                    return Lib.Engine.GameData.Context.Scratch.Process("[/s.alliance_dialog_neutral]");
            }
        }
    }
}
