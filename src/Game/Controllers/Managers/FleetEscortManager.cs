/*
 * Tracks escort groups as a tree of contexts under the root "escorts" node. Each group is keyed
 * "player:fleet" of its target and holds an "escorts" child with one entry per escorter. Server
 * updates come in through ResponseOnMetaEscort into OnPlayerEscort, and count updates come in
 * through SetEscortInformation. Both create groups on demand, add, update or remove escorter
 * entries, and dissolve a group once no escorter is left. Local proxy fleets and meta instance
 * contexts get "escort" and "escortGroup" values that are ">/" paths to their node or to static
 * defaults. Each group takes an index from a ten-slot pool that is refilled when the group
 * dissolves.
 */
using Game.Controllers.Fleet;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;

namespace Game.Controllers.Managers
{
    /// <summary>
    /// Owns the escort tree and the index pool; disposing clears every escort group under the root.
    /// </summary>
    public class FleetEscortManager : Disposable
    {
        #region Logger and Statics
        private static Logger log = Log.GetLoggerForClass(typeof(FleetEscortManager));
        /// <summary>
        /// A fleet's "escort.state": states 1 and 2 are pending, Target is a formed escort.
        /// </summary>
        public enum FleetEscortState
        {
            /// <summary>
            /// State 0 is also what OnPlayerEscort treats as removal of an escorter, and it is the
            /// fallback every state read here uses.
            /// </summary>
            None = 0,
            PendingRequest = 1,
            PendingAccept = 2,
            Target = 3,
        }

        /// <summary>
        /// Static "&gt;/" paths assigned to fleet and meta contexts in place of a real group node:
        /// no group, target, pending or enemy status, and an empty group.
        /// </summary>
        public static string EMPTY_ESCORT_CONTEXT = ">/static.emptyEscortStatus";
        public static string TARGET_ESCORT_CONTEXT = ">/static.escortTargetStatus";
        public static string PENDING_ESCORT_CONTEXT = ">/static.escortPendingStatus";
        public static string ENEMY_ESCORT_CONTEXT = ">/static.escortEnemyStatus";
        public static string EMPTY_ESCORT_GROUP_CONTEXT = ">/static.emptyEscort";
        #endregion

        /// <summary>
        /// Free group indices: GetNextIndex takes from the front and ReturnIndex appends at the
        /// back, so a returned index is reused only after the others.
        /// </summary>
        private List<int> mEscortIds;
        /// <summary>
        /// Token order is escorter player, target fleet, escorter fleet, target player; for example
        /// "A;7;3;B" gives escorter A:3 and target B:7.
        /// </summary>
        private struct EscortPair
        {
            public string TargetPlayerId;
            public string TargetFleetId;
            public string EscorterPlayerId;
            public string EscorterFleetId;
            public string TargetId;
            public string EscorterId;

            public EscortPair(string[] data)
            {
                EscorterPlayerId = data[0];
                EscorterFleetId = data[2];

                TargetPlayerId = data[3];
                TargetFleetId = data[1];

                // EscorterId is used relative to the target node, so in the example the escorter
                // entry lands at root path escorts.B:7.escorts.A:3, while TargetId "escorts.B:7"
                // is a root path.
                EscorterId = StringUtil.EmptyStringBuilder
                    .Append("escorts.")
                    .Append(EscorterPlayerId)
                    .Append(':')
                    .Append(EscorterFleetId)
                    .ToString();

                TargetId = StringUtil.EmptyStringBuilder
                    .Append("escorts.")
                    .Append(TargetPlayerId)
                    .Append(':')
                    .Append(TargetFleetId)
                    .ToString();
            }
        }
        /// <summary>
        /// Ten indices are available; once they are all taken, GetNextIndex hands out 0.
        /// </summary>
        public FleetEscortManager()
        {
            mEscortIds = new List<int>()
            { 1,2,3,4,5,6,7,8,9,10 };
        }
        public override void Dispose()
        {
            // Removes every group node but leaves the index pool as it is.
            Lib.Engine.GameData.Context.Root.ClearData("escorts");
            base.Dispose();
        }

