/*
 * Holds combat-test results: per-battle fleet results with health and damage received, per-fleet
 * summaries, timing statistics, and the player fleet and enemy template identifiers. GetSD gathers
 * remaining health across every battle, either for the local user's fleet (matched against
 * Config.USER_ID) or for all other fleets. It then returns the sample standard deviation of those
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using Lib.Core.Utils;

namespace Game.UIControllers.DebugDialogs
{
    public class DebugCombatResultJSON
    {
        public struct PlayerResult
        {
            public string id;
            public float health;
            public float damageReceived;
        }

        public struct BattleResult
        {
            public string battleId;
            public float time;
            public PlayerResult[] players;

            /// <summary>
            /// Reads time as milliseconds, floors the minutes and prints the seconds without
            /// padding. For example, 125000 ms gives "2:5".
            /// </summary>
            public string FormattedTime()
            {
                TimeSpan t = TimeSpan.FromMilliseconds(time);

                return string.Format("{0}:{1}",
                                        Math.Floor(t.TotalMinutes),
                                        t.Seconds);
            }
        }

        public struct Time
        {
            public float averageTime;
            public float minTime;
            public float maxTime;

            /// <summary>
            /// Formats only averageTime; minTime and maxTime are not formatted here.
            /// </summary>
            public string FormattedTime()
            {
                TimeSpan t = TimeSpan.FromMilliseconds(averageTime);

                return string.Format("{0}:{1}",
                                        Math.Floor(t.TotalMinutes),
                                        t.Seconds);
            }
        }

        public struct PlayerSummary
        {
            public string id;
            public float averageHealth;
            public float minDamageReceived;
            public float maxDamageReceived;
        }

        public BattleResult[] battles;
        public PlayerSummary[] summary;
        public Time times;
        public string PlayerFleetId;
        public string EnemyFleetTemplate;
        public string SpawnerString;

        public DebugCombatResultJSON() { }

        /// <summary>
        /// Requires a non-null spawnerStr. When spawnerStr is longer than one character,
        /// EnemyFleetTemplate is replaced by its second '/'-separated segment, so "a/b/c" gives
        /// "b".
        /// </summary>
        public void SetUniqueId(string fleetId, string templateId, string spawnerStr)
        {
            PlayerFleetId = fleetId;
            EnemyFleetTemplate = templateId;
            SpawnerString = spawnerStr;

            if(spawnerStr.Length > 1)
            {
                EnemyFleetTemplate = spawnerStr.Split('/')[1];
            }
        }

        /// <summary>
        /// When player is false, the health of every non-user fleet in every battle is pooled into
        /// one list. battles and each players array must be non-null.
        /// </summary>
        public float GetSD(bool player)
        {
            var healthValues = new List<float>();

            foreach(var battle in battles)
            {
                foreach(var fleet in battle.players)
                {
                    if (player)
                    {
                        if(fleet.id == Singleton<Config>.Inst.USER_ID)
                        {
                            healthValues.Add(fleet.health);
                        }
                    }
                    else
                    {
                        if(fleet.id != Singleton<Config>.Inst.USER_ID)
                        {
                            healthValues.Add(fleet.health);
                        }
                    }
                }
            }

            return CalculateStandardDeviation(healthValues);
        }

        /// <summary>
        /// Divides by n − 1, giving the sample deviation, and returns 0 for an empty input. For
        /// example, values 10 and 20 have average 15, squared deviations summing to 50, and a
        /// result of √50 ≈ 7.07.
        /// </summary>
        private float CalculateStandardDeviation(IEnumerable<float> values)
        {
            float standardDeviation = 0;

            if (values.Count() > 0)
            {
                float average = values.Average();
                float sum = values.Sum(f => Mathf.Pow(f - average, 2));
                standardDeviation = Mathf.Sqrt((sum) / (values.Count() - 1));
            }

            return standardDeviation;
        }
    }
}
