using Game.UIControllers.PlayerSettingsDialog.Components.Feed;

namespace Game.UIControllers.PlayerFeed
{
	/// <summary>
	/// A feed table row: the pooled row data plus the feed entry it shows and the feed tab that
	/// owns it.
	/// </summary>
	public class TaldevexRowWithFeedData : TaldevexRowWithItemPool
	{
		public FeedItemPackage DataPackage;
		public PlayerFeedController Controller;
	}
}
