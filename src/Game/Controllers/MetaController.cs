/*
 * Turns the server's text messages for one meta map into object controllers, warp controllers and
 * battle records, and mirrors them into the shared data Context under "instances.meta.<mapId>".
 * DispatchMeta is the entry point: an "s" message sets the map bounds, clears old state and marks
 * the controller connected, and only after that are instance, warp, end-of-data and per-object
 * messages handled. Battles are kept in a dictionary of participant lists, and each participant is
 * also written into a per-battle Context for the UI. Static helpers compare fleet levels against
 * thresholds read from the "attackThresholds" Context and write the verdict into context-menu
 * keys. The rest finds the nearest usable fleet, records escorts and forwards timed work to a
 * shared progress process.
 */
using Game.Comms;
using Game.Comms.Sector;
using Game.Controllers.Fleet;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Data;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using System.Text;
using System.Globalization;

namespace Game.Controllers
{
    public abstract class MetaController : GameController
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(MetaController));

        /// <summary>
        /// Handlers receive the instance id carried by a "wic" message.
        /// </summary>
        public delegate void OnCancelWarp(string ownerInstanceId);
        public delegate void OnNewWarp(MetaWarpController controller);

        /// <summary>
        /// Raised after each instance from a "t" message is created and initialised.
        /// </summary>
        public event Action<MetaObjectController> OnNewObject;
        public event Action<Rect> OnMetaViewReady;
        public event Action<Rect> OnMetaSizeChanged;
        /// <summary>
        /// Raised together with OnMetaInitialDataLoaded, once per load, when "eof" arrives; Clear
        /// lets them fire again on the next load.
        /// </summary>
        public event Action OnInitialDataLoaded;
        public event Action<int> OnMetaInitialDataLoaded;
        public event Action<MetaFleetController> OnFleetControllerReady;
        public event OnNewWarp OnWarp;
        public event OnCancelWarp OnWarpCancel;
        public event Action<MetaEscalationController> OnMetaEscalationReady;

        /// <summary>
        /// Results of the CanFleet* level checks: the target is below, inside or above the allowed
        /// level window.
        /// </summary>
        public const int TARGET_TOO_LOW = -1;
        public const int TARGET_OK = 0;
        public const int TARGET_TOO_HIGH = 1;

        /// <summary>
        /// Negative codes written to "meta.contextMenu.validTargetState" by
        /// UpdateValidTargetContextState; 0 means no rule blocks the target.
        /// </summary>
        public const int NO_COMBAT_ALLIANCE_FLAGSHIP = -1;
        public const int NO_COMBAT_ESCORTING_FLEET = -2;

        public static string CONTEXT_META_CONTEXT_MENU = "meta.contextMenu";
        public static string CONTEXT_META_CONTEXT_MENU_MAPTYPE = "meta.contextMenu.mapType";
        public static string CONTEXT_META_CONTEXT_MENU_MAPID = "meta.contextMenu.mapId";
        public static string CONTEXT_ATTACK_THRESHOLDS = "attackThresholds";
        public static string ATTACKABLE_FLEET_LEVELS = "attackThresholds.attackableFleetLevel";

        /// <summary>
        /// The keys are lower-cased when the table is built, and ResponseOnInstanceCreated
        /// lower-cases the secondary type before the lookup, so the match ignores case.
        /// </summary>
        public static readonly Dictionary<string, string> FALLBACK_TYPES = new Dictionary<string, string>()
        {
            { "VPCFleet".ToLower(), "FleetVEGA03"},
            { "VMFleet".ToLower(), "FleetVEGA03"},
            { "VSecFleet".ToLower(), "FleetVSEC03"}
        };

        public override string ControllerTypeName
        {
            get { return "MetaController"; }
        }

        /// <summary>
        /// Builds every path from one reused StringBuilder. For mapId 7, and a builder that starts
        /// empty, this gives "7:" as the instance prefix, "instances.meta.7" as the context path
        /// and "instances.meta.7." as the child prefix.
        /// </summary>
        public MetaController(SectorGatewayConnection sectorComms, int mapId)
        {
            StringBuilder sb = StringUtil.EmptyStringBuilder;

            mSectorComms = sectorComms;
            mMapId = mapId;
            mInstanceIdPrefix = sb.Append(mapId).Append(':').ToString();
            mMetaInstanceContext = sb.Empty().Append("instances.meta.").Append(mapId).ToString();
            // The builder still holds the context path here, so appending a dot turns it into the
            // prefix for instance keys.
            mMetaInstanceContextPrefix = sb.Append('.').ToString();
            mInstancesContext = Context.Root.Get(mMetaInstanceContext);

            if (mMultiProgressProcess == null)
            {
                // The progress process is created and registered with the scheduler here; Dispose
                // unregisters it, and the AddProcess and RemoveProcess calls do nothing after
                // that.
                mMultiProgressProcess = new MultiProgressProcess();
                mMultiProgressProcess.Init();
                Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(mMultiProgressProcess);
            }

            // Runs during construction, so overrides of RegisterTypes run before any derived
            // constructor body.
            RegisterTypes();
        }

        public override Context CurrentContext
        {
            get { return mInstancesContext; }
        }

        public bool IsConnected
        {
            get { return mConnected; }
        }

        public SectorGatewayConnection SectorComms
        {
            get { return mSectorComms; }
            set { mSectorComms = value; }
        }

        public MetaConnectionType ConnectionType { get; set; }

        public bool InitialDataLoaded
        {
            get { return mInitialDataLoaded; }
        }

        public abstract bool IsSectorMap { get; }


        /// <summary>
        /// Maps a target's escort id to the fleets escorting it; filled and emptied through the
        /// escort methods below.
        /// </summary>
        protected Dictionary<string, List<MetaFleetController>> mEscortParticipants = new Dictionary<string, List<MetaFleetController>>();

        /// <summary>
        /// Candidate fleets for the closest-fleet searches. It is filled by AddVegaFleet, loses
        /// controllers as they are disposed, and is set to null by Dispose.
        /// </summary>
        private List<MetaFleetController> mVegaFleetList = new List<MetaFleetController>();
        public List<MetaFleetController> VegaFleetList
        {
            get { return mVegaFleetList; }
        }

        private PlanetBaseController mPlayerBaseController = null;
        public PlanetBaseController PlayerBaseController
        {
            get { return mPlayerBaseController; }
            set { mPlayerBaseController = value; }
        }

        protected SectorGatewayConnection mSectorComms;
        protected readonly string mInstanceIdPrefix;
        protected readonly string mMetaInstanceContext;
        protected readonly string mMetaInstanceContextPrefix;


        protected Context mInstancesContext;

        protected bool mInitialDataLoaded = false;
        protected bool mConnected = false;

        /// <summary>
        /// Battle id to participant list; created lazily by RegisterBattle, so every reader first
        /// checks it for null.
        /// </summary>
        protected Dictionary<string, List<MetaObjectController>> mActiveBattles = null;

        private MultiProgressProcess mMultiProgressProcess = null;

        /// <summary>
        /// Keyed by the id taken from mWarpCount, which only ever grows, so Dictionary.Add never
        /// meets a duplicate key, even after Clear.
        /// </summary>
        Dictionary<int, MetaWarpController> mWarpControllers = new Dictionary<int, MetaWarpController>();
        public Dictionary<int, MetaWarpController> WarpControllers
        {
            get { return mWarpControllers; }
        }

        /// <summary>
        /// Makes the remote report of missing type data happen at most once per controller; local
        /// error logs are still written every time.
        /// </summary>
        private bool mHaveLoggedMissingTypeData = false;

        public override void Dispose()
        {
            mSectorComms = null;

            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mMultiProgressProcess);

            // Removes the whole "instances.meta.<mapId>" subtree, including every battle context
            // written under it.
            Lib.Engine.GameData.Context.Root.ClearData(mMetaInstanceContext);

            mActiveBattles = null;

            mInstancesContext = null;
        
            mVegaFleetList = null;
        	base.Dispose();
        }

        protected override void Clear()
        {
            // Each battle context must be cleared before the dictionary is emptied, because the
            // keys are needed to find the contexts.
            if (mActiveBattles != null)
            {
                foreach (string key in mActiveBattles.Keys)
                {
                    ClearBattleInstanceContext(key);
                }
                mActiveBattles.Clear();
            }

            mInitialDataLoaded = false;

            if (mVegaFleetList != null)
                mVegaFleetList.Clear();

            if (mWarpControllers != null)
            {
                // Warp controllers are disposed here and not only dropped, because the dictionary
                // is their only owner in this class.
                foreach (var kvp in mWarpControllers)
                    kvp.Value.Dispose();

                mWarpControllers.Clear();
            }

            base.Clear();
        }

        /// <summary>
        /// Resets the same state as an "s" message, ahead of the server sending a full map again.
        /// </summary>
        public void PrepareForServerReload()
        {
            Clear();
        }

        /// <summary>
        /// Keeps battle lists free of disposed controllers. When the last participant of a battle
        /// goes, the battle and its Context go too, so battle lookups never return an empty list.
        /// </summary>
        protected override void OnObjectDisposing(ObjectController controller)
        {
            MetaObjectController moc = controller as MetaObjectController;
            if (mActiveBattles != null && moc != null && moc.BattleId != null)
            {
                List<MetaObjectController> participants;
                if (mActiveBattles.TryGetValue(moc.BattleId, out participants))
                {
                    if (participants.Contains(moc))
                    {
                        log.Error("Battle '", moc.BattleId, "' removing participant ", controller.Id, " as participant has been disposed");
                        participants.Remove(moc);
                        if (participants.Count == 0)
                        {
                            ClearBattleInstanceContext(moc.BattleId);
                            mActiveBattles.Remove(moc.BattleId);
                        }
                    }
                }
            }

            if (controller is MetaFleetController && mVegaFleetList != null)
            {
                mVegaFleetList.Remove((MetaFleetController)controller);
            }

            base.OnObjectDisposing(controller);
        }

        protected virtual void RegisterTypes()
        {
            //fallback type
            SetDefaultType<MetaObjectController>();

            Register<MetaFleetController>("Fleet");
            Register<MetaEscalationController>("MetaMapEscalation");
        }

        /// <summary>
        /// Returns the first participant in registration order that the local player owns. It
        /// returns null when no battles exist, obj is null, obj has no battle id, or the battle is
        /// unknown.
        /// </summary>
        public MetaObjectController GetFirstPlayerBattleObject(MetaObjectController obj)
        {
            if (mActiveBattles == null || obj == null || obj.BattleId == null)
            {
                return null;
            }

            List<MetaObjectController> participants;
            if (!mActiveBattles.TryGetValue(obj.BattleId, out participants))
            {
                return null;
            }

            int numParticipants = participants.Count;
            for (int i = 0; i < numParticipants; ++i)
            {
                if (participants[i].IsOwnedByLocalPlayer)
                {
                    return participants[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true if this meta battle has a coop fleet as participant
        /// </summary>
        /// <param name="battleId">Battle identifier to look up</param>
        public bool IsCoopBattle(string battleId)
        {
            if (mActiveBattles == null)
                return false;
            List<MetaObjectController> participants = GetBattleParticipants(battleId);
            if (participants != null)
            {
                foreach (MetaObjectController participant in participants)
                {
                    if (participant.PlayerIdInt == 1)
                    {
                        // are they a fleet?
                        if (participant is MetaFleetController && (participant as MetaFleetController).IsCoopFleet)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the allied leader controller if this is a coop battle
        /// </summary>
        /// <param name="battleId">Id of battle to search</param>
        public MetaObjectController GetCoopLeader(string battleId)
        {
            if (mActiveBattles == null)
                return null;
            List<MetaObjectController> participants = GetBattleParticipants(battleId);
            if (participants != null)
            {
                MetaObjectController leader = null;
                bool hasLeader = false;
                foreach (MetaObjectController participant in participants)
                {
                    if (participant.IsLeader == 1 && (participant.IsOwnedByLocalPlayer || participant.IsOwnedByEnemyPlayer))
                    {
                        leader = participant;
                        continue;
                    }
                    if (participant.PlayerIdInt == 1 && (participant is MetaFleetController))
                    {
                        hasLeader = (participant as MetaFleetController).IsCoopFleet;
                    }
                }
                if (hasLeader)
                    return leader;
            }
            return null;
        }

        /// <summary>
        /// Returns the enemy leader controller of a coop battle
        /// </summary>
        /// <param name="battleId">Id of battle to search</param>
        public MetaObjectController GetCoopEnemyLeader(string battleId)
        {
            if (mActiveBattles == null)
                return null;
            List<MetaObjectController> participants = GetBattleParticipants(battleId);
            // Only a battle with exactly two participants can yield a result.
            if (participants != null && participants.Count == 2)
            {
                foreach (MetaObjectController participant in participants)
                {
                    if (participant.PlayerIdInt == 1)
                    {
                        // are they a fleet?
                        if (participant is MetaFleetController && (participant as MetaFleetController).IsCoopFleet)
                        {
                            return participant;
                        }

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the stored list itself, so a caller that changes it changes the battle. A null
        /// battleId throws from the dictionary lookup once any battle exists.
        /// </summary>
        public List<MetaObjectController> GetBattleParticipants(string battleId)
        {
            if (mActiveBattles == null)
                return null;
            List<MetaObjectController> ret;
            if (!mActiveBattles.TryGetValue(battleId, out ret))
                ret = null;
            return ret;
        }

        public void RegisterBattle(string battleId, MetaObjectController controller)
        {
            if (mActiveBattles == null)
                mActiveBattles = new Dictionary<string, List<MetaObjectController>>();

            List<MetaObjectController> participants;
            if (!mActiveBattles.TryGetValue(battleId, out participants))
            {
                participants = new List<MetaObjectController>();
                mActiveBattles.Add(battleId, participants);
            }

            // Repeat registration of the same controller is ignored, so numParticipants and the
            // participant links are written only once per controller.
            if (!participants.Contains(controller))
            {
                participants.Add(controller);
                SetUpBattleInstanceContext(battleId, controller);
            }
        }

        /// <summary>
        /// Drops the whole battle and its Context whatever controller is passed, unlike
        /// OnObjectDisposing, which removes one participant at a time.
        /// </summary>
        public void RegisterBattleRemoved(string battleId, MetaObjectController controller)
        {
            if (mActiveBattles != null)
            {
                if (mActiveBattles.ContainsKey(battleId))
                {
                    ClearBattleInstanceContext(battleId);
                    mActiveBattles.Remove(battleId);
                }
            }
        }

        /// <summary>
        /// Writes link strings into the battle's Context. For battle "b1" on map 7 with controller
        /// "f3", the key "b1.participants.f3" becomes "&gt;/instances.meta.7.f3" under the
        /// instances context.
        /// </summary>
        private void SetUpBattleInstanceContext(string battleId, MetaObjectController controller)
        {
            Context battleContext = mInstancesContext.Get(battleId);

            battleContext[StringUtil.EmptyStringBuilder.Append("participants.").Append(controller.Id).ToString()] = StringUtil.EmptyStringBuilder.Append(">/instances.meta.").Append(MapId).Append(".").Append(controller.Id).ToString();
            // Exists returns null when the key is absent; the placeholder is set only once, so a
            // player fleet already linked is not replaced by it.
            if (battleContext.Exists("playerFleet") == null)
                battleContext["playerFleet"] = ">/static.emptyMetaFleet";
            // A participant owned by the configured user replaces the placeholder, whatever was
            // there before.
            if (controller.PlayerId == Singleton<Config>.Inst.USER_ID)
            {
                battleContext["playerFleet"] = StringUtil.EmptyStringBuilder.Append(">/instances.meta.").Append(MapId).Append(".").Append(controller.Id).ToString();
            }

            // leave the coop player as empty in case a friend joins
            if (battleContext.Exists("coopLeader") == null)
                battleContext["coopLeader"] = ">/static.emptyMetaFleet";

            // A missing count starts at 0, so the first participant stores 1.
            battleContext["numParticipants"] = battleContext.GetValueOrElse("numParticipants", 0) + 1;

            UpdateBattleParticipantCount(battleContext, controller);
        }

        /// <summary>
        /// Raises totalSlotsAvailable to maxAssistingPlayers + 2 and never lowers it. With 3
        /// assisting players it becomes 5; a stored 6 stays 6. A missing value reads as -1, so the
        /// first call always writes at least 2.
        /// </summary>
        public void UpdateBattleParticipantCount(Context battleContext, MetaObjectController controller)
        {
            int assistingPlayers = controller.CurrentContext.GetValueOrElse("fleetTemplate.maxAssistingPlayers", 0);
            int totalSlots = battleContext.GetValueOrElse("totalSlotsAvailable", -1);
            if (assistingPlayers + 2 > totalSlots)
            {
                battleContext["totalSlotsAvailable"] = (assistingPlayers + 2);
            }
        }

        private void ClearBattleInstanceContext(string battleId)
        {
            mInstancesContext.ClearData(battleId);
        }

        public bool DispatchMeta(string[] tokens, int mapId)
        {
            // Each map has its own controller, so a mismatched mapId means the caller routed the
            // message wrongly.
            DebugUtils.Assert(mapId == mMapId, "Message dispatched to the wrong meta controller");

            // tokens[0] should be the command.
            if (tokens[0] == "s")
            {
                ResponseOnMetaSize(tokens);
                ResponseOnConnected();
                if (OnMetaViewReady != null)
                {
                    // Fires after Clear, the new Bounds and the connected flag are all in place,
                    // so listeners see the fresh map.
                    OnMetaViewReady.Invoke(Bounds);
                }

                return true;
            }

            // All other messages are dropped, and false returned, until an "s" message has
            // arrived.
            if (mConnected)
            {
                switch (tokens[0])
                {
                    case "t": // init specific object
                        {
                            ResponseOnInstanceCreated(tokens);
                            return true;
                        }
                    case "wi":
                        {
                            // Fields are x and y as ints, fleet info, progress as a float in
                            // invariant culture, duration as an int, then receiver info; a
                            // malformed field throws from Parse.
                            ResponseOnWarpIn(new Vector2(int.Parse(tokens[1]), int.Parse(tokens[2])), tokens[3], float.Parse(tokens[4], CultureInfo.InvariantCulture), int.Parse(tokens[5]), tokens[6]);
                            return true;
                        }
                    case "wic":
                        {
                            ResponseOnWarpInCancel(tokens[1]);
                            return true;
                        }
                    case "eof":
                        {
                            // Only the first "eof" after a Clear raises the events; later ones are
                            // acknowledged and ignored.
                            if (!mInitialDataLoaded)
                            {
                                log.Info("Initial data has loaded for map: ", MapId);
                                mInitialDataLoaded = true;

                                if (OnInitialDataLoaded != null)
                                    OnInitialDataLoaded.Invoke();

                                if (OnMetaInitialDataLoaded != null)
                                    OnMetaInitialDataLoaded.Invoke(MapId);

                                // force the music state to refresh in case there are no players in this map
                                Singleton<AudioStateMixer>.Inst.RefreshPeaceState();
                            }                                
                            return true;
                        }
                    default: // or else it should be an object update.
                        // Any other command is treated as an update for the object whose id is in
                        // the second token; with fewer than two tokens the message is reported as
                        // not handled.
                        return tokens.Length >= 2 && DispatchToObject(tokens[1], tokens);
                }
            }

            return false;
        }

        protected virtual void ResponseOnConnected()
        {
            mConnected = true;
        }

        protected void InvokeOnMetaSizeChanged()
        {
            if (OnMetaSizeChanged != null)
            {
                OnMetaSizeChanged.Invoke(Bounds);
            }
        }

        /// <summary>
        /// Clears before setting the new size so that objects from an earlier load don't survive
        /// into the new bounds. Tokens ["s", "2048"] give Rect(0, 0, 2048, 2048); invariant culture
        /// makes "2048.5" parse the same in every locale.
        /// </summary>
        protected virtual void ResponseOnMetaSize(string[] tokens)
        {
            Clear();
            float size = float.Parse(tokens[1], CultureInfo.InvariantCulture);
            Bounds = new Rect(0, 0, size, size);
            InvokeOnMetaSizeChanged();
        }

        protected virtual void ResponseOnInstanceCreated(string[] tokens)
        {
            // message format: t [id] [type] [secondary type, if present]
            string instId = tokens[1];
            string typeId = tokens[2];
            // For instance "f3" on map 7 this is "instances.meta.7.f3", and the type data is read
            // from "objects.<typeId>".
            string instContextKey = mMetaInstanceContextPrefix + instId;
            string typeContextKey = "objects." + typeId;

            Context instContext = Context.Root.Get(instContextKey);
            Context typeContext = Context.Root.Exists(typeContextKey) as Context;

            // Type data counts as usable only if it exists and has a non-empty "type" value;
            // otherwise the secondary type, when sent, is mapped through FALLBACK_TYPES.
            if (typeContext == null || String.IsNullOrEmpty(typeContext.GetValueOrElse("type", String.Empty)))
            {
                if (tokens.Length >= 4)
                {
                    string secondaryType = tokens[3];
                    string fallbackTypeId = string.Empty;
                    if (FALLBACK_TYPES.TryGetValue(secondaryType.ToLower(), out fallbackTypeId) && !String.IsNullOrEmpty(fallbackTypeId))
                        typeContext = Context.Root.Exists("objects." + fallbackTypeId) as Context;

                    // Both outcomes are logged locally on every message, but only the first
                    // problem seen by this controller is reported remotely.
                    if (typeContext == null || String.IsNullOrEmpty(typeContext.GetValueOrElse("type", String.Empty)))
                    {
                        log.Error("Unable to find appropriate fallback for meta ID: ", instId, ", Type: ", typeId, ", Secondary Type: ", secondaryType, ", Fallback: ", fallbackTypeId);
                        if (!mHaveLoggedMissingTypeData)
                        {
                            mHaveLoggedMissingTypeData = true;
                            log.Remote("ERROR.MetaController.ResponseOnInstanceCreated", "Unable to find meta type data for Type: ", typeId, ", Secodary Type: ", secondaryType);
                        }
                    }
                    else
                    {
                        log.Error("Missing type for meta ID: ", instId, ", Type: ", typeId, ", Secondary Type: ", secondaryType, ", Fallback: ", fallbackTypeId);
                        if (!mHaveLoggedMissingTypeData)
                        {
                            mHaveLoggedMissingTypeData = true;
                            log.Remote("WARN.MetaController.ResponseOnInstanceCreated", "Missing type info for meta intance, using fallback Type: ", typeId, ", Secodary Type: ", secondaryType, ", Fallback: ", fallbackTypeId);
                        }
                    }
                }
                else
                {
                    log.Error("Missing type for meta instance, no secondary type exists. ID: ", instId, ", Type: ", typeId);
                    if (!mHaveLoggedMissingTypeData)
                    {
                        mHaveLoggedMissingTypeData = true;
                        log.Remote("ERROR.MetaController.ResponseOnInstanceCreated", "Missing type info for meta intance, no secondary type exists. Type: ", typeId);
                    }
                }

                // Get returns the Context, creating it if absent, so the tag lookup below always
                // has a Context to read.
                if (typeContext == null) // really shouldn't happen, but fail safe anyway...
                    typeContext = Context.Root.Get(typeContextKey);
            }

            // Links the instance to the type path built from typeId.
            instContext["type"] = ">!/" + typeContextKey;

            string tag = typeContext["tag"] as string;
            // Type data without a tag falls back to the raw type id, which is then used to pick
            // the controller type.
            if (tag == null)
                tag = typeId;

            MetaObjectController obj = Create(instId, tag) as MetaObjectController;
            // Initialisation happens before OnNewObject so listeners receive a controller that is
            // already bound to its Context.
            obj.Init(this, instContextKey);

            if (OnNewObject != null)
            {
                OnNewObject.Invoke(obj);
            }
        }

        /// <summary>
        /// The warp gets the next id from mWarpCount, is stored so DisposeWarp and Clear can find
        /// it, and is shown through the OnWarp event. The receiver info is not passed on.
        /// </summary>
        protected virtual void ResponseOnWarpIn(Vector2 pos, string fleetInfo, float progress, int duration, string receiverInfo)
        {
            MetaWarpController controller = new MetaWarpController(mWarpCount++, this);
            mWarpControllers.Add(controller.Id, controller);
            controller.InitWarp(progress, duration, MetaWarpController.WarpType.In, fleetInfo, pos);
            TriggerWarpDisplay(controller);
        }

        /// <summary>
        /// Only raises the event; no warp is removed here. A warp leaves WarpControllers only
        /// through DisposeWarp or Clear.
        /// </summary>
        protected virtual void ResponseOnWarpInCancel(string instId)
        {
            if (OnWarpCancel != null)
                OnWarpCancel.Invoke(instId);
        }

        /// <summary>
        /// Shares mWarpCount with incoming warps, so ids stay unique across both warp directions.
        /// </summary>
        public void OnFleetWarpOut(MetaFleetController controller, float progress, float duration, int metaWarpType, bool warpUninterruptable)
        {
            MetaWarpController obj = new MetaWarpController(mWarpCount++, this);
            mWarpControllers.Add(obj.Id, obj);
            obj.InitWarp(progress, duration, MetaWarpController.WarpType.Out, controller, metaWarpType, warpUninterruptable);
            TriggerWarpDisplay(obj);
        }

        public void DisposeWarp(MetaWarpController warp)
        {
            mWarpControllers.Remove(warp.Id);
            warp.Dispose();
        }

        private int mWarpCount = 0;

        /// <summary>
        /// The base version returns the signed x difference; the closest-fleet searches take its
        /// absolute value on maps that aren't SectorController.
        /// </summary>
        public virtual float CalculateClosestVectorX(float x1, float x2)
        {
            return x1 - x2;
        }

        /// <summary>
        /// The level window applies only while at least one side is below levelFFA. With threshold
        /// 5 and levelFFA 30: attacker 10 against target 17 gives a difference of 7, which is
        /// TARGET_TOO_HIGH; target 4 gives -6, which is TARGET_TOO_LOW; attacker 32 against target
        /// 40 is TARGET_OK; attacker 25 against target 40 is checked and gives TARGET_TOO_HIGH.
        /// </summary>
        private static int CanFleetAttackTarget(int attackerLevel, int targetLevel, int attackThreshold, int levelFFA)
        {
            // skip check on valid level
            if (targetLevel < levelFFA || attackerLevel < levelFFA)
            {
                int levelDiff = targetLevel - attackerLevel;
                if (levelDiff < -attackThreshold)
                    return TARGET_TOO_LOW;
                if (levelDiff > attackThreshold)
                    return TARGET_TOO_HIGH;
            }
            return TARGET_OK;
        }

        /// <summary>
        /// Ranges whose top player level is below playerLevel are skipped, and the first range
        /// containing playerLevel whose offset window holds the target answers true. For a range of
        /// 10 to 20 with offsets -2 and +3, player 15 accepts targets 13 to 18. A null list or no
        /// match gives false.
        /// </summary>
        public static bool IsSafeFleetTarget(int playerLevel, int targetLevel)
        {
            // identify safe combat ranges based on server config
            List<FleetLevelRange> levels = Singleton<RootView>.Inst.AttackableFleetLevels();
            if (levels != null)
            {
                for (int i = 0, l = levels.Count; i < l; ++i)
                {
                    FleetLevelRange range = levels[i];
                    if (playerLevel > range.playerFleetMaxLevel)
                        continue;
                    if (playerLevel >= range.playerFleetMinLevel && playerLevel <= range.playerFleetMaxLevel)
                    {
                        if (targetLevel >= playerLevel + range.targetMinOffset && targetLevel <= playerLevel + range.targetMaxOffset)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sector maps and planet maps read separate threshold keys. A missing or empty value lets
        /// any attack through as TARGET_OK, and a value that isn't an integer makes int.Parse
        /// throw.
        /// </summary>
        public static int CanFleetAttackFleet(int attackerLevel, int targetLevel, int mapId)
        {
            Context attackThresholds = Context.Root.Get(MetaController.CONTEXT_ATTACK_THRESHOLDS);
            if (attackThresholds != null)
            {
                bool isSectorMap = MetaUtils.IsSectorMap(mapId);
                string levelStr;
                if (isSectorMap)
                    attackThresholds.TryGetValue("fleetVsFleetSector", out levelStr);
                else
                    attackThresholds.TryGetValue("fleetVsFleetPlanet", out levelStr);

                string levelFFA;
                if (isSectorMap)
                    attackThresholds.TryGetValue("fleetVsFleetSectorFFA", out levelFFA);
                else
                    attackThresholds.TryGetValue("fleetVsFleetPlanetFFA", out levelFFA);

                if (!string.IsNullOrEmpty(levelStr) && !string.IsNullOrEmpty(levelFFA))
                {
                    return CanFleetAttackTarget(attackerLevel, targetLevel, int.Parse(levelStr), int.Parse(levelFFA));
                }
            }
            return TARGET_OK;
        }

        /// <summary>
        /// Both keys must exist before any check runs; without either one the result is TARGET_OK.
        /// </summary>
        private static int CanFleetAttackBase(int attackerLevel, int targetLevel)
        {
            Context attackThresholds = Context.Root.Get(MetaController.CONTEXT_ATTACK_THRESHOLDS);
            string attackThresholdStr, attackThresholdFFA;
            if (attackThresholds != null
                && attackThresholds.TryGetValue("fleetVsBase", out attackThresholdStr)
                && attackThresholds.TryGetValue("fleetVsBaseFFA", out attackThresholdFFA))
            {
                return CanFleetAttackTarget(attackerLevel, targetLevel, int.Parse(attackThresholdStr), int.Parse(attackThresholdFFA));
            }
            return TARGET_OK;
        }

        /// <summary>
        /// Guarding a base uses exactly the same level window as attacking one.
        /// </summary>
        private static int CanFleetGuardBase(int guardLevel, int targetLevel)
        {
            return CanFleetAttackBase(guardLevel, targetLevel);
        }

        /// <summary>
        /// Uses the stricter of the planet and sector rules: the smaller threshold and the larger
        /// FFA level. Planet 5 and sector 8 give a threshold of 5; FFA levels 30 and 40 give 40. If
        /// any of the four keys is missing, the result is TARGET_OK.
        /// </summary>
        public static int CanFleetEscortFleet(int escortLevel, int targetLevel)
        {
            Context attackThresholds = Context.Root.Get(MetaController.CONTEXT_ATTACK_THRESHOLDS);
            string attackThresholdStrPlanet, attackThresholdStrSector;
            string attackThresholdPlanetFFA, attackThresholdSectorFFA;
            if (attackThresholds != null
                && attackThresholds.TryGetValue("fleetVsFleetPlanet", out attackThresholdStrPlanet)
                && attackThresholds.TryGetValue("fleetVsFleetSector", out attackThresholdStrSector)
                && attackThresholds.TryGetValue("fleetVsFleetPlanetFFA", out attackThresholdPlanetFFA)
                && attackThresholds.TryGetValue("fleetVsFleetSectorFFA", out attackThresholdSectorFFA))
            {
                int attackThreshold = Mathf.Min(int.Parse(attackThresholdStrPlanet), int.Parse(attackThresholdStrSector));
                int levelFFA = Mathf.Max(int.Parse(attackThresholdPlanetFFA), int.Parse(attackThresholdSectorFFA));
                return CanFleetAttackTarget(escortLevel, targetLevel, attackThreshold, levelFFA);
            }
            return TARGET_OK;
        }

        /// <summary>
        /// A negative fleet level gives "unknown". Bases use the attack rule when they aren't owned
        /// by the local player and the guard rule when they are. Other targets owned by the local
        /// player stay "normal".
        /// </summary>
        private static string levelDiffContextState(int selectedFleetLevel, MetaObjectController target)
        {
            string result = "unknown";
            if (selectedFleetLevel >= 0)
            {
                int levelResult = TARGET_OK;
                if (target is PlanetBaseController)
                {
                    if (!target.IsOwnedByLocalPlayer)
                        levelResult = CanFleetAttackBase(selectedFleetLevel, target.Level);
                    else
                        levelResult = CanFleetGuardBase(selectedFleetLevel, target.Level);
                }
                else if (!target.IsOwnedByLocalPlayer)
                {
                    // PlayerId must parse as an integer here; owners with ids under 1000 skip the
                    // level check entirely.
                    if (int.Parse(target.PlayerId) < 1000)
                        levelResult = TARGET_OK;
                    else
                        levelResult = CanFleetAttackFleet(selectedFleetLevel, target.Level, target.MapId);
                }
                switch (levelResult)
                {
                    case TARGET_TOO_LOW:
                        result = "toolow";
                        break;
                    case TARGET_TOO_HIGH:
                        result = "toohigh";
                        break;
                    case TARGET_OK:
                        result = "normal";
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// A thief target, or a missing fleet or target, always shows "normal", whatever the level
        /// difference.
        /// </summary>
        public void UpdateLevelDiffContextState(ProxyFleet selected, MetaObjectController target)
        {
            string result = "normal";

            if (selected != null && target != null)
            {
                MetaFleetController targetFleet = target as MetaFleetController;
                if (targetFleet != null && targetFleet.IsThief)
                {
                    result = "normal";
                }
                else
                {
                    result = levelDiffContextState(selected.Level, target);
                }
            }

            Context.Root["meta.contextMenu.levelDiffState"] = result;
        }

        /// <summary>
        /// Updates context to indicate warnings to player about selecting
        /// invalid target based on combat rules:
        /// * cannot attack flagships when in alliance
        /// * cannot attack fleets escorting
        /// </summary>
        /// <param name="selected">Selected player fleet (can be disbanding/stunned)</param>
        /// <param name="target">Target of selected player fleet (may be friend or stranger)</param>
        public void UpdateValidTargetContextState(ProxyFleet selected, MetaObjectController target)
        {
            int results = 0;

            if (selected != null && target != null)
            {
                if (target is MetaFleetController)
                {
                    MetaFleetController targetFleet = target as MetaFleetController;
                    if (targetFleet != null)
                    {
                        if (targetFleet.IsAlliedWithLocalPlayer && (targetFleet.HasAllianceFlagship || selected.HasAllianceFlagship))
                        {
                            results = NO_COMBAT_ALLIANCE_FLAGSHIP;
                        }
                        else if (targetFleet.EscortState() == 3 && !targetFleet.IsEscortTarget())
                        {
                            results = NO_COMBAT_ESCORTING_FLEET;
                        }
                    }
                }
                else if (target is PlanetBaseController)
                {
                    PlanetBaseController baseTarget = target as PlanetBaseController;
                    if (baseTarget != null)
                    {
                        if (baseTarget.IsAlliedWithLocalPlayer && selected.HasAllianceFlagship)
                        {
                            results = NO_COMBAT_ALLIANCE_FLAGSHIP;
                        }
                    }
                }
            }
            Context.Root["meta.contextMenu.validTargetState"] = results;
        }

        /// <summary>
        /// Does nothing after Dispose has set the list to null; adding the same fleet twice leaves
        /// it in the list only once.
        /// </summary>
        public void AddVegaFleet(MetaFleetController fleet)
        {
            if (mVegaFleetList == null)
                return;
            if (!mVegaFleetList.Contains(fleet))
            {
                mVegaFleetList.Add(fleet);
            }
        }

        /// <summary>
        /// A fleetLevel of 0 or less accepts any level. Dead fleets and fleets in battle are
        /// skipped. A type of "_" or one containing "CARGO" turns off the mission filter; otherwise
        /// the fleet's mission type must occur as a substring of type, so "PATROL|ESCORT" accepts
        /// "ESCORT". The strict less-than keeps the earliest fleet when two are equally close.
        /// </summary>
        public MetaFleetController FindClosestFleetToObject(MetaObjectController obj, int fleetLevel, string type)
        {
            if (obj == null)
                return null;

            float ret = float.PositiveInfinity;
            MetaFleetController closest = null;
            bool isCargoOnly = type == "_" || type.Contains("CARGO");

            foreach (MetaFleetController controller in mVegaFleetList)
            {
                bool fleetLevelOk = fleetLevel <= 0 ? true : fleetLevel > 0 ? (controller.Level == fleetLevel) : false;
                if (fleetLevelOk)
                {
                    if (controller.Health <= 0)
                    {
                        continue;
                    }
                    if (controller.ActivityState == "battle")
                    {
                        continue;
                    }
                    if (!isCargoOnly && !type.Contains(controller.FleetMissionType))
                    {
                        continue;
                    }

                    float dist = 0.0f;
                    // Sector maps use full 2D distance; other maps compare only the x positions
                    // through the overridable CalculateClosestVectorX.
                    if (this is SectorController)
                    {
                        dist = Vector2.Distance(obj.Pos, controller.Pos);
                    }
                    else
                    {
                        dist = Math.Abs(CalculateClosestVectorX(obj.Pos.x, controller.Pos.x));
                    }

                    if (dist < ret)
                    {
                        closest = controller;
                        ret = dist;
                    }
                }
            }

            return closest;
        }

        /// <summary>
        /// Same search and tie rule as FindClosestFleetToObject, but the fleet template must match
        /// exactly and no mission filter applies.
        /// </summary>
        public MetaFleetController FindClosestFleetTemplate(MetaObjectController obj, int fleetLevel, string fleetTemplate)
        {
            float ret = float.PositiveInfinity;
            MetaFleetController closest = null;

            foreach (MetaFleetController controller in mVegaFleetList)
            {
                if (controller.FleetTemplate != fleetTemplate)
                    continue;

                bool fleetLevelOk = fleetLevel <= 0 ? true : fleetLevel > 0 ? (controller.Level == fleetLevel) : false;
                if (fleetLevelOk)
                {
                    if (controller.Health <= 0)
                    {
                        continue;
                    }
                    if (controller.ActivityState == "battle")
                    {
                        continue;
                    }

                    float dist = 0.0f;
                    if (this is SectorController)
                    {
                        dist = Vector2.Distance(obj.Pos, controller.Pos);
                    }
                    else
                    {
                        dist = Math.Abs(CalculateClosestVectorX(obj.Pos.x, controller.Pos.x));
                    }

                    if (dist < ret)
                    {
                        closest = controller;
                        ret = dist;
                    }
                }
            }

            return closest;
        }

        /// <summary>
        /// All four process methods do nothing once Dispose has released the progress process.
        /// </summary>
        public void AddProcess(Context c, float reminingTime, Call onCompleteCall)
        {
            if (!Disposable.IsNullOrDisposed(mMultiProgressProcess))
            {
                mMultiProgressProcess.AddProcess(c, reminingTime, onCompleteCall);
            }
        }

        public void AddProcess(string id, float remainingTime, Call onCompleteCall)
        {
            if (!Disposable.IsNullOrDisposed(mMultiProgressProcess))
            {
                mMultiProgressProcess.AddProcess(id, remainingTime, onCompleteCall);
            }
        }

        public void RemoveProcess(string id)
        {
            if (!Disposable.IsNullOrDisposed(mMultiProgressProcess))
            {
                mMultiProgressProcess.RemoveProcess(id);
            }
        }

        public void RemoveProcess(Context c)
        {
            if (!Disposable.IsNullOrDisposed(mMultiProgressProcess))
            {
                mMultiProgressProcess.RemoveProcess(c);
            }
        }

        // Locally store the fleets escorting the target
        public void AddEscortRelationship(string targetId, MetaFleetController controller)
        {
            List<MetaFleetController> list;
            if (!mEscortParticipants.TryGetValue(targetId, out list))
            {
                list = new List<MetaFleetController>();
            }
            list.Add(controller);
            mEscortParticipants[targetId] = list;
        }

        // Remove escorting fleets
        public void RemoveEscortRelationship(string targetId, MetaFleetController controller)
        {
            List<MetaFleetController> list = new List<MetaFleetController>();
            if (mEscortParticipants.TryGetValue(targetId, out list))
            {
                list.Remove(controller);
            }
        }

        // Get the fleets escorting the specified target
        public List<MetaFleetController> GetEscorts(string targetId)
        {
            return mEscortParticipants.GetValueOrElse(targetId, null);
        }

        // Whether any escorting fleet isn't in combat
        public bool FleetHasIdleEscorts(MetaFleetController controller)
        {
            List<MetaFleetController> fleets = GetEscorts(controller.EscortIdentifier);
            if (fleets != null)
            {
                for (int i = 0; i < fleets.Count; i++)
                {
                    MetaFleetController fleet = fleets[i];
                    if (fleet.ActivityState != "battle")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The Trigger methods let other code raise these events; each call does nothing when no
        /// handler is subscribed.
        /// </summary>
        public void TriggerFleetControllerReady(MetaFleetController obj)
        {
            if (OnFleetControllerReady != null)
            {
                OnFleetControllerReady.Invoke(obj);
            }
        }

        public void TriggerWarpDisplay(MetaWarpController controller)
        {
            if (OnWarp != null)
            {
                OnWarp.Invoke(controller);
            }
        }

        public void TriggerOnMetaEscalationReady(MetaEscalationController controller)
        {
            if (OnMetaEscalationReady != null)
                OnMetaEscalationReady.Invoke(controller);
        }
    }
}
