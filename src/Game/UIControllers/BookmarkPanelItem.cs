/*
 * Drives one row of the bookmark list: it holds a BookmarkController and reacts to hover, click,
 * edit and delete. Update runs a timed linear slide to the slot set by CommenceSlide, raising
 * OnBookmarkSlideComplete at the end. It also starts a fade-out once a delete is flagged, either
 * by the delete button or by the bookmark being disposed. When the fade finishes, the Call passed
 * to Init runs, which the list uses to destroy the row and reflow the rest. Init must run before
 * Data, Index or the click handlers are used.
 */
namespace Game.UIControllers {
	using System;
	using com.belvora.net.proto;
	using Action = System.Action;
	using global::Game.Controllers;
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
	 
	
	public class BookmarkPanelItem : TaldevexBehaviour {
		private static Logger log = Log.GetLoggerForClass(typeof(BookmarkPanelItem));
		
		private const float COLOR_TWEEN_TIME = .8f;
		private const float LOCK_SLIDE_TIME = .15f;
		private const float DELETE_FADE_TIME = .15f;
		private const float TIME_TO_SLIDE_TO_NEW_INDEX = .15f;
		
		/// <summary>
		/// Init subscribes to its OnDisposing event and OnTaldevexDestroy unsubscribes, so a
		/// destroyed row is no longer notified.
		/// </summary>
		private BookmarkController mBookmarkData;
		
		//Labels
		private UILabel mNameLabel;
		private UILabel mLocLabel;
		
		//Colors
		public UISprite mIconBG;
		private Color mNormalColor;
		
		//Tweens
		public TweenColor mTitleTween, mCoordsTween, mBackgroundTween;
		private TweenAlpha mDeleteFade;

		//Flags
		private bool mFunctionsLocked = false;
		/// <summary>
		/// Set by event handlers and consumed on the next Update, which starts the fade and clears
		/// the flag so the fade starts only once.
		/// </summary>
		private bool mCommenceDelete = false;
		
		//Callbacks
		private Call mOnDeleteComplete;

		//Index change values
		public event Action OnBookmarkSlideComplete;
		/// <summary>
		/// Stays at the old slot for the whole slide and changes only when the slide completes.
		/// </summary>
		private int mIndex = -1;
		private int mTargetIndex;
		private float mTargetPos;
		private bool mSlideToNewIndex = false;
		private float mCurrentNewIndexSlideTime = 0f;
		private Vector3 mStartIndexSlidePos;

		
		protected override void OnTaldevexDestroy(){
			if(mBookmarkData != null){
				mBookmarkData.OnDisposing -= OnBookmarkDisposing;
			}
			base.OnTaldevexDestroy();
		}
		
		void Update() {
			if (mSlideToNewIndex) {
				mCurrentNewIndexSlideTime += Time.deltaTime;

				if (mCurrentNewIndexSlideTime >= TIME_TO_SLIDE_TO_NEW_INDEX) {
					Vector3 pos = new Vector3(0, mTargetPos, gameObject.transform.localPosition.z);
					gameObject.transform.localPosition = pos;

					mSlideToNewIndex = false;
					mIndex = mTargetIndex;

					if (OnBookmarkSlideComplete != null) {
						OnBookmarkSlideComplete();
					}
				} else {
					// Linear over 0.15 s; sliding from -126 to -63, after 0.075 s y is -94.5.
					float newYPos = Mathf.Lerp(mStartIndexSlidePos.y, mTargetPos, mCurrentNewIndexSlideTime / TIME_TO_SLIDE_TO_NEW_INDEX);
					Vector3 newPos = new Vector3(0, newYPos, gameObject.transform.localPosition.z);
					gameObject.transform.localPosition = newPos;
				}
			}

			if(mCommenceDelete){
				// Fades alpha to 0 over 0.15 s, then OnDeleteComplete runs the callback from Init.
				mDeleteFade = TweenAlpha.Begin(gameObject, DELETE_FADE_TIME, 0);
				mDeleteFade.onFinished.Add(new EventDelegate(OnDeleteComplete));
				mCommenceDelete = false;
			}
			
		}
		
		public void Init(BookmarkController bookmark, int index, Call onDeleteComplete) {
			ComponentExtentions.SetContext(gameObject, "instances.base." + bookmark.Id);
			mBookmarkData = bookmark;
			mBookmarkData.OnDisposing += OnBookmarkDisposing;
			mIndex = index;
			mTargetIndex = index;
			if(Singleton<Gfx>.Inst.QualitySettings.CurrentDevice == DeviceTypes.Desktop){
				ContextPathComponent cpc = GetComponent<ContextPathComponent>();
				cpc.Path = bookmark.Id;
			}
			mOnDeleteComplete = onDeleteComplete;
			// Records the current y as the slide target until CommenceSlide sets a new one.
			mTargetPos = gameObject.transform.localPosition.y;

		}

