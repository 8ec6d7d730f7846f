/*
 * Scrolls the sector view to a warp gate. The target is either the gate that leads to a given
 * destination id or, when asked, the gate nearest the player's planet. DoWork waits with Running
 * until the current SectorView's controller has loaded its data and set its bounds, and then it
 * searches. A view of any other type logs an error and fails. The nearest-gate mode runs one time
 * only. It clears its flag, scrolls with a 1.5 argument if it finds a gate and an entity, and then
 * returns Completed whether or not it found one.
 */
using System.Collections.Generic;

using UnityEngine;

using Game.Entity;
using Game.Entity.Meta;

using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch.Meta.Sector
{
    public class LocateWarpGateWorker : SectorViewWorker
    {
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(LocateWarpGateWorker));

        private int mTargetId;
        /// <summary>
        /// Comes from the constructor's closestToBase. DoWork clears it after the first
        /// nearest-gate search, so later calls match by destination id.
        /// </summary>
        private bool mIsTargetClosestToBase;
        private bool mIsOnMap;
        /// <summary>
        /// Holds the gate from the nearest-gate search. It stays null in destination-id mode.
        /// </summary>
        private Controllers.Meta.Sector.SectorWarpGateController mGate;

        public LocateWarpGateWorker (int targetId, bool closestToBase = false)
        {
            mTargetId = targetId;
            mIsTargetClosestToBase = closestToBase;
            mGate = null;
        }

        public override WorkResult DoWork()
        {
            SectorView sectorView = Singleton<RootView>.Inst.CurrentView as SectorView;
            if (sectorView != null) {
                Controllers.SectorController sectorController = sectorView.GetSectorController;
                if (sectorController != null && sectorController.InitialDataLoaded && sectorController.BoundsSet) {

                    if (mIsTargetClosestToBase) {

                        mGate = GetClosestWarpGate();

                        // The flag is cleared before the result is checked. A search that finds no
                        // gate still completes and does not retry.
                        mIsTargetClosestToBase = false;

                        if (mGate != null) {
                            MetaObject entity = sectorView.GetEntityFromController(mGate) as MetaObject;
                            if (entity != null) {
                                sectorView.ScrollToMetaObject(entity, 1.5f);
                            }
                        }

                        return WorkResult.Completed; 

                    } else {

                        Controllers.Meta.Sector.SectorWarpGateController targetGate = sectorController.FindObj<Controllers.Meta.Sector.SectorWarpGateController>(delegate(Controllers.Meta.Sector.SectorWarpGateController p) {
                            // A DestId of -1 means the gate is matched on StaticDestId instead.
                            // For example, DestId -1 with StaticDestId 7 matches a target id of 7.
                            if (p.DestId == -1) {
                                return p.StaticDestId == mTargetId;
                            }
                            return p.DestId == mTargetId;
                        });

                        if (targetGate != null) {
                            MetaObject entity = sectorView.GetEntityFromController(targetGate) as MetaObject;
                            if (entity != null) {
                                sectorView.ScrollToMetaObject(entity);
                                return WorkResult.Completed;
                            }
                        }
                    }

                }
                return WorkResult.Running;
            } else {
                log.Error("Invalid view type.  Expecting SectorView.");
            }
            return WorkResult.Failed;
        }

        // Method to find the warp gate closest to the player's planet
        private Controllers.Meta.Sector.SectorWarpGateController GetClosestWarpGate()
        {
            // Zero stands for "no gate seen yet", so the first gate examined is always taken.
            float closestDistance = 0f;
            Controllers.Meta.Sector.SectorWarpGateController closestGate = null;

            // Get the player's home planet position in the sector
            SectorView sectorView = Singleton<RootView>.Inst.CurrentView as SectorView;
            if (sectorView != null) {
                Controllers.SectorController sectorController = sectorView.GetSectorController;
                // PlayerPlanetController is used only as a guard here. The position is read from
                // whichever planet reports IsPlayerPlanet.
                if (sectorController != null && sectorController.PlayerPlanetController != null) {

                // Stays at the origin if no planet reports IsPlayerPlanet. If several planets
                // report it, the last one in the list supplies the position.
                Vector2 playerPlanetPos = Vector2.zero;

                List<Controllers.Meta.Sector.SectorPlanetController> planetArray = sectorController.FindAllObjectsOfAsList<Controllers.Meta.Sector.SectorPlanetController>();

                    foreach (Controllers.Meta.Sector.SectorPlanetController planet in planetArray) {
                        if (planet.IsPlayerPlanet) {
                            playerPlanetPos = planet.Pos;
                        }
                    }

                    List<Controllers.Meta.Sector.SectorWarpGateController> warpGateArray = sectorController.FindAllObjectsOfAsList<Controllers.Meta.Sector.SectorWarpGateController>();

                    // Loop through all warp gates and calculate distance
                    foreach (Controllers.Meta.Sector.SectorWarpGateController gate in warpGateArray) {
                        // Example: with the player planet at (0,0) and gates at (3,4) and (6,8),
                        // the distances are 5 and 10, so the first gate is kept.
                        float distance = Vector2.Distance(playerPlanetPos, gate.Pos);
                        
                        // Check if it's the closest gate so far
                        if (closestDistance == 0 || distance < closestDistance) {
                            closestGate = gate;
                            closestDistance = distance;
                        }
                    }
                    
                    // Null when the sector contains no warp gates.
                    return closestGate;
                }
            }
            return null;
        }
    }
}
