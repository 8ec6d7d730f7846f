/*
 * Runs the alliance-creation tab. Input fields and the accept button are gated on the player's
 * level. Name and tag edits are debounced, checked locally, then sent to the alliance manager to
 * see if they are free. The create command goes out only when level, name and tag are all
 * confirmed. Awake wires the validators, change handlers and controller events, Update counts down
 * the per-field timers, and OnNameChecked/OnTagChecked apply server replies. The three flags
 * mPlayerLevelOk, mNameOk and mTagOk are shared state, and UpdateAcceptEnabled is called after
 * each change to them so the button matches.
 */
using UnityEngine;
using System;

using Lib.Engine.GameData;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Process;

using Game.UIControllers.Common.Tab;
using Game.Comms;
using Game.Comms.Messages;
using Game.Utils;
using Game.Controllers.Base;
using Game.Entity;

using Lib.Engine.UIManagement;

namespace Game.UIControllers.AllianceDialog.Components.Create { 
public class AllianceCreateContent : TabContent
{
	/// <summary>
	/// These keys are passed through Context.Root.Process in Awake to produce the placeholder text.
	/// </summary>
	private const string mNameDefaultValue = "[/s.alliance_create_name]";
	private const string mTagDefaultValue = "[/s.alliance_create_tag]";
	private const string mDescriptionDefaultValue = "[/s.alliance_create_desc]";
	
	[SerializeField] private UIInput mName;
	[SerializeField] private UIInput mTag;
	[SerializeField] private UIInput mDescription;
	[SerializeField] private global::Game.UIControllers.Common.MultiStateButton.MultiStateButton mPublic;
	[SerializeField] private AllianceInputValidator mInputValidator;
	[SerializeField] private global::Game.UIControllers.Common.MultiStateButton.MultiStateButton mAccept;
	/// <summary>
	/// Quiet time, in the units of TimeManager.GetDt, after the last edit before a check is sent;
	/// every edit restarts it, so typing steadily faster than this delay sends nothing until the
	/// user pauses.
	/// </summary>
	[SerializeField] private float mCheckDelay;
	/// <summary>
	/// Enabled only while mPlayerLevelOk is true, so an underleveled player cannot focus the
	/// fields.
	/// </summary>
	[SerializeField] private Collider[] mInputColliders;
	[SerializeField] private UIWidget mLevelLow;
	[SerializeField] private AllianceInputFeedback mNameFeedback;
	[SerializeField] private AllianceInputFeedback mTagFeedback;
	
	[SerializeField] private UILabel mLanguageLabel;
	[SerializeField] private bool mPublicByDefault = true;
	
	
	private int mCreateLevelMin = 0;
	private bool mPlayerLevelOk = false;
	private bool mNameOk = false;
	private bool mTagOk = false;
	/// <summary>
	/// A value above zero means a check is pending for that field; zero means idle.
	/// </summary>
	private float mNameCheckTimer = 0;
	private float mTagCheckTimer = 0;
	
	private BaseAllianceController mBaseAllianceController;
	
	private EventDelegate mNameChangedEvent;
	private EventDelegate mTagChangedEvent;
	
	private AllianceLanguagePopup mLanguagePopup = null;
	/// <summary>
	/// Holds the language identifier sent with the create command, not the display text shown in
	/// mLanguageLabel.
	/// </summary>
	private string mSelectedLanguage = "en_US";
	
