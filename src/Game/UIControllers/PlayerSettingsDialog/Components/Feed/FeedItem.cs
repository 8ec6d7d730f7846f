/*
 * Displays one player feed entry: the message text, an avatar for battle reports or a type icon
 * otherwise, a relative age label, a filter button and, where the platform allows it, a brag
 * button. It is filled either directly through Init or, when the dynamic table pools it, through
 * OnCreate and PopulateTable, which take the data and controller from the row data. Both paths
 * write the feed type into the item's context "dialog.feedItem.<Id>" and bind the object to that
 * context. FadeIn arms a timer that Update checks before starting the alpha tween, and OnFadeIn
 * removes the tween once it finishes.
 */
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.Event.Utils;
using Game.UIControllers.PlayerFeed;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using System;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Feed {



	public class FeedItem :  DynamicTaldevexTableItem {
		private const float FADE_IN_TIME = 0.2f;

		private PlayerFeedController mController;
		private global::Game.UIControllers.PlayerFeed.FeedItemPackage mData;

		public GameObject mMessage;
		public GameObject mAvatar;
		public GameObject mTimeStamp;
		public GameObject mFilterButton;
		public UISprite mIcon;

		/// <summary>
		/// State-to-sprite table for LoadIcon; an entry whose State is "Default" in any case
		/// supplies the fallback sprite.
		/// </summary>
		public StateIcons[] mIcons;

		[SerializeField]
		private UIWidget mBragButton;

		[SerializeField]
		private BragMessageData[] BragMessages;

		[Serializable]
		public struct StateIcons {
			public string State;
			public string SpriteName;
		}

		[Serializable]
		public class BragMessageData : SyviTia {
			public string Ident;
			public string MessageId;
		}
		public BragMessageData[] GetBragMessages {
			get { return BragMessages; }
		}
		[SerializeField] private UIWidget m_DepthProvider;
		#region Fade in/out 

		private float mTimeBeforeFadeBegins;
		private bool mWatchForFade;
		private float mFadeWatchCurrentTimer;
		public TweenAlpha mTweenAlpha;
		private EventDelegate mDel;

		#endregion

		private UILabel mTimeLabel;

		/// <summary>
		/// FadeIn only arms the watch, and the tween starts here once the timer passes the delay.
		/// The tween is given that same delay, so with fadeDelay 0.5 the alpha change begins about
		/// 1 s after FadeIn. The watch then switches off, so it fires once per FadeIn.
		/// </summary>
		private void Update() {
			if (mWatchForFade) {
				mFadeWatchCurrentTimer += Time.deltaTime;
				if (mFadeWatchCurrentTimer > mTimeBeforeFadeBegins) {
					mTweenAlpha.delay = mTimeBeforeFadeBegins;
					mTweenAlpha.ResetToBeginning();
					mTweenAlpha.PlayForward();
					if (!mTweenAlpha.onFinished.Contains(mDel)) {
						mTweenAlpha.onFinished.Add(mDel);
					}
					mWatchForFade = false;
				}
			}
		}



		public TaldevexRowWithFeedData ItemData {
			get { return Data as TaldevexRowWithFeedData; }                       // returns the Data as a custom set Data
		}

		public void Init(PlayerFeedController controller, FeedItemPackage data) {
			mController = controller;
			mData = data;
			mWatchForFade = false;
			mFilterButton.SetActive(controller.FeedType != "alliance");
			UILabel label = mMessage.GetComponent<UILabel>();
			label.text = data.Message;
			mTimeLabel = mTimeStamp.GetComponent<UILabel>();
			
			if (mAvatar != null) {
				// Battle reports show the avatar and hide the icon; every other type does the
				// opposite.
				mAvatar.SetActive(mData.FeedType == "BattleReport");
				if (mData.FeedType == "BattleReport") {
					InitAvatarImage(mData);
				}
			}

			if (mIcon != null) {
				mIcon.gameObject.SetActive(mData.FeedType != "BattleReport");
				if (mData.FeedType != "BattleReport") {
					LoadIcon(mData.FeedType);
				}
			}
			
			var ctxString = "dialog.feedItem." + data.Id;
			var ctx = Context.Root.Get(ctxString);
			ctx["state"] = data.FeedType;
			
			gameObject.SetContext(ctxString);
			
			UpdateTimeStamp();
			
			mDel = new EventDelegate(this, "OnFadeIn");

			if (mBragButton != null) {
				// The brag button needs platform support and one of the two types
				// OnBragButtonClick handles: BattleReport or EventPrizeWon.
				mBragButton.gameObject.SetActive(Singleton<RootView>.Inst.PlatformComms.CanBrag && (data.FeedType == "BattleReport" || data.FeedType == "EventPrizeWon"));
			}
		}

		public void OnBragButtonClick() {
			// For battle reports, the battle id comes from the item's own context. The report is
			// requested through its BattleResultController, and OnBattleResultLoaded builds the
			// message when the response arrives.
			if (mData.FeedType == "BattleReport") {
				var ctx = Context.Root.Get(mData.ContextString);
				string id = string.Empty;
				ctx.TryGetValue("Id", out id);
				if (id == null) {
					return;
				}
				var lastestReport = Singleton<RootView>.Inst.BaseControl != null ? Singleton<RootView>.Inst.BaseControl.FindObj<BattleResultController>(id.ToString()) : null;
				if (lastestReport != null) {
					lastestReport.RequestBattleReport(Call<BattleResultResponse>.Make(OnBattleResultLoaded));
				}
			} else if (mData.FeedType == "EventPrizeWon") {
				// The as cast yields null when the context is missing or is not a Context, and
				// then nothing happens; a "completedItem" child context is used instead of the
				// item context when one is present.
				var ctx = Context.Root.Exists(mData.ContextString) as Context;
				if (ctx != null) {
					var completedItemCtx = ctx.Exists("completedItem") as Context;
					if (completedItemCtx != null) {
						ctx = completedItemCtx;
					}
					EventUIUtils.GenerateEventPrizeBragMessage(gameObject, ctx);
				}
			}
		}

		private void OnBattleResultLoaded(BattleResultResponse resp) {
			// The result is written into a per-item brag context first, and the message is then
			// generated from that same context.
			string ctxString = "dialog.feedItem." + mData.Id + ".brag";
			var bragCtx = Context.Root.Get(ctxString);
			resp.Data.WriteToContext(ctxString, bragCtx, resp.Controller);
			resp.Data.GenerateBragMessage(bragCtx, gameObject);
		}

		public void InitAvatarImage(global::Game.UIControllers.PlayerFeed.FeedItemPackage data) {	
			if (string.IsNullOrEmpty(data.ContextString)) {
				return;
			}		
			
			// The picture binds to the key data.Id inside "/dialog.feed.item", where the lines
			// below store the battle's loserId, so the avatar belongs to the loser.
			string ctxBindPath = "[/dialog.feed.item." + data.Id + "]";
					
			string feedItemContextString = "/dialog.feed.item";
			var feedItemContext = Context.Root.Get(feedItemContextString);
			var feedItemData = Context.Root.Get(data.ContextString);
				
			string loserId = string.Empty;
			feedItemData.TryGetValue("loserId", out loserId);
			feedItemContext[data.Id] = loserId;
			
			PlayerProfilePicture ppp = mAvatar.GetComponent<PlayerProfilePicture>();
			if (ppp != null) {
				ppp.SetBindString(ctxBindPath);
			}
		}

		public void LoadIcon(string state) {
			var defaultName = string.Empty;
			// Only the part before the first comma selects the icon; for example,
			// "EventPrizeWon,gold" matches the entry for "EventPrizeWon".
			var sndState = state;
			var spaceIndex = state.IndexOf(',');
			
			if (spaceIndex >= 0) {
				sndState = state.Substring(0, spaceIndex);
			}
			
			// Returns on the first case-insensitive match. The fallback applies only when nothing
			// matched, and by then the whole array has been scanned, so a Default entry is found
			// wherever it sits. With several Default entries the last one wins; with none, the
			// sprite name becomes empty.
			for (int n = 0; n < mIcons.Length; n++) {
				if (mIcons[n].State.Equals("Default", StringComparison.OrdinalIgnoreCase)) {
					defaultName = mIcons[n].SpriteName;
				}

				if (mIcons[n].State.Equals(sndState, StringComparison.OrdinalIgnoreCase)) {
					mIcon.spriteName = mIcons[n].SpriteName;
					return;
				}
			}
			
			mIcon.spriteName = defaultName;
		}

		public void UpdateTimeStamp() {
			// All feed items share this builder context, so units is cleared first to keep a value
			// left by another item out of the "now" case.
			Context messageBuilderCtx = Context.Root.Get("dialog.feedItem.feedBuilder");
            messageBuilderCtx.ClearData("units");
			
			var locString = "[/s.feed_timeStamp_now]";
			var hourInSecs = 3600f;
			var dayInSecs = 24 * hourInSecs;
			var weekInSecs = 7 * dayInSecs;

			var time = OSTime.GetUTCTimeMilli();
			// Both times are in milliseconds; a timestamp in the future gives a negative
			// difference, which falls into the "now" case.
			var timeDiff = time - mData.TimeStamp;

			var timeDiffSeconds = timeDiff / 1000f;// time diff in seconds

			// Under 120 s shows now; below that come whole minutes up to an hour, hours up to a
			// day, days up to a week, and weeks beyond. Units are floored, so 5,400 s is 1.5 h and
			// shows the single-hour string.
			if (timeDiffSeconds < 120f)
			{
				locString = "[/s.feed_timeStamp_now]";
			} else if (timeDiffSeconds < hourInSecs) {
				// Anything under 120 s is "now", so this branch always yields at least 2 minutes
				// and needs no singular string.
				float units = timeDiffSeconds / 60f;
				messageBuilderCtx["units"] = Mathf.FloorToInt(units);
				locString = "[/s.feed_timeStamp_minutes]";
			} else if (timeDiffSeconds < dayInSecs) {
				float units = timeDiffSeconds / hourInSecs;
				int integerUnits = Mathf.FloorToInt(units);
                messageBuilderCtx["units"] = integerUnits;

				if (integerUnits == 1) {
					locString = "[/s.feed_timeStamp_hour_single]";
				} else {
					locString = "[/s.feed_timeStamp_hours]";
				}
				
			} else if (timeDiffSeconds < weekInSecs) {
				float units = timeDiffSeconds / dayInSecs;
				int integerUnits = Mathf.FloorToInt(units);
                messageBuilderCtx["units"] = integerUnits;

				if (integerUnits == 1) {
					locString = "[/s.feed_timeStamp_day_single]";
				} else {
					locString = "[/s.feed_timeStamp_days]";
				}
			} else {
				float units = timeDiffSeconds / weekInSecs;
                int integerUnits = Mathf.FloorToInt(units);
                messageBuilderCtx["units"] = integerUnits;
				if (integerUnits == 1) {
					locString = "[/s.feed_timeStamp_week_single]";
				} else {
					locString = "[/s.feed_timeStamp_weeks]";
				}
			}
			mTimeLabel.text = messageBuilderCtx.Process(locString);
		}

		public void OnItemClick() {
			mData.OnItemClick();
		}

		public void OnFilterClick() {
			mController.OnFilterClick(mData.FeedType);
		}

		public void FadeIn(float fadeDelay) {
			mTimeBeforeFadeBegins = fadeDelay;
			mWatchForFade = true;
			mFadeWatchCurrentTimer = 0;
		}

		/// <summary>
		/// Runs when the tween finishes. It detaches and clears the delegate and destroys the tween
		/// component, so the fade plays only once per item.
		/// </summary>
		public void OnFadeIn() {
			if (mTweenAlpha != null) {
				if (mDel != null) {
					mTweenAlpha.onFinished.Remove(mDel);
					mDel.Clear();	
				}
				Destroy(mTweenAlpha);
			}

			mDel = null;
			mTweenAlpha = null;
		}

		public UIDragScrollView DragScrollView {
			get { return mDragScrollView; }
		}

		private void AdjustCardDepth(GameObject go) {
			NGUITools.AdjustDepth(go, this.m_DepthProvider.depth);
		}

		#region Dynamic Item Table
		/// <summary>
		/// mController must be set before PopulateTable, which reads its FeedType for the filter
		/// button; the path is set so that context bindings under the item resolve to its row's
		/// context.
		/// </summary>
		protected override void OnCreate() {
			base.OnCreate();
			this.mActive = true;
			this.PathComponent.Path = ItemData.ContextPath; // this is set So Contexts can be set
			this.mController = ItemData.Controller; // we nee this so we can query selected items
            PopulateTable();
		}

		/// <summary>
		/// Clears the path so a pooled item does not stay bound to its previous row.
		/// </summary>
		protected override void OnReturn() {
			base.OnReturn();
			this.PathComponent.Path = string.Empty;
			this.mActive = false;
		}
		/// <summary>
		/// Repeats Init's steps, with the data taken from ItemData.DataPackage and the controller
		/// already stored by OnCreate.
		/// </summary>
		public void PopulateTable() {
            // if we created everything new we can reset things
		    mData = ItemData.DataPackage;
		    mWatchForFade = false;

		    UILabel label = mMessage.GetComponent<UILabel>();
		    label.text = mData.Message;
		            mTimeLabel = mTimeStamp.GetComponent<UILabel>();

                    mFilterButton.SetActive(mController.FeedType != "alliance");

		            if (mAvatar != null) {
		                mAvatar.SetActive(mData.FeedType == "BattleReport");
		                if (mData.FeedType == "BattleReport") {
		                    InitAvatarImage(mData);
		                }
		            }

		            if (mIcon != null) {
		                mIcon.gameObject.SetActive(mData.FeedType != "BattleReport");
		                if (mData.FeedType != "BattleReport") {
		                    LoadIcon(mData.FeedType);
		                }
		            }

		            var ctxString = "dialog.feedItem." + mData.Id;
		            var ctx = Context.Root.Get(ctxString);
		            ctx["state"] = mData.FeedType;

		            gameObject.SetContext(ctxString);

		            UpdateTimeStamp();

		            mDel = new EventDelegate(this, "OnFadeIn");

		            if (mBragButton != null) {
		                mBragButton.gameObject.SetActive(Singleton<RootView>.Inst.PlatformComms.CanBrag && (mData.FeedType == "BattleReport" || mData.FeedType == "EventPrizeWon"));
		            }
		        }

		public int mOverideItemHeight = 40;

		public UIDragScrollView mDragScrollView;
		#endregion
	}
}
