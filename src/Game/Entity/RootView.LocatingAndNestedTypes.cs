/*
 * Locates fleets, warpgate spawners and the home planet for the player. Each locate method first
 * checks whether the target is on the current view and acts there directly. Otherwise it requests
 * a meta view switch whose SequentialWorker switches view, sleeps, then runs a finder worker. A
 * specific-fleet lookup sends a comms request, blocks further requests through
 * mCanRequestFindFleet, schedules a timeout and sets hud.findingFleet. The timeout callback and
 * FocusOnFoundFleet each dispose that scheduled call, reset hud.findingFleet to 0 and re-enable
 * requests. Failures show a NO_LOCATE popup whose text is resolved from the Context.Scratch values
 * i0 and s0.
 */
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Workers;
using System;
using UnityEngine;
using GameLog = Lib.Core.Logging.Log;
using Game.Comms.Base;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Event;
using Game.UIControllers;
using Game.Workers.Meta;
using Game.Workers.ViewSwitch.Base;
using Game.Workers.ViewSwitch.Default;
using Game.Workers.ViewSwitch.Meta.Sector;
using Game.Workers.ViewSwitch.Combat;

namespace Game.Entity
{
    public partial class RootView : Lib.Core.Utils.Singleton<RootView>
    {
        /// <summary>
        /// Undefined and NONE are aliases of None, so a view compared against any of the three
        /// matches the same value.
        /// </summary>
        public enum ViewType
        {
            None,
            Base,
            Planet,
            Sector,
            Combat,
            CombatTutorial,
            BaseCombat,
            CombatReplay,
            CombatReplayPending,
            BaseDeCloakPending,
            CombatPending,
            Loading,
            Undefined = None,
            NONE = None
        }

        /// <summary>
        /// Undefined is an alias of Unknown, not a separate state.
        /// </summary>
        public enum TutorialStateType
        {
            Unknown,
            Active,
            Inactive,
            Undefined = Unknown,
        }

        /// <summary>
        /// Locates a fleet given by its template.
        /// </summary>
        public void LocateMissionFleet(int level, string type, string missionId)
        {
            // Defaults to looking the fleet up by template.
            LocateMissionFleet(level, type, missionId, FindFleetTargetWorker.FleetLocationType.FleetTemplate);
        }

