/*
 * Edits an existing alliance's name, tag, description, public flag and language. Awake reads the
 * current values from the Context tree as originals and placeholders, and wires the validators and
 * change handlers. A name or tag edit starts a countdown; when it expires, Update sends an
 * availability check, and OnNameChecked or OnTagChecked set the ok flags only if the text has not
 * changed since. UpdateAcceptEnabled turns the ok flags into the free or costed accept button.
 * Accepting goes through a spend confirmation, and OnConfirmEdit sends one command per changed
 * field, then adopts the sent values as the new originals.
 */
namespace Game.UIControllers.AllianceDialog.Components.Edit
{
    using System;

    using Lib.Core.Components;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement;

    using global::Game.Comms.Messages;
    using global::Game.Entity;
    using UnityEngine;

    using global::Game.UIControllers.SpendConfirmation.InitData;
    using global::Game.UIControllers.AllianceDialog.Components.Join;

    using global::Game.Utils;

    public class AllianceEditContent : DialogController
    {
        #region Member Variables
        [SerializeField]
        private UIInput mName;

        [SerializeField]
        private UIInput mTag;

        [SerializeField]
        private UIInput mDescription;

        [SerializeField]
        private Common.MultiStateButton.MultiStateButton mPublic;

        [SerializeField]
        AllianceInputValidator mInputValidator;

        /// <summary>
        /// Each flag marks a field with a change that may be sent. For name and tag, the typed text
        /// must have passed the server check; for the others, it must differ from the original.
        /// </summary>
        private bool mNameOk = false;
        private bool mTagOk = false;
        private bool mPublicOk = false;
        private bool mDesriptionOk = false;
        private bool mLanguageOk = false;

        [SerializeField]
        Common.MultiStateButton.MultiStateButton mAccept;
        [SerializeField]
        Common.MultiStateButton.MultiStateButton mAcceptCost;

        /// <summary>
        /// Delay between the last name or tag edit and its check. Every keystroke restarts the
        /// matching timer below, so a burst of typing yields one request; a timer above zero means
        /// a check is pending.
        /// </summary>
        [SerializeField]
        float mCheckDelay;
        float mNameCheckTimer;
        float mTagCheckTimer;

        [SerializeField]
        bool mPublicByDefault = true;

        /// <summary>
        /// These hold the values last read from the Context or last sent. Edits are compared
        /// against them, and an empty name or tag field means the original is kept.
        /// </summary>
        bool mOriginalPublic;
        string mOriginalName = string.Empty;
        string mOriginalTag = string.Empty;
        string mOriginalDesc = string.Empty;
        string mOriginalLanguage = string.Empty;

        string mSelectedLanguage = "en_US";

        [SerializeField]
        Collider[] mInputColliders;

        [SerializeField]
        AllianceInputFeedback mNameFeedback;
        [SerializeField]
        AllianceInputFeedback mTagFeedback;

        [SerializeField]
        UILabel mLanguageLabel;
        
        EventDelegate mNameChangedEvent;
        EventDelegate mTagChangedEvent;
        EventDelegate mDescChangedEvent;

        /// <summary>
        /// Set by UpdateAcceptEnabled when name or tag will change; EditAlliance charges the name
        /// change cost only then.
        /// </summary>
        bool mHasCost;

        /// <summary>
        /// Held only while the language popup is open; OnLanguagePopupClosed releases it.
        /// </summary>
        AllianceLanguagePopup mLanguagePopup;

        #endregion

        #region Methods
        
