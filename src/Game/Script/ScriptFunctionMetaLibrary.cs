/*
 * Exposes script-callable functions, grouped under the library name "meta", that build and drive a
 * meta map (planet or sector view) from a script. Init binds each script name to a private
 * handler. Most handlers turn their arguments into string token arrays and pass them through
 * Dispatch to RootView.DispatchMeta for the map of the primary connection, so connectMeta must run
 * first; otherwise each call logs an error and does nothing. Fleet and asteroid handlers instead
 * look objects up by id in the connected controller and call them directly. A second connection,
 * opened only by SetPlanetBackgroundInfo, and the primary one are both released by
 * disposeMetaConnections or Dispose.
 */
using Game.Controllers;
using Game.Controllers.Meta;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Script;
using UnityEngine;
using Lib.Core.Utils;
using System;
using Game.Workers.Meta;

namespace Game.Script
{
    public sealed class ScriptFunctionMetaLibrary : ScriptFunctionLibrary
    {
        #region Constants
        public const string NAME = "meta";
        private static readonly Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ScriptFunctionMetaLibrary));
        #endregion
        #region Member Variables
        /// <summary>
        /// Records why this library suspended the script, so UpdateSuspended knows what to do on
        /// the next update; None leaves the decision to the base class.
        /// </summary>
        public enum SuspendReason
        {
            None,
            ResumeNextFrame_WithData,     // Wait 1 frame and send data to server.
        }

        public override string Name { get { return NAME; } }
        
        #endregion
        #region Private Member Variables
        /// <summary>
        /// Primary connection. Every Dispatch and every fleet or asteroid lookup goes through it,
        /// and ConnectMeta disposes the old handle before replacing it.
        /// </summary>
        private MetaConnectionHandle mMetaHandle;
        /// <summary>
        /// Sector-map connection. Only SetPlanetBackgroundInfo sets it and only DispatchSecondary
        /// reads it.
        /// </summary>
        private MetaConnectionHandle mSecondaryMetaHandle;

        private SuspendReason mSuspendReason = SuspendReason.None;
        /// <summary>
        /// Holds the reply set by RespondWith until UpdateSuspended hands it back and clears it.
        /// </summary>
        private string mReturnToServerVariable;

        #endregion
        #region Public Member Functions


        /// <summary>
        /// After RespondWith, the first suspended update resets the reason to None, moves the
        /// stored string into serverReturnVariable, clears the field and resumes with that string.
        /// Because the reason is reset, the reply is delivered once. Any other reason falls through
        /// to the base behaviour.
        /// </summary>
        public override ScriptUpdateState UpdateSuspended(float dt, ref string serverReturnVariable)
        {
            switch (mSuspendReason)
            {
                case SuspendReason.ResumeNextFrame_WithData:

                    mSuspendReason = SuspendReason.None;
                    serverReturnVariable = mReturnToServerVariable;
                    mReturnToServerVariable = null;
                    return ScriptUpdateState.ResumeWithString;
            }

            return base.UpdateSuspended(dt, ref serverReturnVariable);
        }

        #endregion
        #region Lifecycle

        public override void Init(ScriptInstance instance)
        {
            base.Init(instance);

            // The generic arguments must match each handler's parameter order; for example,
            // moveFleet takes a string id, int x, int y and float totalTime.
            Register<int, MetaConnectionType>("connectMeta", ConnectMeta);
            Register<bool>("enableMetaConnections", EnableMetaConnections);
            // Uses the same cleanup as Dispose, so a script can drop both connections before the
            // library is disposed.
            Register("disposeMetaConnections", CleanupConnections);


            Register<string, string, string, string>("setPlanetSize", SetPlanetSize);
            Register<
                string, string, string, string, string, string, bool, string>("createBase", CreateBase);
            Register<
                string, string, string, string, string, string, string>("createAsteroid", CreateAsteroid);
            Register<
                string, string, string, string, string, string, string, string, string, string, string, string>("createEnemyFleet", CreateEnemyFleet);
            Register<
                string, string, string, string, string, string, string, string, string, string, string, string>("createPlayerFleet", CreatePlayerFleet);
            Register<string, string, string, string>("setFleetStats", SetFleetStats);
            Register<string, int, int, float>("moveFleet", MoveFleet);
            Register<string, string, float, float, float>("moveFleetToInterceptAtPos", MoveFleetToInterceptAtPos);
            Register<string, string>("removeFleet", RemoveFleet);
            Register<string, bool, float>("setFleetInBattle", SetFleetInBattle);
            Register<string, string>("setFleetBattleResolved", SetFleetBattleResolved);
            Register<string>("resetFleetIdle", ResetFleetIdle);
            Register<string>("selectFleet", SelectFleet);
            Register<string, float>("setAsteroidTimer", SetAsteroidTimer);
            Register<string, float>("setMaxElapsedTimer", SetMaxElapsedTimer);
            Register<Vector2>("setCameraAtMetaPos", SetCameraAtMetaPos);
            Register<string>("setPlanetBackgroundInfo", SetPlanetBackgroundInfo);

            Register<string, float>("findBasesClosestToBase", FindBasesClosestToBase);
            Register<string>("findBasePosition", FindBasePosition);

            Register("testMeta", TestMeta);

            Register<int, string, string, FindFleetTargetWorker.FleetLocationType>("locateFleet", LocateFleet);
            Register("selectPlayerBase", SelectPlayerBase);
            Register("scrollToBase", ScrollToBase);
        }

        private void TestMeta()
        {
        }

        private void FindBasePosition(string id)
        {
        }

        private void FindBasesClosestToBase(string id, float maxDist)
        {
        }

        /// <summary>
        /// Stores the reply, marks the reason and suspends the script. The value reaches the caller
        /// later through UpdateSuspended, and a second call before then overwrites the first reply.
        /// </summary>
        private void RespondWith(string result)
        {
            mReturnToServerVariable = result;
            mSuspendReason = SuspendReason.ResumeNextFrame_WithData;
            mInstance.SuspendExecution();
        }

        /// <summary>
        /// Releases both connections after base disposal, using the same routine scripts reach
        /// through disposeMetaConnections.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            CleanupConnections();
        }

        private void CleanupConnections()
        {
            Disposable.SafeDispose(ref mMetaHandle);
            Disposable.SafeDispose(ref mSecondaryMetaHandle);
        }

        #endregion
        #region Helpers

        private void EnableMetaConnections(bool enabled)
        {
            Singleton<RootView>.Inst.SectorComms.Enable(enabled);
        }

        /// <summary>
        /// The previous primary handle is disposed before connecting, so repeated calls do not
        /// leave an earlier connection open. The new handle counts as usable only once
        /// CheckMetaHandle finds both it and its Controller non-null.
        /// </summary>
        private void ConnectMeta(int mapId, MetaConnectionType type)
        {
           Disposable.SafeDispose(ref mMetaHandle);
            mMetaHandle = Singleton<RootView>.Inst.ConnectMeta(mapId, type);
        }

        /// <summary>
        /// Gate for every primary-map operation. It returns false for a null handle or a null
        /// Controller, and logError=false lets a caller test without logging.
        /// </summary>
        private bool CheckMetaHandle(bool logError = true)
        {
            if (mMetaHandle == null || mMetaHandle.Controller == null)
            {
                if (logError) { log.Error(LogPrefix(), "Meta connection not yet established"); }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null both when there is no connection and when no fleet has this id, so callers
        /// need only one null test.
        /// </summary>
        private MetaFleetController GetFleet(string id, bool logError = true)
        {
            if (!CheckMetaHandle(logError)) { return null; }
            MetaFleetController controller = mMetaHandle.Controller.FindObj<MetaFleetController>(id);
            if (controller == null)
            {
                if (logError) {log.Error(LogPrefix(), "Unable to find fleet: ", id);}
                return null;
            }

            return controller;
        }

        /// <summary>
        /// Any exception from DispatchMeta is caught and reported remotely with the map id and the
        /// comma-joined tokens, so the failing message does not propagate into the script. For
        /// example, tokens {"t","b1","base"} are logged as "t,b1,base".
        /// </summary>
        private void Dispatch(string[] tokens)
        {
            if (!CheckMetaHandle()) { return; }
            try
            {
                Singleton<RootView>.Inst.DispatchMeta(tokens, mMetaHandle.Controller.MapId);
            }
            catch (Exception e)
            {
                log.Remote("CRITICAL.Script.DispatchMeta", LogPrefix(), "Failed processing tutorial message [", mMetaHandle.Controller.MapId, "]: ", string.Join(",", tokens), " Error: ", e);
            }
        }

        /// <summary>
        /// Tests only the handle for null, not its Controller. Its one caller,
        /// SetPlanetBackgroundInfo, checks the Controller before sending.
        /// </summary>
        private void DispatchSecondary(string[] tokens)
        {
            if (mSecondaryMetaHandle == null) { return; }
            try
            {
                Singleton<RootView>.Inst.DispatchMeta(tokens, mSecondaryMetaHandle.Controller.MapId);
            }
            catch (Exception e)
            {
                log.Remote(
                    "CRITICAL.Script.DispatchMeta", LogPrefix(), "Failed processing tutorial message [", mSecondaryMetaHandle.Controller.MapId,
                                                                 "]: ", string.Join(",", tokens), " Error: ",
                                                                 e);
            }
        }

        #endregion

        #region Scripted Meta Functions

        /// <summary>
        /// Sends one "s" message with width, height, visual and battle-lock values passed through
        /// unchanged.
        /// </summary>
        private void SetPlanetSize(string width, string height, string visual, string battleLocked)
        {
            if (!CheckMetaHandle()) { return; }
            Dispatch(new[] { "s", width, height, visual, battleLocked});
        }

        /// <summary>
        /// Sends three messages sharing the same id, in this order: "t" with the type, "ac" with
        /// the position and the local user id from Config, and "av" with level, protection as "1"
        /// or "0", name and VIP rank.
        /// </summary>
        private void CreateBase(string id, string baseType, string posX, string posY, string name, string level, bool protection, string vipRank)
        {
            if (!CheckMetaHandle()) { return; }
            string protect = protection ? "1" : "0";
            Dispatch(new[] { "t", id, baseType});

            Dispatch(
                new[]
                {
                    "ac", id, posX, posY, Singleton<Config>.Inst.USER_ID
                });

            Dispatch(new[] { "av", id, level, protect, name, vipRank});
        }

        /// <summary>
        /// Unlike CreateBase, the position goes in a separate "p" message. The "ac" message carries
        /// the level and a fixed "0", and "av" carries a fixed "1" before spawn level and spawn
        /// time.
        /// </summary>
        private void CreateAsteroid(string id, string asteroidType, string level, string posX, string posY, string spawnLevel, string spawnTime)
        {
            if (!CheckMetaHandle()) { return; }
            Dispatch(new[] { "t", id, asteroidType});

            Dispatch(
                new[]
                {
                    "ac", id, level, "0"
                });
            Dispatch(new[] { "p", id, posX, posY});
            Dispatch(new[] { "av", id, "1",spawnLevel, spawnTime});
        }
        
        /// <summary>
        /// Sends five messages for one id: t, ac, an, p and end. It differs from CreatePlayerFleet
        /// only in the sixth "ac" token, a fixed template name here where the player version sends
        /// "p".
        /// </summary>
        private void CreateEnemyFleet(string id, string owner, string baseFleetId, string fleetType, string level,
            string playerLevel, string name, string playerName, string posX, string posY, string rotation, string vipRank)
        {
            if (!CheckMetaHandle()) { return; }
            Dispatch(new[] { "t", id, fleetType}); 
            Dispatch(
                new[]
                {
                    "ac", id, owner, baseFleetId, level, string.Empty, "FleetTemplateAsteroid0002",
                    string.Empty
                });
            // Builds the fixed race pair "0:0" on the shared empty builder.
            string racepair = StringUtil.EmptyStringBuilder.Append("0").Append(":").Append("0").ToString();
            Dispatch(new[] { "an", id, name, level, playerName, playerLevel, racepair, "0", vipRank});
            Dispatch(new[] { "p", id, posX, posY, rotation}); 
            Dispatch(new[] { "end", id});
        }

        
        private void CreatePlayerFleet(string id, string owner, string baseFleetId, string fleetType, string level,
            string playerLevel, string name, string playerName, string posX, string posY, string rotation, string vipRank)
        {
            if (!CheckMetaHandle()) { return; }
            Dispatch(new[] { "t", id, fleetType});
            Dispatch(
                 new[]
                {
                    "ac", id, owner, baseFleetId, level, string.Empty, "p",
                    string.Empty
                });
            string racepair = StringUtil.EmptyStringBuilder.Append("0").Append(":").Append("0").ToString();
            Dispatch(new[] { "an", id, name, level, playerName, playerLevel, racepair, "0", vipRank});
            Dispatch(new[] { "p", id, posX, posY, rotation});
            Dispatch(new[] { "end", id});
        }
        
        /// <summary>
        /// Works only while the primary map is connected and the current view is a PlanetView. It
        /// replaces any earlier secondary handle with a FleetExtended connection to the sector map
        /// derived from the planet's map id. It then sends a 1000 by 1000 "s" message, a "t" and an
        /// "o" for a composite id, and "eof". With sector map 7 and planet map 42, the id is "7:42"
        /// and the "o" message carries "42".
        /// </summary>
        private void SetPlanetBackgroundInfo(string type)
        {
            if (!CheckMetaHandle()) { return; }
            if (GetView<PlanetView>() == null) { return; }
            Disposable.SafeDispose(ref mSecondaryMetaHandle);
            mSecondaryMetaHandle = Singleton<RootView>.Inst.ConnectMeta(MetaUtils.GetSectorMap(mMetaHandle.Controller.MapId),
                MetaConnectionType.FleetExtended);
            if (mSecondaryMetaHandle == null || mSecondaryMetaHandle.Controller == null)
            {
                log.Error(LogPrefix(), "Secondary meta connection not yet established");
                return;
            }

            string fleetId = StringUtil.EmptyStringBuilder.Append(mSecondaryMetaHandle.Controller.MapId).Append(":").Append(mMetaHandle.Controller.MapId).ToString();
            DispatchSecondary(new[] { "s", "1000", "1000",string.Empty,"0"});
            DispatchSecondary(new[] { "t", fleetId, type});
           
            DispatchSecondary(new[] { "o", fleetId, "0", "0", "100", "0",mMetaHandle.Controller.MapId.ToString(),string.Empty});
            DispatchSecondary(new[] { "eof" });


        }

        /// <summary>
        /// Sends "av" with health, cargo and capacity, followed by two fixed "0" tokens.
        /// </summary>
        private void SetFleetStats(string id, string health, string cargo, string capacity)
        {
            if (!CheckMetaHandle()) { return; }
            Dispatch(new[] { "av", id, health, cargo, capacity,"0","0"});
        }

        /// <summary>
        /// The move starts from the fleet's current position cut to whole numbers, with start time
        /// 0. The last argument is totalTime scaled by 0.001, so a totalTime of 2000 passes 2.
        /// </summary>
        private void MoveFleet(string id, int x, int y, float totalTime)
        {
            MetaFleetController controller = GetFleet(id);
            if (controller == null) { return; }

            Vector2 pos = controller.Pos;
            controller.TutorialResponseOnInstanceMove((int)pos.x,(int)pos.y,x,y, 0.0f, totalTime, totalTime*0.001f);
        }

        /// <summary>
        /// The fleet stops 40 units short of the end point, on the line from its start. With start
        /// (0,0) and end (100,0), dif becomes (40,0) and the intercept point is (60,0). Within one
        /// unit of the end (squared distance below 1), it logs and returns, which also avoids
        /// normalizing a near-zero vector.
        /// </summary>
        private void MoveFleetToInterceptAtPos(string id, string targetId, float endX, float endY, float totalTime)
        {
            MetaFleetController controller = GetFleet(id);
            if (controller == null) { return; }
            Vector2 start = controller.Pos;
            Vector2 end = new Vector2(endX, endY);
            Vector2 dif = end - start;
            if (dif.sqrMagnitude < 1.0f)
            {
                log.Error(LogPrefix(), "Fleets are already on top of each other");
                return;
            }
            dif = dif.normalized * 40.0f;
            Vector2 interceptPos = end - dif;
            controller.TutorialResponseOnInstanceIntercept(targetId, 1, (int)start.x, (int)start.y, (int)interceptPos.x, (int)interceptPos.y, 0.0f,
                totalTime, totalTime * 0.001f);
        }

        private void RemoveFleet(string id, string reason)
        {
            MetaFleetController controller = GetFleet(id);
            if (controller == null) { return; }
            controller.TutorialResponseOnRemove(reason);
        }
        
        private void SetFleetInBattle(string id, bool isBaseAttack, float rem)
        {
            MetaFleetController controller = GetFleet(id);
            if (controller == null) { return; }
            // The battle id is always "1", the same value SetFleetBattleResolved passes.
            controller.TutorialResponseOnBattleCreated("1", rem, isBaseAttack);
        }

        private void SetFleetBattleResolved(string id, string result)
        {
            MetaFleetController controller = GetFleet(id);
            if (controller == null) { return; }
            controller.TutorialResponseOnBattleResolved("1",result);
        }

        private void ResetFleetIdle(string id)
        {
            MetaFleetController controller = GetFleet(id);
            if (controller == null) { return; }
            controller.TutorialResetFleetIdle();
        }

        /// <summary>
        /// Only the local player's fleets can be selected. The manager receives the controller's
        /// FleetId as a string, not the script id.
        /// </summary>
        private void SelectFleet(string id)
        {
            MetaFleetController controller = GetFleet(id);
            if (controller == null) { return; }

            if (!controller.IsOwnedByLocalPlayer)
            {
                log.Error(LogPrefix(), "Cannot select a fleet that doesn't belong to the player: ", id);
                return;
            }

            // After the early return above, this test is always true when reached.
            if (controller.IsOwnedByLocalPlayer)
            {
                Singleton<global::Game.Controllers.Managers.FleetManager>.Inst.SelectFleet(controller.FleetId.ToString());
            }
        }

        /// <summary>
        /// Looks up an asteroid controller directly instead of going through GetFleet. The timer is
        /// set with fixed extra arguments 0.0, "timer" and 0.
        /// </summary>
        private void SetAsteroidTimer(string id, float time)
        {
            if (!CheckMetaHandle()) { return; }
            global::Game.Controllers.Meta.Planet.PlanetAsteroidController controller = mMetaHandle.Controller.FindObj<global::Game.Controllers.Meta.Planet.PlanetAsteroidController>(id);
            if (controller == null)
            {
                log.Error(LogPrefix(), "Unable to find asteroid: ", id);
                return;
            }

            controller.SetTimer(time, 0.0f, "timer", 0);
        }

        private void SetMaxElapsedTimer(string id, float max)
        {
            if (!CheckMetaHandle()) { return; }
            global::Game.Controllers.Meta.Planet.PlanetAsteroidController controller = mMetaHandle.Controller.FindObj<global::Game.Controllers.Meta.Planet.PlanetAsteroidController>(id);
            if (controller == null)
            {
                log.Error(LogPrefix(), "Unable to find asteroid: ", id);
                return;
            }
            controller.SetMaxElapsedTimer(max);
        }

       

        /// <summary>
        /// Needs no meta connection, only a current MetaView; if there is none, the call does
        /// nothing.
        /// </summary>
        private void SetCameraAtMetaPos(Vector2 pos)
        {
            MetaView view = GetView<MetaView>();
            if (view == null) { return; }
            view.ScrollToCentredCoordinates(pos, 0.0f);
        }
        #endregion


        /// <summary>
        /// Forwards straight to RootView without checking either connection.
        /// </summary>
        private void LocateFleet(int level, string type, string missionId, FindFleetTargetWorker.FleetLocationType locationType)
        {
            RootView view = Singleton<RootView>.Inst;
            view.LocateMissionFleet(level, type, missionId, locationType);
        }

        /// <summary>
        /// Acts only when the current view is the home planet: it scrolls to the base, then selects
        /// it if one is found. It replies "ERR" when the view is not a PlanetView or not the home
        /// planet. On success, or when no base is found, it sends no reply and does not suspend the
        /// script.
        /// </summary>
        private void SelectPlayerBase()
        {
            PlanetView planet = Singleton<RootView>.Inst.CurrentView as PlanetView;
            if (planet != null)
            {
                if (planet.MapId == Singleton<RootView>.Inst.HomePlanet)
                {
                    planet.ScrollToBase();
                    var basePlayer = planet.GetPlayerBase();
                    if (basePlayer != null)
                    {
                        basePlayer.MetaObjectSelect();
                        
                    }
                   
                }
                else
                {
                    RespondWith("ERR");
                }
            }
            else
            {
                RespondWith("ERR");
            }
        }
           

        /// <summary>
        /// Uses the same home-planet check as SelectPlayerBase but only scrolls, and does nothing
        /// in any other view.
        /// </summary>
        private void ScrollToBase()
        {
            PlanetView planet = Singleton<RootView>.Inst.CurrentView as PlanetView;
            if (planet != null && planet.MapId == Singleton<RootView>.Inst.HomePlanet)
            {
                planet.ScrollToBase();
                
            }
        }
    }
}
