/*
 * Builds per-player info objects from a reply that may arrive in several parts. Each Load call
 * parses one token array, merges its JSON players into a dictionary keyed by player id, appends
 * any invalid ids and records whether this was the final part. The other methods read that
 * dictionary: they write one or all players into data contexts, or return a single field, the raw
 * data or the info object for an id.
 */
namespace Game.Utils
{
    using System.Collections.Generic;
    using Lib.Engine.GameData;
    using MiniJSON;
    using global::Game.Controllers.Base;

    public class GameInfoResponse<T> : IGameInfoResponse where T : IPlayerGameInfo, new()
    {
        #region Members
        /// <summary>
        /// Player id to info object. Entries persist across Load calls, so a later part reuses the
        /// instance for a player already seen, and that instance reloads from the newer data.
        /// </summary>
        private Dictionary<string, T> mData = new Dictionary<string, T>();
        #endregion

        #region Properties

        public string QueryId
        {
            get;
            set;
        }

        public string OriginalQuery
        {
            get;
            set;
        }

        public bool LastPart
        {
            get;
            set;
        }

        public string InvalidIds
        {
            get;
            set;
        }

        public IEnumerable<string> PlayerIds
        {
            get
            {
                return this.mData.Keys;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Expects tokens[1] to hold the last-part flag, tokens[2] any invalid ids and tokens[3] a
        /// JSON object keyed by player id; if tokens[3] does not deserialize to such an object,
        /// content is null and the loop below throws.
        /// </summary>
        public void Load(string[] tokens)
        {
            Dictionary<string, object> content = Json.Deserialize(tokens[3]) as Dictionary<string, object>;

            // Append invalid ids if any.
            if (string.IsNullOrEmpty(this.InvalidIds))
                this.InvalidIds = string.Empty;

            // Each non-empty part adds a trailing comma, so parts "a,b" then "c" give "a,b,c,".
            if (tokens[2].Length > 0)
                this.InvalidIds += tokens[2] + ",";

            // Process data fields.
            foreach (KeyValuePair<string, object> player in content)
            {
                T playerInstance;
                if (!mData.TryGetValue(player.Key, out playerInstance))
                {
                    // For a class T, default(T) is null, so the is test fails and a new T is
                    // constructed.
                    playerInstance = default(T) is IPlayerGameInfo ? default(T) : new T();
                }
                playerInstance.Load(player.Key, player.Value);
                mData[player.Key] = playerInstance;
            }

            // Set the last part flag.
            bool last = tokens[1] == "true";
            // Only the exact text "true" marks the final part, and each call overwrites the flag
            // from the part just read.
            this.LastPart = last;
        }
        #endregion

        #region IGameInfoResponse Methods

        public bool WriteToContext(string playerId, Context context)
        {
            T playerInfo;

            if (this.mData.TryGetValue(playerId, out playerInfo))
            {
                playerInfo.WriteToContext(context);
                return true;
            }

            return false;
        }

        public void WriteAllToContext(Context context)
        {
            foreach(var pair in mData)
            {
                pair.Value.WriteToContext(context.Get(pair.Key));
            }
        }

        public void WriteAllToContextList(ContextList context)
        {
            foreach(var item in mData)
            {
                Context newContext = context["NEW"] as Context;
                item.Value.WriteToContext(newContext);
            }
        }

        public object GetFieldForPlayer(string playerId, string fieldName, object defaultValue)
        {
            T instance;
            if (mData.TryGetValue(playerId, out instance))
            {
                return instance.GetValueOrElse(fieldName, defaultValue);
            }

            return defaultValue;
        }

        public Dictionary<string, object> GetPlayerData(string playerId)
        {
            T instance;
            if (mData.TryGetValue(playerId, out instance))
            {
                // Returns the instance's own dictionary rather than a copy, so a caller's changes
                // reach the stored player.
                return instance.Data;
            }

            return null;
        }

        public IPlayerGameInfo GetPlayerInfo(string playerId)
        {
            T instance;
            if (mData.TryGetValue(playerId, out instance))
            {
                return instance;
            }

            return null;
        }
        #endregion
    }
}
