/*
 * Drives one HUD notification widget, filling its labels, icon, button state and context from a
 * HUDNotificationItem and then animating it every frame. Update runs a short spawn-protection
 * timer and slides the widget to a new slot. It also plays the minimise/restore slide, counts down
 * auto-dismissal with a fade, turns a horizontal drag into a dismiss or minimise, and finishes the
 * dismiss slide. Sliding, resizing and dismissing share mSlideStartPos, mSlideTargetDestination
 * and mCurrentSlideTime, so starting one restarts the shared timer. AutoClose stops input handling
 * and reports back to the item through OnClickClose or OnAutoClose, depending on whether the user
 * clicked.
 */
using System;
using System.Text;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.Script;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Game.UIControllers.PlayerFeed;
using Lib.Engine.GameData;
using UnityEngine;
using com.belvora.net.proto;

namespace Game.UIControllers {
    public class NotificationItem : DisposeRootTaldevexBehaviour
    {
        /// <summary>
        /// Times in seconds for the fade, the slide and spawn protection; DISMISS_SLIDE_X is how
        /// far left a dismissed widget travels.
        /// </summary>
        protected const float TIME_TO_FADE = 2f;
        protected const float TIME_TO_SLIDE = 0.2f;
        protected const float DISMISS_SLIDE_X = -200f;
        protected const float TIME_SPAWN_PROTECTION_COOLDOWN = 0.5f;

        [SerializeField]
        protected UILabel mMessageType;

        [SerializeField]
        protected UISprite mIcon;

        [SerializeField]
        protected UILabel mMessageTarget;

        [SerializeField]
        protected ScriptIDComponent mScriptId;

        [SerializeField]
        protected StateIcons[] mIcons;

        [SerializeField]
        protected global::Game.UIControllers.Common.MultiStateButton.MultiStateButton mButton;

        [SerializeField]
        protected ContextPathComponent mContextPath;

        [SerializeField]
        protected bool m_AssignDefaultContext;

        [SerializeField]
        protected UIWidget mShareIcon;

        /// <summary>
        /// True while the widget counts down to an automatic fade and close; a click or AutoClose
        /// clears it.
        /// </summary>
        protected bool mTimeoutActive = false;
        protected HUDNotificationItem mItem;

        protected bool mIsSliding = false;
        protected bool mIsFading = false;
        protected float mActivationTime = 0f;
        protected float mDurationBeforeFade = 0f;
        protected int mCurrentIndex = 0;
        /// <summary>
        /// Slot the widget is sliding to, or -1 when no slide is running; copied into mCurrentIndex
        /// when the slide ends.
        /// </summary>
        protected int mSlideTargetIndex = -1;
        protected Vector3 mSlideStartPos;
        protected Vector3 mSlideTargetDestination;
        protected float mCurrentSlideTime = 0f;

        protected bool mIsDismissed = false;

        protected bool mBarDown = false;
        protected float mMouseDownPos = 0f;
        /// <summary>
        /// Set by AutoClose; once set, Update skips everything after the spawn-protection timer.
        /// </summary>
        protected bool mIgnoreAllInput = false;

        protected bool mClicked = false;

		// Some notif spawn instantly after being clicked
		// this ensures you won't accidently destroy a notification on the
		// first tap.
		protected bool mSpawnProtectActive = false;
		protected float mSpawnProtectCooldown;

		/// <summary>
		/// Horizontal distance of the minimise slide; it is negative, so minimising moves the
		/// widget 210 units left.
		/// </summary>
		protected float mMinSlide_X = MIN_SLIDE_X;
		protected static float MIN_SLIDE_X = -210F;

		/// <summary>
		/// Only when this is set are swipes and right clicks treated as minimise/restore and the
		/// minimised flag toggled.
		/// </summary>
		protected bool mWillMinimise = false;
		private bool mIsMinimised = false;
		private bool mIsResizing = false;

		public static int MINIMUM_BLOOD_AMBER_MISSION_VERSION = 15;

        public HUDNotificationItem HudNotification {
            get { return mItem; }
        }

