/*
 * Runs the tutorial conversation dialog: it shows a delayed click-to-continue hint, turns the next
 * key press or touch into a continue event, and plays a voice sound whenever a new line of dialog
 * appears. Two context dispatchers feed it. One arms or cancels the hint through the enableBtn
 * value, and the other triggers reading the dialog.tut context. Update turns the scheduled
 * real-time deadline into the visible hint and does edge detection on input. Event subscriptions
 * are made in Awake and released on destroy, and the fullscreen button's state follows the root
 * view's fullscreen changes.
 */
using UnityEngine;

using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using Game.Entity;
using ProtoBuf;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Process;
using Game.Script;


namespace Game.UIControllers.Script {
	public sealed class TutorialConversationDialogController : ScriptedDialogController, IScriptContinueTrigger {

		private const string ENABLE_CLICK_TO_CONTINUE_CONTEXT = "enableBtn";

		public event UIEventListener.VoidDelegate OnScriptContinueEvent; 
		
		[SerializeField]
		private Lib.Engine.Components.ContextPathComponent Path;

		[SerializeField]
		private float DelayAfterEnableClickToContinue = 0.25f;
		
		[SerializeField]
		private MultiStateButton FullScreenToggleButton;
		
		[SerializeField]
		private ContextBindDispatchComponent ContextEventDispatcher;
		
		[SerializeField]
		private ContextBindDispatchComponent ContextConversationDispatcher;

		[SerializeField]
		private GameObject ClickToContinueText;
		/// <summary>
		/// Real-time moment at which the hint should appear; -1 means nothing is scheduled.
		/// </summary>
		private float mStartClickToContinue = -1;
		/// <summary>
		/// Last text seen on each side, used to tell a changed line from a repeated bind update.
		/// </summary>
		private string mLeftTutorialConversation = string.Empty;
		private string mRightTutorialConversation = string.Empty;
		
		/// <summary>
		/// Latched on the first frame of input and released only once all input has stopped, so a
		/// held key or touch raises at most one continue event.
		/// </summary>
		private bool mTouchDown = false;
		
		/// <summary>
		/// Loaded from the audio bank on first use and then reused.
		/// </summary>
		private SoundInitParams mSoundInitParams_BurrText;
		private SoundInitParams mSoundInitParams_SybilText;
		private SoundInitParams mSoundInitParams_VegaText;

		protected override void Awake () {
			base.Awake();

			if(ClickToContinueText != null) {
				ClickToContinueText.SetActive(false);
			}

			this.RegisterToGlobalEvents();
			
			NGUITools.SetActive(FullScreenToggleButton.gameObject, false);
		}
		
		protected override void OnTaldevexDestroy() {
			base.OnTaldevexDestroy();
			
			this.UnregisterFromGlobalEvents();
		}
		

		
		private void RegisterToGlobalEvents() {
			// Unsubscribes first so that calling this again never attaches the handlers twice.
			this.UnregisterFromGlobalEvents();
			
			if (this.ContextEventDispatcher != null) {
				this.ContextEventDispatcher.OnBindUpdate += this.ContextEventDispatcher_OnBindUpdate;
			}
			
			if (this.ContextConversationDispatcher != null) {
				this.ContextConversationDispatcher.OnBindUpdate += this.ContextConversationDispatcher_OnBindUpdate;
			}

			Singleton<RootView>.Inst.OnFullscreenStateChanged += this.ResponseOnFullscreenStateChanged;
		}
		
		private void UnregisterFromGlobalEvents() {
			if (this.ContextEventDispatcher != null) {
				this.ContextEventDispatcher.OnBindUpdate -= this.ContextEventDispatcher_OnBindUpdate;
			}
			
			if (this.ContextConversationDispatcher != null) {
				this.ContextConversationDispatcher.OnBindUpdate -= this.ContextConversationDispatcher_OnBindUpdate;
			}

			Singleton<RootView>.Inst.OnFullscreenStateChanged -= this.ResponseOnFullscreenStateChanged;
		}
		
