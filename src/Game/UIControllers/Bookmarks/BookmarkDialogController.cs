/*
 * Shows a four-tab table of position bookmarks, tag bookmarks, recent attackers and whitelisted
 * players. Each tab is backed by a list of context paths or player ids, and the table renders that
 * list as rows. Init fills all four lists once and then shows the first tab. Afterwards, events
 * from the base controller and the friends controller edit the lists in place, and the table is
 * redrawn only when the affected tab is visible. Entering combat, either at Init or later, closes
 * the dialog, and listeners added in Init are removed on destroy.
 */
namespace Game.UIControllers.Bookmarks
{
	using System.Collections.Generic;
	using global::Game.Controllers;
	using global::Game.Controllers.Base;
	using global::Game.Entity;
	using global::Game.UIControllers.Common.MultiStateButton;
	using global::Game.Workers.ViewSwitch.Meta;
	using Lib.Core.Process;
	using Lib.Core.Utils;
	using Lib.Engine.Components;
	using Lib.Engine.Components.GUI;
	using Lib.Engine.GameData;
	using Lib.Engine.UIManagement;
	using global::Game.Utils;
	using UnityEngine;

	public class BookmarkDialogController : DialogController
	{
		#region VARS
		[SerializeField] private MultiStateButton[] m_Tabs;
		[SerializeField] private DynamicTaldevexTableComponent m_Table;
		[SerializeField] private ContextPathComponent m_PathComp;

		/// <summary>
		/// Starts at -1 so the first OnTabPressed call never matches and always draws a tab.
		/// </summary>
		private int mCurrentTab = -1;

		private List<string> mBookmarkPosList;
		private List<string> mBookmarkTagList;
		private List<string> mRecentAttackersList;
		private List<string> mWhiteList;

		private FriendsController mFriendsCont;

		const int TAB_BOOKMARKS = 0;
		const int TAB_TAG = 1;
		const int TAB_RECENT = 2;
		const int TAB_WHITELIST = 3;
		#endregion

		// Called by UI Manager to setup the new dialog
		public void Init(string id)
		{
			// Returning here skips list creation and listener registration, so the four lists stay
			// null.
			if (RootView.Inst.BaseInCombat)
			{
				CloseAll();
				return;
			}

			if (RootView.Inst.BaseControl != null)
			{
				// Looked up before RegisterEventListeners, which only subscribes to whitelist
				// events when this reference is set.
				mFriendsCont = RootView.Inst.BaseControl.FindFirstObj<FriendsController>();
			}

			RegisterEventListeners();
			mBookmarkPosList = new List<string>();
			mBookmarkTagList = new List<string>();
			mRecentAttackersList = new List<string>();
			mWhiteList = new List<string>();

			// The lists must exist before this fills them, and must be filled before a tab is
			// shown below.
			PopulateBookmarksLists();

			if (!string.IsNullOrEmpty(id))
			{
				OpenBookmarkWithId(id);
			}
			else
			{
				ShowBookmarks();
			}
		}

		private void RegisterEventListeners()
		{
			// Removing first keeps a single subscription per handler when Init runs more than
			// once.
			UnregisterEventListeners();
			RootView.Inst.OnBaseCombatStateChanged += ResponseOnBaseCombatStateChanged;

			if (RootView.Inst.BaseControl != null)
			{
				RootView.Inst.BaseControl.OnObjectRemoved += HandleOnObjectRemoved;
			}

			if (mFriendsCont != null)
			{
				mFriendsCont.OnAddedToWhitelist += HandleOnAddedToWhitelist;
				mFriendsCont.OnRemovedFromWhitelist += HandleOnRemovedFromWhitelist;
			}
		}

		private void UnregisterEventListeners()
		{
			if (RootView.Inst.BaseControl != null)
			{
				RootView.Inst.BaseControl.OnObjectRemoved -= HandleOnObjectRemoved;
			}

			RootView.Inst.OnBaseCombatStateChanged -= ResponseOnBaseCombatStateChanged;

			if (mFriendsCont != null)
			{
				mFriendsCont.OnAddedToWhitelist -= HandleOnAddedToWhitelist;
				mFriendsCont.OnRemovedFromWhitelist -= HandleOnRemovedFromWhitelist;
			}
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			UnregisterEventListeners();
		}

