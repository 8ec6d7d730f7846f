/*
 * Plain bundle of player and alliance fields; a default value leaves strings null and numbers
 * zero.
 */
namespace Game
{
  public struct PlayerInfoQueryResponse
  {
    public string allianceId;
    public string allianceTag;
    public string allianceName;
    public string playerName;
    public string playerVIPRank;
    public int playerLevel;
    public int playerRatingScore;
    public int metaId;
  }
}
