/*
 * Holds one friend's profile entry read from a keyed data dictionary. The base Load stores the
 * dictionary and then calls WriteVariables, which copies name, alliance, level, meta id and VIP
 * rank into typed fields. Clone builds a separate copy without going through Load.
 */
using System.Collections.Generic;

using Game.Entity;

using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Utils
{
    public class FriendsGameInfo : PlayerGameInfo
    {
        #region Members
        public string PlayerName;
        public string AllianceTag;
        public string AllianceId;
        public int PlayerLevel;
        public int MetaId;
        public string PlayerVIPRank;
        #endregion

        #region Properties
        /// <summary>
        /// An alliance tag of "0" marks a player with no alliance; any other value, including an
        /// empty string, counts as being in an alliance.
        /// </summary>
        public bool IsInAlliance
        {
            get
            {
                return AllianceTag != "0";
            }
        }
        #endregion

        #region Override Methods
        protected override void WriteVariables()
        {
            this.PlayerName = this.Data["playerName"].ToString();
            this.AllianceTag = this.Data["allianceTag"].ToString();
            this.AllianceId = this.Data["allianceId"].ToString();

            // playerLevel and metaId are parsed from their text form, so a non-numeric value
            // throws FormatException and a missing key throws KeyNotFoundException from the
            // dictionary indexer.
            this.PlayerLevel = int.Parse(this.Data["playerLevel"].ToString());
            this.MetaId = int.Parse(this.Data["metaId"].ToString());
            this.PlayerVIPRank = this.Data["playerVIPRank"].ToString();
        }
        #endregion

        public FriendsGameInfo Clone()
        {
            var copy = new FriendsGameInfo();
            copy.PlayerName = this.PlayerName;
            copy.AllianceTag = this.AllianceTag;
            copy.AllianceId = this.AllianceId;
            copy.PlayerLevel = this.PlayerLevel;
            copy.MetaId = this.MetaId;
            copy.PlayerVIPRank = this.PlayerVIPRank;
            copy.Id = this.Id;
            // The copy gets its own dictionary, so later changes to one Data do not alter the
            // other; only int, string and float values are carried over, and Valid keeps its
            // default.
            copy.Data = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> pair in this.Data)
            {
                object data = pair.Value;
                if (data is int)
                {
                    copy.Data[pair.Key] = (int)data;
                }
                else if (data is string)
                {
                    copy.Data[pair.Key] = data.ToString();
                }
                else if (data is float)
                {
                    copy.Data[pair.Key] = (float)data;
                }
            }

            return copy;
        }
    }
}
