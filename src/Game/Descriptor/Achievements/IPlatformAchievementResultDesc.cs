namespace Game.Descriptor.Achievements
{
	/// <summary>
	/// A platform's answer to an achievement request: a list, a post result, an OK, or
	/// "unsupported". Receivers tell them apart by type.
	/// </summary>
	public interface IPlatformAchievementResultDesc
	{
	}
}
