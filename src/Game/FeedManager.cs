using System;
using System.Collections.Generic;
using Game.UIControllers.PlayerFeed;
using Lib.Core.Process;

namespace Game
{
	/// <summary>
	/// Keeps one activity feed (the player's, the alliance's or the friends'), newest entry first,
	/// and hands the entries that pass its type filter to the feed tab that shows it.
	/// </summary>
	public class FeedManager : Disposable
	{
		public const int MAX_FEED_ITEMS = 100;

		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(FeedManager));

		private readonly List<FeedItemPackage> mPackages = new List<FeedItemPackage>();
		private readonly List<string> mFilters = new List<string>();
		private int mNextId;

		/// <summary>
		/// Raised with the filtered entries, newest first.
		/// </summary>
		public event Action<List<FeedItemPackage>> OnListChanged;

		/// <summary>
		/// The entries changed; the tab shows them again on its next frame.
		/// </summary>
		public event Action OnUpdateRequired;

		public event Action OnDestroyed;

		public void AddFeedData(string feedType, string message, long timeStamp, Call onClick = null, string contextString = "")
		{
			FeedItemPackage package = new FeedItemPackage(mNextId++, feedType, message, timeStamp, onClick, contextString ?? string.Empty);

			// Kept newest first; an entry as old as another goes after it.
			int index = 0;
			while (index < mPackages.Count && mPackages[index].TimeStamp >= timeStamp)
			{
				index++;
			}
			mPackages.Insert(index, package);

			if (mPackages.Count > MAX_FEED_ITEMS)
			{
				mPackages.RemoveRange(MAX_FEED_ITEMS, mPackages.Count - MAX_FEED_ITEMS);
			}

			log.Trace("AddFeedData ", feedType, " | ", message);
			RequireUpdate();
		}

		public void ClearFeed()
		{
			mPackages.Clear();
			RequireUpdate();
		}

		public List<FeedItemPackage> GetFilteredPackages()
		{
			List<FeedItemPackage> result = new List<FeedItemPackage>();
			foreach (FeedItemPackage package in mPackages)
			{
				if (mFilters.Count == 0 || Array.Exists(package.FeedType.Split(','), mFilters.Contains))
				{
					result.Add(package);
				}
			}
			return result;
		}

		public void DisplayFilteredPackages()
		{
			if (OnListChanged != null)
			{
				OnListChanged(GetFilteredPackages());
			}
		}

		public bool FilterIsSet()
		{
			return mFilters.Count > 0;
		}

		/// <summary>
		/// An entry may be filed under several types at once ("Base,Official"); it passes a filter
		/// that holds any of them.
		/// </summary>
		public void AddFilter(string feedType)
		{
			foreach (string type in feedType.Split(','))
			{
				if (!mFilters.Contains(type))
				{
					mFilters.Add(type);
				}
			}
			RequireUpdate();
		}

		public void ClearFilters()
		{
			mFilters.Clear();
			RequireUpdate();
		}

		/// <summary>
		/// The tab showing this feed goes away: nothing is sent to it any more.
		/// </summary>
		public void DetachController()
		{
			OnListChanged = null;
			OnUpdateRequired = null;
			OnDestroyed = null;
		}

		private void RequireUpdate()
		{
			if (OnUpdateRequired != null)
			{
				OnUpdateRequired();
			}
		}

		public override void Dispose()
		{
			if (IsDisposed)
			{
				return;
			}

			if (OnDestroyed != null)
			{
				OnDestroyed();
			}
			DetachController();
			mPackages.Clear();
			base.Dispose();
		}
	}
}