		private void OnBookmarkDisposing(ObjectController obj) {
			mCommenceDelete = true;
		}
		
		/* EXTERNAL ACCESS
		 */ 
		public BookmarkController Data {
			get { return mBookmarkData; }
		}

		public int Index {
			get { return mIndex; }
		}
		  
		public void OnHoverStart() {	
			mTitleTween.PlayForward();
			mCoordsTween.PlayForward();
			mBackgroundTween.PlayForward();
		}
		
		public void OnHoverEnd() {
			mTitleTween.PlayReverse();
			mCoordsTween.PlayReverse();
			mBackgroundTween.PlayReverse();
		}
		
		/// <summary>
		/// Ignored while sliding. An invalid map id opens a popup and stops. On the current map the
		/// view scrolls to the position and all UI closes; otherwise a meta view for that map is
		/// requested. In both valid cases the bookmarks panel closes.
		/// </summary>
		public void OnClick() {
			if (mSlideToNewIndex) {
				return;
			}

			if( !Singleton<RootView>.Inst.IsValidMetaMapId( this.Data.MapId ) ) {
				GenericPopupDialogController.ButtonSetup[] buttons = {
					new GenericPopupDialogController.ButtonSetup
					{
						buttonType = GenericPopupDialogController.ButtonType.GenBlue,
						id = "ok",
						label = "[/s.ok:U]"
					}
				};
				
				Singleton<GameEventManager>.Inst.AddPopupDialog( "LOCATE_FAILED",
				                                                "[/s.relocation_fail_title]",
				                                                "[/s.invalid_bookmark_location]",  
				                                                buttons, 
				                                                Call<GameObject>.Make( OnCloseLocateFailed ),
				                                                true,
				                                                false,
				                                                "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
				                                                RootView.LAYER_WARNING_DIALOGS );
				return;
			}
			
			
			MetaView meta = Singleton<RootView>.Inst.CurrentView as MetaView;
			if ( meta != null && meta.MapId == this.Data.MapId )
			{
				meta.ScrollToCentredCoordinates( this.Data.Pos, COLOR_TWEEN_TIME );
				Singleton<UIManager>.Inst.CloseAll( false );
			} else {
				Singleton<RootView>.Inst.RequestMetaView( this.Data.MapId, new FindTargetPositionWorker( this.Data.Pos, false ));
			}

			Singleton<RootView>.Inst.CloseBookmarksPanel();
		}

		public void OnCloseLocateFailed(GameObject obj){
			//Do nothing
		}
		
		public void OnEditClick() {
			if (mSlideToNewIndex) {
				return;
			}
			
			if (mFunctionsLocked) return;
			// Both branches open the same prefab; only the layer and the final argument differ.
			if(Singleton<GfxQualitySettings>.Inst.CurrentDevice != DeviceTypes.Desktop){
				Singleton<UIManager>.Inst.QueueDialog("RenameBookmark", "GameAssets/UI/Prefabs/Desktop/Bookmarks/RenameBM.prefab", Call<GameObject>.Make(OnBookmarkEditorOpen), RootView.LAYER_PRIMARY_SUB_DIALOGS, 10);
			}else{
				Singleton<UIManager>.Inst.QueueDialog("RenameBookmark", "GameAssets/UI/Prefabs/Desktop/Bookmarks/RenameBM.prefab", Call<GameObject>.Make(OnBookmarkEditorOpen), RootView.LAYER_PRIMARY_DIALOGS, 8);
			}
		}
		
		public void OnDeleteClick() {
			if (mSlideToNewIndex) {
				return;
			}
			
			if (mFunctionsLocked) return;
			// The lock blocks repeat edit or delete clicks. The fade starts on the next frame
			// regardless of what DeleteBookmark does.
			mFunctionsLocked = true;
			mCommenceDelete = true;
			Singleton<RootView>.Inst.DeleteBookmark(mBookmarkData);
		}
		 
		/// <summary>
		/// The start position is taken now and the timer reset, so a slide begun during another
		/// slide restarts from wherever the row currently is.
		/// </summary>
		public void CommenceSlide(int targetIndex, float targetPos) {
			mTargetIndex = targetIndex;
			mTargetPos = targetPos;
			mSlideToNewIndex = true;
			mCurrentNewIndexSlideTime = 0f;

			mStartIndexSlidePos = gameObject.transform.localPosition;
		}
		
		private void OnDeleteComplete() {
			if (mOnDeleteComplete != null) {
				mOnDeleteComplete.Process();
			}
		}
		
		private void OnBookmarkEditorOpen(GameObject dialog) {
			RenameBookmarkController controller = dialog.GetComponent<RenameBookmarkController>();
			if (controller != null) {
				controller.Init(mBookmarkData); 
			}
			mFunctionsLocked = false; //Editor is not a singleton, so assume it opened.
		}
		
		private void OnBookmarkEditorClosed() {
		}
	}
}