	private void Awake()
	{
		// Looked up once; if absent, failed-create events are never received and the form is not
		// reset.
		mBaseAllianceController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<BaseAllianceController>();
		mInputValidator.Init();
		
		mName.defaultText = Context.Root.Process(mNameDefaultValue);
		mTag.defaultText = Context.Root.Process(mTagDefaultValue);
		mDescription.defaultText = Context.Root.Process(mDescriptionDefaultValue);
		
		// A missing config key falls back to 0, which lets every player level pass.
		if(!Context.Root.TryGetValue("objects.BaseAlliance.createLevelMin", out mCreateLevelMin))
			mCreateLevelMin = 0;
		
		BasePlayerInfoController pic = Singleton<RootView>.Inst.BaseControl.FindFirstObj<BasePlayerInfoController>();
		// For example level 4 against a minimum of 5 gives false, showing mLevelLow and disabling
		// inputs and accept.
		mPlayerLevelOk = pic.PlayerLevel >= mCreateLevelMin;
		NGUITools.SetActive(mLevelLow.gameObject, !mPlayerLevelOk);
		UpdateAcceptEnabled();
		UpdateInputEnabled();
		
		mPublic.Selected = mPublicByDefault;
		
		// Character limits and onValidate come from the same validator, so typed input already
		// obeys the lengths and characters the validity checks expect.
		mName.characterLimit = mInputValidator.NameLengthMax;
		mName.onValidate += mInputValidator.AllianceNameValidate;
		
		mTag.characterLimit = mInputValidator.TagLengthMax;
		mTag.onValidate += mInputValidator.AllianceTagValidate;
		
		mDescription.characterLimit = mInputValidator.DescLengthMax;
		mDescription.onValidate += mInputValidator.AllianceDescriptionValidate;
		
		pic.OnLevelChanged += OnPlayerLevelChanged;
		Singleton<RootView>.Inst.AllianceControl.OnNameChecked += OnNameChecked;
		Singleton<RootView>.Inst.AllianceControl.OnTagChecked += OnTagChecked;
		
		// NGUI resolves this delegate by method name, so the string must match the handler's name
		// exactly.
		mNameChangedEvent = new EventDelegate(this, "OnNameChanged");
		mName.onChange.Add(mNameChangedEvent);
		
		mTagChangedEvent = new EventDelegate(this, "OnTagChanged");
		mTag.onChange.Add(mTagChangedEvent);
		
		
		mNameFeedback.SetNone();
		mTagFeedback.SetNone();
		
		
		
		// LanguageDisplay is indexed by the position in SelectableLanguageList, so the two arrays
		// are read as parallel.
		int currentIndex = Array.IndexOf(Config.SelectableLanguageList, Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE);
		
		mSelectedLanguage = Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE;
		
		if(mLanguageLabel != null){
			mLanguageLabel.text = Config.LanguageDisplay[currentIndex];
		}
		
		// Register against controller events.
		RegisterToControllerEvents();
	}
	
	private void Start()
	{
		// Re-evaluates the level gate whenever the tab is shown, with the same steps as Awake.
		if(mTab != null)
			mTab.OnTabOpenedEvent += TabOpened;
	}
	
	private void RegisterToControllerEvents()
	{
		// Un register first, just in case we are already hooked and called for double reg.
		UnregisterFromControllerEvents();
		
		if (mBaseAllianceController != null)
		{
			mBaseAllianceController.OnFailedCreate += ResponseOnFailedCreate;
		}
	}
	
	private void UnregisterFromControllerEvents()
	{
		if (mBaseAllianceController != null)
		{
			mBaseAllianceController.OnFailedCreate -= ResponseOnFailedCreate;
		}
	}
	
	private void TabOpened(Tab t, bool opened)
	{
		if(opened)
		{
			BasePlayerInfoController pic = Singleton<RootView>.Inst.BaseControl.FindFirstObj<BasePlayerInfoController>();
			mPlayerLevelOk = pic.PlayerLevel >= mCreateLevelMin;
			NGUITools.SetActive(mLevelLow.gameObject, !mPlayerLevelOk);
			UpdateAcceptEnabled();
			UpdateInputEnabled();
		}
	}
	