        /// <summary>
        /// The validator is initialised before its length limits and validate callbacks are read.
        /// The Public button's default is replaced later in Awake by the stored flag.
        /// </summary>
        protected override void Awake()
        {
            mInputValidator.Init();

            UpdateAcceptEnabled();
            UpdateInputEnabled();

            mPublic.Selected = mPublicByDefault;

            mName.characterLimit = mInputValidator.NameLengthMax;
            mName.onValidate += mInputValidator.AllianceNameValidate;
            mTag.characterLimit = mInputValidator.TagLengthMax;
            mTag.onValidate += mInputValidator.AllianceTagValidate;
            mDescription.characterLimit = mInputValidator.DescLengthMax;
            mDescription.onValidate += mInputValidator.AllianceDescriptionValidate;

            // These deliver the replies to the checks that Update sends.
            Singleton<RootView>.Inst.AllianceControl.OnNameChecked += OnNameChecked;
            Singleton<RootView>.Inst.AllianceControl.OnTagChecked += OnTagChecked;

            // The failed-edit hook is attached only when a base alliance exists.
            if (Singleton<RootView>.Inst.AllianceControl.BaseAlliance != null)
                Singleton<RootView>.Inst.AllianceControl.BaseAlliance.OnFailedEditName += OnFailedEditName;

            // The EventDelegate binds by method name, so these strings must match the handler
            // methods below.
            mNameChangedEvent = new EventDelegate(this, "OnNameChanged");
            mName.onChange.Add(mNameChangedEvent);
            mTagChangedEvent = new EventDelegate(this, "OnTagChanged");
            mTag.onChange.Add(mTagChangedEvent);
            mDescChangedEvent = new EventDelegate(this, "OnDescChanged");
            mDescription.onChange.Add(mDescChangedEvent);

            mPublic.OnSelectedChanged += ChangePublicAlliance;

            mNameFeedback.SetNone();
            mTagFeedback.SetNone();

            // Empties the name and tag fields and shows the current values as placeholder text.
            LoadCurrentNameAndTagFromContext();

            if (!Context.Root.TryGetValue<string>("instances.base.BaseAlliance.current.info.description", out mOriginalDesc))
                mOriginalDesc = string.Empty;

            // A stored 1 means public. If no value is stored, mOriginalPublic keeps its default of
            // false.
            int pub = 0;
            if (!Context.Root.TryGetValue<int>("instances.base.BaseAlliance.current.info.public", out pub))
                pub = 1;
            else
                mOriginalPublic = (pub == 1);

            mDescription.defaultText = mOriginalDesc;

            mPublic.Selected = mOriginalPublic;

            // A missing language, or the not-set marker, falls back to the configured default for
            // the popup's preselection.
            if (!Context.Root.TryGetValue<string>("instances.base.BaseAlliance.current.info.language", out mOriginalLanguage) || mOriginalLanguage == AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET)
                mSelectedLanguage = Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE;
            else
                mSelectedLanguage = mOriginalLanguage;

            // The index found in SelectableLanguageList is used in LanguageDisplay, so the two
            // arrays must stay parallel. If the original language is not in the list, the label
            // shows the unavailable text, and the replaced original becomes the value that
            // OnLanguagePopupClosed compares against.
            int language = Array.IndexOf<string>(Config.SelectableLanguageList, mOriginalLanguage);

            if (language == -1)
            {
                mOriginalLanguage = "nan";
                if (mLanguageLabel != null) mLanguageLabel.text = "[/s.unavailable]";
            }
            else
            {
                if (mLanguageLabel != null) mLanguageLabel.text = Config.LanguageDisplay[language];
            }
        }

        /// <summary>
        /// Removes the handlers added in Awake. AllianceControl and BaseAlliance are null-checked
        /// first.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            mName.onValidate -= mInputValidator.AllianceNameValidate;
            mTag.onValidate -= mInputValidator.AllianceTagValidate;
            mDescription.onValidate -= mInputValidator.AllianceDescriptionValidate;

            if (Singleton<RootView>.Inst.AllianceControl != null)
            {
                Singleton<RootView>.Inst.AllianceControl.OnNameChecked -= OnNameChecked;
                Singleton<RootView>.Inst.AllianceControl.OnTagChecked -= OnTagChecked;

                if (Singleton<RootView>.Inst.AllianceControl.BaseAlliance != null)
                    Singleton<RootView>.Inst.AllianceControl.BaseAlliance.OnFailedEditName -= OnFailedEditName;

            }

            mName.onChange.Remove(mNameChangedEvent);
            mTag.onChange.Remove(mTagChangedEvent);
            
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Also called by OnFailedEditName to revert both fields after the server rejects an edit.
        /// </summary>
        private void LoadCurrentNameAndTagFromContext()
        {
            mOriginalName = Context.Root.GetValueOrElse<string>("instances.base.BaseAlliance.current.info.name", string.Empty);
            mOriginalTag = Context.Root.GetValueOrElse<string>("instances.base.BaseAlliance.current.info.tag", string.Empty);

            mName.value = string.Empty;
            mName.defaultText = mOriginalName;

            mTag.value = string.Empty;
            mTag.defaultText = mOriginalTag;
        }

        /// <summary>
        /// Counts down each pending check and fires it once. For example, with a delay of 0.5 and
        /// dt of 0.2, the timer goes 0.5, 0.3, 0.1, -0.1 and fires on the third frame, then resets
        /// to 0. Text that fails local validation is marked unavailable without a request.
        /// </summary>
        void Update()
        {
            float dt = TimeManager.GetDt();

            if (mNameCheckTimer > 0f)
            {
                mNameCheckTimer -= dt;

                if (mNameCheckTimer <= 0f)
                {
                    mNameCheckTimer = 0f;

                    string name = currentName();

                    if (mInputValidator.AllianceNameValid(name))
                        Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerCheckName(Singleton<Config>.Inst.USER_ID, name));
                    else
                        mNameFeedback.SetUnavailable();
                }
            }

