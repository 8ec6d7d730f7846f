/*
 * Scrolls the current meta view to the first controller of type T once the meta controller has
 * loaded its data and bounds. It returns Running until the view, the controller, a T instance and
 * that instance's view entity all exist, so it never returns Failed.
 */
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Meta;
using Lib.Core.Utils;
using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch.Meta
{
    public class LocateFirstMetaControllerWorker<T> : MetaViewWorker where T : MetaObjectController
    {
        public LocateFirstMetaControllerWorker()
        {

        }

        /// <summary>
        /// Scrolls to the first controller of type T once the map has loaded. Keeps running until
        /// the current view is a meta view.
        /// </summary>
        public override WorkResult DoWork()
        {
            MetaView view = Singleton<RootView>.Inst.CurrentView as MetaView;
            if (view == null)
                return WorkResult.Running;
            MetaController controller = view.GetMetaController;
            
            if (controller != null && controller.InitialDataLoaded && controller.BoundsSet)
            {
                // Only the first match is used; if several T controllers exist, which one counts
                // as first depends on FindFirstObj.
                T con = controller.FindFirstObj<T>();

                if (con != null)
                {
                    var entity = view.GetEntityFromController(con) as Entity.Meta.MetaObject;
                    if (entity != null)
                    {
                        view.ScrollToMetaObject(entity, 0f);
                        return WorkResult.Completed;
                    }
                }
            }
            
            return WorkResult.Running;
        }
    }
}