	/// <summary>
	/// Undoes every subscription made in Awake so the destroyed component is not called back.
	/// </summary>
	protected override void OnTaldevexDestroy()
	{
		base.OnTaldevexDestroy();
		
		UnregisterFromControllerEvents();
		
		mName.onValidate -= mInputValidator.AllianceNameValidate;
		mTag.onValidate -= mInputValidator.AllianceTagValidate;
		mDescription.onValidate -= mInputValidator.AllianceDescriptionValidate;
		
		// May have been destroyed upon logout.
		if (Singleton<RootView>.Inst.BaseControl != null)
		{
			BasePlayerInfoController pic = Singleton<RootView>.Inst.BaseControl.FindFirstObj<BasePlayerInfoController>();
			if(pic != null) pic.OnLevelChanged -= OnPlayerLevelChanged;
		}
		
		// Same guard as above, for the alliance controller.
		if (Singleton<RootView>.Inst.AllianceControl != null)
		{
			Singleton<RootView>.Inst.AllianceControl.OnNameChecked -= OnNameChecked;
			Singleton<RootView>.Inst.AllianceControl.OnTagChecked -= OnTagChecked;
		}
		
		mName.onChange.Remove(mNameChangedEvent);
		mTag.onChange.Remove(mTagChangedEvent);
	}
	
	private void Update()
	{
		float dt = TimeManager.GetDt();
		// With a delay of 0.5 and dt of 0.2, the timer goes 0.3, 0.1, then -0.1 and fires on the
		// third frame; clamping to 0 keeps it from firing again.
		if(mNameCheckTimer > 0)
		{
			mNameCheckTimer -= dt;
			if(mNameCheckTimer <= 0)
			{
				mNameCheckTimer = 0;
				
				string name = currentName();
				// Only locally valid names go to the server; others are marked unavailable at once
				// with no round trip.
				if(mInputValidator.AllianceNameValid(name))
					Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerCheckName(Singleton<Config>.Inst.USER_ID, name));
				else
					mNameFeedback.SetUnavailable();
			}
		}
		
