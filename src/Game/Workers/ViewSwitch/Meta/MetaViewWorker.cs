/*
 * Base for view-switch workers that apply to meta views. IsValidView accepts the Sector and Planet
 * view types and rejects all others.
 */
using Game.Entity;
using Lib.Core.Utils;
using Lib.Core.Worker;
using UnityEngine;

namespace Game.Workers.ViewSwitch.Meta
{
    public abstract class MetaViewWorker : ViewSwitchWorker
    {
        protected MetaViewWorker() 
        {
        }
        public override bool IsValidView(RootView.ViewType targetView)
        {
            return targetView == RootView.ViewType.Sector || targetView == RootView.ViewType.Planet;
        }
    }
}