        public void LocateMissionFleet(int level, string type, string missionId, FindFleetTargetWorker.FleetLocationType locationType)
        {
            // Passes -1 as the map argument; the result later decides whether the sector or the
            // home planet is the destination.
            bool fleetOnSector = FindFleetTargetWorker.IsFleetOnSector(type, level, locationType, -1);

            string fleetType = Context.Root.GetValueOrElse("/objects." + type + ".fleetType.type", string.Empty);
            // Only fleets whose fleetType.type is "FleetAlienBase01" use the base encounter
            // event's targetSector, falling back to HomeSector when that value is absent; every
            // other type uses HomeSector.
            int targetSector = "FleetAlienBase01" == fleetType
                ? Context.Root.GetValueOrElse("/instances.base.BaseEncounterEvent.targetSector", Lib.Core.Utils.Singleton<RootView>.Inst.HomeSector)
                : Lib.Core.Utils.Singleton<RootView>.Inst.HomeSector;

            // A target sector of zero or less gives nowhere to switch to, so a popup is shown
            // instead and the method returns before any view request.
            if (0 >= targetSector)
            {
                var obj = Context.Root.Exists("objects." + type);
                Context objectContext = obj as Context;

                // When the object context is missing, the raw type string stands in for the themed
                // name.
                string nameContext = objectContext != null
                    ? objectContext.Process("[theme.nameContext]")
                    : type;

                // Scratch must be filled before Process below, because the message string resolves
                // these i0 and s0 values.
                Context.Scratch["i0"] = level;
                Context.Scratch["s0"] = nameContext;

                Lib.Core.Utils.Singleton<GameEventManager>.Inst.AddPopupDialog(
                    "NO_LOCATE",
                    "[/s.dialog_atkv_title]",
                    Context.Scratch.Process("[/s.locate_fleet_type_sector_failed]"),
                    GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                    null,
                    true,
                    false,
                    "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                    LAYER_WARNING_DIALOGS);

                return;
            }
            
            // A view switch is requested only when the target was not found on the current view.
            // It goes to targetSector when the fleet is on a sector, otherwise to HomePlanet.
            // TryOrFailWorker wraps the switch, the 0.5 sleep follows, and FindFleetTargetWorker
            // runs last.
            if (!CheckFleetOnCurrentView(targetSector, fleetOnSector, locationType, level, type, missionId))
            {
                RequestMetaView(fleetOnSector ? targetSector : Lib.Core.Utils.Singleton<RootView>.Inst.HomePlanet,
                    new SequentialWorker(
                        new TryOrFailWorker(new DefaultViewSwitchWorker()),
                        new SleepWorker(0.5f),
                        new FindFleetTargetWorker(type, level, missionId, locationType)));
            }
        }

        /// <summary>
        /// Planet selects the planet message family and the sector family otherwise; the sector
        /// branch also logs the failure on the current MetaView. A fleetLevel of 0 or less keeps
        /// the no-level message and sets no scratch values. For example, level 3, FleetTemplate and
        /// a named object give the "type failed" message with s0 set to the name and i0 set to 3.
        /// </summary>
        public void DisplayErrorIfFleetNotFound(bool planet, int fleetLevel, string type, FindFleetTargetWorker.FleetLocationType locationType, string missionId = "")
        {
            if (planet)
            {
                string message = "[/s.locate_no_level_fleet_failed]";
                if (0 < fleetLevel)
                {
                    if (FindFleetTargetWorker.FleetLocationType.FleetTemplate == locationType)
                    {
                        message = "[/s.locate_fleet_type_failed]";

                        var obj = Context.Root.Exists("objects." + type);
                        Context objectContext = obj as Context;
                        if (objectContext != null)
                        {
                            string nameContext = objectContext.Process("[theme.nameContext]");

                            bool mask = false;
                            // When the ref flag comes back true, the name is not stored and the
                            // generic message without a name is used.
                            nameContext = objectContext.Process("[theme.nameContext]", ref mask);
                            if (!mask)
                                Context.Scratch["s0"] = nameContext;
                            else
                                message = "[/s.locate_fleet_failed]";
                        }
                        else
                        {
                            message = "[/s.locate_fleet_failed]";
                        }
                    }
                    else
                    {
                        message = "[/s.locate_fleet_failed]";
                    }

                    Context.Scratch["i0"] = fleetLevel;
                }
                // Resolves the placeholders against the scratch values set above.
                message = Context.Scratch.Process(message);

                Lib.Core.Utils.Singleton<GameEventManager>.Inst.AddPopupDialog(
                    "NO_LOCATE",
                    "[/s.dialog_atkv_title]",
                    message,
                    GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                    null,
                    true,
                    false,
                    "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                    LAYER_WARNING_DIALOGS);
            }
            else
            {
                // Only a MetaView can record the failed locate; other views skip the log and still
                // show the dialog.
                var metaView = Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView as MetaView;
                if (null != metaView)
                {
                    metaView.LogLocateMissionFleetEvent(missionId, "0");
                }

                string message = "[/s.locate_no_level_fleet_sector_failed]";
                if (0 < fleetLevel)
                {
                    if (FindFleetTargetWorker.FleetLocationType.FleetTemplate == locationType)
                    {
                        message = "[/s.locate_fleet_type_sector_failed]";

                        var obj = Context.Root.Exists("objects." + type);
                        Context objectContext = obj as Context;
                        if (objectContext != null)
                        {
                            string nameContext = objectContext.Process("[theme.nameContext]");

                            bool mask = false;
                            // Same masking rule as the planet branch: a true flag falls back to
                            // the generic sector message.
                            nameContext = objectContext.Process("[theme.nameContext]", ref mask);
                            if (!mask)
                                Context.Scratch["s0"] = nameContext;
                            else
                                message = "[/s.locate_fleet_sector_failed]";
                        }
                        else
                        {
                            message = "[/s.locate_fleet_sector_failed]";
                        }
                    }
                    else
                    {
                        message = "[/s.locate_fleet_sector_failed]";
                    }

                    Context.Scratch["i0"] = fleetLevel;
                }
                message = Context.Scratch.Process(message);

                Lib.Core.Utils.Singleton<GameEventManager>.Inst.AddPopupDialog(
                    "NO_LOCATE",
                    "[/s.dialog_atkv_title]",
                    message,
                    GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                    null,
                    true,
                    false,
                    "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                    LAYER_WARNING_DIALOGS);
            }
        }

        /// <summary>
        /// Returns true only when the current view is a MetaView on the expected map and
        /// FindTargetClosestToHome succeeds; false tells callers to switch views. The expected map
        /// is targetSector for an alien sector with the fleet on it, HomeSector for a non-alien
        /// sector with the fleet on it, and HomePlanet when the fleet is not on a sector.
        /// </summary>
        private bool CheckFleetOnCurrentView(int targetSector, bool fleetOnSector, FindFleetTargetWorker.FleetLocationType locationType, int level, string type, string missionId)
        {
            // check if fleet is on the current view
            if (Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView is MetaView)
            {
                var metaView = Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView as MetaView;
                bool isAlien = IsAlienSector(targetSector);

                // An alien sector whose fleet is not on a sector falls through to the HomePlanet
                // branch.
                if (isAlien && fleetOnSector)
                {
                    if (targetSector == metaView.MapId)
                    {
                        return metaView.FindTargetClosestToHome(locationType, level, type, missionId);
                    }
                }
                else if (fleetOnSector)
                {
                    if (metaView.MapId == Lib.Core.Utils.Singleton<RootView>.Inst.HomeSector)
                    {
                        return metaView.FindTargetClosestToHome(locationType, level, type, missionId);
                    }
                }
                else
                {
                    if (metaView.MapId == Lib.Core.Utils.Singleton<RootView>.Inst.HomePlanet)
                    {
                        return metaView.FindTargetClosestToHome(locationType, level, type, missionId);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Calls are ignored while a previous request is pending. missionKey defaults to an empty
        /// string and rank defaults to -1 when absent.
        /// </summary>
        public void LocateSpecificFleetFromType(string type)
        {
            if (mCanRequestFindFleet)
            {
                Context objectContext = Context.Root.Exists("objects." + type)
                    as Context;

                string missionId = objectContext.GetValueOrElse<string>("missionKey", string.Empty);
                int fleetLevel = objectContext.GetValueOrElse<int>("rank", -1);

                // Outside a MetaView, currentMap stays -1 and hasFleetOfType stays false, so
                // CheckFleetOnCurrentView returns false and a request is sent.
                int currentMap = -1;
                bool hasFleetOfType = false;
                if (CurrentView is MetaView)
                {
                    currentMap = ((MetaView)(CurrentView)).MapId;
                    hasFleetOfType = FindFleetTargetWorker.IsFleetOnSector(type, fleetLevel, FindFleetTargetWorker.FleetLocationType.FleetTemplate, currentMap);
                }

                if (!CheckFleetOnCurrentView(currentMap, hasFleetOfType, FindFleetTargetWorker.FleetLocationType.SpecificFleet, fleetLevel, type, missionId))
                {
                    // send info requests for fleets to meta
                    BaseComms.RequestLocateSpecificFleet(type);

                    // Stays false until the timeout callback or FocusOnFoundFleet sets it back.
                    mCanRequestFindFleet = false;

                    // Disposes any earlier scheduled call first, so only one timeout is pending at
                    // a time.
                    Disposable.SafeDispose(ref mWaitForMetaFindFleetResponse);
                    // After a delay of 3, calls CallbackOnMetaResponseTimeout with the level, type
                    // and mission captured here.
                    mWaitForMetaFindFleetResponse = new Lib.Engine.Event.ScheduledCall(
                        Call.Make(CallbackOnMetaResponseTimeout, fleetLevel, type, missionId),
                        3f);

                    Lib.Core.Utils.Singleton<Scheduler>.Inst.Register(mWaitForMetaFindFleetResponse);

                    int lockVar = -1;
                    // Sets the flag to 1 only when the key exists and is currently 0.
                    if (Context.Root.TryGetValue("hud.findingFleet", out lockVar) && lockVar == 0)
                    {
                        Context.Root["hud.findingFleet"] = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the sector-family error for a SpecificFleet lookup, then clears the pending call,
        /// the HUD flag and the request block, mirroring what FocusOnFoundFleet does on success.
        /// </summary>
        private void CallbackOnMetaResponseTimeout(int level, string type, string missionId)
        {
            // dialog about not being able to find the fleet
            Lib.Core.Utils.Singleton<RootView>.Inst.DisplayErrorIfFleetNotFound(
                false,
                level,
                type,
                FindFleetTargetWorker.FleetLocationType.SpecificFleet,
                missionId);
            Disposable.SafeDispose(ref mWaitForMetaFindFleetResponse);

            Context.Root["hud.findingFleet"] = 0;

            mCanRequestFindFleet = true;
        }

        /// <summary>
        /// The token order is "FleetId", mapId, type. The guard needs at least three tokens, since
        /// indexes 1 and 2 are read.
        /// </summary>
        private void FocusOnFoundFleet(string[] tokens)
        {
            // "FleetId", mapId, type
            if (3 <= tokens.Length)
            {
                // Cancels the pending timeout so its error dialog does not appear.
                Disposable.SafeDispose(ref mWaitForMetaFindFleetResponse);

                Context.Root["hud.findingFleet"] = 0;

                // int.Parse throws on a non-numeric map id, which skips the rest of the method,
                // including re-enabling requests.
                int mapId = int.Parse(tokens[1]);
                string type = tokens[2];

                Context objectContext = Context.Root.Exists("objects." + type)
                    as Context;
                // An unknown type causes no view switch, but requests are still re-enabled below.
                if (objectContext != null)
                {
                    string missionId = objectContext.GetValueOrElse<string>("missionKey", string.Empty);
                    int fleetLevel = objectContext.GetValueOrElse<int>("rank", -1);
                    // The found mapId is both the destination and the map given to the finder
                    // worker.
                    RequestMetaView(mapId,
                        new SequentialWorker(new TryOrFailWorker(new DefaultViewSwitchWorker()),
                             new SleepWorker(0.5f), new FindFleetTargetWorker(type, fleetLevel, missionId, FindFleetTargetWorker.FleetLocationType.SpecificFleet, mapId)));

                }

                mCanRequestFindFleet = true;
            }
        }

        /// <summary>
        /// On the home sector's SectorView the spawner is found in place; any other view switches
        /// to HomeSector and runs LocateWarpGateWorker after the 0.5 sleep.
        /// </summary>
        public void LocateNearestWarpgateSpawnerToPlayerBase()
        {
            if (Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView is SectorView)
            {
                var view = Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView as SectorView;
                if (view.MapId == Lib.Core.Utils.Singleton<RootView>.Inst.HomeSector)
                {
                    view.FindWarpgateSpawnerClosestToHome();
                    return;
                }
            }

            RequestMetaView(Lib.Core.Utils.Singleton<RootView>.Inst.HomeSector,
                new SequentialWorker(new TryOrFailWorker(new DefaultViewSwitchWorker()),
                    new SleepWorker(0.5f), new LocateWarpGateWorker(-1, true)));
        }

        /// <summary>
        /// Same pattern as the warpgate lookup: find in place on the home sector, otherwise switch
        /// there and run LocatePlanetWorker for HomePlanet.
        /// </summary>
        public void LocateHomePlanet()
        {
            if (Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView is SectorView)
            {
                var view = Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView as SectorView;
                if (view.MapId == Lib.Core.Utils.Singleton<RootView>.Inst.HomeSector)
                {
                    view.FindHomePlanet();
                    return;
                }
            }

            RequestMetaView(Lib.Core.Utils.Singleton<RootView>.Inst.HomeSector,
                new SequentialWorker(new TryOrFailWorker(new DefaultViewSwitchWorker()),
                    new SleepWorker(0.5f),
                    new LocatePlanetWorker(Lib.Core.Utils.Singleton<RootView>.Inst.HomePlanet)));
        }

        // Don't make this a SyviTia, because clients will have to explicitly Dispose
        // this object, and it's nice for those interactions to be constrained to
        // plain C#.
        public sealed class GameTimeoutLockHandle : Disposable
        {
            /// <summary>
            /// A weak reference keeps the handle from holding RootView alive, and Dispose checks it
            /// against the live singleton.
            /// </summary>
            private WeakReference mRootViewRef;

            /// <summary>
            /// Registers with whichever RootView instance is current at construction.
            /// </summary>
            internal GameTimeoutLockHandle()
            {
                RootView rootView = RootView.Inst;

                mRootViewRef = new WeakReference(rootView);
                rootView.RegisterTimeoutLock(this);
            }

            static private Lib.Core.Logging.Logger timeoutLockLog = Lib.Core.Logging.Log.GetLoggerForClass(typeof(GameTimeoutLockHandle));

            /// <summary>
            /// A handle reaching finalisation undisposed logs a warning and disposes itself. A
            /// disposed handle has a null reference, so it is skipped.
            /// </summary>
            ~GameTimeoutLockHandle()
            {
                if (!this.IsDisposed && null != mRootViewRef)
                {
                    timeoutLockLog.Warn("Game timeout lock handle finalising before disposal");
                    Dispose();
                }
            }

            /// <summary>
            /// Unregisters only when the RootView it registered with is still the live instance.
            /// Nulling the reference makes later Dispose calls skip unregistering.
            /// </summary>
            public override void Dispose()
            {
                if (null != mRootViewRef)
                {
                    RootView liveRootView = RootView.Inst;
                    if (object.ReferenceEquals(liveRootView, mRootViewRef.Target as RootView))
                    {
                        liveRootView.UnregisterTimeoutLock(this);
                    }

                    mRootViewRef = null;
                }

                base.Dispose();
            }
        }

        /// <summary>
        /// Counters start at zero and are paired with the given controller.
        /// </summary>
        private struct MetaConnectionInfo
        {
            internal int Fleet;
            internal int FleetExtended;
            internal int Spectator;
            internal MetaController Controller;

            internal MetaConnectionInfo(MetaController control)
            {
                Fleet = 0;
                FleetExtended = 0;
                Spectator = 0;
                Controller = control;
            }
        }

        /// <summary>
        /// Pairs a view type with the init parameters it was opened with.
        /// </summary>
        private struct PreviousViewData
        {
            internal ViewType View;
            internal System.Object InitParms;

            internal PreviousViewData(ViewType view, System.Object initParams)
            {
                View = view;
                InitParms = initParams;
            }
        }

        /// <summary>
        /// Holds the view type, init parameters, delay and switch worker of a pending view change.
        /// </summary>
        private class SetCurrentViewInfo : SyviTia
        {
            public ViewType viewType;
            public System.Object initParams;
            public float delay;
            public IWorker viewSwitchWorker;
        }
    }
}
