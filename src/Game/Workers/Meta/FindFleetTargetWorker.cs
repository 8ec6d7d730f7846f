/*
 * Scrolls the meta view to a fleet target found by template, mission key or specific fleet. The
 * constructor decides once, through IsFleetOnSector, whether the target sits on a sector map or a
 * planet map. DoWork then requires the current view to be a meta view on the matching map, which
 * is the home sector or an alien sector for sector targets and the home planet otherwise. It hands
 * the search to the view's FindTargetClosestToHome. Any other view state is logged and fails on
 * that call rather than being waited on.
 */
using Game.Controllers.Base;
using System;
using Game.Controllers.Managers;
using Game.Descriptor;
using Game.Entity;
using Game.Entity.Combat;
using Game.Entity.Meta;
using Game.Controllers;
using Game.Controllers.Fleet;
using Game.UIControllers;
using Game.Workers.ViewSwitch.Combat;
using Game.Workers.ViewSwitch.Meta;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Game.Workers.ViewSwitch.Meta.Sector;
using Lib.Engine.GameData;
using Game.Utils;

namespace Game.Workers.Meta
{
    public class FindFleetTargetWorker : MetaViewWorker
    {
        static Logger log = Log.GetLoggerForClass(typeof(FindFleetTargetWorker));

        private FleetLocationType mLocationType = FleetLocationType.FleetTemplate;

        string mType;
        int mLevel;
        string mMissionId;
        bool mFleetOnSector;

        public enum FleetLocationType
        {
            FleetTemplate,
            MissionKey,
            SpecificFleet
        }

        public FindFleetTargetWorker(string type, int level, string missionId, FleetLocationType locationType, int targetMap = -1)
        {
            mType = type;
            mLevel = level;
            mMissionId = missionId;
            mLocationType = locationType;

            // Worked out only once, so DoWork never looks at the map configuration again.
            mFleetOnSector = IsFleetOnSector(mType, mLevel, mLocationType, targetMap);
        }

        /// <summary>
        /// Returns true when the target is placed on a sector map and false when it is placed on a
        /// planet map.
        /// </summary>
        public static bool IsFleetOnSector(string type, int level, FleetLocationType locationType, int targetMap = -1)
        {
            //fleetId fleetName should specify the map of hostile fleet
            if (locationType == FleetLocationType.SpecificFleet && !string.IsNullOrEmpty(type) &&
                type != "_" && targetMap > 0)
            {
                // A specific fleet with a map id above zero counts as on a sector when the id is a
                // multiple of planetsPerSector, which defaults to 100. For example, map 300 gives
                // 300 % 100 == 0 and so true, while map 305 gives false.
                return (targetMap % Context.Root.GetValueOrElse("global.vars.planetsPerSector", 100)) == 0;
            }

            bool fleetOnSector;

            // Templates and the placeholder type "_" use the game context lookup by type and
            // level.
            if (locationType == FleetLocationType.FleetTemplate || type == "_")
            {
                fleetOnSector = GameContextUtils.IsSectorFleet(type, level);
            }
            else
            {
                // Any other type is read as a mission key. It counts as on a sector if it contains
                // either of the two sector mission target markers.
                fleetOnSector = type.Contains(MissionsController.MISSION_TARGET_VEGA) ||
                        type.Contains(MissionsController.MISSION_TARGET_VSEC);

                //new missionNames w/ !localeId & missionLevel added seem to have 's'/'p' before the rest of the name
                if (type.Contains("!"))
                {
                    // This replaces the marker result above entirely: a key starting with "s"
                    // gives true, and a key starting with "p" gives false.
                    fleetOnSector = type[0] == 's';
                }
            }
            
            return fleetOnSector;
        }

        public override WorkResult DoWork()
        {

            if (Singleton<RootView>.Inst.CurrentView is MetaView)
            {
                MetaView view = Singleton<RootView>.Inst.CurrentView as MetaView;

                if (mFleetOnSector)
                {
                    // Sector targets are searched only from the home sector or an alien sector. On
                    // any other map this branch falls through to the error log.
                    if (view.MapId == Singleton<RootView>.Inst.HomeSector || RootView.IsAlienSector(view.MapId))
                    {
                        if (view.FindTargetClosestToHome(mLocationType, mLevel, mType,
                            mMissionId))
                        {
                            return WorkResult.Completed;
                        }
                        else
                        {
                            return WorkResult.Failed;
                        }
                    }
                }
                else
                {
                    // Planet targets are searched only from the home planet.
                    if (view.MapId == Singleton<RootView>.Inst.HomePlanet)
                    {
                        if (view.FindTargetClosestToHome(mLocationType, mLevel, mType,
                            mMissionId))
                        {
                            return WorkResult.Completed;
                        }
                        else
                        {
                            return WorkResult.Failed;
                        }
                    }
                }
            }

            // Reached when the view is not a meta view or is a meta view on the wrong map. The log
            // lists every input so the failing case can be traced.
            log.Error("Failed to find target. ViewType: ", 
                Singleton<RootView>.Inst.CurrentView == null ? "null" : Singleton<RootView>.Inst.CurrentView.GetType().Name,
                ", FleetOnSector: ", mFleetOnSector, ", LocationType: ", mLocationType, 
                ", MissionId: ", mMissionId, ", Level: ", mLevel, ", Type: ", mType);

            // Returns Failed rather than Running, so the worker never waits for the view to
            // change.
            return WorkResult.Failed;
        }
    }
}