        protected virtual void Update () {
			if (mSpawnProtectActive) {
				mSpawnProtectCooldown += Time.deltaTime;

				if (mSpawnProtectCooldown >= TIME_SPAWN_PROTECTION_COOLDOWN) {
					mSpawnProtectActive = false;
				}
			}

            if (mIgnoreAllInput) {
                return;
            }

            // is sliding.
            if (mIsSliding) {
                mCurrentSlideTime += Time.deltaTime;
                // Linear interpolation over TIME_TO_SLIDE, so after 0.1 s the widget is halfway;
                // the final frame snaps exactly to the destination.
                if (mCurrentSlideTime < TIME_TO_SLIDE) {
                    transform.localPosition = Vector3.Lerp(mSlideStartPos, mSlideTargetDestination, mCurrentSlideTime / TIME_TO_SLIDE);
                }
                else {
                    mIsSliding = false;
					transform.localPosition = mSlideTargetDestination;
					if (mSlideTargetIndex >= 0) {
						mCurrentIndex = mSlideTargetIndex;
					}
					mSlideTargetIndex = -1;
                }
            }

            if (mIsResizing) {
                mCurrentSlideTime += Time.deltaTime;
                if (mCurrentSlideTime < TIME_TO_SLIDE) {
                    transform.localPosition = Vector3.Lerp(mSlideStartPos, mSlideTargetDestination, mCurrentSlideTime / TIME_TO_SLIDE);
                }
                else {
                    mIsResizing = false;

					// The minimised flag flips only once the resize slide completes, and is copied
					// onto the item, which XPos reads when a widget for the same item is placed.
					if (mWillMinimise) {
						mIsMinimised = !mIsMinimised;
						mItem.IsMinimised = mIsMinimised;
					}

					transform.localPosition = mSlideTargetDestination;
                }
            }

            // Two phases share one timer. With a dismissal time of 5 s, mDurationBeforeFade is 3,
            // so the fade starts after 3 s, the timer resets, and AutoClose runs 2 s later.
            if (mTimeoutActive) {
                mActivationTime += Time.deltaTime;

                if (mIsFading) {
                    if (mActivationTime > TIME_TO_FADE) {
                        AutoClose();
                    }
                }
                else if (mDurationBeforeFade < mActivationTime) {
                    mIsFading = true;
                    mActivationTime = 0;
                    TweenAlpha.Begin(gameObject, TIME_TO_FADE, 0f);
                }
            }

            if (mBarDown && !mIsDismissed) {
                // A drag more than 10 pixels left of the press point dismisses items that allow
                // it, unless swipes minimise instead; when only DismissAfterInteraction allows it,
                // the item is also told it was closed by a click.
                if ((mItem.DismissAfterInteraction || mItem.SwipeToDismiss) && Input.mousePosition.x < mMouseDownPos - 10 && !mWillMinimise) {

                    if (!mItem.SwipeToDismiss) {
                        mItem.OnClickClose();
                    }

                    Dismiss();
                }  
                else if ((mWillMinimise && !mIsMinimised && Input.mousePosition.x < mMouseDownPos - 10) ||
					(mIsMinimised && Input.mousePosition.x > mMouseDownPos + 10)) {
					OnMinimise();
				}
            }


            // Dismiss slide: after TIME_TO_SLIDE the widget sits 200 units to the left, and
            // AutoClose reports the close.
            if (mIsDismissed) {
                mCurrentSlideTime += Time.deltaTime;
                if (mCurrentSlideTime >= TIME_TO_SLIDE) {
                    transform.localPosition = mSlideTargetDestination;
                    AutoClose();
                }
                else {
                    transform.localPosition = Vector3.Lerp(mSlideStartPos, mSlideTargetDestination, mCurrentSlideTime / TIME_TO_SLIDE);
                }
            }
        }

