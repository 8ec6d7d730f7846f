/*
 * Drives a depletable grid node from server activity messages and publishes its state through
 * context values that views read. Init and every idle reset put those values back to their resting
 * state. An "update" activity either resets the node, starts a scheduled AsteroidProcess that runs
 * the depletion and calls Wait when it ends, or writes a fixed snapshot. A "dispose" activity
 * notifies the view and disposes the node. Every update path unregisters the previous process
 * first, so at most one process is registered.
 */
using System;
using Lib.Core.Logging;
using Game.Event;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Core;
using Lib.Core.Process;
using Lib.Engine.Event;

namespace Game.Controllers.Base
{
    public class BonusNodeController : BaseGridPositionableController
    {
        private Lib.Engine.Event.Process mProcess;

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(BonusNodeController));

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
            ResetContext();
        }

        private void ResetContext()
        {
            Lib.Engine.GameData.Context context;
            context = CurrentContext;
            context["depleting"] = 0;
            context["curPow"] = 0;
            context["cur"] = 1f;
            context["rem"] = 0f;
            context["depleted"] = 0;
        }

        public override void Dispose()
        {
            base.Dispose();
            // The process is unregistered after base disposal so the scheduler no longer holds it
            // for this node.
            this.SafeUnRegisterProcess(ref mProcess);
        }

        public override bool Dispatch(string[] tokens)
        {
            switch (tokens[0])
            {
                case "a":
                    // tokens[2] is the activity name, tokens[4] the duration and tokens[3] the
                    // completed fraction. The numbers are parsed with the invariant culture, so
                    // "0.5" reads the same in every locale; a tokens[5] of "1" means paused.
                    ResponseOnInstanceActivity(tokens[2], float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), tokens[5] == "1");
                    return true;
            }
            return base.Dispatch(tokens);
        }

        private void ResponseOnInstanceActivity(string name, float duration, float completed, bool paused)
        {
            if (name == "update")
            {
                SetDepletionTime(duration, completed);
            }
            else if (name == "dispose")
            {
                OnMessageForViewRecieved(ObjectController.MessageForView.AsteroidDisposed, this);
                Dispose();
            }
        }

        private void Wait()
        {
            this.SafeUnRegisterProcess(ref mProcess);
            ResetContext();
        }

        private void SetDepletionTime(float duration, float completed)
        {
            this.SafeUnRegisterProcess(ref mProcess);
            // A zero duration means no depletion, and the node returns to its resting values.
            if (duration == 0)
            {
                Wait();
            }
            else
            {
                Lib.Engine.GameData.Context context;
                context = CurrentContext;
                context["depleted"] = completed >= 1 ? 1 : 0;
                // type.power is read as an int and scales the remaining power.
                var maxPower = (int)context["type.power"];
                if (duration > 0)
                {
                    AsteroidProcess process = new AsteroidProcess();
                    process.Init(Call.Make(new Lib.Core.Process.Delegate(Wait)), duration, completed, context, maxPower);
                    mProcess = process;
                    Singleton<Scheduler>.Inst.Register(mProcess);
                    context["depleting"] = 1;
                }
                else
                {
                    context["depleting"] = 0;
                    context["curPow"] = (int)((1f - completed) * maxPower);
                    context["cur"] = completed;
                    context["rem"] = -1f;
                }
            }
        }

        /// <summary>
        /// Returns "depleted" only when the depleted value exists and is non-zero; a missing value
        /// counts as normal.
        /// </summary>
        public override string GetCurrentContextMenuState()
        {
            int value;
            if (CurrentContext.TryGetValue("depleted", out value))
            {
                if (value == 0)
                {
                    return "normal";
                }
                else
                {
                    return "depleted";
                }
            }
            else
            {
                return "normal";
            }
        }


    }
}