		private void ContextEventDispatcher_OnBindUpdate(Context context) {
			// Each bind update hides the hint, so it only reappears after a fresh delay. Example:
			// enableBtn equal to 1 arriving at real time 10.0 with the default delay sets the
			// deadline to 10.25, and the first Update after that shows the hint. Any other value,
			// or a missing key, cancels the deadline.
			if(ClickToContinueText != null) {
				ClickToContinueText.SetActive(false);

				int tutEventProp;
				if (context != null && context.TryGetValue(ENABLE_CLICK_TO_CONTINUE_CONTEXT, out tutEventProp)) {
					if (tutEventProp == 1) {
						mStartClickToContinue = Time.realtimeSinceStartup + DelayAfterEnableClickToContinue;
						return;
					}
				}
				
				mStartClickToContinue = -1;
			}
		}
		
		private void ContextConversationDispatcher_OnBindUpdate(Context context) {
			this.OnNewConversationLoaded();
		}
		
		private void Update() {
			// Uses realtimeSinceStartup, so the delay is not affected by the game's time scale.
			if(mStartClickToContinue >= 0f && Time.realtimeSinceStartup > mStartClickToContinue) {
				mStartClickToContinue = -1;
				if(ClickToContinueText != null) {
					ClickToContinueText.SetActive(true);
				}
			}
			
			if(Input.anyKeyDown || Input.touchCount > 0) {
				// While the quit dialog is showing, input neither latches nor unlatches, and a
				// continue is raised only if the hint is already visible.
				if(!mTouchDown && !Singleton<RootView>.Inst.IsQuitGameVisible()) {
					mTouchDown = true;

					if(ClickToContinueText != null && ClickToContinueText.activeInHierarchy && OnScriptContinueEvent != null) {
						OnScriptContinueEvent(gameObject);
					}
				}
			} else if (mTouchDown && Input.touchCount == 0 && !Input.anyKeyDown && !Singleton<RootView>.Inst.IsQuitGameVisible()) {
				mTouchDown = false;
			}
		}
		
		private void ResponseOnFullscreenStateChanged(bool isFullscreen) {
			this.UpdateFullscreenButtonState();
		}

		private void UpdateFullscreenButtonState() {
			if (FullScreenToggleButton != null) {
				// Reads Screen.fullScreen instead of the callback argument, so the button shows
				// the screen's actual state.
				FullScreenToggleButton.SetState(Screen.fullScreen ? "active" : "normal");
			}	
		}

		public void OnFullscreenClick() {
			// A toggle is only allowed when the game is already fullscreen or the application has
			// focus.
			if (Screen.fullScreen || Game.Inst.ApplicationHasFocus) {
				Singleton<RootView>.Inst.ToggleFullscreen();
			}
		}
		
		private void OnNewConversationLoaded() {
			// Missing texts default to a single space, which counts as no text. The left side is
			// checked first, so if both sides changed, only the left character's id is used and
			// the right side's stored text stays as it was.
			Context dialogContext = Context.Root.Get("dialog.tut");
			string leftText = dialogContext.GetValueOrElse("left.text", " ");
			string rightText = dialogContext.GetValueOrElse("right.text", " ");
			int dialogCharacterName = -1;
			if (leftText != " " && !leftText.Equals(mLeftTutorialConversation)) {
				mLeftTutorialConversation = leftText;
				dialogCharacterName = dialogContext.GetValueOrElse("left.character", -1);
			} else if (rightText != " " && !rightText.Equals(mRightTutorialConversation)) {
				mRightTutorialConversation = rightText;
				dialogCharacterName = dialogContext.GetValueOrElse("right.character", -1);
			}
			
			// Using literal names of sound here since we don't have include for sound IDs in the dialog defines and audio file name is unlikely to change 
			if (dialogCharacterName == 1 || dialogCharacterName == 2) { // dialog.tut.left.character = 1, dialog.tut.right.character = 2
				if (this.mSoundInitParams_SybilText == null) {
					this.mSoundInitParams_SybilText = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uitextsybil");
				}
				Singleton<AudioEngine>.Inst.Play(this.mSoundInitParams_SybilText);
			}
			else if (dialogCharacterName == 6) { // dialog.tut.right.character = 6
				if (this.mSoundInitParams_VegaText == null) {
					this.mSoundInitParams_VegaText = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uitextvega");
				}
				Singleton<AudioEngine>.Inst.Play(this.mSoundInitParams_VegaText);
			}
			else if (dialogCharacterName == 7) { // dialog.tut.right.character = 7
				if (this.mSoundInitParams_BurrText == null) {
					this.mSoundInitParams_BurrText = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uitextburr");
				}
				Singleton<AudioEngine>.Inst.Play(this.mSoundInitParams_BurrText);
			}
		}
	}
}