		public virtual void Init(HUDNotificationItem item, float dismissalTime, int currentIndex) {
            mItem = item;
            
            mTimeoutActive = item.AutoDismiss;

            mActivationTime = 0f;
            // Negative when dismissalTime is under TIME_TO_FADE; the fade then starts on the first
            // frame that is counted.
            mDurationBeforeFade = dismissalTime - TIME_TO_FADE;

            if (mMessageType != null) {
                mMessageType.text = item.Message;
            }

            if (mMessageTarget != null) {
                mMessageTarget.text = item.MessageTarget;
            }
		
            mCurrentIndex = currentIndex;

            // Snaps alpha to 0, then fades the widget in over TIME_TO_SLIDE.
            TweenAlpha.Begin(gameObject, 0f, 0f);
            TweenAlpha.Begin(gameObject, TIME_TO_SLIDE, 1f);
            
            mSpawnProtectActive = true;
            mSpawnProtectCooldown = 0;

			string state = item.NoteType;
			// Daily mission notifications fall back to the Default icon and context state when the
			// missions feature version is below MINIMUM_BLOOD_AMBER_MISSION_VERSION.
			if(state == "DailyMission") {
				int version = Singleton<RootView>.Inst.GetFeatureVersion("missions");
				if(version < MINIMUM_BLOOD_AMBER_MISSION_VERSION) {
					state = "Default";
				}
			}

			if (state == "pveBattleReport" && mShareIcon != null) {
				NGUITools.Destroy(mShareIcon.gameObject);
			}

			LoadIcon(state);

			// Context binding uses the item's own path if it has one, or else a generated per-item
			// path when m_AssignDefaultContext is set; with neither, no context is assigned.
			if (string.IsNullOrEmpty(item.ContextPath) && m_AssignDefaultContext) {
				SetContext(state);
			}
			else if (!string.IsNullOrEmpty(item.ContextPath)) {
				gameObject.SetContext(item.ContextPath);
			}

            if (mScriptId != null) {
				// A ScriptID of abc yields notification.abc.
				mScriptId.ScriptID = StringUtil.EmptyStringBuilder
					.Append("notification.")
					.Append(mItem.ScriptID)
					.ToString();
			}

            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uinotificationappear"));
        }

		protected virtual void SetContext(string state) {
			// Stores the icon state under a per-notification path, dialog.notificationItem.
			// followed by the item ID, and binds this object to that path.
			string path = StringUtil.EmptyStringBuilder
				.Append("dialog.notificationItem.")
				.Append(Item.ID)
				.ToString();
			
			Context itemContext = Context.Root.Get(path);
			itemContext["state"] = state;

			gameObject.SetContext(path);
		}

        protected void LoadIcon(string state) {
            if (mIcon == null) {
                return;
            }

            var spriteName = string.Empty;
            var buttonState = "normal";

            // Entries are scanned in order. A Default entry sets a fallback, and the first entry
            // matching the state (ignoring case) wins and ends the scan. With entries Default and
            // Chat and a state of chat, Chat is used; with an unknown state the last Default seen
            // is used, or empty names if there is none.
            for (int i = 0; i < mIcons.Length; i++) {
                // The best we can do here, is find the state we want, and have it override anything we previously set
                if (mIcons[i].State.Equals("Default", StringComparison.InvariantCultureIgnoreCase)) {
                    spriteName = mIcons[i].SpriteName;
                    buttonState = mIcons[i].ButtonState;
                }
                if (mIcons[i].State.Equals(state, StringComparison.InvariantCultureIgnoreCase)) {
                    spriteName = mIcons[i].SpriteName;
                    buttonState = mIcons[i].ButtonState;
                    break; // break here so the lower one will always be prefered over default
                }
            }

            mIcon.spriteName = spriteName;
            if (mButton != null)
                mButton.SetState(string.IsNullOrEmpty(buttonState) ? "normal" : buttonState);
        }

        [Serializable]
        public struct StateIcons {
            public string State;
            public string SpriteName;
            public string ButtonState;
        }

        public HUDNotificationItem Item {
            get {
                return mItem;
            }
        }

        public int CurrentIndex {
            get {
                return mCurrentIndex;
            }
        }
        public void SlideToIndex(int index, float destinationY) {
            if (mIsDismissed) {
                return;
            }

            // A new slide starts only when the target changes, and it begins from the current
            // position, so a retarget mid-slide carries on from where the widget is.
            if ((!mIsSliding && index != mCurrentIndex) ||
                 (mIsSliding && index != mSlideTargetIndex)) {
                
				mSlideTargetIndex = index;
                mSlideStartPos = new Vector3(transform.localPosition.x,
                                             transform.localPosition.y,
                                             transform.localPosition.z);
                mSlideTargetDestination = transform.localPosition;
                mSlideTargetDestination.y = destinationY;
                mCurrentSlideTime = 0f;

                if (!mIsSliding) {
                    mIsSliding = true;
                }
            }
        }

		public int TargetIndex {
            get { return mSlideTargetIndex; }
        }

