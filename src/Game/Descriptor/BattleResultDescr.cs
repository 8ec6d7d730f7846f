/*
 * Holds a deserialized battle report and turns it into display data for result screens, toasts and
 * brag posts. LoadFromJSON or LoadFromBytes fills the players array, sets BattleID and then runs
 * OnLoaded, which resolves NPC names and marks one MVP per multi-player side; later members rely
 * on that step. GenerateOutcomeData picks an outcome, a display template and a brag key from the
 * local player's result, the stars and any base modules, and GetBattleResultOutcomeDisplay caches
 * that choice. WriteToContext and WriteToToastContext copy per-player data into Context trees,
 * using PlayerResult's helpers for resources, cargo ratios, health and fleet lists. Player ids
 * below 1000 are treated as AI throughout.
 */
using System;
using System.Collections.Generic;
using Game.Controllers;
using Game.Entity;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace Game.Descriptor
{
    public class BattleResultDescr : SyviTia
    {
        /// <summary>
        /// Key names used when writing into Context trees; WriteToContext and WriteToToastContext
        /// set the version, replay id, FvF, attacker, display string and AI flags under these keys.
        /// </summary>
        public const string CONTEXT_VERSION = "version";
        public const string CONTEXT_REPLAY_ID = "replay";
        public const string CONTEXT_IS_FVF = "isFvF";
        public const string CONTEXT_PLAYER_IS_ATTACKER = "playerIsAtt";
        public const string CONTEXT_DISPLAY_STRING = "displayStr";
        public const string CONTEXT_HAS_AI = "hasAI";

        /// <summary>
        /// Sub-context keys: player and attacker hold the local and attacking player's data,
        /// playerTeam and enemyTeam each hold a players list, enemy holds a path string to the
        /// first enemy entry, and resources holds toast resource data.
        /// </summary>
        public const string CONTEXT_PLAYER = "player";
        public const string CONTEXT_ENEMY = "enemy";
        public const string CONTEXT_ATTACKER = "attacker";
        public const string CONTEXT_PLAYER_TEAM = "playerTeam";
        public const string CONTEXT_ENEMY_TEAM = "enemyTeam";
        public const string CONTEXT_TOAST_RESOURCES = "resources";

        /// <summary>
        /// Number of random brag images, used as the exclusive upper bound of Random.Range, so
        /// brag0 to brag4 can be picked.
        /// </summary>
        public const int MAX_BRAG_IMG_NUMBER = 5;

        /// <summary>
        /// Logger for this class; GenerateOutcomeData sends its missing-player and no-outcome
        /// errors through log.Remote.
        /// </summary>
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BattleResultDescr));

        /// <summary>
        /// Report format version from JSON key v. Values above 7 enable side grouping and MVP
        /// marking, 8 and above switch the side lookup from isAtt to side and give real
        /// contributions, and 6 and above allow the scouted outcome.
        /// </summary>
        [JsonProperty("v")]
        public int version;

        /// <summary>
        /// Replay id from JSON key r; WriteToContext may overwrite it from the controller's current
        /// context.
        /// </summary>
        [JsonProperty("r")]
        public string replayId;

        /// <summary>
        /// Set by LoadFromJSON and LoadFromBytes after deserialization and passed to the platform
        /// brag call as the battle identifier.
        /// </summary>
        public string BattleID = string.Empty;

        /// <summary>
        /// One entry per battle participant; PlayerResult is a struct, so any change must be
        /// written back into the array or made through the array index.
        /// </summary>
        public PlayerResult[] players;

        /// <summary>
        /// Post-load pass run by both loaders. It replaces the player name VEGA with a name looked
        /// up by avatar id and clears mvp. For version 8 and later it also groups players by side,
        /// which sizes MaxPlayersOnSide and marks each multi-player side's top contributor.
        /// Example: side 1 with A at 40 and B at 60 gives MaxPlayersOnSide 2 and B.mvp 1, while a
        /// side with a single player gets no MVP.
        /// </summary>
        private void OnLoaded()
        {
            Dictionary<int, List<MVPData>> teamContributions = new Dictionary<int, List<MVPData>>();
            for (int i = 0; i < players.Length; i++)
            {
                PlayerResult p = players[i];

                if (p.playerName == "VEGA")
                {
                    // Looks up themes.npc.<avatarId>.name, falls back to RootView's VEGA_NAME, and
                    // then passes the result through Context.Root.Process.
                    string path = "themes.npc." + p.avatarId + ".name";
                    p.playerName = Context.Root.GetValueOrElse<string>(path, Singleton<RootView>.Inst.VEGA_NAME);
                    p.playerName = Context.Root.Process(p.playerName);
                }

                if(version > 7)
                {
                    List<MVPData> currentTeamContributors;
                    // A side not seen yet leaves the list null, so a new list is created and
                    // stored back under that side.
                    teamContributions.TryGetValue(p.side, out currentTeamContributors);
                    if(currentTeamContributors == null)
                    {
                        currentTeamContributors = new List<MVPData>();
                    }
                    // MVPData stores a copy of the player struct, so the winner is found again
                    // later by PlayerId, not by reference.
                    currentTeamContributors.Add(new MVPData() { Contribution = p.contribution, Player = p });
                    teamContributions[p.side] = currentTeamContributors;
                }
                p.mvp = 0;
                // Writes the changed copy (resolved name, mvp reset to 0) back, because p is a
                // struct copy.
                players[i] = p;
            }

            // Starts at 1 so that reports before version 8, which build no groups, count as
            // non-coop in WriteToContext.
            MaxPlayersOnSide = 1;
            if(version > 7)
            {
                foreach (KeyValuePair<int, List<MVPData>> teamContribution in teamContributions)
                {
                    MaxPlayersOnSide = Mathf.Max(MaxPlayersOnSide, teamContribution.Value.Count);
                    // Only sides with more than one player pick an MVP.
                    if (teamContribution.Value.Count > 1)
                    {
                        // Only a contribution above zero can win, and because the test is strictly
                        // greater, on equal contributions the earlier player in the list keeps the
                        // title.
                        int topContribution = 0;
                        PlayerResult result = new PlayerResult();
                        
                        for (int i = 0; i < teamContribution.Value.Count; i++)
                        {
                            if(teamContribution.Value[i].Contribution > topContribution)
                            {
                                topContribution = teamContribution.Value[i].Contribution;
                                result = teamContribution.Value[i].Player;
                            }
                        }
                        
                        // Indexing the array changes the stored element in place, so every entry
                        // with the winner's id gets mvp 1.
                        for (int i = 0; i < players.Length; i++)
                        {
                            if (players[i].PlayerId == result.PlayerId)
                            {
                                players[i].mvp = 1;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Largest number of players on one side, set by OnLoaded; WriteToContext writes isCoop 1
        /// when it is above 1.
        /// </summary>
        public int MaxPlayersOnSide;

        /// <summary>
        /// True as soon as any player has an id below 1000; false for an empty array.
        /// </summary>
        public bool HasAI
        {
            get
            {
                for (int i = 0, len = players.Length; i < len; i++)
                {
                    // if player is not pvp user, player is AI
                    if (players[i].id < 1000)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the first non-empty FleetIdentifier in player order, which only AI players (id
        /// below 1000) can have, or an empty string.
        /// </summary>
        public string GetAITemplate
        {
            get
            {
                for (int i = 0, len = players.Length; i < len; i++)
                {
                    string templateId = players[i].FleetIdentifier;
                    if (!String.IsNullOrEmpty(templateId))
                        return templateId;
                }

                return String.Empty;
            }
        }

        /// <summary>
        /// Returns the first player whose id matches the configured user id. When none matches it
        /// calls DebugUtils.Break and returns a default PlayerResult with id 0 and null arrays.
        /// </summary>
        public PlayerResult GetLocalPlayerResult()
        {
            DebugUtils.Assert(players != null, "Players array is null");
            foreach (PlayerResult player in players)
            {
                if (player.IsLocalPlayer)
                {
                    return player;
                }
            }

            DebugUtils.Break("Failed to find local player in players array");
            return new PlayerResult();
        }

        /// <summary>
        /// Holds the result of the first GenerateOutcomeData call made through
        /// GetBattleResultOutcomeDisplay; mOutcomeDirty is cleared once it is filled.
        /// </summary>
        private BattleResultOutcomeDisplay mCachedOutcome;

        private bool mOutcomeDirty = true;

        /// <summary>
        /// Picks the outcome, display template and brag key for the local player. Stars matter only
        /// when the local player is found and some player has base modules. In that case, no stars
        /// plus zero total damage (version 6 and later) means a scouted battle, and certain star
        /// combinations give named results. Everything else uses the plain outcome field. Example:
        /// stars {1, 2} with the local player attacking set only bridge and core, giving
        /// battle_deep_incursion with brag key battle_deep_incursion_atacker.
        /// </summary>
        private BattleResultOutcomeDisplay GenerateOutcomeData()
        {
            int len = players.Length;

            int[] stars = null;

            // battleResult
            // result 0=loss 1=victory 2=draw
            bool isFvf = true;
            bool found = false;
            // Sums damageReceived over every player, not only the local one, so zero means nobody
            // took damage.
            int totalDamageToPlayer = 0;

            PlayerResult localPlayer = new PlayerResult();
            for (int i = 0; i < len; i++)
            {
                PlayerResult p = players[i];
                // Keeps the last non-null stars array seen, whichever player it belongs to.
                if (p.stars != null)
                {
                    stars = p.stars;
                }

                // Any player with a non-empty modules array clears isFvf, the same test the isFvF
                // property uses.
                if (p.modules != null && p.modules.Length > 0)
                {
                    isFvf = false;
                }

                if (p.id == Singleton<Config>.Inst.USER_ID_INT)
                {
                    localPlayer = p;
                    found = true;
                }
                totalDamageToPlayer += p.damageReceived;
            }

            // The players[0] fallback cannot pass the id check that follows, so this path ends in
            // the second remote log and a draw with no BragString. An empty players array makes
            // players[0] throw.
            if (!found)
            {
                log.Remote("ERROR.BattleResultDescr.GenerateOutcomeData", "Local player not found in battle report");
                localPlayer = players[0];
            }

            if (localPlayer.id == Singleton<Config>.Inst.USER_ID_INT)
            {
                // special cases (stars/damage)
                if (!isFvf)
                {
                    // Without stars, the scouted result needs version 6 or later and zero damage
                    // across all players; otherwise control falls through to the plain outcome.
                    if (stars == null || stars.Length == 0)
                    {
                        if (version >= 6 && totalDamageToPlayer == 0)
                        {
                            // isAtt 1 marks the attacker; any other value takes the defender
                            // branch, here and in the star cases below.
                            if (localPlayer.isAtt == 1)
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome, 
                                    DisplayString = "[/s.battle_scouted_attacker:U]",
                                    BragString = "battle_scouted_attacker"
                                };
                            }
                            else
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_scouted_defender:U]",
                                    BragString = "battle_scouted_defender"
                                };
                            }
                        }
                    }
                    else
                    {
                        bool bridge = false;
                        bool core = false;
                        bool control = false;

                        // Star values 1, 2 and 3 set bridge, core and control; other values are
                        // ignored and repeated values change nothing.
                        for (int i = 0, s = stars.Length; i < s; i++)
                        {
                            switch (stars[i])
                            {
                                case 1:
                                    bridge = true;
                                    break;

                                case 2:
                                    core = true;
                                    break;

                                case 3:
                                    control = true;
                                    break;
                            }
                        }

                        // Five of the eight flag combinations have named results; bridge with
                        // control, core with control, or no recognised star fall through to the
                        // plain outcome. In the named cases Outcome still comes from the outcome
                        // field.
                        if (bridge && !core && !control)
                        {
                            if (localPlayer.isAtt == 1)
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome, 
                                    DisplayString = "[/s.battle_incursion:U]",
                                    BragString = "battle_incursion_attacker"
                                };
                            }
                            else
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_incursion:U]",
                                    BragString = "battle_incursion_defender"
                                };
                            }
                        }
                        else if (!bridge && core && !control)
                        {
                            // Core alone uses the bridge_only display and brag strings.
                            if (localPlayer.isAtt == 1)
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_bridge_only_attacker:U]",
                                    BragString = "battle_bridge_only_attacker"
                                };
                            }
                            else
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_bridge_only_defender:U]",
                                    BragString = "battle_bridge_only_defender"
                                };
                            }
                        }
                        else if (!bridge && !core && control)
                        {
                            // Control alone gives minor victory when the local player attacked and
                            // minor defeat otherwise.
                            if (localPlayer.isAtt == 1)
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_minor_victory:U]",
                                    BragString = "battle_minor_victory"
                                };
                            }
                            else
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_minor_defeat:U]",
                                    BragString = "battle_minor_defeat"
                                };
                            }
                        }
                        else if (bridge && core && !control)
                        {
                            // Bridge and core without control give deep incursion; only the brag
                            // key differs between attacker and defender.
                            if (localPlayer.isAtt == 1)
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_deep_incursion:U]",
                                    BragString = "battle_deep_incursion_atacker"
                                };
                            }
                            else
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_deep_incursion:U]",
                                    BragString = "battle_deep_incursion_defender"
                                };
                            }
                        }
                        else if (bridge && core && control)
                        {
                            // All three stars give total victory for the attacker and total defeat
                            // for the defender.
                            if (localPlayer.isAtt == 1)
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_total_victory:U]",
                                    BragString = "battle_total_victory"
                                };
                            }
                            else
                            {
                                return new BattleResultOutcomeDisplay()
                                {
                                    Outcome = localPlayer.BattleOutcome,
                                    DisplayString = "[/s.battle_total_defeat:U]",
                                    BragString = "battle_total_defeat"
                                };
                            }
                        }
                    }
                }

                // outcome 1 gives Win and 0 gives Loss. Any other value, out-of-range ones
                // included, gives Draw, which reuses the battle_defeat brag key.
                if (localPlayer.outcome == 1)
                {
                    return new BattleResultOutcomeDisplay()
                    {
                        Outcome = BattleResultOutcome.Win, 
                        DisplayString = "[/s.battle_victory:U]",
                        BragString = "battle_victory"
                    };
                }
                else if (localPlayer.outcome == 0)
                {
                    return new BattleResultOutcomeDisplay()
                    {
                        Outcome = BattleResultOutcome.Loss,
                        DisplayString = "[/s.battle_defeat:U]",
                        BragString = "battle_defeat"
                    };
                }
                else
                {
                    // default to draw
                    return new BattleResultOutcomeDisplay()
                    {
                        Outcome = BattleResultOutcome.Draw, 
                        DisplayString = "[/s.battle_draw:U]",
                        BragString = "battle_defeat"
                    };
                }
            }

            // Reached only when the local player was not found; this draw has no BragString set.
            log.Remote("ERROR.BattleResultDescr.GenerateOutcomeData", "Unable to find valid outcome for battle result");

            // default to draw
            return new BattleResultOutcomeDisplay()
            {
                Outcome = BattleResultOutcome.Draw, 
                DisplayString = "[/s.battle_draw:U]"
            };
        }

        /// <summary>
        /// Generates the outcome once and then returns the cached value; GenerateBragMessage calls
        /// GenerateOutcomeData directly and bypasses this cache.
        /// </summary>
        public BattleResultOutcomeDisplay GetBattleResultOutcomeDisplay()
        {
            if (!mOutcomeDirty)
            {
                return mCachedOutcome;
            }

            mCachedOutcome = GenerateOutcomeData();
            mOutcomeDirty = false;

            return mCachedOutcome; 
        }

        /// <summary>
        /// True unless some player has a non-empty modules array; an empty players array gives
        /// true.
        /// </summary>
        public bool isFvF
        {
            get
            {
                for (int i = 0, len = players.Length; i < len; i++)
                {
                    if (players[i].modules != null && players[i].modules.Length > 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Fills a toast context with the version, the local player's outcome, star count, full
        /// resources under resources and medals, plus FvF, AI and attacker flags as 0 or 1. Unlike
        /// WriteToContext, any player with modules clears the FvF flag here, AI players included.
        /// When the local player is absent, the outcome, stars and medals keys are not written and
        /// the attacker flag stays 0.
        /// </summary>
        public void WriteToToastContext(Context root)
        {
            root[CONTEXT_VERSION] = version;

            Context res = root.Get(CONTEXT_TOAST_RESOURCES);

            int f = 1; // is fvf
            int i = 0; // has AI
            int p = 0; // is attacker
            for (int index = 0, len = players.Length; index < len; index++)
            {
                PlayerResult player = players[index];
                if (player.id == Singleton<Config>.Inst.USER_ID_INT)
                {
                    p = player.isAtt;
                    root["outcome"] = player.outcome;
                    if (player.stars == null)
                    {
                        root["stars"] = 0;
                    }
                    else
                    {
                        // Stars are written as a count, so {1, 3} becomes 2.
                        root["stars"] = player.stars.Length;
                    }
                    player.WriteFullResources(res);
                    root["rewards.medals"] = player.scoreDelta;
                }

                if (player.id < 1000)
                {
                    i = 1;
                }

                if (player.modules != null && player.modules.Length > 0)
                {
                    f = 0;
                }
            }

            root[CONTEXT_IS_FVF] = f;
            root[CONTEXT_HAS_AI] = i;
            root[CONTEXT_PLAYER_IS_ATTACKER] = p;
        }

        /// <summary>
        /// Reports before version 8 use isAtt as the side and later ones use side. Returns 0 when
        /// the local player is not in the array, which makes every side-0 player an ally in
        /// WriteToContext.
        /// </summary>
        public int GetPlayerSide()
        {
            for (int index = 0, len = players.Length; index < len; index++)
            {
                PlayerResult player = players[index];
                if (player.id == Singleton<Config>.Inst.USER_ID_INT)
                {
                    if(version < 8)
                    {
                        return player.isAtt;
                    }
                    else
                    {
                        return player.side;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Fills the result-screen context. Per-player entries are split into the playerTeam and
        /// enemyTeam lists by side, the local player's resources and display string go under
        /// player, and the attacker's data goes under attacker. Root flags, replay id and display
        /// string come last. Must run after OnLoaded, since isCoop and mvp come from it.
        /// </summary>
        public void WriteToContext(string contextPath, Context root, global::Game.Controllers.Base.BattleResultController controller)
        {
            root[CONTEXT_VERSION] = version;
            root["isCoop"] = MaxPlayersOnSide > 1 ? 1 : 0;
            Context player = root.Get(CONTEXT_PLAYER);
            Context attacker = root.Get(CONTEXT_ATTACKER);
            Context playerTeam = root.Get(CONTEXT_PLAYER_TEAM);
            ContextList playerPlayers = playerTeam.Get("players", () => new ContextList("players"));
            Context enemyTeam = root.Get(CONTEXT_ENEMY_TEAM);
            ContextList enemyPlayers = enemyTeam.Get("players", () => new ContextList("players"));

            int f = 1; // is fvf
            int i = 0; // has AI
            int p = 0; // is attacker
            int playerSide = GetPlayerSide();

            for (int index = 0, len = players.Length; index < len; index++)
            {
                int side = 0;
                int ally = 0;
                PlayerResult apr = players[index];

                if(version < 8)
                {
                    side = apr.isAtt;
                }
                else
                {
                    side = apr.side;
                }

                // Ally means same side as the local player, so the local player's own entry lands
                // in playerTeam.
                ally = (side == playerSide) ? 1 : 0;
                Context current = (side == playerSide) ? playerPlayers.Get("NEW") : enemyPlayers.Get("NEW");
                if (apr.id == Singleton<Config>.Inst.USER_ID_INT)
                {
                    p = apr.isAtt;
                    apr.WriteResources(player);
                    player[CONTEXT_DISPLAY_STRING] = GetBattleResultOutcomeDisplay().DisplayString;
                    root["outcome"] = apr.outcome;
                    if (apr.stars == null)
                    {
                        root["stars"] = 0;
                    }
                    else
                    {
                        root["stars"] = apr.stars.Length;
                    }
                    root["medals"] = apr.scoreDelta;
                }

                if (apr.id < 1000)
                {
                    i = 1;
                }

                // FvF is cleared only by human players (id 1000 and up) with modules, so an AI
                // base alone keeps the flag at 1.
                if (apr.modules != null && apr.modules.Length > 0 && apr.id >= 1000)
                {
                    f = 0;
                }

                // targetLevel is baseLevel for players with modules and fleetLevel otherwise,
                // while level is always baseLevel.
                if(apr.modules != null && apr.modules.Length > 0 )
                {
                    current["targetLevel"] = apr.baseLevel;
                }
                else
                {
                    current["targetLevel"] = apr.fleetLevel;
                }
                current["isAlly"] = ally;
                current["level"] = apr.baseLevel;
                apr.WritePlayerData(current, version);
                apr.WriteFleetData(current);
                // Every attacker writes into the same attacker context, so with several attackers
                // the last one's keys win.
                if (apr.isAtt == 1)
                {
                    apr.WritePlayerData(attacker, version);
                }
            }

            // sort so that player data is shown on left side
            playerPlayers.Sort(
                delegate(object a, object b)
                {
                    Context first = (Context)a;
                    Context second = (Context)b;
                    // Only moves the entry whose id is the local user's to the front; any other
                    // pair compares equal, so the sort decides their relative order.
                    if (first.GetValueOrElse("id", 0) ==
                        Singleton<Config>.Inst.USER_ID_INT)
                    {
                        return -1;
                    }
                    if (second.GetValueOrElse("id", 0) ==
                        Singleton<Config>.Inst.USER_ID_INT)
                    {
                        return 1;
                    }
                    return 0;
                }
                );

            // Stores a path to the first enemy entry; with contextPath battle it reads
            // >!/battle.enemyTeam.players.0.
            root[CONTEXT_ENEMY] = StringUtil.EmptyStringBuilder.Append(">!/").Append(contextPath).Append('.').Append(CONTEXT_ENEMY_TEAM).Append(".players.0").ToString();
            // When the controller has a current context, its replay id wins and is also stored
            // into the replayId field, or empty when the key is missing. Otherwise the field from
            // JSON is used, with null written as an empty string.
            if(controller != null && controller.CurrentContext != null)
            {
                if (!controller.CurrentContext.TryGetValue(CONTEXT_REPLAY_ID, out replayId))
                {
                    replayId = string.Empty;
                }
                root[CONTEXT_REPLAY_ID] = replayId;
            }
            else if (replayId == null)
            {
                root[CONTEXT_REPLAY_ID] = String.Empty;
            } else
            {
                root[CONTEXT_REPLAY_ID] = replayId;
            }
            root[CONTEXT_IS_FVF] = f;
            root[CONTEXT_HAS_AI] = i;
            root[CONTEXT_PLAYER_IS_ATTACKER] = p;
            // Uses the cached outcome, so repeated calls do not regenerate it.
            root[CONTEXT_DISPLAY_STRING] = GetBattleResultOutcomeDisplay().DisplayString;
        }

        /// <summary>
        /// Returns the first player with isAtt 1, or a default PlayerResult after DebugUtils.Break
        /// when there is none.
        /// </summary>
        public PlayerResult GetAttackerPlayerResult()
        {
            DebugUtils.Assert(players != null, "Players array is null");
            foreach (PlayerResult player in players)
            {
                if (player.isAtt == 1)
                {
                    return player;
                }
            }

            DebugUtils.Break("Failed to find local player in players array");
            return new PlayerResult();
        }

        /// <summary>
        /// Posts a brag through PlatformComms for the current outcome and does nothing when
        /// resultContext is null. The brag key selects dialog.bragMessages.&lt;key&gt;; if that
        /// path is not a Context, the method logs an error and returns. Title and message are
        /// processed against resultContext. The &amp;#91; and &amp;#93; entities that
        /// WritePlayerData puts around alliance tags are then turned back into brackets.
        /// </summary>
        public void GenerateBragMessage(Context resultContext, GameObject gameObject)
        {
            if (resultContext != null)
            {
                string bragString = GenerateOutcomeData().BragString;
                string prunedPath = "dialog.bragMessages." + bragString;
                Context brag = Context.Root.Exists(prunedPath) as Context;

                if (brag == null)
                {
                    log.Error("Unable to find brag message: ", bragString);
                    return;
                }

                string imagePath = brag.Process("[image]");
                // An image value of random, or processing that returns the literal [image]
                // unchanged, picks one of brag0.jpg to brag4.jpg under images/feeddialog.
                if (imagePath == "random" || imagePath == "[image]")
                {
                    imagePath = StringUtil.EmptyStringBuilder.Append("images/feeddialog/").Append("brag").Append(UnityEngine.Random.Range(0, MAX_BRAG_IMG_NUMBER)).Append(".jpg").ToString();
                }

                string message = resultContext.Process(StringUtil.EmptyStringBuilder.Append("[/").Append(prunedPath).Append(".message]").ToString());
                string title = resultContext.Process(StringUtil.EmptyStringBuilder.Append("[/").Append(prunedPath).Append(".title]").ToString());

                // for avatarName containing square brackets
                title = title.Replace("&#91;", "[");
                title = title.Replace("&#93;", "]");
                message = message.Replace("&#91;", "[");
                message = message.Replace("&#93;", "]");

                Singleton<RootView>.Inst.PlatformComms.Brag(BattleID, message, title, imagePath, "battle_result");
                // Logs a click analytics event tagged with the name of the local player's
                // BattleOutcome.
                Singleton<RootView>.Inst.LogUIElementClickAnalyticsEventWithData(gameObject, GetLocalPlayerResult().BattleOutcome.ToString());
            }

        }

        /// <summary>
        /// Pairs a side member's contribution with a copy of its result for MVP selection in
        /// OnLoaded.
        /// </summary>
        private struct MVPData
        {
            public int Contribution;
            public PlayerResult Player;
        }

        /// <summary>
        /// Per-player battle data from JSON; as a struct it is copied on assignment, in foreach and
        /// when stored in MVPData.
        /// </summary>
        public struct PlayerResult
        {
            public string playerName;
            public int id;
            public int avatarId;
            public int outcome;
            public int scoreDelta;
            public int resCap;
            public int isAtt;
            public int health;
            public string allianceId;
            public string allianceTag;
            public int baseLevel;
            public int fleetLevel;
            public int side;
            public int contribution;
            public int mvp;

            /// <summary>
            /// templateId and targetId reach FleetIdentifier only for AI players.
            /// </summary>
            public string templateId;           
            public string targetId;

            public int PlayerId
            {
                get { return id; }
            }

            public bool IsLocalPlayer
            {
                get
                {
                    return PlayerId == Singleton<Config>.Inst.USER_ID_INT;
                }
            }

            /// <summary>
            /// For ids below 1000 returns targetId if set, else templateId, else empty; human
            /// players always get an empty string.
            /// </summary>
            public string FleetIdentifier
            {
                get
                {
                    if(PlayerId < 1000)
                    {
                        if (!String.IsNullOrEmpty(targetId))
                        {
                            return targetId;
                        }
                        if (!String.IsNullOrEmpty(templateId))
                        {
                            return templateId;
                        }
                    }

                    return String.Empty;
                }
            }

            /// <summary>
            /// Damage this player took; GenerateOutcomeData sums it over all players to detect
            /// scouted battles.
            /// </summary>
            public int damageReceived;

            public ShipResult[] ships;

            /// <summary>
            /// JSON key base; a non-empty array clears the FvF flags and makes WriteFleetData list
            /// modules and set isFleet 0.
            /// </summary>
            [JsonProperty("base")]
            public ModuleResult[] modules;
            public ResourceResult[] res;

            /// <summary>
            /// Values 1, 2 and 3 map to bridge, core and control in GenerateOutcomeData; only the
            /// count is written to contexts.
            /// </summary>
            public int[] stars;

            /// <summary>
            /// Casts outcome 0 to 2 directly to BattleResultOutcome; values outside that range
            /// become Draw.
            /// </summary>
            public BattleResultOutcome BattleOutcome
            {
                get
                {
                    if (outcome >= 0 && outcome <= 2)
                    {
                        return (BattleResultOutcome)outcome;
                    }
                    return BattleResultOutcome.Draw;
                }
            }

            /// <summary>
            /// Writes each resource amount under its type name; without res it writes 0 for every
            /// type in RESOURCE_TYPES_MAIN.
            /// </summary>
            public void WriteResources(Context context)
            {
                if (res != null)
                {
                    for (int i = 0, len = res.Length; i < len; i++)
                    {
                        context[res[i].resType] = res[i].amount;
                    }
                }
                else
                {
                    string[] resTypes = BaseController.RESOURCE_TYPES_MAIN;
                    foreach (string t in resTypes)
                    {
                        context[t] = 0;
                    }
                }
            }

            /// <summary>
            /// Writes start and amount for each resource into a sub-context named by its type,
            /// zeros for the main types when res is null, then resCap and the cargo ratios under
            /// cargo.
            /// </summary>
            public void WriteFullResources(Context context)
            {
                if (res != null)
                {
                    for (int i = 0, len = res.Length; i < len; i++)
                    {
                        Context resContext = context.Get(res[i].resType);
                        resContext["start"] = res[i].start;
                        resContext["amount"] = res[i].amount;
                    }
                }
                else
                {
                    string[] resTypes = BaseController.RESOURCE_TYPES_MAIN;
                    foreach (string t in resTypes)
                    {
                        Context resContext = context.Get(t);
                        resContext["start"] = 0;
                        resContext["amount"] = 0;
                    }
                }
                context["resCap"] = resCap;
                Context cargoContext = context.Get("cargo");
                WriteCargoData(cargoContext);
            }

            /// <summary>
            /// Writes identity, results and the derived cargo and health values. avatarId falls
            /// back to id when it is not positive. An alliance tag is wrapped in encoded brackets,
            /// so tag ABC with name Zed gives &amp;#91;ABC&amp;#93;Zed. Reports before version 8
            /// get a contribution of 100.
            /// </summary>
            public void WritePlayerData(Context context, int reportVersion)
            {
                context["id"] = id;
                context["avatarId"] = avatarId > 0 ? avatarId : id;
                context["name"] = allianceTag != null
                    ? "&#91;" + allianceTag + "&#93;" + playerName
                    : playerName;
                context["outcome"] = outcome; 
                context["scoreDelta"] = scoreDelta;
                context["resCap"] = resCap;
                context["mvp"] = mvp;
                context["contribution"] = (reportVersion >= 8) ? contribution : 100;
                context["fleetTemplate"] = FleetIdentifier;

                WriteCargoData(context);
                WriteHealthData(context);
            }

            /// <summary>
            /// Converts raw resource totals to fractions of resCap. Example: starts summing 200,
            /// amounts 300 and resCap 400 give cargoStart 0.5 and cargoEnd 1.25, hence cargo.max 5
            /// and marker 500. A resCap of 0 makes the float divisions give infinity or NaN instead
            /// of throwing.
            /// </summary>
            private void WriteCargoData(Context context)
            {
                float cargoStart = 0f;
                float cargoCollected = 0f;
                if (res != null)
                {
                    for (int j = 0, rLen = res.Length; j < rLen; j++)
                    {
                        ResourceResult r = res[j];
                        cargoStart += r.start;
                        cargoCollected += r.amount;
                    }
                }
                float cargoEnd = cargoStart + cargoCollected;
                cargoStart /= resCap;
                cargoEnd /= resCap;
                if (cargoEnd < 0)
                {
                    // Sometimes server can give us a -1 at endOfBattle
                    cargoEnd = 0;
                }

                context["cargoStart"] = cargoStart;
                context["cargoEnd"] = cargoEnd;

                // Either ratio above 1 sets cargo.max to 5 with a 500 marker; otherwise cargo.max
                // is 1 and the marker is 100.
                if (cargoEnd > 1 || cargoStart > 1)
                {
                    //> 100% cargo
                    if (cargoEnd > 5)
                    {
                        //(over 500%)
                        cargoEnd = 5;
                    }

                    context["cargo.max"] = 5;
                    context["maxpercentmarker"] = 500;
                }
                else
                {
                    //normal case (under 100%)
                    context["cargo.max"] = 1;
                    context["maxpercentmarker"] = 100;
                }
            }

            /// <summary>
            /// health -1 means no value was given. The average ship health is used if any ships
            /// exist, else the average module health if modules is non-null, else -1 stays.
            /// </summary>
            private void WriteHealthData(Context context)
            {
                if (health != -1)
                {
                    context["health"] = health;
                }
                else
                {
                    if (ships != null && ships.Length > 0)
                    {
                        context["health"] = CalculateShipTotalHealth();
                    }
                    else
                    {
                        context["health"] = modules != null ? CalculateModuleTotalHealth() : health;
                    }
                }
            }

            /// <summary>
            /// Returns the mean ship health truncated to int, for example 80, 60 and 100 give 80;
            /// the only caller checks that ships is non-empty.
            /// </summary>
            private int CalculateShipTotalHealth()
            {
                int hLen = ships.Length;
                float sumTotal = 0;
                for (int k = 0; k < hLen; k++)
                {
                    ShipResult s = ships[k];

                    sumTotal += s.health;
                }

                return (int)(sumTotal /= hLen);
            }

            /// <summary>
            /// Mean module health truncated to int, for example 50.5 and 100 give 75.
            /// </summary>
            private int CalculateModuleTotalHealth()
            {
                int hLen = modules.Length;
                float sumTotal = 0;
                for (int k = 0; k < hLen; k++)
                {
                    ModuleResult m = modules[k];
                    sumTotal += m.health;
                }

                return (int)(sumTotal /= hLen);
            }

            /// <summary>
            /// Appends one entry per module and then one per ship, each with a type path under
            /// objects and its health, and sets isFleet 0 when modules exist. The list is sorted by
            /// ascending health, with ties broken by comparing the type.tag strings.
            /// </summary>
            public void WriteFleetData(Context context)
            {
                //write TYPE and health for each entity in the fleet

                ContextList fleet = context.Get("fleet", () => new ContextList("fleet"));

                bool isFleet = true;
                if (modules != null && modules.Length > 0)
                {
                    isFleet = false;
                    for (int k = 0, hLen = modules.Length; k < hLen; k++)
                    {
                        ModuleResult h = modules[k];

                        Context newShip = fleet.Get("NEW");
                        newShip["type"] = ">!/objects." + h.moduleType;
                        newShip["health"] = h.health;
                    }
                }

                if (ships != null && ships.Length > 0)
                {
                    for (int k = 0, hLen = ships.Length; k < hLen; k++)
                    {
                        ShipResult h = ships[k];

                        Context newShip = fleet.Get("NEW");
                        newShip["type"] = ">!/objects." + h.shipType;
                        newShip["health"] = h.health;
                    }
                }

                context["isFleet"] = isFleet ? 1 : 0;
                fleet.Sort(
                    delegate(object a, object b)
                    {
                        Context first = (Context)a;
                        Context second = (Context)b;

                        float firstHealth = first.GetValueOrElse("health", 0f);
                        float secondHealth = second.GetValueOrElse("health", 0f);

                        if (firstHealth == secondHealth)
                        {
                            string firstType = first.GetValueOrElse("type.tag", string.Empty);
                            string secondType = second.GetValueOrElse("type.tag", string.Empty);

                            return firstType.CompareTo(secondType);
                        }

                        return firstHealth.CompareTo(secondHealth);
                    }
                    );
            }

        }

        /// <summary>
        /// Module type and health from JSON keys i and h.
        /// </summary>
        public struct ModuleResult
        {
            [JsonProperty("i")]
            public string moduleType;

            [JsonProperty("h")]
            public float health;
        }

        /// <summary>
        /// Resource entry from JSON: i is the type, h the amount added to start in the cargo math,
        /// s the starting amount and b the bonus.
        /// </summary>
        public struct ResourceResult
        {
            [JsonProperty("i")]
            public string resType;

            [JsonProperty("h")]
            public int amount;

            [JsonProperty("s")]
            public int start;

            [JsonProperty("b")]
            public int bonus;
        }

        /// <summary>
        /// Ship type and health from JSON keys i and h.
        /// </summary>
        public struct ShipResult
        {
            [JsonProperty("i")]
            public string shipType;

            [JsonProperty("h")]
            public float health;
        }

        /// <summary>
        /// Deserializes, stamps the battle id and runs OnLoaded, so names, mvp and MaxPlayersOnSide
        /// are set before use.
        /// </summary>
        public static BattleResultDescr LoadFromJSON(string json, string battleID)
        {
            var newDescr = JSONUtils.DeserialiseStr<BattleResultDescr>(json);
            newDescr.BattleID = battleID;
            newDescr.OnLoaded();

            return newDescr;
        }

        public static BattleResultDescr LoadFromBytes(byte[] json, string battleId)
        {
            // Same steps as LoadFromJSON for raw bytes, passing the deserializer a label that
            // names the battle id.
            var newDescr = JSONUtils.Deserialise<BattleResultDescr>(json, StringUtil.EmptyStringBuilder.Append("Read battle result: ").Append(battleId).ToString());
            newDescr.BattleID = battleId;
            newDescr.OnLoaded();

            return newDescr;
        }
    }
}
