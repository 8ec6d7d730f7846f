/*
 * Shows or hides the tutorial skip button based on a skip state sent by the server. Awake hides
 * the button, subscribes to state updates and requests the current state. A state of -1 hides the
 * button and 0 shows it. Any other value hides it and starts a cooldown, during which the button
 * appears only once the client has been suspended for longer than that value in seconds.
 * SetClientSuspended supplies the suspension timing.
 */
using Game.Comms.Base;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.NUX {

	public class TutorialSkipButtonController : DialogController {

		[SerializeField] private BoxCollider m_SkipButtonCollider;
		[SerializeField] private TweenAlpha m_SkipTweenAlpha;

		/// <summary>
		/// -1 means hidden, 0 means shown, and any other value is a cooldown length in seconds.
		/// </summary>
		private int mCurrentSkipState;
		private bool mSkipButtonCooldown;
		private bool mSuspendedOnClient;
		private float mClientSuspendTime;
		
		protected override void Awake() {
			base.Awake();
			SetSkipButtonEnabled(false);
			SubscribeToEvents();
			
			if(Singleton<RootView>.Inst.BaseComms != null) {
				Singleton<RootView>.Inst.BaseComms.RequestSkipButtonState();
			}
		}
		
		/// <summary>
		/// Example: with state 5 and a suspension starting at Time.time 100, the button is enabled
		/// on each frame after time 105 while the suspension lasts.
		/// </summary>
		private void Update() {
			if(mSkipButtonCooldown && mSuspendedOnClient &&
				mClientSuspendTime + mCurrentSkipState < Time.time) {
				SetSkipButtonEnabled(true);
			}
		}

		protected override void OnTaldevexDestroy() {
			base.OnTaldevexDestroy();

			UnsubscribeFromEvents();
		}

		/// <summary>
		/// Unsubscribes first so repeated calls never double the handler. Nothing is subscribed if
		/// BaseControl is null.
		/// </summary>
		private void SubscribeToEvents() {
			UnsubscribeFromEvents();

			if(Singleton<RootView>.Inst.BaseControl != null) {
				Singleton<RootView>.Inst.BaseControl.OnSkipButtonStateReceived += HandleSkipButtonStateReceived;
			}
		}
		
		private void UnsubscribeFromEvents() {
			if(Singleton<RootView>.Inst.BaseControl != null) {
				Singleton<RootView>.Inst.BaseControl.OnSkipButtonStateReceived -= HandleSkipButtonStateReceived;
			}
		}

		private void HandleSkipButtonStateReceived(int skipState) {
			mCurrentSkipState = skipState;
			CheckSkipButtonState();
		}
		
		/// <summary>
		/// During a cooldown, suspending records the start time and resuming hides the button
		/// again. Outside a cooldown, only the flag changes.
		/// </summary>
		public void SetClientSuspended(bool suspended) {
			if(mSkipButtonCooldown) {
				if(suspended) {
					mClientSuspendTime = Time.time;				
				} else {
					SetSkipButtonEnabled(false);
				}
			}

			mSuspendedOnClient = suspended;
		}

		private void CheckSkipButtonState() {
			// default to no skip button on unknown state
			if(mCurrentSkipState == -1) {
				SetSkipButtonEnabled(false);
				mSkipButtonCooldown = false;
			} else if( mCurrentSkipState == 0) {
				SetSkipButtonEnabled(true);
				mSkipButtonCooldown = false;
			} else {
				SetSkipButtonEnabled(false);
				mSkipButtonCooldown = true;
			}
		}

		/// <summary>
		/// Turns the collider on or off so the hidden button cannot be clicked. The fade plays
		/// forward to show or in reverse to hide, and a missing reference is skipped.
		/// </summary>
		private void SetSkipButtonEnabled(bool enable) {
			if(enable) {
				if(m_SkipButtonCollider != null) {
					m_SkipButtonCollider.enabled = true;
				}
				if(m_SkipTweenAlpha != null) {
					m_SkipTweenAlpha.PlayForward();
				}
			} else {
				if(m_SkipButtonCollider != null) {
					m_SkipButtonCollider.enabled = false;
				}
				if(m_SkipTweenAlpha != null) {
					m_SkipTweenAlpha.PlayReverse();
				}
			}
		}
	}

}
