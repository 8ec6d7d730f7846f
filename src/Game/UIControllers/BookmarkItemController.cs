/*
 * Builds and lays out a vertical list of bookmark rows and recent-attacker rows under this object.
 * Each row prefab is loaded asynchronously through DataManager and placed at a slot index. The add
 * methods record each request in a pending list, so a repeat call for the same entry is ignored
 * until the load callback moves it into the live list. The callbacks then parent the instance,
 * initialise it, set its depth from mDepthModifier and position it. Removing a row slides every
 * remaining row to a new slot and refreshes the scroll view once the first slide finishes.
 * Scrolling to a bookmark relies on mBookmarkCount, which callers set or which AddNewBookmark and
 * RemoveBookmark adjust.
 */
namespace Game.UIControllers {
	using System;
	using System.Collections.Generic;
	using com.belvora.net.proto;
	using global::Game.Controllers.Base;
	using global::Game.Entity;
	using global::Game.UIControllers.Bookmarks;
	using global::Game.Workers.ViewSwitch.Meta;
	using Lib.Core.Components;
	using Lib.Core.Data;
	using Lib.Core.Logging;
	using Lib.Core.Process;
	using Lib.Core.Utils;
	using Lib.Engine.Components;
	using Lib.Engine.Graphics;
	using Lib.Engine.UIManagement;
	using UnityEngine;
	
	public class BookmarkItemController : TaldevexBehaviour {
		/// <summary>
		/// Vertical spacing in local units between rows; IndexToPos places slot n at y = -63 * n.
		/// </summary>
		private const float BOOKMARK_ITEM_OFFSET = 63;
	
		private const string BOOKMARK_ITEM_PATH						= "GameAssets/UI/Prefabs/Desktop/Bookmarks/BMItemV2.prefab";
		private const string RECENT_ATTACKER_ITEM_PATH				= "GameAssets/UI/Prefabs/Desktop/Bookmarks/RAItemV2.prefab";
		private const string BOOKMARK_ITEM_PATH_HANDHELD			= "GameAssets/UI/Prefabs/Handheld/Bookmarks/BMItemV3.prefab";
		private const string RECENT_ATTACKER_ITEM_PATH_HANDHELD		= "GameAssets/UI/Prefabs/Handheld/Bookmarks/RAItemV3.prefab";
		
		/// <summary>
		/// Its view height is compared with the total row height in SlideScrollerToBookmark to
		/// decide how far the content may scroll.
		/// </summary>
		public UIPanel mContainer;
		/// <summary>
		/// Target depth for loaded rows: each row is shifted by this value minus its own root
		/// widget depth, so the root widget lands exactly on this value.
		/// </summary>
		private int mDepthModifier = 0;
		
		[SerializeField]
		private UIScrollView mScrollView;
		[SerializeField]
		private UILabel mNoBookmarksMessage;
		
		private List<BookmarkPanelItem> mItems = new List<BookmarkPanelItem>();
		/// <summary>
		/// Bookmarks whose prefab load is in flight; the add methods check it to drop duplicate
		/// requests made before the load returns.
		/// </summary>
		private List<BookmarkController> mPendingList = new List<BookmarkController>();
		private List<RecentAttPanelItem> mRecAtItems = new List<RecentAttPanelItem>();
		private List<RecentAttackerData> mPendingAttackItems = new List<RecentAttackerData>();
		private int mBookmarkCount = 0;
		/// <summary>
		/// Slot index handed to the next load, shared by bookmark and attacker rows; ResetIndex
		/// sets it back to mItems.Count.
		/// </summary>
		private int mNextIndex = 0;
		/// <summary>
		/// Id that OpenBookmarkWithId asked for before its row existed; both bookmark load
		/// callbacks compare against it and scroll to the row when it arrives.
		/// </summary>
		private string mPendingBookmarkId = string.Empty;
		
		/// <summary>
		/// The slot is taken when the request is made, so rows land in call order even if the loads
		/// finish out of order.
		/// </summary>
		public void AddBookmark(BookmarkController bookmark) {
			if (BookmarkItemPending(bookmark) || BookmarkItemExists(bookmark)) return;
			
			if(Singleton<GfxQualitySettings>.Inst.CurrentDevice == DeviceTypes.Desktop){
				Singleton<DataManager>.Inst.Load( BOOKMARK_ITEM_PATH, OnItemLoaded, bookmark, mNextIndex );
			}else{
				Singleton<DataManager>.Inst.Load( BOOKMARK_ITEM_PATH_HANDHELD, OnItemLoaded, bookmark, mNextIndex );
			}
			mNextIndex++;
			mPendingList.Add(bookmark);
		}
		
