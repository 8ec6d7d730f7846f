/*
 * Points the base view at the player's outpost and returns Running until the base controller, the
 * view and the outpost entity all exist. After scrolling, it raises the FWR open event if the
 * first FWR controller has a pending request, and then completes.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Workers.ViewSwitch.Combat;
using Game.Workers.ViewSwitch.Meta;
using Game.Workers.ViewSwitch.Meta.Planet;
using Game.Workers.ViewSwitch.Meta.Sector;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Game.Entity;
using Game.Workers.ViewSwitch.Base;
using UnityEngine;
using Game.Entity.Base;
using Game.UIControllers;
using Game.Utils;

namespace Game.Workers.ViewSwitch.Default
{
    public sealed class DefaultBaseViewSwitchWorker : BaseViewWorker
    {
        public DefaultBaseViewSwitchWorker()
        {

        }

        public override WorkResult DoWork()
        {
            RootView root = Singleton<RootView>.Inst;
            BaseController control = root.BaseControl;
            BaseView view = root.CurrentView as BaseView;


            if (control != null && view != null)
            {
                // Looks up the main base object registered under "Outpost". If it is missing or is
                // not an outpost controller, the worker keeps waiting.
                OutpostController oc = control.GetMainBaseObject("Outpost") as OutpostController;

                if (oc != null)
                {
                    Module baseObject = view.GetEntityFromController(oc) as Module;

                    if (baseObject != null)
                    {
                        view.ScrollToBaseObject(baseObject, 0f);
                        FWRController fc = control.FindFirstObj<FWRController>();
                        if (fc != null && fc.PendingFWRRequest)
                        {
                            // The event is raised only after the camera is on the outpost, and
                            // only when a request is pending.
                            Singleton<GameEventManager>.Inst.OnFWROpen(fc);
                        }

                        return WorkResult.Completed;
                    }
                }
            }

            return WorkResult.Running;
        }
    }
}
