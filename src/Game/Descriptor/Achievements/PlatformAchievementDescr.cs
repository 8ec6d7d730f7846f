/*
 * An achievement id with its progress as percentComplete and cur of max.
 */
namespace Game.Descriptor.Achievements
{
	public struct PlatformAchievementDescr
	{
		public string id;
		public float percentComplete;
		public int cur;
		public int max;
	}
}