		private void ResponseOnBaseCombatStateChanged(bool baseInCombat)
		{
			// Close bookmarks dialogue if entering combat.
			if (baseInCombat)
			{
				CloseAll();
			}
		}

		#region BUTTONS
		/// <summary>
		/// Opens the Bookmarks Tab.
		/// </summary>
		public void OpenBookmarkWithId(string id)
		{
			OnTabPressed(TAB_BOOKMARKS);
		}

		public void SetRecentAttackersFunctionsLocked(bool locked)
		{
		}

		public void ShowBookmarks()
		{
			// Default to Bookmarks Tab.
			OnTabPressed(TAB_BOOKMARKS);
		}
		#endregion

		#region INTERNAL
		private void PopulateBookmarksLists()
		{
			if (RootView.Inst.BaseControl != null)
			{
				// fill position bookmark list:
				IEnumerable<BookmarkController> baseEnum = RootView.Inst.BaseControl.FindAllObjectsOf<BookmarkController>();
				foreach (var bm in baseEnum)
				{
					// Each entry is the bookmark's context path, which the table row binds to;
					// HandleOnObjectRemoved rebuilds the same string to find it again.
					mBookmarkPosList.Add("/instances.base." + bm.Id);
				}

				// fill type bookmark list
				List<BookmarkTagController> obsoleteBookmarks = new List<BookmarkTagController>();

				IEnumerable<BookmarkTagController> tagEnum = RootView.Inst.BaseControl.FindAllObjectsOf<BookmarkTagController>();
				foreach (var bm in tagEnum)
				{
					// Tags whose type no longer exists are set aside and deleted after the loop,
					// so deletion does not run while the found objects are still being enumerated.
					if (bm.TypeExists())
					{
						mBookmarkTagList.Add("/instances.base." + bm.Id);
					}
					else
					{
						obsoleteBookmarks.Add(bm);
					}
				}

				// Delete Obsolete tags:
				foreach(BookmarkTagController oldTag in obsoleteBookmarks)
				{
					RootView.Inst.DeleteBookmark(oldTag);
				}

				// fill whitelist
				if (mFriendsCont != null)
				{
					foreach (string whitelistMember in mFriendsCont.Whitelist)
					{
						mWhiteList.Add(whitelistMember);
					}
				}
			}

			// fill recent attackers list:
			WriteRecentAttackersContext();
		}

		/// <summary>
		/// Writes <c>mRecentAttackersList</c> into the context under <c>dialog.bookmarks.attackerList</c>
		/// </summary>
		private void WriteRecentAttackersContext()
		{
			int index = 0;

			// Reuses or creates the shared list and empties it, so rows from an earlier opening
			// are not kept.
			ContextList arr = Context.Root.Get("dialog.bookmarks.attackerList", () => new ContextList());
			arr.ClearData("CLEARALL");

			// The value is a comma-separated list of context paths to battle summaries; empty
			// segments, e.g. from a trailing comma, are skipped.
			string ids = Context.Root.GetValueOrElse("dialog.bookmarks.recentattackers", string.Empty);
			if (!string.IsNullOrEmpty(ids))
			{
				string[] battleIds = ids.Split(',');
				foreach (var id in battleIds)
				{
					if (!string.IsNullOrEmpty(id))
					{
						var battleSummary = Context.Root.Get(id);
						// Assumes each "NEW" appends a row at the next index after the clear, so
						// the first row matches the path ending ".0" below.
						var table = arr.Get("NEW");

						// war summary base tables
						string winnerId = battleSummary.GetValueOrElse("winnerId", string.Empty);
						string loserId = battleSummary.GetValueOrElse("loserId", string.Empty);
						// Shows the opponent: if the user is the winner the loser's name is used,
						// otherwise the winner's; underscores become spaces and "vega" in any
						// letter case becomes VEGA_NAME.
						string name = (winnerId != Config.Inst.USER_ID) ? battleSummary.GetValueOrElse("winner", string.Empty) : battleSummary.GetValueOrElse("loser", string.Empty);
						name = name.Replace('_', ' ');

						if(name.ToLower() == "vega")
						{
							name = RootView.Inst.VEGA_NAME;
						}

						// get the other player Id and save it in the bookmark data
						table["name"] = name;
						table["type"] = ">!/objects.BattleResult";
						int attackCount = battleSummary.GetValueOrElse("attackCount", 0);
						// A missing or zero count is shown as one attack.
						table["attackCount"] = (attackCount == 0) ? 1 : attackCount;

						var otherPlayerId = (winnerId == Config.Inst.USER_ID) ? loserId : winnerId;
						table["avatarId"] = otherPlayerId;
						table["battleId"] = battleSummary.GetValueOrElse("Id", string.Empty);

						// index counts only non-empty ids, so "a,,b" yields paths ending .0 and
						// .1, matching the rows just added.
						mRecentAttackersList.Add("/dialog.bookmarks.attackerList." + index);
						++index;
					}
				}
			}
			else
			{
				// no recent attackers to list, disable tab...
				m_Tabs[TAB_RECENT].ButtonEnabled = false;
			}
		}

