/*
 * Fills a bookmarks panel through a child BookmarkItemController in one of two modes, position
 * bookmarks or recent attackers, held in mBookmarkMode. Start calls Init and then ShowBookmarks.
 * Clicking a tab sets the mode and button states, removes the other mode's rows, refreshes anchors
 * and refills the panel. Each fill and update method returns early unless its mode is current, so
 * calls made in the wrong mode are ignored.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.Utils;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Bookmarks
{
	/// <summary>
	/// <para> Bookmarks panel content, filled through a BookmarkItemController </para>
	/// Bookmark Tabs:
	/// <list type="number">
	/// <item> Bookmarks Tab </item>
	/// <item> Recent Attackers Tab </item>
	/// </list>
	/// </summary>
	public class BookmarkTabContent : TaldevexBehaviour
	{
		private const float BOOKMARK_PANEL_TOGGLE_TIME = 0.15f;
		private const string BOOKMARK_MODE_BOOKMARKS = "BM";
		private const string BOOKMARK_MODE_RECENT_ATTACKERS = "RA";
		private const string BOOKMARK_MODE_UPDATE_RECENT_ATTACKERS = "URA";

		/// <summary>
		/// Main gameobject for active bookmark item parent.
		/// </summary>
		public GameObject mBookmarkContainer;
		[SerializeField]
		private UIRect mAnchor;

		protected BookmarkItemController mBookmarkItemController;

		private global::Game.Entity.RootView.ViewType mCurrentView;

		/// <summary>
		/// Starts in bookmarks mode so the ShowBookmarks call in Start draws rows.
		/// </summary>
		private string mBookmarkMode = BOOKMARK_MODE_BOOKMARKS;

		public MultiStateButton mRecentAttackerBtn;

		public MultiStateButton mBookmarkBtn;

		protected SoundInitParams mSoundInitParams_BookmarksOpen;

		private void Start()
		{
			Init();
			ShowBookmarks();
		}

		public virtual void Init()
		{
			mBookmarkItemController = mBookmarkContainer.GetComponentInChildren<BookmarkItemController>();

			mRecentAttackerBtn.SetState("normal");
			mBookmarkBtn.SetState("TabSelected");

			// The sound parameters are fetched once and cached, but the sound plays on every Init.
			if (mSoundInitParams_BookmarksOpen == null)
			{
				mSoundInitParams_BookmarksOpen = AudioEngine.Inst.GetSoundFromBankName("uibuttonbasebookmarks");
			}
			AudioEngine.Inst.Play(mSoundInitParams_BookmarksOpen);

			// Items are placed at the next free depth above this object's widgets.
			mBookmarkItemController.Init(NGUITools.CalculateNextDepth(gameObject));
		}

		public void OpenBookmarkWithId(string id)
		{
			// Switching mode first refills the bookmark rows before the controller opens the
			// bookmark.
			if (mBookmarkMode != BOOKMARK_MODE_BOOKMARKS)
			{
				OnBookmarkTabClick();
			}
			// Central view on the position Bookmark
			mBookmarkItemController.OpenBookmarkWithId(id);
		}

		public void OnBookmarkTabClick()
		{
			if (mBookmarkMode == BOOKMARK_MODE_BOOKMARKS) return;

			// The mode is set before ShowBookmarks, which checks it.
			mBookmarkMode = BOOKMARK_MODE_BOOKMARKS;
			mRecentAttackerBtn.SetState("normal");
			mBookmarkBtn.SetState("TabSelected");

			ClearRecentAttackers();

			if (mAnchor != null)
			{
				mAnchor.UpdateAnchors();
			}

			ShowBookmarks();
		}

		public void OnRecentAttackersTabClick()
		{
			if (mBookmarkMode == BOOKMARK_MODE_RECENT_ATTACKERS) return;

			mBookmarkMode = BOOKMARK_MODE_RECENT_ATTACKERS;
			mRecentAttackerBtn.SetState("TabSelected");
			mBookmarkBtn.SetState("normal");

			ClearBookmarks();

			if (mAnchor != null)
			{
				mAnchor.UpdateAnchors();
			}

			ShowRecentAttackers();
		}

		public virtual void ShowBookmarks()
		{
			if (mBookmarkMode != BOOKMARK_MODE_BOOKMARKS) return;
			// The index is reset so rows are counted from the start again.
			mBookmarkItemController.ResetIndex();

			// Get current bookmarks from all listed bases
			List<BookmarkController> bookmarks = new List<BookmarkController>();
			foreach (var bookmark in RootView.Inst.BaseControl.FindAllObjectsOf<BookmarkController>())
			{
				bookmarks.Add(bookmark);
			}

			// Sort in descending order
			bookmarks.Sort((BookmarkController n1, BookmarkController n2) =>
			{
				// Ids are parsed as integers, so a non-numeric Id throws; comparing n2 to n1 gives
				// descending order, e.g. Ids "3", "12", "7" become 12, 7, 3 rather than string
				// order.
				var first = int.Parse(n1.Id);
				return int.Parse(n2.Id).CompareTo(first);
			});

			// add amount of bookmarks
			mBookmarkItemController.BookmarkCount = bookmarks.Count;

			// add bookmarks
			foreach (var bookmark in bookmarks)
			{
				mBookmarkItemController.AddBookmark(bookmark);
			}

			// clear
			bookmarks = null;
		}

		/// <summary>
		/// Instantly Add a new bookmark, typically after adding a new one.
		/// Will only affect the bookmarks tab.
		/// </summary>
		/// <param name="bookmark">Bookmark data object</param>
		public void AddBookmark(BookmarkController bookmark)
		{
			// Ignored in recent attackers mode; switching back to bookmarks rebuilds every row
			// anyway.
			if (mBookmarkMode == BOOKMARK_MODE_BOOKMARKS)
			{
				mBookmarkItemController.AddNewBookmark(bookmark);
			}
		}

		public void RemoveBookmark(BookmarkController data)
		{
			if (mBookmarkMode != BOOKMARK_MODE_BOOKMARKS || data == null) return;
		}

		#region RECENT ATTACKERS
		/// <summary>
		/// Updates all currently held recent attackers data.
		/// </summary>
		public void UpdateRecentAttackers()
		{
			if (mBookmarkMode != BOOKMARK_MODE_RECENT_ATTACKERS) return;

			// clear all current rows
			ClearRecentAttackers();

			// add current rows
			ShowRecentAttackers();
		}

		private void ShowRecentAttackers()
		{
			if (mBookmarkMode != BOOKMARK_MODE_RECENT_ATTACKERS) return;
			mBookmarkItemController.ResetIndex();

			List<RecentAttackerData> recentAttackers = new List<RecentAttackerData>();

			// get data from context
			Context dataContext = Context.Root.Get("dialog.bookmarks");
			string ids = string.Empty;
			dataContext.TryGetValue("recentattackers", out ids);

			// An empty value splits into one empty entry, which yields no rows.
			string[] battleIds = ids.Split(',');
			for (int i = 0; i < battleIds.Length; ++i)
			{
				// Stops at the first empty entry, so with "a,,b" only "a" is shown.
				if (battleIds[i] == string.Empty) break;

				string cxtPath = battleIds[i];
				ContextNode dataNode = Context.Root.Get(cxtPath);

				// path ends with the id
				string[] pathParts = cxtPath.Split('.');
				// The battle id is the last dot-separated part of the path, e.g. "x.y.123" gives
				// "123".
				string battleId = pathParts[pathParts.Length - 1];

				string otherPlayer = string.Empty;
				string attackerId = string.Empty;
				string defenderId = string.Empty;
				int attackCount = -1;

				dataNode.TryGetValue("attackerId", out attackerId);
				dataNode.TryGetValue("winnerId", out defenderId);
				dataNode.TryGetValue("attackcount", out attackCount);

				// display is the other base.
				if (attackerId == defenderId)
				{
					dataNode.TryGetValue("winner", out otherPlayer);
				}
				else
				{
					dataNode.TryGetValue("loser", out otherPlayer);
				}
				otherPlayer = otherPlayer.Replace('_', ' ');
				// The display name and formatted count are written back into the battle node; a
				// count above 1 uses the plural, e.g. 3 gives "3 times" and 1 gives "1 time".
				dataNode["attackerName"] = otherPlayer;

				if (attackCount > 1)
				{
					dataNode["attackCount"] = attackCount + " times";
				}
				else
				{
					dataNode["attackCount"] = attackCount + " time";
				}

				RecentAttackerData newData = new RecentAttackerData();
				newData.battleId = battleId;
				newData.playerName = otherPlayer;
				newData.timesAttacked = attackCount;
				newData.playerId = attackerId;

				recentAttackers.Add(newData);
			}

			// add all new rows in 1 func call
			for (int ii = 0; ii < recentAttackers.Count; ++ii)
			{
				mBookmarkItemController.AddRecentAttackerItem(recentAttackers[ii]);
			}

			recentAttackers.Clear();
			recentAttackers = null;
		}

		private void ClearRecentAttackers()
		{
			mBookmarkItemController.RemoveAllRecentAttackersInstant();
		}

		#endregion RECENT ATTACKERS functions

		private void ClearBookmarks()
		{
			mBookmarkItemController.RemoveAllBookmarksInstant();
		}

		public void SetRecentAttackersFunctionsLocked(bool locked)
		{
			mBookmarkItemController.SetRecentAttackersFunctionsLocked(locked);
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			// The null check covers a destroy that comes before Init has found the controller;
			// both row sets are removed before the reference is dropped.
			if (mBookmarkItemController != null)
			{
				mBookmarkItemController.RemoveAllBookmarksInstant();
				mBookmarkItemController.RemoveAllRecentAttackersInstant();
				mBookmarkItemController = null;
			}
		}

		public void OnDepthLayerChanged(int depth)
		{
			// Items are pushed one layer above the new depth.
			mBookmarkItemController.PushItems(depth + 1);
		}

	}
}