        #region Read/Write
        public void ResponseOnMetaEscort(string[] tokens)
        {
            // Only the "ea" code is handled and other codes are ignored; Int32.Parse throws if the
            // state token isn't numeric.
            switch (tokens[0])
            {
                case "ea":
                    OnPlayerEscort(tokens[1], tokens[2], Int32.Parse(tokens[3]));
                    break;
            }
        }
        #endregion

        #region Setup and Lifecycle
        /// <summary>
        /// Walks the existing groups and takes the first match. If a group key equals this fleet's
        /// "USER_ID:id", the fleet is linked as the target; if a non-zero state exists under a
        /// group's escorts entry for it, it is linked as an escorter; otherwise both values fall
        /// back to the empty defaults.
        /// </summary>
        public void SetProxyFleetEscortInfo(ProxyFleet p)
        {
            var contextRoot = Lib.Engine.GameData.Context.Root.Get("escorts");
            var identifier = Singleton<Config>.Inst.USER_ID + ":" + p.Id;
            foreach (var v in contextRoot.Keys)
            {
                if (v == identifier)
                {
                    log.Info("Linking Proxy Fleet ", p.Id, " to Escort Group ", identifier, " as Target");
                    p.CurrentContext["escortGroup"] = ">/" + "escorts." + identifier;
                    p.CurrentContext["escort"] = TARGET_ESCORT_CONTEXT;
                    return;
                }

                // For group "B:7" and identifier "A:3" this reads "B:7.escorts.A:3.state" relative
                // to the escorts root, defaulting to 0.
                var state = contextRoot.GetValueOrElse(v + ".escorts." + identifier + ".state", 0);
                if (state != 0)
                {
                    log.Info("Linking Proxy Fleet ", p.Id, " to Escort Group ", v, " as Escort");
                    p.CurrentContext["escortGroup"] = ">/" + "escorts." + v;
                    p.CurrentContext["escort"] = ">/" + "escorts." + v + ".escorts." + identifier;
                    return;
                }
            }

            log.Info("No escort information for Proxy Fleet ", p.Id, " assigning static defaults");
            p.CurrentContext["escortGroup"] = EMPTY_ESCORT_GROUP_CONTEXT;
            p.CurrentContext["escort"] = EMPTY_ESCORT_CONTEXT;
        }

        /// <summary>
        /// Reads the id through the fleet's escortGroup path, giving the target's "player:fleet",
        /// or empty when the fleet isn't found.
        /// </summary>
        public string GetPlayerEscortTarget(string playerFleetId)
        {
            var fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(playerFleetId);
            if (fleet != null)
            {
                return fleet.CurrentContext.GetValueOrElse("escortGroup.id", String.Empty);
            }

            return String.Empty;
        }

        /// <summary>
        /// Only a fleet whose escort reads isTarget 1 tears its group down. All escorters are
        /// removed, other players' included, and then the group is dissolved once it is empty.
        /// Either way the fleet ends on the defaults.
        /// </summary>
        public void RemoveProxyFleetFromEscort(ProxyFleet p)
        {
            //If target, disband escort
            if (p.CurrentContext.GetValueOrElse("escort.isTarget", 0) == 1)
            {
                // Same root path EscortPair builds for a target, here for the local player's
                // fleet.
                var targetId = StringUtil.EmptyStringBuilder
                    .Append("escorts.")
                    .Append(Singleton<Config>.Inst.USER_ID)
                    .Append(':')
                    .Append(p.Id)
                    .ToString();

                // Null when the fleet has no group node, in which case nothing is dissolved and
                // only the defaults below are written.
                var context = GetContextForTarget(targetId);
                if (context != null)
                {
                    ForceDissolveEscorts(context, false);
                    ClearEscortIfEmpty(context, targetId, Singleton<Config>.Inst.USER_ID, p.Id);
                }
            }

            //Default settings
            p.CurrentContext["escortGroup"] = EMPTY_ESCORT_GROUP_CONTEXT;
            p.CurrentContext["escort"] = EMPTY_ESCORT_CONTEXT;
            if (p.MetaFleet != null)
            {
                // The meta controller is reset only when the proxy has a meta fleet.
                WriteContextToMetaController(p.MetaFleet.Id, EMPTY_ESCORT_CONTEXT);
            }
        }