            if (mTagCheckTimer > 0f)
            {
                mTagCheckTimer -= dt;

                if (mTagCheckTimer <= 0f)
                {
                    mTagCheckTimer = 0f;

                    string tag = currentTag();

                    if (mInputValidator.AllianceTagValid(tag))
                        Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerCheckTag(Singleton<Config>.Inst.USER_ID, tag));
                    else
                        mTagFeedback.SetUnavailable();

                }
            }
        }

        /// <summary>
        /// Trimmed, so checks, replies and the sent command all use the same text.
        /// </summary>
        string currentTag()
        {
            return mTag.value.Trim();
        }

        string currentName()
        {
            return mName.value.Trim();
        }

        /// <summary>
        /// Not trimmed; OnDescChanged compares the raw text with the original.
        /// </summary>
        string currentDescription()
        {
            return mDescription.value;
        }

        /// <summary>
        /// OnSelectLanguagePopupLoaded receives the popup once the prefab is loaded.
        /// </summary>
        void SpawnLanguageSelectPopup()
        {
            // Spawn the popup
            Singleton<UIManager>.Inst.QueueDialog(
                "Language Settings Popup",
                "GameAssets/UI/Prefabs/Desktop/Alliance/AllianceLanguagePopup.prefab",
                Call<GameObject>.Make(OnSelectLanguagePopupLoaded),
                RootView.LAYER_WARNING_DIALOGS,
                0);
        }

        /// <summary>
        /// Preselects the current choice and waits for the popup to close.
        /// </summary>
        void OnSelectLanguagePopupLoaded(object obj)
        {
            var popup = obj as GameObject;

            mLanguagePopup = popup.GetComponent<AllianceLanguagePopup>();
            if (mLanguagePopup != null)
            {
                mLanguagePopup.SetSelectButtonByIdentifier(mSelectedLanguage);

                mLanguagePopup.OnDialogClosed += OnLanguagePopupClosed;
            }
        }

        /// <summary>
        /// The label gets the display text, while mSelectedLanguage stores the item identifier.
        /// Choosing the original language again clears mLanguageOk.
        /// </summary>
        void OnLanguagePopupClosed()
        {
            if (mLanguageLabel != null)
                mLanguageLabel.text = mLanguagePopup.GetSelectedLanguage();

            if (mLanguagePopup.GetSelectedItem() != mOriginalLanguage)
                mLanguageOk = true;
            else
                mLanguageOk = false;

            mSelectedLanguage = mLanguagePopup.GetSelectedItem();

            mLanguagePopup.OnDialogClosed -= OnLanguagePopupClosed;
            mLanguagePopup = null;

            UpdateAcceptEnabled();
        }

        /// <summary>
        /// The cost comes from the Context only when a name or tag change is pending; otherwise 0.
        /// Confirming calls OnConfirmEdit.
        /// </summary>
        public void EditAlliance()
        {
            int cost = (mHasCost) ? Context.Root.GetValueOrElse<int>("instances.base.BaseAlliance.type.nameChangeCost", 0) : 0;

            Singleton<UIManager>.Inst.QueueDialog(new SpendConfirmInitData(cost, Call.Make(OnConfirmEdit), gameObject, "editalliance"));
        }

        /// <summary>
        /// Name and tag are sent together, and an empty field sends the original. For example, with
        /// "Foo" typed, the tag left empty and the original tag "ABC", it sends ("Foo", "ABC").
        /// Afterwards the sent values become the originals, every ok flag is cleared, and the
        /// buttons are refreshed.
        /// </summary>
        void OnConfirmEdit()
        {
            bool pub = mPublic.Selected;
            string aName = currentName();
            string aTag = currentTag();
            string desc = currentDescription();

            if (mNameOk || mTagOk)
            {
                Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseName(((aName != string.Empty) ? aName : mOriginalName), ((aTag != string.Empty) ? aTag : mOriginalTag)));
                if (aName != string.Empty)
                    mOriginalName = aName;

                if (aTag != string.Empty)
                    mOriginalTag = aTag;

                mName.value = string.Empty;
                mName.defaultText = mOriginalName;

                mTag.value = string.Empty;
                mTag.defaultText = mOriginalTag;

                // Marks the alliance busy in the Context while the name change is pending.
                Context.Root["instances.base.BaseAlliance.busy"] = 1;
            }

            // Sent only when the text still differs from the original.
            if (mDesriptionOk && mOriginalDesc != desc)
            {
                Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseDescription(desc));
                mOriginalDesc = desc;
            }

            if (mPublicOk)
            {
                Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BasePublic(pub));
                mOriginalPublic = pub;
            }

            if (mLanguageOk)
            {
                Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseLanguage(mSelectedLanguage));
                mOriginalLanguage = mSelectedLanguage;
            }

            mNameOk = mTagOk = mDesriptionOk = mPublicOk = mLanguageOk = false;

            mNameFeedback.SetNone();
            mTagFeedback.SetNone();

            UpdateAcceptEnabled();
        }

        /// <summary>
        /// Called by the Public button's change event; any change from the stored flag counts as an
        /// edit.
        /// </summary>
        public void ChangePublicAlliance()
        {
            if (mPublic.Selected != mOriginalPublic)
                mPublicOk = true;
            else
                mPublicOk = false;

            UpdateAcceptEnabled();
        }

        /// <summary>
        /// The free button needs a public, description or language change. The costed button needs
        /// each of name and tag to be either confirmed or left empty: a confirmed name with an
        /// unchecked tag keeps it disabled. Once name or tag is confirmed, the costed button
        /// replaces the free one, and any other pending changes are sent with it.
        /// </summary>
        void UpdateAcceptEnabled()
        {
            mAccept.ButtonEnabled = (mPublicOk || mDesriptionOk || mLanguageOk);

            mAcceptCost.ButtonEnabled = ((mTagOk || currentTag() == string.Empty) && (mNameOk || currentName() == string.Empty));

            if (mTagOk || mNameOk)
            {
                mAccept.gameObject.SetActive(false);
                mAcceptCost.gameObject.SetActive(true);
                mHasCost = true;
            }
            else
            {
                mAccept.gameObject.SetActive(true);
                mAcceptCost.gameObject.SetActive(false);
                mHasCost = false;
            }
        }

        void UpdateInputEnabled()
        {
            for (int i = 0; i < mInputColliders.Length; ++i)
            {
                mInputColliders[i].enabled = true;
            }
        }

        /// <summary>
        /// Any edit clears the confirmation at once, so a stale check result cannot enable accept.
        /// Text that is long enough restarts the countdown; too-short text cancels a pending check.
        /// </summary>
        void OnNameChanged()
        {
            mNameOk = false;
            UpdateAcceptEnabled();

            if (!mInputValidator.AllianceNameShort(currentName()))
            {
                mNameCheckTimer = mCheckDelay;
                mNameFeedback.SetProcessing();
            }
            else
            {
                mNameCheckTimer = 0f;
                mNameFeedback.SetShort();
            }
        }

        /// <summary>
        /// Same rules as OnNameChanged, applied to the tag.
        /// </summary>
        void OnTagChanged()
        {
            mTagOk = false;
            UpdateAcceptEnabled();

            if (!mInputValidator.AllianceTagShort(currentTag()))
            {
                mTagCheckTimer = mCheckDelay;
                mTagFeedback.SetProcessing();
            }
            else
            {
                mTagCheckTimer = 0f;
                mTagFeedback.SetShort();
            }
        }

        void OnDescChanged()
        {
            if (currentDescription() != mOriginalDesc)
            {
                mDesriptionOk = true;
            }
            else
            {
                mDesriptionOk = false;
            }
            UpdateAcceptEnabled();
        }

        /// <summary>
        /// Replies arrive for trimmed names, and only the one matching the current field sets
        /// mNameOk.
        /// </summary>
        void OnNameChecked(bool ok, string name)
        {
            if (name != currentName())
                return; // ignore checks which are not for currently typed name. This may happen when user decides to change the name again after checking.

            mNameOk = ok;

            UpdateAcceptEnabled();

            if (ok)
            {
                mNameFeedback.SetAvailable();
            }
            else
            {
                mNameFeedback.SetUnavailable();
            }
        }

        /// <summary>
        /// Same rules as OnNameChecked, applied to the tag.
        /// </summary>
        void OnTagChecked(bool ok, string tag)
        {
            if (tag != currentTag())
                return; // ignore checks which are not for currently typed tag. This may happen when user decides to change the tag again after checking.

            mTagOk = ok;

            UpdateAcceptEnabled();

            if (ok)
            {
                mTagFeedback.SetAvailable();
            }
            else
            {
                mTagFeedback.SetUnavailable();
            }
        }

        /// <summary>
        /// Restores the name and tag placeholders from the Context and refreshes the buttons.
        /// </summary>
        void OnFailedEditName()
        {
            LoadCurrentNameAndTagFromContext();
            UpdateAcceptEnabled();
        }

        public void OnLanguage()
        {
            SpawnLanguageSelectPopup();
        }

        /// <summary>
        /// Trims the description, masks filtered words with '*', and writes the result back into
        /// the field.
        /// </summary>
        public void OnAllianceDescSubmit()
        {
            string cleaned = Singleton<ProfanityFilter>.Inst.FilterMessage(mDescription.value.Trim(), '*');
            mDescription.value = cleaned;
        }

        #endregion
    }
}
