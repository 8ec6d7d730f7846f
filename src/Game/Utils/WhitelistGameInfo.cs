/*
 * Player info for a whitelist entry that copies the name and alliance tag from the loaded data;
 * both keys must be present, or the dictionary indexer throws KeyNotFoundException.
 */
using Game.Entity;

using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Utils
{
    public class WhitelistGameInfo : PlayerGameInfo
    {
        #region Members
        public string PlayerName;
        public string AllianceTag;
        #endregion

        #region Properties
        public bool IsInAlliance
        {
            get
            {
                // A tag of "0" means no alliance.
                return AllianceTag != "0";
            }
        }
        #endregion

        #region Override Methods
        protected override void WriteVariables()
        {
            this.PlayerName = this.Data["playerName"].ToString();
            this.AllianceTag = this.Data["allianceTag"].ToString();
        }
        #endregion
    }
}