        public void EndSlide() {
            mIsSliding = false;
        }

        /// <summary>
        /// Stops all further Update processing; mClicked decides between reporting a click close
        /// and an automatic close.
        /// </summary>
        public void AutoClose() {
            mIgnoreAllInput = true;
            mTimeoutActive = false;
            mItem.HasBeenRead = true;
            if (mClicked) {
                mItem.OnClickClose();
            } else {
                mItem.OnAutoClose();
            }
        }

        public void OnBarDoubleClick() {
			// Touch ID -2 is the right mouse button in NGUI; a right double-click clears all
			// notifications.
			if (UICamera.currentTouchID == -2) {
				UIEventController.onClearNotifications.Invoke();
			}
		}

		public virtual void OnBarClick() {
			bool isMouseRightButton = UICamera.currentTouchID == -2;

            // Clicks are ignored during the dismiss slide and for 0.5 s after spawning.
            if (mIsDismissed || mSpawnProtectActive) {
                return;
            }

            if (mWillMinimise && isMouseRightButton) {
            	OnMinimise();
            	return;
            }

            mTimeoutActive = false;
            mItem.HasBeenRead = true;

			// Only a left click counts as a click for AutoClose and SoftDismiss.
			mClicked = !isMouseRightButton;

			if (mItem.DismissAfterInteraction) {
				Dismiss();
			} else {
				SoftDismiss();
			}
        }

		public virtual void OnBarDown() {
			// A press that starts during a slide, resize, dismiss or spawn protection is not
			// tracked, so it cannot trigger a swipe.
			if (mIsSliding || mIsDismissed || mSpawnProtectActive || mIsResizing) {
				return;
			}
			mBarDown = true;
			mMouseDownPos = Input.mousePosition.x;
		}

		public virtual void OnBarUp() {
			if (mIsDismissed) {
				return;
			}

			mBarDown = false;
		}

		protected virtual void Dismiss() {
			TweenAlpha.Begin(gameObject, TIME_TO_SLIDE, 0f);

			mSlideStartPos = transform.localPosition;
			mSlideTargetDestination = transform.localPosition;
			mSlideTargetDestination.x += DISMISS_SLIDE_X;

			mCurrentSlideTime = 0f;

			// The close sound plays only on the first call; later calls restart the slide from the
			// current position.
			if (!mIsDismissed) {
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uinotificationclose"));
			}

			mIsDismissed = true;
		}

		protected void SoftDismiss() {
			// Reports the click to the item without closing the widget; nothing is reported once
			// AutoClose has run.
			if (mClicked && !mIgnoreAllInput) {
				mItem.OnClickClose();
			}
			
			mClicked = false;
		}

        public void ResetActivationTime() {
            mActivationTime = 0f;
        }

		public void OnMinimise() {
			// Ignored while already resizing, fading or dismissed, so a new resize cannot start
			// until the current one ends.
			if(mIsResizing || mIsFading || mIsDismissed) {
            	return;
            }

			mIsResizing = true;

			mSlideStartPos = transform.localPosition;
			mSlideTargetDestination = transform.localPosition;

			// Subtracting the negative offset moves a minimised widget 210 units back to the
			// right; otherwise the widget moves 210 units left.
			if (mIsMinimised) {
                mSlideTargetDestination.x -= mMinSlide_X;
            }
            else {
                mSlideTargetDestination.x += mMinSlide_X;
            }
            mCurrentSlideTime = 0f;
		}
    
		public string ToDEBUGString() {
		
			StringBuilder builder = new StringBuilder(" - id: ")
			.Append(Item.ID)
			.Append(" - Cur Index: ").Append(CurrentIndex)
			.Append(" - Tgt Index: ").Append(TargetIndex)
			.Append(" - Msg: ").Append(Item.Message)
			.Append(" - Msg Target").Append(Item.MessageTarget);
			return builder.ToString();
			
		}
	
		public float XPos() {
			// Called by the display controller when it places a newly loaded widget. If the item
			// was minimised before, the widget takes back that state and its x is offset by -210;
			// otherwise x starts at 0.
			if(mWillMinimise && mItem.IsMinimised) {
				mIsMinimised = true;
				return transform.localPosition.x + mMinSlide_X;
			}
			return 0f;
		}
    }
}