		/// <summary>
		/// On desktop the row is loaded for slot 0 through OnNewItemLoaded, which pushes existing
		/// rows down; otherwise it is appended as in AddBookmark. Unlike AddBookmark, this also
		/// counts the bookmark in mBookmarkCount.
		/// </summary>
		public void AddNewBookmark(BookmarkController bookmark) {
			if (BookmarkItemPending(bookmark) || BookmarkItemExists(bookmark)) return;
			
			if(Singleton<GfxQualitySettings>.Inst.CurrentDevice == DeviceTypes.Desktop){
				Singleton<DataManager>.Inst.Load( BOOKMARK_ITEM_PATH, OnNewItemLoaded, bookmark, 0 );
			}else{
				Singleton<DataManager>.Inst.Load( BOOKMARK_ITEM_PATH_HANDHELD, OnItemLoaded, bookmark, mNextIndex );
			}
			mNextIndex++;
			mPendingList.Add(bookmark);
			mBookmarkCount++;
		}
		
		/// <summary>
		/// Duplicates are detected by battleId, not by reference, in both the pending and the
		/// loaded lists.
		/// </summary>
		public void AddRecentAttackerItem(RecentAttackerData data) {
			if (AttackerItemPending(data.battleId) || AttackerItemExists(data.battleId)) return;
			
			if(Singleton<GfxQualitySettings>.Inst.CurrentDevice == DeviceTypes.Desktop){
				Singleton<DataManager>.Inst.Load( RECENT_ATTACKER_ITEM_PATH, OnRecentAttackerItemLoad, data, mNextIndex );
			}else{
				Singleton<DataManager>.Inst.Load( RECENT_ATTACKER_ITEM_PATH_HANDHELD, OnRecentAttackerItemLoad, data, mNextIndex );
			}
			mNextIndex++;
			mPendingAttackItems.Add(data);
		}
		
		public void ResetIndex() {
			mNextIndex = mItems.Count;
		}
		
		public void Init(int depthMod) {
			mDepthModifier = depthMod;
		}
		
		/// <summary>
		/// Every loaded row slides one slot down before the new row is inserted at the front of
		/// mItems, keeping the list in display order. For example, rows at slots 0, 1 and 2 slide
		/// to y -63, -126 and -189. The new row keeps the position it had in the prefab.
		/// </summary>
		public void OnNewItemLoaded(object obj, BookmarkController bookmark, int index) {
			if (obj is GameObject) {
				
				for(int i = 0; i < mItems.Count; i++){
					mItems[i].CommenceSlide(mItems[i].Index + 1, IndexToPos(mItems[i].Index + 1));
				}
				
				GameObject item = obj as GameObject;
				// Leaving the pending list lets a later add pass the pending check; the row now in
				// mItems still blocks it through BookmarkItemExists.
				mPendingList.Remove(bookmark);
				GameObject go = NGUITools.AddChild(gameObject, item);
				
				BookmarkPanelItem panel = go.GetComponent<BookmarkPanelItem>();
				panel.Init(bookmark, index, Call.Make<BookmarkPanelItem>(RemoveBookmark, panel));
				mItems.Insert(0, panel);
				
				NGUITools.AdjustDepth(panel.gameObject, mDepthModifier - panel.gameObject.GetComponent<UIWidget>().depth);
				
				if(panel.Data.Id == mPendingBookmarkId){
					mPendingBookmarkId = string.Empty;
					SlideScrollerToBookmark(panel.Data.Id);
				}
				
				DisplayEmptyMessage();
			}
		}
		
		/// <summary>
		/// Places the row directly at its requested slot and appends it, then refreshes the scroll
		/// bounds for the longer content.
		/// </summary>
		public void OnItemLoaded(object obj, BookmarkController bookmark, int index) {
			if (obj is GameObject) {	
				GameObject item = obj as GameObject;
				mPendingList.Remove(bookmark);
				GameObject go = NGUITools.AddChild(gameObject, item);
				
				BookmarkPanelItem panel = go.GetComponent<BookmarkPanelItem>();
				panel.Init(bookmark, index, Call.Make<BookmarkPanelItem>(RemoveBookmark, panel));
				Vector3 pos = new Vector3(0, IndexToPos(index), panel.transform.localPosition.z);
				panel.transform.localPosition = pos;
				mItems.Add(panel);
				
				//Reorder depth.
				NGUITools.AdjustDepth(panel.gameObject, mDepthModifier - panel.gameObject.GetComponent<UIWidget>().depth);
				
				if(panel.Data.Id == mPendingBookmarkId){
					mPendingBookmarkId = string.Empty;
					// As in OpenBookmarkWithId, the background tween of the requested row is
					// reversed.
					panel.mBackgroundTween.PlayReverse();
					SlideScrollerToBookmark(panel.Data.Id);
				}
				
				DisplayEmptyMessage();
				UpdateScrollView();
			}
		}
		