		private void HandleOnObjectRemoved(ObjectController obj)
		{
			// position Bookmark:
			if(obj is BookmarkController)
			{
				// Same key format as PopulateBookmarksLists, so List.Remove finds the entry; other
				// object types fall through and are ignored.
				string keyToRemove = "/instances.base." + obj.Id;
				mBookmarkPosList.Remove(keyToRemove);
				if (mCurrentTab == TAB_BOOKMARKS)
				{
					// Redrawn only when this tab is visible, keeping the scroll position; a hidden
					// tab shows the change when it is next selected.
					ShowList(mBookmarkPosList, true);
				}
				return;
			}

			// type Bookmark
			if(obj is BookmarkTagController)
			{
				string keyToRemove = "/instances.base." + obj.Id;
				mBookmarkTagList.Remove(keyToRemove);
				if (mCurrentTab == TAB_TAG)
				{
					ShowList(mBookmarkTagList, true);
				}
				return;
			}
		}

		private void HandleOnAddedToWhitelist(string playerId)
		{
			// There is no duplicate check, so an id raised twice is listed twice.
			mWhiteList.Add(playerId);
			mFriendsCont.RequestFoeInfo(playerId);
			if (mCurrentTab == TAB_WHITELIST)
			{
				ShowList(mWhiteList, true);
			}
		}

		private void HandleOnRemovedFromWhitelist(string playerId)
		{
			// Remove returns false when the id was not listed, and then no redraw happens.
			if (mWhiteList.Remove(playerId))
			{
				if (mCurrentTab == TAB_WHITELIST)
				{
					ShowList(mWhiteList, true);
				}
			}
		}

		private void ShowList(List<string> list, bool saveScroll)
		{
			// Old rows are removed immediately before the new ones are added; saveScroll decides
			// whether the table keeps its scroll position.
			m_Table.Clear(removeImmediately: true);
			m_Table.AddItems(list, false);
			m_Table.OnDataUpdated(saveScroll);
		}
		#endregion

		public void OnTabPressed(int id)
		{
			// Pressing the visible tab does nothing, so its list is not rebuilt.
			if (mCurrentTab == id) return;

			// Only the pressed tab is marked selected; an id outside the array deselects every
			// tab.
			for (int i = 0; i < m_Tabs.Length; ++i)
			{
				if (i == id)
				{
					m_Tabs[i].Selected = true;
				}
				else
				{
					m_Tabs[i].Selected = false;
				}
			}

			mCurrentTab = id;

			// The path is cleared for every tab, and only the whitelist tab rebinds it to the
			// friends controller's whitelist context and requests fresh game info; an id outside 0
			// to 3 shows no list.
			m_PathComp.Path = string.Empty;
			switch (mCurrentTab)
			{
				case TAB_BOOKMARKS:
					m_Table.NoItemString = "[/s.bookmarks_appear_here]";
					ShowList(mBookmarkPosList, false);
					break;
				case TAB_TAG:
					m_Table.NoItemString = "[/s.bookmarks_tag_explain]";
					ShowList(mBookmarkTagList, false);
					break;
				case TAB_RECENT:
					m_Table.NoItemString = "[/s.bookmarks_recent_explain]";
					ShowList(mRecentAttackersList, false);
					break;
				case TAB_WHITELIST:
					m_Table.NoItemString = "[/s.whitelist_explain]";
					ShowList(mWhiteList, false);
					if (mFriendsCont != null)
					{
						m_PathComp.Path = mFriendsCont.FullContextStr + ".whitelist";
						mFriendsCont.RequestGameInfo();
					}
					break;
			}
		}
	}
}
