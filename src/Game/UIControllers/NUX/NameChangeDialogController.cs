/*
 * Runs the first-time name-change dialog, optionally combined with an invite code. Awake picks one
 * of two switcher layouts and hooks input-field and name-validation events. Each name edit
 * restarts a countdown that Update turns into a local profanity check and then a server validation
 * request, and OnNameValidate records the result. When the code layout is active, a code must be
 * checked through CheckInviteCode before Accept unlocks. CheckButtonsState recomputes button
 * availability from mNameOk, mCodeVerified and the code text after each of these events.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.Components;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

using Assets.Game.Src.Game.UIControllers;
using Game.Accounts;
using Game.Comms.Framework;
using Game.Controllers.Base;
using Game.Entity;
using Game.Utils;
using Game.UIControllers.NUX;

namespace Game.UIControllers.NUX {
	
	public sealed class NameChangeDialogController : DialogController {
		
		/// <summary>
		/// Shared across instances and used only for error logging in the two server callbacks.
		/// </summary>
		private static Logger log = Log.GetLoggerForClass(typeof(SocialInviteSystemController));
		
		#region Unity fields
		
		[SerializeField] private NameChangeDialogSwitcher ChangeNameWithCode;
		[SerializeField] private NameChangeDialogSwitcher ChangeName;
		[SerializeField] private SocialCodeFeedback CodeFeedback;
		
		#endregion
		
		/// <summary>
		/// Update counts this down from 2 while it is at least 0, so the first three Update calls
		/// (2→1, 1→0, 0→-1) re-enable the tweener, reactivate both sections and then hide the error
		/// section.
		/// </summary>
		private int mVisibleCountdown = 2;
        
		/// <summary>
		/// Seconds of no typing before a name is checked. A value of 0 still means one Update pass,
		/// because OnNameChanged clamps the timer to float.Epsilon.
		/// </summary>
		[SerializeField] private float mCheckDelay = 0f;
		
		/// <summary>
		/// The switcher chosen in Awake. Every later access to name widgets, feedback and buttons
		/// goes through it, so it must be set before RegisterToEvents.
		/// </summary>
		private NameChangeDialogSwitcher mCurrentControl = null;
		
		private EventDelegate mCodeChangedEvent = null;
		private EventDelegate mNameChangedEvent = null;
		
		/// <summary>
		/// Set only by OnNameValidate for the name currently in the field. Each edit resets it to
		/// false.
		/// </summary>
		private bool mNameOk = false;
		private float mNameCheckTimer = 0f;
		
		/// <summary>
		/// Becomes true only after a successful CheckInviteCode response. Any edit to the code
		/// clears it again.
		/// </summary>
		private bool mCodeVerified = false;
		
		/// <summary>
		/// The referring user id from the last successful code check. It is used after the code is
		/// submitted to send a friend request.
		/// </summary>
		private string mIdReference = string.Empty;
		
		#region Unity events
		
		/// <summary>
		/// The two switcher layouts share one set of handlers. Only the chosen one is activated,
		/// and only the code layout gets a code-change listener.
		/// </summary>
		protected override void Awake() {
			base.Awake();

			ChangeNameWithCode.gameObject.SetActive(false);
			ChangeName.gameObject.SetActive(false);
			
			if(Singleton<RootView>.Inst.IsFeatureEnabled("social_invites") && Singleton<GameLoginController>.Inst.PrimaryLoginType != (com.belvora.net.proto.AuthPlatform)7) {
				mCurrentControl = ChangeNameWithCode;
				ChangeNameWithCode.gameObject.SetActive(true);
				
				mCodeChangedEvent = new EventDelegate(this, "OnCodeChanged");
				mCurrentControl.CodeLabel.onChange.Add(mCodeChangedEvent);
			} else {
				mCurrentControl = ChangeName;
				ChangeName.gameObject.SetActive(true);
			}
			
			RegisterToEvents();
			
			// Starts fully transparent with its tweener off. Update enables the tweener on its
			// first pass.
			mCurrentControl.RootWidget.alpha = 0.0f;
			mCurrentControl.VisibleTweener.enabled = false;
			
			// Both sections start active. Update's first ShowError(false) then leaves only the
			// name section visible.
			mCurrentControl.ErrorSection.SetActive(true);
			mCurrentControl.NameChangeSection.SetActive(true);
			
			mNameChangedEvent = new EventDelegate(this, "OnNameChanged");
			mCurrentControl.NameLabel.onChange.Add(mNameChangedEvent);
			
			CodeFeedback.SetNone();
			mCurrentControl.NameFeedback.SetNone();

			// Runs once here so the buttons start disabled while mNameOk and mCodeVerified are
			// still false.
			CheckButtonsState();
		}
		
		/// <summary>
		/// Names shorter than the filter minimum are marked short with no check scheduled. Longer
		/// names arm the delayed check and show a processing state until Update or OnNameValidate
		/// replaces it.
		/// </summary>
		private void OnNameChanged() {
			mNameOk = false;
			
			if(mCurrentControl.currentName().Length >= Singleton<ProfanityFilter>.Inst.MinNameChar) {
				// The Epsilon floor keeps the timer positive, because Update only counts down
				// while the timer is above 0.
				mNameCheckTimer = Mathf.Max(mCheckDelay, float.Epsilon);
				mCurrentControl.NameFeedback.SetProcessing();
			} else {
				mNameCheckTimer = 0;
				mCurrentControl.NameFeedback.SetShort();
			}
			
			CheckButtonsState();
		}
		
		/// <summary>
		/// Removes the handlers before adding them, so calling this twice leaves each handler
		/// subscribed once.
		/// </summary>
		private void RegisterToEvents() {
			UnregisterFromEvents();
			
			mCurrentControl.NameLabel.OnSelected += OnNameLabelSelected;
			// Each typed character goes through the profanity filter's character validator.
			mCurrentControl.NameLabel.onValidate += Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;
			Singleton<RootView>.Inst.OnNameValidate += OnNameValidate;
		}
		
		private void UnregisterFromEvents() {			
			mCurrentControl.NameLabel.OnSelected -= OnNameLabelSelected;
			mCurrentControl.NameLabel.onValidate -= Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;
			Singleton<RootView>.Inst.OnNameValidate -= OnNameValidate;
		}
		
		protected override void OnTaldevexDestroy() {
			base.OnTaldevexDestroy();
			
			UnregisterFromEvents();
			
			// The onChange delegates are removed only if the labels still exist. mCodeChangedEvent
			// stays null when the plain layout was chosen.
			if(mCurrentControl.NameLabel != null) {
				mCurrentControl.NameLabel.onChange.Remove(mNameChangedEvent);
			}
			
			if(mCurrentControl.CodeLabel != null) {
				mCurrentControl.CodeLabel.onChange.Remove(mCodeChangedEvent);
			}
		}
		
		private void Update() {
			if(mVisibleCountdown >= 0) {
				--mVisibleCountdown;
				mCurrentControl.VisibleTweener.enabled = true;
				
				mCurrentControl.ErrorSection.SetActive(true);
				mCurrentControl.NameChangeSection.SetActive(true);
				
				ShowError(false);
			}
			
			float dt = TimeManager.GetDt();
			
			// Example with mCheckDelay 0.5: each keystroke resets the timer to 0.5. The check
			// fires on the first frame after half a second passes with no edit.
			if(mNameCheckTimer > 0f) {
				mNameCheckTimer -= dt;
				
				if(mNameCheckTimer <= 0f) {
					mNameCheckTimer = 0;
					
					string name = mCurrentControl.currentName();
				
					// Names rejected by the local filter are marked unavailable without contacting
					// the server. Accepted ones get their answer later through OnNameValidate.
					if(Singleton<ProfanityFilter>.Inst.IsAcceptableBaseName(name)) {
						Singleton<RootView>.Inst.BaseComms.ValidatePlayerName(name);
					} else {
						mCurrentControl.NameFeedback.SetUnavailable();
					}
				}
			}
		}
		
		#endregion
		
		/// <summary>
		/// Sets the error text to the code message or the name message, and shows either the error
		/// section or the name section, never both.
		/// </summary>
		private void ShowError(bool show, bool isCode = false) {
			if(isCode) {
				mCurrentControl.ErrorLable.text = Context.Root.Process("[/s.viral_social_code_error]");
			}else{
				mCurrentControl.ErrorLable.text = Context.Root.Process("[/s.unity_name_change_error]");
			}
			mCurrentControl.NameChangeSection.SetActive(!show);
			mCurrentControl.ErrorSection.SetActive(show);
		}
		
		/// <summary>
		/// With the code layout, example: code "AB12" not yet verified disables Accept even if the
		/// name is fine, and an empty code plus a valid name enables it. Validate is enabled only
		/// for a non-empty, unverified code.
		/// </summary>
		private void CheckButtonsState() {			
			if(Singleton<RootView>.Inst.IsFeatureEnabled("social_invites") && Singleton<GameLoginController>.Inst.PrimaryLoginType != (com.belvora.net.proto.AuthPlatform)7) {
				if((!ChangeNameWithCode.isCurrentCodeEmpty() && !mCodeVerified) || !mNameOk) {
					ChangeNameWithCode.AcceptButton.ButtonEnabled = false;
				} else {
					ChangeNameWithCode.AcceptButton.ButtonEnabled = true;
				}
				
				if(!ChangeNameWithCode.isCurrentCodeEmpty() && mCodeVerified) {
					ChangeNameWithCode.ValidateButton.ButtonEnabled = false;
				} else if (ChangeNameWithCode.isCurrentCodeEmpty()) {
					ChangeNameWithCode.ValidateButton.ButtonEnabled = false;
				}else {
					ChangeNameWithCode.ValidateButton.ButtonEnabled = true;
				}
			} else {
				if(!mNameOk) {
					mCurrentControl.AcceptButton.ButtonEnabled = false;
				} else {
					mCurrentControl.AcceptButton.ButtonEnabled = true;
				}
			}
		}	
		
		public void OnCodeChanged() {
			CodeFeedback.SetNone();
			mCodeVerified = false;
			
			CheckButtonsState();
		}
		
		/// <summary>
		/// Does nothing for an empty or already verified code. Otherwise it sends the trimmed code
		/// and shows processing until CallbackValidateInviteCode runs.
		/// </summary>
		public void OnCodeValidate() {
			
			if(!ChangeNameWithCode.isCurrentCodeEmpty() && !mCodeVerified) {
				Singleton<RootView>.Inst.FrameworkComms.CheckInviteCode(
						ChangeNameWithCode.currentCode(),
						Call<FrameworkResponse>.Make(new Lib.Core.Process.Delegate<FrameworkResponse>(CallbackValidateInviteCode))
					);
				CodeFeedback.SetProcessing();
			}
		}
		
		public void CallbackValidateInviteCode(FrameworkResponse response) {
			
			if(!response.Successful) {
				log.Error("CallbackValidateInviteCode:: FrameworkResponse Success = false");
				CodeFeedback.SetInvalid();
				mCodeVerified = false;
			} else {
				CodeFeedback.SetValid();
				mCodeVerified = true;
				
				// The response body is parsed as a JSON object, and its "referringUserid" entry is
				// kept in mIdReference.
				System.Collections.Generic.Dictionary<string, object> data = MiniJSON.Json.Deserialize(response.Data) as System.Collections.Generic.Dictionary<string, object>;
				mIdReference = data["referringUserid"].ToString();
			}
			
			CheckButtonsState();
		}

		/// <summary>
		/// Responses whose name no longer matches the trimmed field are ignored, so an answer to an
		/// earlier edit cannot mark the current name available.
		/// </summary>
		private void OnNameValidate(string name, bool ok) {
			if(name == mCurrentControl.currentName()) {
				mNameOk = ok;
				
				CheckButtonsState();

				if(ok) {
					mCurrentControl.NameFeedback.SetAvailable();
				} else {
					mCurrentControl.NameFeedback.SetUnavailable();
				}
			}
		}

		/// <summary>
		/// Checks the name again with the content and length filters before submitting. A failure
		/// shows the name error. A non-empty code is sent first, wrapped as {"code": value}, and
		/// the rename happens only from its callback.
		/// </summary>
		public void OnNameChangeAccept() {
			
			if(!Singleton<ProfanityFilter>.Inst.IsAcceptableBaseName(mCurrentControl.currentName())
				|| !Singleton<ProfanityFilter>.Inst.IsCorrextSizeBaseName(mCurrentControl.currentName())) {
				ShowError(true);
				return;
			}
			
			if(!ChangeNameWithCode.isCurrentCodeEmpty()) {
				System.Collections.Generic.Dictionary<string, string> data = new System.Collections.Generic.Dictionary<string, string>();
				data.Add("code", ChangeNameWithCode.currentCode());
				string code = MiniJSON.Json.Serialize(data);
				
				Singleton<RootView>.Inst.FrameworkComms.PutInviteCode(code, Call<FrameworkResponse>.Make(CallbackSocialInviteCode));
			} else {
				NameAccept();
			}
		}
		
		/// <summary>
		/// On success, a friend request goes to the referrer saved during code validation, the
		/// submission is logged, and then the rename is sent. On failure the code error is shown
		/// and no rename is sent.
		/// </summary>
		public void CallbackSocialInviteCode(FrameworkResponse response) {
			if(!response.Successful) {
				log.Error("CallbackSocialInviteCode:: FrameworkResponse Success = false");
				ShowError(true, true);
				return;
			}
			
			Singleton<RootView>.Inst.SocialFriendsController.RequstFriendshpByIdOnly(mIdReference);
			Singleton<AnalyticsService>.Inst.LogUI("invite_submit", new System.Collections.Generic.Dictionary<string, object>() { { "code", ChangeNameWithCode.currentCode() } } );
			
			NameAccept();
		}
		
		/// <summary>
		/// Sends the rename request and closes at once, without waiting for a server reply.
		/// </summary>
		private void NameAccept() {
			Singleton<RootView>.Inst.BaseComms.ChangePlayerName(mCurrentControl.currentName());
			
			Close();
		}
		
		private void OnNameLabelSelected() {
			if(mCurrentControl.InteractGlow != null) {
				mCurrentControl.InteractGlow.SetActive(false);
			}
		}
		
		public void OnErrorAccept() {
			ShowError(false);
		}
		
		#region Input management
		
		private bool IsGoBackCommand(int action) {
			return action == (int)InputManager.GameInputAction.GoBack;
		}
		
		/// <summary>
		/// Toggles the quit-game popup and always returns true, so the back action is consumed.
		/// </summary>
		private bool GoBack(int action) {
			if(Singleton<RootView>.Inst.IsQuitGameVisible()) {
				Singleton<RootView>.Inst.CloseQuitGamePopup();
			} else {
				Singleton<RootView>.Inst.SpawnQuitGamePopup(1, 0);
			}
			
			return true;
		}
		
		/// <summary>
		/// Does nothing while the tutorial state is Active.
		/// </summary>
		public void OnDialogClose() {
            if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
            {
                Close();
            }
		}
		
		public override bool ProcessInput(int action) {
			// Back is handled here only when the tutorial is Inactive. All other actions and
			// states go to the base dialog.
			if(IsGoBackCommand(action) && Singleton<RootView>.Inst.TutorialState == RootView.TutorialStateType.Inactive) {
				return GoBack(action);
			} else {
				return base.ProcessInput(action);
			}
		}
		
		#endregion
	}

	/// <summary>
	/// Holds the widget references for one layout of the name dialog. Its accessors return the
	/// input text trimmed of surrounding whitespace.
	/// </summary>
	class NameChangeDialogSwitcher : Lib.Core.Components.TaldevexBehaviour {
		
		#region Unity fields
		
		[SerializeField] public UIInput NameLabel = null;
		[SerializeField] public UIInput CodeLabel = null;
		[SerializeField] public GameObject InteractGlow = null;
		[SerializeField] public GameObject NameChangeSection = null;
		[SerializeField] public GameObject ErrorSection = null;
		[SerializeField] public UIWidget RootWidget = null;
		[SerializeField] public TweenAlpha VisibleTweener = null;
		[SerializeField] public UILabel ErrorLable = null;

		[SerializeField] public global::Game.UIControllers.Common.MultiStateButton.MultiStateButton AcceptButton = null;	
		[SerializeField] public global::Game.UIControllers.Common.MultiStateButton.MultiStateButton ValidateButton = null;		
		
		[SerializeField] public NameInputFeedback NameFeedback = null;
		
		#endregion
		
		public string currentCode() {
			return CodeLabel.value.Trim();
		}
		
		/// <summary>
		/// A code made only of whitespace counts as empty.
		/// </summary>
		public bool isCurrentCodeEmpty() {
			return CodeLabel.value.Trim() == string.Empty;
		}
		
		public string currentName() {
			return NameLabel.value.Trim();
		}
		
		#region Unity events
		void Awake() {
		}
		
		protected override void OnTaldevexDestroy() {
			base.OnTaldevexDestroy();
		}
		
		#endregion
	}
}