		/// <summary>
		/// Attacker rows get no delete callback and no scroll-view refresh, and are tracked only in
		/// mRecAtItems.
		/// </summary>
		public void OnRecentAttackerItemLoad(object obj, RecentAttackerData data, int index) {
			if (obj is GameObject) {
				GameObject item = obj as GameObject;
				mPendingAttackItems.Remove(data);
				GameObject go = NGUITools.AddChild(gameObject, item);
				
				RecentAttPanelItem panel = go.GetComponent<RecentAttPanelItem>();
				panel.Init(data, index);
				Vector3 pos = new Vector3(0, IndexToPos(index), panel.transform.localPosition.z);
				panel.transform.localPosition = pos;
				mRecAtItems.Add(panel);
				
				//Reorder depth.
				NGUITools.AdjustDepth(panel.gameObject, mDepthModifier - panel.gameObject.GetComponent<UIWidget>().depth);
			}
		}
		
		/// <summary>
		/// Runs through the Call built in the load callbacks, after the row's delete fade ends. The
		/// remaining rows are renumbered 0..n-1 in list order and each is subscribed so the scroll
		/// view updates when sliding ends. If no rows remain, nothing slides, so the empty message
		/// is refreshed directly.
		/// </summary>
		public void RemoveBookmark(BookmarkPanelItem item) {
			NGUITools.Destroy(item.gameObject);
			mItems.Remove(item);
			NGUITools.Destroy(item);
			item = null;
			mBookmarkCount--;
			
			for (int i = 0; i < mItems.Count; i++) {
				mItems[i].OnBookmarkSlideComplete += HandleOnBookmarkSlideComplete;
				mItems[i].CommenceSlide(i, IndexToPos(i));
			}

			if (mItems.Count == 0) {
				DisplayEmptyMessage();
			}
		}
		
		/// <summary>
		/// Unsubscribes from every row on the first completion, so each removal triggers a single
		/// scroll-view update rather than one per row.
		/// </summary>
		private void HandleOnBookmarkSlideComplete() {
			for (int i = 0; i < mItems.Count; i++) {
				mItems[i].OnBookmarkSlideComplete -= HandleOnBookmarkSlideComplete;
			}

			UpdateScrollView();
		}

		public void DisplayEmptyMessage() {
			if(mNoBookmarksMessage != null){
				// Visibility depends on whether any BookmarkController exists under the root
				// view's base control, not on how many rows are loaded here.
				mNoBookmarksMessage.gameObject.SetActive(Singleton<RootView>.Inst.BaseControl.FindFirstObj<BookmarkController>() == null);
			}
		}
		
		private BookmarkPanelItem FindBookmarkItemByBookmark(BookmarkController bookmark) {
			for (int i = 0; i < mItems.Count; i++) {
				if (mItems[i].Data == bookmark) {
					return mItems[i];
				}
			}
			
			return null;
		}

		/// <summary>
		/// Only forgets the requests; loads already started still reach their callbacks.
		/// </summary>
		public void ClearPendingList() {
			while (mPendingList.Count > 0) {
				BookmarkController itemToRemove = mPendingList[0];

				mPendingList.Remove(itemToRemove);
			}
		}

		
		private bool BookmarkItemExists(BookmarkController bookmark) {
			for (int i = 0; i < mItems.Count; i++) {
				if (mItems[i].Data == bookmark) return true;
			}
			return false;
		}
		
		private bool AttackerItemExists(string battleId) {
			for (int i = 0; i < mRecAtItems.Count; i++) {
				if (mRecAtItems[i].BattleId == battleId) return true;
			}
			return false;
		}
		
		private bool AttackerItemPending(string battleInstanceId) {
			for (int i = 0; i < mPendingAttackItems.Count; i++) {
				if(mPendingAttackItems[i].battleId == battleInstanceId) return true;
			}
			return false;
		}
		
		private bool BookmarkItemPending(BookmarkController bookmark) {
			for (int i = 0; i < mPendingList.Count; i++) {
				if(mPendingList[i] == bookmark) return true;
			}
			return false;
		}

