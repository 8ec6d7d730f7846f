/*
 * Makes the meta view follow the fleet the player is set to follow. It fails at once when there is
 * no follow fleet; otherwise it waits until a meta view on that fleet's map is current. A fleet
 * docked at a black market is followed through the market object instead of the fleet, provided
 * that market is the one being followed. Once the chosen object has a view entity, following
 * starts and the worker completes.
 */
using Game.Controllers.Managers;
using Game.Controllers;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Sector;
using Game.Controllers.Meta.Planet;
using Game.Entity;
using Game.Entity.Meta;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Worker;
using UnityEngine;
using Game.Controllers.Fleet;

namespace Game.Workers.ViewSwitch.Meta
{
    public class FollowPlayerFleetWorker : MetaViewWorker
    {
        static Logger log = Log.GetLoggerForClass(typeof(FollowPlayerFleetWorker));

        public FollowPlayerFleetWorker()
        {

        }
            
        public override WorkResult DoWork()
        {
            var ownFleet = Singleton<FleetManager>.Inst.HasFollowFleet();
            
            if (ownFleet != null)
            {
                // A current view that is not a meta view makes view null, and the worker then
                // keeps waiting.
                MetaView view = Singleton<RootView>.Inst.CurrentView as MetaView;
                
                if (view != null && ownFleet.MetaFleet != null && ownFleet.MetaFleet.MapId == view.MapId)
                {
                    // A docked fleet with no market id, or whose market is missing or not
                    // followed, falls through to the Running below and keeps waiting.
                    if (ownFleet.MetaFleet.IsDockedToBlackMarket)
                    {
                        // The market id is read from the fleet's context and defaults to an empty
                        // string.
                        string bmid = ownFleet.MetaFleet.CurrentContext.GetValueOrElse<string>("blackMarketId", string.Empty);
                        if (!string.IsNullOrEmpty(bmid))
                        {
                            MetaMarketController mmc = view.Controller.FindObj<MetaMarketController>(bmid);
                            if (mmc != null && Singleton<FleetManager>.Inst.IsFollowBlackMarket(mmc))
                            {
                                if (FollowEntity(view, mmc))
                                {
                                    return WorkResult.Completed;
                                }
                                return WorkResult.Running;
                            }
                        }
                    }
                    else
                    {
                        if (FollowEntity(view, ownFleet.MetaFleet))
                        {
                            return WorkResult.Completed;
                        }
                        return WorkResult.Running;
                    }
                }
                return WorkResult.Running;
            }
            
            log.Error("Player is not currently following a fleet.");
            return WorkResult.Failed;
        }

        /// <summary>
        /// Returns false while the controller has no meta object entity in the view; callers turn
        /// this into Running.
        /// </summary>
        private bool FollowEntity(MetaView mView, MetaObjectController controller)
        {
            MetaObject mo = mView.GetEntityFromController(controller) as MetaObject;

            if (mo != null)
            {
                mo.FollowObject(0f);
                return true;
            }
            return false;
        }
    }
}