        /// <summary>
        /// Looks in the named target's group and returns true as soon as any escorter key, of the
        /// form player:fleet, starts with the local user id.
        /// </summary>
        public bool IsPlayerEscorting(string playerId, string fleetId)
        {
            var targetId = StringUtil.EmptyStringBuilder.Append("escorts.")
                                    .Append(playerId)
                                    .Append(':')
                                    .Append(fleetId)
                                    .ToString();
            var context = GetContextForTarget(targetId);
            if (context != null)
            {
                var escorts = context.Exists("escorts") as Context;
                if (escorts != null)
                {
                    foreach (var key in escorts.Keys)
                    {
                        var player = key.Substring(0, key.IndexOf(':'));
                        if (player == Singleton<Config>.Inst.USER_ID)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        #endregion

        #region Updating
        //1.  Are we involved?
        //2.  Is this create? is this local? 
        private void OnPlayerEscort(string metaInstance, string data, int state)
        {
            //0.  Parse Meta Data
            var tokens = data.Split(';');
            // Fewer than four ';'-separated fields can't fill an EscortPair, so the update is
            // dropped.
            if (tokens.Length < 4)
            {
                return;
            }
            var pair = new EscortPair(tokens);

            // Updates between two other players are ignored entirely, so groups exist only where
            // the local user is target or escorter.
            if (pair.TargetPlayerId == Singleton<Config>.Inst.USER_ID || pair.EscorterPlayerId == Singleton<Config>.Inst.USER_ID)
            {
                if (String.IsNullOrEmpty(tokens[3]))
                {
                    return;
                }

                // Pending states (1 and 2) create no group node. Only the local escorter's fleet
                // is switched to the pending status with the empty group; the target side sees
                // nothing until a later update.
                if (state == 1 || state == 2)
                {
                    if (pair.EscorterPlayerId == Singleton<Config>.Inst.USER_ID)
                    {
                        SetPendingEscort(pair.EscorterFleetId);
                    }
                    return;
                }

                //1.  Get target context, and create if it doesn't exist
                var targetContext = GetContextForTarget(pair.TargetId);
                if (targetContext == null)
                {
                    // Get creates the node. It is filled with defaults, its id "B:7" and an index
                    // from the pool, which is 0 once the pool is empty.
                    targetContext = Lib.Engine.GameData.Context.Root.Get(pair.TargetId);
                    WriteDefaultsToContext(targetContext);
                    targetContext["id"] = StringUtil.EmptyStringBuilder
                                            .Append(pair.TargetPlayerId)
                                            .Append(':')
                                            .Append(pair.TargetFleetId)
                                            .ToString();
                    targetContext["index"] = GetNextIndex();

                    log.Info(pair.TargetId, " : CREATED");
                }

                if (pair.TargetPlayerId == Singleton<Config>.Inst.USER_ID)
                {
                    // Passing TargetId twice makes SetPlayerFleetContext mark the fleet as the
                    // target rather than as an escorter.
                    SetPlayerFleetContext(pair.TargetFleetId, pair.TargetId, pair.TargetId, false);
                }

                //2.  Set or create escort information
                var escortContext = GetContextForEscort(targetContext, pair.EscorterId);
                if (escortContext == null)
                {
                    // New escorter entries start with isTarget 0; their state is written in the
                    // next step.
                    escortContext = targetContext.Get(pair.EscorterId);
                    escortContext["isTarget"] = 0;

                    log.Info(pair.TargetId, " : ADDING - ", pair.EscorterId);
                }

                if (pair.EscorterPlayerId == Singleton<Config>.Inst.USER_ID)
                {
                    SetPlayerFleetContext(pair.EscorterFleetId, pair.TargetId, pair.EscorterId, false);
                }

                //3.  Update state
                if (state != 0)
                {
                    // Any state other than 0, 1 or 2 is stored. The meta instance's escort is then
                    // pointed at the entry, for example ">/escorts.B:7.escorts.A:3".
                    log.Info(pair.TargetId, " : ", pair.EscorterId, " changing state to ", state);
                    escortContext["state"] = state;
                    WriteContextToMetaController(metaInstance, 
                            StringUtil.EmptyStringBuilder.Append(">/")
                                .Append(pair.TargetId)
                                .Append('.')
                                .Append(pair.EscorterId)
                                .ToString());
                }
                //4.  Remove Escorter
                else
                {
                    // The creation steps above run even for a removal, so removing from an unknown
                    // group builds the group and entry first. The empty check below then dissolves
                    // it again.
                    log.Info(pair.TargetId, " : REMOVING - ", pair.EscorterId);
                    RemoveEscorter(targetContext, pair.EscorterId);

                    if (pair.EscorterPlayerId == Singleton<Config>.Inst.USER_ID)
                    {
                        SetPlayerFleetContext(pair.EscorterFleetId, String.Empty, String.Empty);
                    }

                    WriteContextToMetaController(metaInstance, FleetEscortManager.EMPTY_ESCORT_CONTEXT);
                    // Dissolves the group only if this was its last escorter.
                    ClearEscortIfEmpty(targetContext, pair.TargetId, pair.TargetPlayerId, pair.TargetFleetId);
                }
            }
        }

        /// <summary>
        /// Accepts either a bare "player:fleet" key, as ForceDissolveEscorts passes, or one already
        /// prefixed with "escorts.". It always clears the entry under the target's escorts child.
        /// </summary>
        private void RemoveEscorter(Context targetContext, string escorterId)
        {
            if (!escorterId.StartsWith("escorts."))
            {
                escorterId = "escorts." + escorterId;
            }
            targetContext.ClearData(escorterId);
        }

        /// <summary>
        /// Returns the group's index to the pool before clearing its node; index 0 is not returned
        /// because it marks a group created while the pool was empty.
        /// </summary>
        private void DissolveEscortGroup(string targetId)
        {
            var targetContext = Lib.Engine.GameData.Context.Root.Get(targetId);
            var index = targetContext.GetValueOrElse("index", 0);
            if (index != 0)
            {
                ReturnIndex(index);
            }
            log.Info(targetId, " Dissolved, all context cleared");
            Lib.Engine.GameData.Context.Root.ClearData(targetId);
        }

        /// <summary>
        /// With allianceOnly, removes only escorters owned by other players and keeps the local
        /// user's. Without it, removes every escorter and resets the meta controller of each local
        /// one.
        /// </summary>
        private void ForceDissolveEscorts(Context targetContext, bool allianceOnly = true)
        {
            var escorts = targetContext.Exists("escorts") as Context;
            if (escorts == null)
            {
                return;
            }

            //Log for identifying group
            var identifier = targetContext.GetValueOrElse("id", String.Empty);

            //For each escort in the context, remove it and set to empty
            //Not we have to iterate on copy as iteration on live is not allowed
            log.Info(identifier, " : Clearing all escorts");
            // Keys are copied first because the escorts map can't be changed while it is being
            // enumerated.
            var escortsList = new List<string>();
            foreach (var key in escorts.Keys)
            {
                escortsList.Add(key);
            }
            
            for (int i = 0; i < escortsList.Count; i++)
            {
                var oKey = escortsList[i];
                // Keys have the form player:fleet, so tokens[0] is the owner and tokens[1] the
                // fleet id.
                var tokens = oKey.Split(':');
                if (allianceOnly && tokens[0] != Singleton<Config>.Inst.USER_ID)
                {
                    log.Info(identifier, " : Dissolving Alliance ", oKey);
                    RemoveEscorter(targetContext, oKey);
                } 
                else if (!allianceOnly)
                {
                    log.Info(identifier, " : Dissolving ", oKey);
                    RemoveEscorter(targetContext, oKey);
                    if (tokens[0] == Singleton<Config>.Inst.USER_ID)
                    {
                        // Only the meta controller is reset here; the fleet's own context is left
                        // to the caller.
                        var tf = Singleton<FleetManager>.Inst.GetFleetFromBaseId(tokens[1]);

                        if (tf != null && tf.MetaFleet != null)
                        {
                            WriteContextToMetaController(tf.MetaFleet.Id, FleetEscortManager.EMPTY_ESCORT_CONTEXT);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the group had no escorters and was dissolved, and also resets the
        /// local target fleet to defaults. Returns false when escorters remain.
        /// </summary>
        private bool ClearEscortIfEmpty(Context targetContext, string targetId, string targetPlayerId, string targetFleetId)
        {
            var contextMap = targetContext.Get("escorts") as ContextMap;

            if (contextMap.Count <= 0)
            {
                log.Info(targetId, " : No escorts left, Dissolving");
                DissolveEscortGroup(targetId);

                if (targetPlayerId == Singleton<Config>.Inst.USER_ID)
                {
                    SetPlayerFleetContext(targetFleetId, String.Empty, String.Empty);
                }

                return true;
            }
            log.Info(targetId, " : Escorts still remaining ", contextMap.Count);
            return false;
        }

        public Context GetContextForTarget(string target)
        {
            // A lookup only, giving null when absent; the callers use Get where a node should be
            // created.
            return Lib.Engine.GameData.Context.Root.Exists(target) as Context;
        }
        public Context GetContextForEscort(Context escortContext, string escort)
        {
            return escortContext.Exists(escort) as Context;
        }

        /// <summary>
        /// Marks a local escorter fleet as pending with the empty group; an unknown fleet id is
        /// ignored.
        /// </summary>
        private void SetPendingEscort(string fleetId)
        {
            var fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);

            if (fleet != null)
            {
                fleet.CurrentContext["escortGroup"] = EMPTY_ESCORT_GROUP_CONTEXT;
                fleet.CurrentContext["escort"] = PENDING_ESCORT_CONTEXT;
            }
        }
        /// <summary>
        /// An empty targetId resets the fleet to defaults. Otherwise both values are rewritten when
        /// the stored group id differs, and a targetId equal to fleetEscortId means the fleet is
        /// the target. updateMeta copies the same values to the meta fleet. An unknown fleet only
        /// logs an error.
        /// </summary>
        private void SetPlayerFleetContext(string fleetId, string targetId, string fleetEscortId, bool updateMeta = false)
        {
            var fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);
            if (fleet != null)
            {
                if (String.IsNullOrEmpty(targetId))
                {
                    fleet.CurrentContext["escortGroup"] = EMPTY_ESCORT_GROUP_CONTEXT;
                    fleet.CurrentContext["escort"] = EMPTY_ESCORT_CONTEXT;
                    if (updateMeta && fleet.MetaFleet != null)
                    {
                        fleet.MetaFleet.CurrentContext["escortGroup"] = EMPTY_ESCORT_GROUP_CONTEXT;
                        fleet.MetaFleet.CurrentContext["escort"] = EMPTY_ESCORT_CONTEXT;
                    }
                }
                else if (fleet.CurrentContext.GetValueOrElse("escortGroup.id", String.Empty) != targetId)
                {
                    // The group value is the target's root path with the ">/" prefix, for example
                    // ">/escorts.B:7".
                    var escortGroupTarget = ">/" + targetId;
                    fleet.CurrentContext["escortGroup"] = escortGroupTarget;
                    if (updateMeta && fleet.MetaFleet != null)
                    {
                        fleet.MetaFleet.CurrentContext["escortGroup"] = escortGroupTarget;
                    }

                    if (targetId == fleetEscortId)
                    {
                        fleet.CurrentContext["escort"] = TARGET_ESCORT_CONTEXT;
                        if (updateMeta && fleet.MetaFleet != null)
                        {
                            fleet.MetaFleet.CurrentContext["escort"] = TARGET_ESCORT_CONTEXT;
                        }
                    }
                    else
                    {
                        // An escorter points at its entry beneath the target, for example
                        // ">/escorts.B:7.escorts.A:3".
                        var escortTarget = ">/" + targetId + "." + fleetEscortId;
                        fleet.CurrentContext["escort"] = escortTarget;
                        if (updateMeta && fleet.MetaFleet != null)
                        {
                            fleet.MetaFleet.CurrentContext["escort"] = escortTarget;
                        }
                    }
                }
                //Update states/geometry now, instead of waiting on event
                fleet.OnEscortStateChange(-1);
            }
            else
            {
                log.Error("CANT FIND PROXY FLEET WITH ID " + fleetId);
            }
        }

        /// <summary>
        /// Values a new group node starts with before its id and index are set.
        /// </summary>
        public static void WriteDefaultsToContext(Context c)
        {
            c["id"] = string.Empty;
            c["index"] = 0;
            c["escortRemaining"] = 0;
            c["escortPinned"] = 0;
        }
        /// <summary>
        /// Builds the meta path from the part of metaInstance before ':', so "7:42" becomes
        /// "instances.meta.7.7:42". Nothing is written if that node doesn't exist.
        /// </summary>
        public void WriteContextToMetaController(string metaInstance, string redirectPath)
        {
            log.Trace("Setting ", metaInstance, " context to ", redirectPath);
            var metaId = StringUtil.EmptyStringBuilder.Append("instances.meta.")
                                    .Append(metaInstance.Split(':')[0])
                                    .Append('.')
                                    .Append(metaInstance)
                                    .ToString();
            var fContext = Lib.Engine.GameData.Context.Root.Exists(metaId) as Context;
            if (fContext != null)
            {
                fContext["escort"] = redirectPath;
            }
        }
        #endregion

        #region Setter/Getter Helpers
        /// <summary>
        /// Applies a remaining/total count to the group of player:fleet. With no group and
        /// remaining below total, it creates one. With a group and remaining equal to total, it
        /// drops other players' escorters and dissolves the group if it is empty. In all other
        /// cases it records remaining and pinned on the existing group.
        /// </summary>
        public void SetEscortInformation(string metaInstance, string playerId, string fleetId, int remaining, 
                                                                int total, int pinned = -1)
        {
            var targetId = StringUtil.EmptyStringBuilder.Append("escorts.")
                                    .Append(playerId)
                                    .Append(':')
                                    .Append(fleetId)
                                    .ToString();
            log.Trace(metaInstance, " - Escort Group:", targetId, " : Setting escort information: ", 
                                                        playerId, ",", fleetId, ",", remaining, "/", total, " ",pinned);
            
            var context = GetContextForTarget(targetId);
            //We need to create on the fly if we are already past the creation phase
            if (context == null)
            {   //We should not be created at full, ergo implies that someone is escorting us already
                // For example, remaining 2 of total 4 creates the group, while 4 of 4 with no
                // group changes nothing.
                if (remaining < total)
                {
                    log.Info(targetId, " : Force Creating escort.  Remaining:",remaining,". Total:",total);
                    context = Lib.Engine.GameData.Context.Root.Get(targetId);
                    WriteDefaultsToContext(context);
                    context["id"] = StringUtil.EmptyStringBuilder.Append(playerId).Append(':').Append(fleetId).ToString();
                    context["index"] = GetNextIndex();
                    if (playerId == Singleton<Config>.Inst.USER_ID)
                    {
                        SetPlayerFleetContext(fleetId, targetId, targetId);
                    }
                }

            }
            else if (remaining == total)
            {
                // Local escorters are kept, so the group survives while any remain. This path
                // returns without recording the remaining count.
                ForceDissolveEscorts(context, true);
                if(ClearEscortIfEmpty(context, targetId, playerId, fleetId))
                {
                    log.Info(targetId, " : Dissolve complete.  Clearing");
                    WriteContextToMetaController(metaInstance, FleetEscortManager.EMPTY_ESCORT_CONTEXT);
                }
                return;
            }

            if (context != null)
            {
                log.Trace("Target context still exists...");
                // Reached for an existing group that isn't full, or for a group just created
                // above.
                context["escortRemaining"] = remaining;

                // -1 means leave the stored pinned value unchanged.
                if (pinned != -1)
                {
                    context["escortPinned"] = pinned;
                }
                
                WriteContextToMetaController(metaInstance, TARGET_ESCORT_CONTEXT);
            }
        }
        /// <summary>
        /// Builds the "escorts.player:fleet" root path and delegates to the string overload.
        /// </summary>
        public void SetInt(string playerId, string fleetId, string property, int value)
        {
            SetInt(StringUtil.EmptyStringBuilder.Append("escorts.")
                                    .Append(playerId)
                                    .Append(':')
                                    .Append(fleetId)
                                    .ToString(),
                                    property,
                                    value);
        }
        /// <summary>
        /// Sets one integer on an existing group node, adding the "escorts." prefix if it is
        /// missing. Unknown groups are left alone.
        /// </summary>
        public void SetInt(string identifier, string property, int value)
        {
            if (!identifier.StartsWith("escorts."))
            {
                identifier = "escorts." + identifier;
            }
            var context = GetContextForTarget(identifier);
            if (context != null)
            {
                context[property] = value;
            }
        }
        #endregion

        #region Help Numbers
        /// <summary>
        /// Hands out the front of the pool, or 0 when the pool is empty.
        /// </summary>
        public int GetNextIndex()
        {
            if (mEscortIds == null || mEscortIds.Count <= 0)
            {
                return 0;
            }

            var cId = mEscortIds[0];
            mEscortIds.RemoveAt(0);
            return cId;
        }
        public void ReturnIndex(int index)
        {
            // Appends without checking for duplicates or range, so each index should be returned
            // only once.
            mEscortIds.Add(index);
        }
        #endregion

        #region Leave Mechanics
        /// <summary>
        /// Acts only when the fleet's escort state is non-zero. A target asks the sector comms to
        /// disband the whole escort, and an escorter asks to stop its own escort.
        /// </summary>
        public void DisbandEscort(ProxyFleet fleet)
        {
            if (fleet.CurrentContext.GetValueOrElse("escort.state", 0) != 0)
            {
                if (fleet.CurrentContext.GetValueOrElse("escort.isTarget", 0) == 1)
                {
                    Singleton<RootView>.Inst.SectorComms.DisbandEscort(fleet.MetaFleet.MapId, fleet.MetaFleet.Id);
                }
                else
                {
                    Singleton<RootView>.Inst.SectorComms.Stop(fleet.MetaFleet.MapId, fleet.MetaFleet.Id);
                }
            }
        }
        #endregion

        #region Extra Helpers
        /// <summary>
        /// Uses the same token order as EscortPair, so "A;7;3;B" gives the target id "B:7" without
        /// the "escorts." prefix.
        /// </summary>
        public static string GetTargetFromTokens(string token)
        {
            var data = token.Split(';');

            return StringUtil.EmptyStringBuilder
                .Append(data[3])
                .Append(':')
                .Append(data[1])
                .ToString();
        }
        #endregion
    }
}
