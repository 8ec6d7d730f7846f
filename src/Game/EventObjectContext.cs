/*
 * Describes event records as an ObjectContext with many string keys for names, instructions,
 * notification texts and info-popup content, plus integer flags and two context keys. Through
 * IParseCustom, CustomParse turns a comma-separated factions entry of the raw data into the
 * factionList context and sets hasFactionSelector to 1. No other field is derived here; the rest
 * are only declared.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Data;

namespace Game
{
    public class EventObjectContext : Data.ObjectContext, Data.GameState.IParseCustom {
        #region Constructors

        public EventObjectContext() : base()                    { }
        public EventObjectContext(string n) : base(n)           { }
        public EventObjectContext(Lib.Core.Data.NOOP noop) : base(noop) { }

        #endregion

        #region Static fields
        static string[] stringKeys = {
			"type", "tag",

			"name",
			"pointsName",
			"prizes",
			"storeType",
			"imagePath",
			"pointsIconRootPath",
			"pointsIcon",
			"mainInstructions",
			"convertInstructions",
			"finishedInstructions",
			"shopClosedInstructions",
			"currentPoints",
			"notifStartsIn",
			"notifTimeRemain",
			"notifEventClosed",
			"pointsEarnedSplash",
			"factionSelectTitle",
			"defaultFactionData",
			"npcBaseAttackLabel",
			"infoPopupImgRootPath",
			"infoPopupImageFile",
			"infoPopupTitle",
			"infoPopupDescription",
			"infoPopupLogo",
			"cardBannerText",
			"cardBannerTextComplete",
			"cardBannerTextConvert"
		};
        static string[] intKeys = {
			"sequentialPrizes", "consumePoints", "splitPoints", "minPlayerLevel", "hasFactionSelector", "showInfoPopup"
		};
        static string[] floatKeys = { };
        /// <summary>
        /// factionList is the list CustomParse rebuilds; refund is only declared.
        /// </summary>
        static string[] contextKeys = {
			"refund", "factionList"
		};

        #endregion

        #region Properties

        public override string ObjectType { get { return "event-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion

        public void CustomParse(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            // Gets the value of the faction selector. If it contains any values, the faction list is rebuilt from them.
            object factions;
            // factions is read from the raw data, not from this context, and must be a non-empty
            // string; a null, a non-string or an empty value skips the whole step.
            if (data.TryGetValue("factions", out factions) && factions != null && factions is string && !string.IsNullOrEmpty( (string)factions )) {
                // Empty pieces are dropped, so "red,,blue," yields two keys and ",," yields none,
                // in which case hasFactionSelector and factionList keep whatever they held.
                string[] factionKeys = ( (string) factions ).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (factionKeys.Length > 0) {
                    this["hasFactionSelector"] = 1;
                    // Clearing first stops a repeated parse from keeping earlier factions; Get
                    // then returns the existing list or builds a ContextStaticStringList when
                    // there is none.
                    ClearData("factionList");
                    Context factionListContext = Get("factionList", ()=>new ContextStaticStringList("factionList", "", 0));
                    foreach (string faction in factionKeys) {
                        // Each faction is written through the empty key, in the order given.
                        factionListContext[""] = faction;
                    }
                }
            }
        }
    }
}
