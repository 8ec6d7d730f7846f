/*
 * Chooses a default camera-positioning worker for the current view and runs it. The choice is made
 * once, on the first call where a view exists, based on the view's concrete type. After that,
 * every call forwards to the same child, which is also exposed through Children.
 */
using System.Collections.Generic;
using Game.Entity;
using Game.Workers.ViewSwitch.Combat;
using Game.Workers.ViewSwitch.Base;
using Game.Workers.ViewSwitch.Default;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch.Default
{
    public class DefaultViewSwitchWorker : ContainerWorker
    {
        static Logger log = Log.GetLoggerForClass(typeof(DefaultViewSwitchWorker));

        private IWorker mDefaultViewWorker;

        public DefaultViewSwitchWorker()
        {
        }
        
        protected override IEnumerable<IWorker> Children
        {
            get
            {
                if (mDefaultViewWorker != null) yield return mDefaultViewWorker;
            }
        }

        public override WorkResult DoWork()
        {
            if (mDefaultViewWorker == null)
            {
                CommonView view = Singleton<RootView>.Inst.CurrentView;

                // With no view yet, the worker waits without choosing a child.
                if (view == null)
                {
                    return WorkResult.Running;
                }
                else if (view is PlanetView)
                {
                    mDefaultViewWorker = new DefaultPlanetViewSwitchWorker();
                }
                else if (view is SectorView)
                {
                    mDefaultViewWorker = new DefaultSectorViewSwitchWorker();
                }
                else if (view is CombatView)
                {
                    mDefaultViewWorker = new DefaultCombatViewSwitchWorker();
                }
                else if (view is BaseView)
                {
                    mDefaultViewWorker = new DefaultBaseViewSwitchWorker();
                }
                else
                {
                    // An unexpected view type fails immediately and creates no child, so any later
                    // call would inspect the current view again.
                    log.Error("currentView is not an expected type : ", view.GetType().Name);
                    return WorkResult.Failed;
                }
            }
            
            // Once a child exists, the type check is skipped even if the current view has changed
            // since the child was chosen.
            return mDefaultViewWorker.DoWork();
        }
    }
}
