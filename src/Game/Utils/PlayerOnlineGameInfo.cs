/*
 * Player info that adds an online flag. WriteVariables reads the flag from the status value, and
 * WriteToContext mirrors the base copy but writes status as an online value of "1" or "0".
 */
namespace Game.Utils
{
    using System.Collections.Generic;
    using Lib.Core.Utils;
    using Lib.Engine.GameData;

    /// <summary>
    /// Describes a player Game Info object.
    /// </summary>
    public class PlayerOnlineGameInfo : PlayerGameInfo
    {
        #region Members
        public bool online;
        #endregion

        #region Override Methods
        protected override void WriteVariables()
        {
            // A missing status key throws KeyNotFoundException; only the exact text "true" counts
            // as online.
            this.online = this.Data["status"].ToString() == "true";
        }


        /// <summary>
        /// Writes to context.
        /// </summary>
        /// <param name="context">The context.</param>
        public override void WriteToContext(Context context)
        {
            context["id"] = this.Id;

            foreach (KeyValuePair<string, object> pair in this.Data)
            {
                object data = pair.Value;
                // As in the base class, values that are not int, string or float are not copied.
                if (data is int)
                {
                    context[pair.Key] = (int)data;
                }
                else if (data is string)
                {
                    if (pair.Key == "status")
                    {
                        // The status key itself is not written; "true" becomes online "1" and any
                        // other string becomes "0".
                        context["online"] = (data.ToString() == "true") ? "1" : "0";
                    }
                    // The VIP rank is stored as a level path, as the base class stores it.
                    else if (pair.Key == "playerVIPRank")
                    {
                        context[pair.Key] = global::Game.Controllers.Base.VIPIncentivesController.GetVIPLevelPath(data.ToString(), true);
                    }
                    else
                    {
                        context[pair.Key] = data.ToString();
                    }
                }
                else if (data is float)
                {
                    context[pair.Key] = (float)data;
                }
            }
        }
        #endregion
    }
}
