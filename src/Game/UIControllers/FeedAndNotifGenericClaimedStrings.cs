/*
 * Holds translated strings for claimed-reward entries, with four for notifications and six for the
 * feed; IsValid reports whether each of the ten is non-null and non-empty.
 */
using Game.Entity;
using Lib.Core.Utils;


namespace Game.UIControllers
{
    #region Structs

    /// <summary> A translation helper struct to get translated strings for Senate Feed Entries AND Notification entries</summary>
    public struct FeedAndNotifGenericClaimedStrings
    {
        public string NotifFirstLine;
        public string NotifSecondLineMulti;
        public string NotifSecondLineSingle;
        public string NotifSecondLineBlueprint;
        public string FeedCoins;
        public string FeedBlueprintComplete;
        public string FeedBlueprintPiece;
        public string FeedBlueprintPieces;
        public string FeedMulti;
        public string FeedSingle;

        /// <summary> Checks if all string have translations </summary>
        public bool IsValid
        {
            get
            {
                // A single missing or empty string makes the whole set report false, so a partly
                // translated set counts as invalid.
                return !string.IsNullOrEmpty(NotifFirstLine)
                    && !string.IsNullOrEmpty(NotifSecondLineMulti)
                    && !string.IsNullOrEmpty(NotifSecondLineSingle)
                    && !string.IsNullOrEmpty(NotifSecondLineBlueprint)
                    && !string.IsNullOrEmpty(FeedCoins)
                    && !string.IsNullOrEmpty(FeedBlueprintComplete)
                    && !string.IsNullOrEmpty(FeedBlueprintPiece)
                    && !string.IsNullOrEmpty(FeedBlueprintPieces)
                    && !string.IsNullOrEmpty(FeedMulti)
                    && !string.IsNullOrEmpty(FeedSingle);
            }
        }
    }
    #endregion
}