		/// <summary>
		/// Example: index 2 gives -126.
		/// </summary>
		private float IndexToPos(int index) {
			return BOOKMARK_ITEM_OFFSET * index * -1;
		}
		
		public void UpdateChildDepth(int depth) {
			for (int i = 0; i < mItems.Count; i++) {
				NGUITools.AdjustDepth(mItems[i].gameObject, depth);
			}
		}
		
		/// <summary>
		/// Also moves the content back to y 0, clearing any scroll offset; mNextIndex and
		/// mBookmarkCount are left unchanged.
		/// </summary>
		public void RemoveAllBookmarksInstant() {
			while (mItems.Count > 0) {
				BookmarkPanelItem itemToRemove = mItems[0];
				mItems.Remove(itemToRemove);
				NGUITools.Destroy(itemToRemove.gameObject);
				NGUITools.Destroy(itemToRemove);
				itemToRemove = null;
				
			}
			gameObject.transform.localPosition = new Vector2(gameObject.transform.localPosition.x, 0);
		}
		
		public void RemoveAllRecentAttackersInstant() {
			while (mRecAtItems.Count > 0) {
				RecentAttPanelItem itemToRemove = mRecAtItems[0];
				mRecAtItems.Remove(itemToRemove);
				NGUITools.Destroy(itemToRemove.gameObject);
				NGUITools.Destroy(itemToRemove);
				itemToRemove = null;
				
			}
			gameObject.transform.localPosition = new Vector2(gameObject.transform.localPosition.x, 0);
		}
		
		/// <summary>
		/// If the row is not loaded yet, only the latest id is remembered for the load callbacks to
		/// act on.
		/// </summary>
		public void OpenBookmarkWithId( string id ) {
			bool found = false;
			for(int i = 0; i < mItems.Count; i++){
				if(mItems[i].Data.Id == id){
					found = true;
					SlideScrollerToBookmark(id);
					mItems[i].mBackgroundTween.PlayReverse();
				}
			}
			if(!found){
				mPendingBookmarkId = id;
			}
		}

		/// <summary>
		/// Scrolls by moving this object: content height is mBookmarkCount * 63. If the panel is
		/// taller, the content returns to the top; otherwise the row goes to the top, clamped so
		/// the list never scrolls past its end. With 10 bookmarks (630) and a 300 panel, slot 2
		/// gives 300+126 &lt; 630, so y = 126; slot 8 gives 804 ≥ 630, so y = 330.
		/// </summary>
		public void SlideScrollerToBookmark( string id ) {
			float BookmarkContentHeight = mBookmarkCount * BOOKMARK_ITEM_OFFSET;
			float panelSize = mContainer.GetViewSize().y;
			Vector2 newPos = new Vector2( gameObject.transform.localPosition.x, 0f );

			if ( panelSize > BookmarkContentHeight ) {
				gameObject.transform.localPosition = newPos;
				return;
			}

			for ( int i = 0; i < mItems.Count; i++ ) {
				if ( mItems[ i ].Data.Id == id ) {
					BookmarkPanelItem bookmark = mItems[ i ];

					if ( panelSize + ( bookmark.Index * BOOKMARK_ITEM_OFFSET ) < BookmarkContentHeight ) {
						newPos.y = -bookmark.gameObject.transform.localPosition.y;
					} else {
						newPos.y = BookmarkContentHeight - panelSize;
					}
				}
			}
			gameObject.transform.localPosition = newPos;
			return;
		}
		
		public int BookmarkCount {
			set {
				mBookmarkCount = value;
			}
		}
		
		public void SetRecentAttackersFunctionsLocked(bool locked) {
			for (int i = 0; i < mRecAtItems.Count; i++) {
				mRecAtItems[i].FunctionsLocked = locked;
			}
		}
		
		public void RefreshBookmarks(){
		}
		
		private void UpdateScrollView() {
			if (mScrollView != null) {
				mScrollView.UpdateScrollbars(true);
				mScrollView.RestrictWithinBounds(true);
			}
		}
		
		/// <summary>
		/// Unlike UpdateChildDepth, this also stores the value so rows loaded later use the same
		/// depth.
		/// </summary>
		public void PushItems(int depthMod) {
			mDepthModifier = depthMod;
			for (int i = 0; i < mItems.Count; i++) {
				NGUITools.AdjustDepth(mItems[i].gameObject, depthMod);	
			}
		}
	}
}
