using Lib.Core.Data;
using Lib.Core.Utils;
using System.Collections.Generic;
using System;

namespace Game
{
    /// <summary>
    /// FWR Reward Object
    /// </summary>
    public class FWRRewardObjectContext : global::Game.Data.ObjectContext, global::Game.Data.GameState.IParseCustom
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="FWRRewardObjectContext"/> class.
        /// </summary>
        public FWRRewardObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="FWRRewardObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public FWRRewardObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="FWRRewardObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public FWRRewardObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Text fields for the reward's naming, short and full descriptions and tooltip.
        /// </summary>
        private static string[] stringKeys    = { "type", "tag", "name", "shortDesc", "fullDesc", "nameAndLevel", "tooltip" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        /// <summary>
        /// rewardType, ship and box are filled by CustomParse from the Ship0 and Box0 entries of the
        /// raw data.
        /// </summary>
        private static string[] contextKeys   = { "rewardType", "ship", "box" };

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "fwrreward-object"; } }

        /// <summary> Return list of string keys </summary>
        public override string[] StringKeys { get { return stringKeys; } }
        /// <summary> Return list of int keys </summary>
        public override string[] IntKeys { get { return intKeys; } }
        /// <summary> Return list of float keys </summary>
        public override string[] FloatKeys { get { return floatKeys; } }
        /// <summary> Return list of context keys </summary>
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion

        #region IParseCustom

        /// <summary>
        /// Handles Ship0 first and Box0 second, so when both are present the box overwrites
        /// rewardType and the ship reference stays.
        /// </summary>
        public void CustomParse(
                Dictionary<string, object> data
            , Dictionary<string, Func<object, object>> modifiers
        )
        {
            string shipName;
            // A missing or empty Ship0 leaves the references as parsed.
            if (data.TryGetAsType("Ship0", out shipName) && !string.IsNullOrEmpty(shipName))
            {
                int splitPos = shipName.IndexOf(',');
                // Only text before the first comma is kept; with no comma the whole string is
                // used. Example: "shipY,2" gives "shipY".
                string objName = splitPos >= 0 ? shipName.Substring(0, splitPos) : shipName;
                string rewardTypeStr = ">!/objects." + objName;
                this["rewardType"] = rewardTypeStr;
                // The ship reference is set to the same value as rewardType.
                this["ship"] = rewardTypeStr;
            }

            string boxName;
            if (data.TryGetAsType("Box0", out boxName) && !string.IsNullOrEmpty(boxName))
            {
                // The box name is used whole, with no comma split, unlike the ship name.
                string rewardTypeStr = ">!/objects." + boxName;
                this["rewardType"] = rewardTypeStr;
                // The box reference is set to the same value as rewardType.
                this["box"] = rewardTypeStr;
            }
        }

        #endregion
    }
}
