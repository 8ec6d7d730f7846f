/*
 * Account link modes, where CREATE_ACCOUNT and LINK_ACCOUNT alias NewGame and Normal.
 */
namespace Game.UIControllers.AccountLinking
{
	public enum AccountLinkType
	{
		Normal = 0,
		NewGame,
		GooglePlayGames,
		LoginToRemote,
		CREATE_ACCOUNT = NewGame,
		LINK_ACCOUNT = Normal
	}
}
