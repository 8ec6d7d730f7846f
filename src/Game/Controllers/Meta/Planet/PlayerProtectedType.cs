namespace Game.Controllers.Meta.Planet
{
	/// <summary>
	/// A player base's "protection" value: 1 while the beginner's attack protection holds.
	/// </summary>
	public enum PlayerProtectedType
	{
		NOT_PROTECTED = 0,
		BEGINNER_PROTECTED = 1,
	}
}
