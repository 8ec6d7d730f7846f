/*
 * Click handler that speeds up the current process of the build queue named by mContextPath.Path.
 * It reads the instant cost at "/buildqueues.<path>.build.instCost", using 0 when the value is
 * missing. A positive cost queues a spend confirmation whose callback receives the module
 * controller. Otherwise the request goes straight to BaseComms. On that free path a repair queue
 * whose contype is "repairfleet" uses the tag "repairfleet", and every other queue uses the
 * controller's current state tag.
 */
#region

using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.SpendConfirmation.InitData;

#endregion

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
    public class AccelCurrentProcess : TaldevexBehaviour
    {
        #region Editor assigned...

        public ContextPathComponent mContextPath;
        #endregion

        #region Public methods...

        public void OnClick()
        {
            // Controller may be null; the free path checks it.
            ModuleController controller = RootView.Inst.BaseControl.GetCurrentBuildingModule(mContextPath.Path);

            // Path "shipyard" reads "/buildqueues.shipyard.build.instCost".
            int currentItemInstaCost = Context.Root.GetValueOrElse(
                StringUtil.EmptyStringBuilder
                          .Append("/buildqueues.").Append(mContextPath.Path).Append(".build.instCost")
                          .ToString(), 0);
            // Zero, missing or negative cost all take the free path.
            if (currentItemInstaCost > 0)
            {

                // Call.Make binds the controller found now, so OnAccelConfirm acts on that module
                // even if the queue changes while the dialog is open.
                UIManager.Inst.QueueDialog(new SpendConfirmInitData(
                                               currentItemInstaCost,
                                               Call.Make(OnAccelConfirm, controller),
                                               gameObject,
                                               "buildqueue_" + mContextPath.Path));
            }
            else
            {
                if (mContextPath.Path == "repair")
                {
                    var path = StringUtil.EmptyStringBuilder
                          .Append("/buildqueues.").Append(mContextPath.Path)
                          .ToString();
                    var ctx = Context.Root.Get(path);
                    string contype;
                    if (ctx.TryGetValue("contype", out contype))
                    {
                        if(contype == "repairfleet")
                        {
                            if (null != controller)
                            {
                                RootView.Inst.BaseComms.AccelProcess(controller.Id, "repairfleet");
                            }
                            // Returns even when the controller is null, so a repair-fleet queue
                            // never falls through to the generic state-tag request; any other
                            // contype does fall through.
                            return;
                        }
                    }
                }
                if (null != controller)
                {
                    RootView.Inst.BaseComms.AccelProcess(controller.Id, controller.GetCurrentStateTag());
                }
            }
        }

        /// <summary>
        /// On the paid path any "repair" queue uses "repairfleet" without checking contype; a null
        /// controller sends nothing.
        /// </summary>
        public void OnAccelConfirm(ModuleController m)
        {
            if (null != m)
            {
                if (mContextPath.Path == "repair")
                {
                    RootView.Inst.BaseComms.AccelProcess(m.Id, "repairfleet");
                }
                else
                {
                    RootView.Inst.BaseComms.AccelProcess(m.Id, m.GetCurrentStateTag());
                }
            }
        }
        #endregion
    }
}