		if(mTagCheckTimer > 0)
		{
			mTagCheckTimer -= dt;
			if(mTagCheckTimer <= 0)
			{
				mTagCheckTimer = 0;
				
				string tag = currentTag();
				if(mInputValidator.AllianceTagValid(tag))
					Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerCheckTag(Singleton<Config>.Inst.USER_ID, tag));
				else
					mTagFeedback.SetUnavailable();
			}
		}
	}
	
	private string currentTag()
	{
		// Trimmed so surrounding spaces neither count nor break the match against the name the
		// server echoes back.
		return mTag.value.Trim();
	}
	
	private string currentName()
	{
		return mName.value.Trim();
	}
	
	private string currentDescription()
	{
		// Not trimmed here; OnAllianceDescSubmit trims and filters it on submit.
		return mDescription.value;
	}
	
	public void createAlliance()	/// Hooked up to accept button
	{
		// Repeats the button's gate so a direct call cannot submit an unchecked form.
		if(mPlayerLevelOk && mNameOk && mTagOk)
		{
			bool isPublic = mPublic.Selected;
			string name = currentName();
			string tag = currentTag();
			string language = mSelectedLanguage;
			string description = currentDescription();
			
			Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseCreate(AllianceMessage.AllianceDetails(name, tag, isPublic, language, description)));
			// Clearing both flags disables accept, blocking a second submit until new checks
			// succeed.
			mNameOk = false;
			mTagOk = false;
			UpdateAcceptEnabled();
			
			//By setting this value all screen on the right side will become locked until the allianceCreated message is received.
			//This is the same mechanism used for the donation button, etc.
			Context.Root["instances.base.BaseAlliance.busy"] = 1;
		}
	}
	
	private void ResponseOnFailedCreate()
	{
		// Failure wipes the whole form and feedback, and leaves accept disabled.
		mName.value = string.Empty;
		mTag.value = string.Empty;
		mDescription.value = string.Empty;
		
		mNameOk = false;
		mTagOk = false;
		mNameFeedback.SetNone();
		mTagFeedback.SetNone();
		UpdateAcceptEnabled();
	}
	
	private void UpdateAcceptEnabled()
	{
		mAccept.ButtonEnabled = mPlayerLevelOk && mNameOk && mTagOk;
	}
	
	private void UpdateInputEnabled()
	{
		for(int i = 0; i < mInputColliders.Length; ++i)
			mInputColliders[i].enabled = mPlayerLevelOk;
	}
	
	private void OnPlayerLevelChanged(int playerLevel)
	{
		mPlayerLevelOk = playerLevel >= mCreateLevelMin;
		NGUITools.SetActive(mLevelLow.gameObject, !mPlayerLevelOk);
		UpdateAcceptEnabled();
		UpdateInputEnabled();
	}
	
	private void OnNameChanged()
	{
		// Any edit invalidates the previous result until a new check for the new text returns.
		mNameOk = false;
		UpdateAcceptEnabled();
		
		// Too-short text skips the server check entirely; setting the timer to 0 cancels any check
		// already pending.
		if(mInputValidator.AllianceNameShort(currentName()))
		{
			mNameCheckTimer = 0;
			mNameFeedback.SetShort();
		}
		else
		{
			mNameCheckTimer = mCheckDelay;
			mNameFeedback.SetProcessing();
		}
	}
	
	private void OnTagChanged()
	{
		mTagOk = false;
		UpdateAcceptEnabled();
		
		if(mInputValidator.AllianceTagShort(currentTag()))
		{
			mTagCheckTimer = 0;
			mTagFeedback.SetShort();
		}
		else
		{
			mTagCheckTimer = mCheckDelay;
			mTagFeedback.SetProcessing();
		}
	}
	
	private void OnNameChecked(bool ok, string name)
	{
		// Stale replies are dropped: if "Wolves" was sent but the field now reads "Wolf", the
		// reply leaves state unchanged.
		if(name == currentName())
		{
			mNameOk = ok;
			UpdateAcceptEnabled();
			
			if(ok)
				mNameFeedback.SetAvailable();
			else
				mNameFeedback.SetUnavailable();
		}
	}
	
	private void OnTagChecked(bool ok, string tag)
	{
		// Same stale-reply filter as for names, applied to the trimmed tag.
		if(tag == currentTag())
		{
			mTagOk = ok;
			UpdateAcceptEnabled();
			
			if(ok)
				mTagFeedback.SetAvailable();
			else
				mTagFeedback.SetUnavailable();
		}
	}
	
	public void OnLanguage()
	{
		SpawnLanguageSelectPopup();	
	}
	
	private void SpawnLanguageSelectPopup() 
	{
		// The dialog is queued on the warning layer and the loaded GameObject arrives in
		// OnSelectLanguagePopupLoaded.
		Singleton<UIManager>.Inst.QueueDialog("Language Settings Popup", "GameAssets/UI/Prefabs/Desktop/Alliance/AllianceLanguagePopup.prefab", Call<GameObject>.Make(OnSelectLanguagePopupLoaded), RootView.LAYER_WARNING_DIALOGS, 0);
	}
	
	/// <summary>
	/// Call back for when the language selection popup is loaded
	/// </summary>
	private void OnSelectLanguagePopupLoaded(object obj)
	{
		GameObject go = obj as GameObject;
		
		//Get the language popup component
		mLanguagePopup = go.GetComponent<AllianceLanguagePopup>();
		
		if(mLanguagePopup != null)
		{
			//set the currently selected language
			mLanguagePopup.SetSelectButtonByIdentifier(mSelectedLanguage);
			
			//register for close events so we can update the client
			mLanguagePopup.OnDialogClosed += OnLanguagePopupClosed;
		}
		
	}
	
	/// <summary>
	/// Call back for when the language popup closes
	/// </summary>
	private void OnLanguagePopupClosed()
	{
		if(mLanguageLabel != null)
		{
			// Both the label and mSelectedLanguage update only when mLanguageLabel is assigned;
			// without it the popup's choice is not kept.
			mLanguageLabel.text = mLanguagePopup.GetSelectedLanguage();
			mSelectedLanguage = mLanguagePopup.GetSelectedItem();
		}
		
		// Unsubscribing and clearing the reference lets the next popup be wired from scratch.
		mLanguagePopup.OnDialogClosed -= OnLanguagePopupClosed;
		
		mLanguagePopup = null;
	}
	
	public void OnAllianceDescSubmit()
	{
		// The trimmed description is passed through the profanity filter with '*' as the mask
		// character and written back to the field.
		string filtered = Singleton<ProfanityFilter>.Inst.FilterMessage(mDescription.value.Trim(), '*');
		mDescription.value = filtered;
	}
	
}//Class
}//Namespace
