/*
 * Drives one row of the alliance diplomacy table, which is either a header row with a title or a
 * row for one other alliance showing its info and the stance held toward it. OnCreate binds the
 * row to a context node from its relation controller, works out whether the player's rank may
 * change stance, hooks alliance events and asks the alliance manager for the target's basic info.
 * When that reply arrives, the info and stance are written into the context and "valid" is set to
 * 1, which the info popup and every stance sender require. Stance buttons check object-count
 * limits and then open a confirmation popup that records the previous stance. The OK callback
 * re-checks permissions and sends the new stance with the tag and name taken from the context;
 * Cancel puts the old radio selection back. Handlers attached to shared controllers are detached
 * in OnReturn and OnTaldevexDestroy.
 */
using Game.Comms.Messages;
using Game.Controllers;
using Game.Controllers.Alliance;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using UnityEngine;
using Game.UIControllers.Common;

namespace Game.UIControllers.AllianceDialog.Components.Diplomacy
{
    public class DiplomacyTaldevexTableRowController : DynamicTaldevexTableItem
    {
        /// <summary>
        /// Class-level logger; here it is used only for the remote error report when a target
        /// alliance turns out not to exist.
        /// </summary>
        static Logger log = Log.GetLoggerForClass(typeof(AllianceDiplomacyContent));
        
        /// <summary>
        /// The as-cast yields null when Data is some other type; only DeregisterRowControllerEvents
        /// guards against that, and the other members dereference it directly.
        /// </summary>
        private DiplomacyRowData DiplomacyData
        {
            get { return Data as DiplomacyRowData; }
        }

        [SerializeField]
        private GameObject m_DiplomacyRowRoot;

        [SerializeField]
        private GameObject m_SharedRowRoot;

        [SerializeField]
        private RadioButtonList m_LeaderRadioButtonList;

        [SerializeField]
        private ContextLabelComponent m_TitleRowTitle;

        [SerializeField]
        private GameObject m_TitleRowRoot;

        [SerializeField]
        private GameObject m_FriendlyButton;
        /// <summary>
        /// Fetched only when the friendly-states feature version is 1, so it stays null otherwise,
        /// and every use checks for null.
        /// </summary>
        private RadioButton mFriendlyRadioButton;

        /// <summary>
        /// Local copy of the current stance; the click handlers compare against it to ignore clicks
        /// on the stance already held.
        /// </summary>
        private AllianceRelationsController.Stances mStance;
        /// <summary>
        /// Captured in ShowConfirmationPopup just before the popup opens, so that Cancel can
        /// reselect the radio button that was active before the click.
        /// </summary>
        private AllianceRelationsController.Stances mPrevStance;
        /// <summary>
        /// Empty until OnCreate or OnRelationTargetCreated sets it; event handlers compare incoming
        /// alliance ids against it to filter out replies meant for other rows.
        /// </summary>
        private string mAllianceId = string.Empty;
        private AllianceRankController mRank = null;
        private AllianceMemberController mPlayer = null;
        private bool mIsOwnAlliance = false;
        /// <summary>
        /// Computed once in OnCreate for the radio setup; CheckEditPermissions looks the rank up
        /// again when a change is confirmed.
        /// </summary>
        private bool mCanChangeStance = false;

        /// <summary>
        /// Per-row context node holding valid, tag, name, ui.stance and isLeaderRow, which the send
        /// methods and UI bindings read.
        /// </summary>
        private Context mCurrentContext;

        protected override void OnCreate()
        {
            // Returns before base.OnCreate, so nothing is bound or registered; the later
            // deregister calls stay harmless because removing a handler that was never added is a
            // no-op for C# events.
            if (Game.Inst.IsDisconnecting)
                return;
            
            base.OnCreate();

            // A row without a relation controller is a header: it shows only the title text and
            // skips context binding, events and requests.
            if (DiplomacyData.Controller == null)
            {
                m_TitleRowTitle.SetText(DiplomacyData.TitleRowTitle);
                SetTitleRow(true);
                return;
            }

            // The path is set first because the next line looks up the context node through the
            // component's full context path.
            mPathComponent.Path = DiplomacyData.Controller.FullContextStr;
            mCurrentContext = Context.Root.Get(mPathComponent.FullContextPath);

            mAllianceId = DiplomacyData.Controller.Target;
            mPlayer = RootView.Inst.AllianceControl.FindUserMember();
            if (mPlayer != null)
            {
                mRank = mPlayer.FindRank();
                if (mRank != null)
                {
                    mCanChangeStance = mRank.HasPermission(AllianceRankController.Permissions.CHANGE_STANCE);
                    // isLeaderRow is written only when both the member and the rank are found;
                    // otherwise the context keeps whatever value it already had.
                    mCurrentContext["isLeaderRow"] = mCanChangeStance ? 1 : 0;
                }
            }

            // Handlers are attached before the info request below goes out, so the
            // OnBasicAllianceInfo reply for this target can be received.
            RegisterRowControllerEvents();
            // The request is skipped when comms are down or the target is unset or empty; until a
            // reply marks the row valid, the info and stance actions do nothing.
            if (Disposable.IsAlive(RootView.Inst.HydraComms) && mAllianceId != AllianceRelationsController.INVALID_TARGET &&
                !string.IsNullOrEmpty(mAllianceId))
            {
                RootView.Inst.HydraComms.SendAllianceManagerCommand(
                    AllianceMessage.AllianceClient2ManagerGetBasic(Config.Inst.USER_ID, mAllianceId));
            }

            SetTitleRow(false);

            if (m_SharedRowRoot != null)
            {
                m_SharedRowRoot.SetActive(true);
            }

            // Friendly rows skip the radio setup; their state is shown by the separate friendly
            // button and left through the remove action.
            mStance = DiplomacyData.Controller.Stance;
            if (DiplomacyData.Controller.Stance != AllianceRelationsController.Stances.FRIENDLY)
            {
                ActivateRadioButtons(DiplomacyData.Controller);
            }

            // Feature version 0 hides the friendly button and version 1 shows it and caches its
            // radio; any other value leaves the object as it is and the radio uncached.
            if (RootView.Inst.GetFeatureVersion("alliance_friendly_states") == 0 && m_FriendlyButton != null)
            {
                m_FriendlyButton.SetActive(false);
            }
            else if (RootView.Inst.GetFeatureVersion("alliance_friendly_states") == 1 && m_FriendlyButton != null)
            {
                m_FriendlyButton.SetActive(true);
                mFriendlyRadioButton = m_FriendlyButton.GetComponent<RadioButton>();
            }
        }

        protected override void OnReturn()
        {
            // Hides the shared part and detaches handlers before the base class takes the row
            // back, so a later OnCreate with different data starts without stale subscriptions.
            m_SharedRowRoot.SetActive(false);
            DeregisterRowControllerEvents();
            base.OnReturn();
        }

        protected override void OnTaldevexDestroy()
        {
            DeregisterRowControllerEvents();
            base.OnTaldevexDestroy();
        }

        void RegisterRowControllerEvents()
        {
            // Removing first keeps each handler subscribed at most once, even if OnCreate runs
            // again on the same row.
            DeregisterRowControllerEvents();

            if (RootView.Inst.AllianceControl != null)
            {
                RootView.Inst.AllianceControl.OnBasicAllianceInfo += OnAllianceInfo;
                RootView.Inst.AllianceControl.OnRelationUpdate += OnAllianceRelationsUpdated;
                RootView.Inst.AllianceControl.OnAllianceDoesNotExist += OnAllianceDoesNotExist;
            }

            if (DiplomacyData.Controller != null)
            {
                DiplomacyData.Controller.OnDisposing += OnControllerDisposing;
                DiplomacyData.Controller.OnTargetCreated += OnRelationTargetCreated;
            }
        }

        void DeregisterRowControllerEvents()
        {
            AllianceController aM = RootView.Inst.AllianceControl;
            if (aM != null)
            {
                aM.OnBasicAllianceInfo -= OnAllianceInfo;
                aM.OnRelationUpdate -= OnAllianceRelationsUpdated;
                aM.OnAllianceDoesNotExist -= OnAllianceDoesNotExist;

                // The relation controller's handlers are removed only inside the AllianceControl
                // check, so they are detached only while AllianceControl exists.
                if (DiplomacyData != null && DiplomacyData.Controller != null)
                {
                    DiplomacyData.Controller.OnDisposing -= OnControllerDisposing;
                    DiplomacyData.Controller.OnTargetCreated -= OnRelationTargetCreated;
                }
            }
        }

        /// <summary>
        /// Basic-info replies reach every row, so the id check ensures that only the row for that
        /// alliance writes them into its context.
        /// </summary>
        void OnAllianceInfo(string allianceId, AllianceInfoBasic info)
        {
            if (!mActive)
                return;

            if (mAllianceId == allianceId)
            {
                info.WriteToContext(mCurrentContext);
                // Setting valid to 1 is what unlocks OnInfoButtonClick and every stance sender.
                mCurrentContext["valid"] = 1;

                if (DiplomacyData.Controller != null && DiplomacyData.Controller.Stance != AllianceRelationsController.Stances.FRIENDLY)
                {
                    // Enables or disables the stance radios to match the permission computed in
                    // OnCreate, then reselects the current stance.
                    SetButtonEnabled(mCanChangeStance);
                    ActivateRadioButtons(DiplomacyData.Controller);
                }
                SetStance(DiplomacyData.Controller.Stance);
            }
        }

        /// <summary>
        /// Relation updates for this target re-apply stance and radios unless the new stance is
        /// FRIENDLY; FRIENDLY updates are ignored here.
        /// </summary>
        void OnAllianceRelationsUpdated(AllianceRelationsController rel)
        {
            if (!mActive)
                return;

            if (rel != null && rel.Target == mAllianceId && rel.Stance != AllianceRelationsController.Stances.FRIENDLY)
            {
                ActivateRadioButtons(rel);
            }
        }

        /// <summary>
        /// Detaches only the relation controller's handlers; the AllianceControl handlers stay
        /// attached until the row is returned or destroyed.
        /// </summary>
        void OnControllerDisposing(ObjectController obj)
        {
            DiplomacyData.Controller.OnDisposing -= OnControllerDisposing;
            DiplomacyData.Controller.OnTargetCreated -= OnRelationTargetCreated;
        }

        /// <summary>
        /// When the relation's target is created after the row was built, the row requests that
        /// alliance's info and adopts its id, so the later info reply passes the id filter in
        /// OnAllianceInfo.
        /// </summary>
        private void OnRelationTargetCreated(AllianceRelationsController rel)
        {
            if (DiplomacyData.Controller == rel)
            {
                RootView.Inst.HydraComms.SendAllianceManagerCommand(
                    AllianceMessage.AllianceClient2ManagerGetBasic(Config.Inst.USER_ID, rel.Target));
                mAllianceId = rel.Target;
                mStance = rel.Stance;
            }
        }

        /// <summary>
        /// For a missing alliance, the row is filled with default info, marked valid and given
        /// stance 0, so the info popup and stance senders then act on those default values.
        /// </summary>
        void OnAllianceDoesNotExist(string allianceId)
        {
            if (!mActive)
                return;

            if (mAllianceId == allianceId)
            {
                AllianceInfoBasic.WriteDefaultsToContext(mCurrentContext);
                mCurrentContext["valid"] = 1;
                mCurrentContext["allianceId"] = allianceId;
                mCurrentContext["ui.stance"] = 0;

                log.Remote("ERROR.DiplomacyTaldevexTableRowController.OnAllianceDoesNotExist", "Attempted to generate a row for an alliance that no longer exists.", new object[] { allianceId });
            }
        }

        /// <summary>
        /// The context stance is always updated, but the radio selection is changed only for ranks
        /// allowed to change stance.
        /// </summary>
        void ActivateRadioButtons(AllianceRelationsController rel)
        {
            SetStance(rel.Stance);
            if (mCanChangeStance)
            {
                SetRadioButton(rel.Stance);
            }
        }

        void SetRadioButton(AllianceRelationsController.Stances rel)
        {
            // Diable all radio buttons.
            if (m_LeaderRadioButtonList != null)
            {
                m_LeaderRadioButtonList.SetAllRadioButtonsSelected(false);
                if (mFriendlyRadioButton != null)
                {
                    mFriendlyRadioButton.Button.Selected = false;
                }
                
                // The stance's integer value is used as the radio button id, for example a stance
                // whose value is 2 selects button id 2; stances with no matching button leave
                // every radio cleared.
                if (m_LeaderRadioButtonList.GetButtonById((int)rel) != null)
                {
                    m_LeaderRadioButtonList.OnButtonClicked((int)rel);
                }
            }
        }

        void SetButtonEnabled(bool enabled)
        {
            // mIsOwnAlliance is not set anywhere in this class, so it keeps its initial false and
            // this early return does not fire.
            if (mIsOwnAlliance)
                return;

            if (mCanChangeStance && m_LeaderRadioButtonList != null)
            {
                // Iterates ids 0 through length minus one; buttons whose ids fall outside that
                // range are not touched.
                for (int i = 0; i < m_LeaderRadioButtonList.GetRadioButtonListLength(); ++i)
                {
                    RadioButton rb = m_LeaderRadioButtonList.GetButtonById(i);
                    if (rb != null)
                    {
                        rb.SetEnabled(enabled);
                    }
                }
                if (mFriendlyRadioButton != null)
                {
                    mFriendlyRadioButton.SetEnabled(enabled);
                }
            }
        }
        
        void SetStance(AllianceRelationsController.Stances rel)
        {
            mStance = rel;
            // The enum's integer value goes into ui.stance for UI bindings; OnAllianceDoesNotExist
            // writes 0 directly.
            mCurrentContext["ui.stance"] = (int) rel;
        }

        /// <summary>
        /// Shows exactly one of the two roots: the title root when enabled is true, the diplomacy
        /// root otherwise.
        /// </summary>
        private void SetTitleRow(bool enabled)
        {
            if (m_TitleRowRoot != null)
            {
                m_TitleRowRoot.SetActive(enabled);
            }

            if (m_DiplomacyRowRoot != null)
            {
                m_DiplomacyRowRoot.SetActive(!enabled);
            }
        }

        public void OnInfoButtonClick()
        {
            int valid;
            // Opens the alliance popup only once an info reply or the missing-alliance defaults
            // have set valid to 1.
            if (mCurrentContext.TryGetValue("valid", out valid) && valid == 1 && !string.IsNullOrEmpty(mAllianceId))
            {
                GameEventManager.Inst.AddAllianceInfoPopup(mAllianceId,null,null,true);
            }
        }

        public void OnWarButtonClick()
        {
            // At war already: the else branch just reselects the current button. Otherwise, at the
            // relations limit, a move from ON_ALERT is still offered, for example cur 5 and max 5
            // while ON_ALERT opens the confirm, while NEUTRAL gets the warning.
            if (mStance != AllianceRelationsController.Stances.AT_WAR)
            {
                if (IsBelowClassLimit("AllianceRelations") || mStance == AllianceRelationsController.Stances.ON_ALERT)
                {
                    ShowConfirmationPopup("[/s.alliance_diplomacy_message_war]", OnWarConfirmAction);
                }
                else
                {
                    ShowAtClassLimitWarning("[/s.alliance_diplomacy_relations_limit_warning_text]", false);
                    if (m_LeaderRadioButtonList != null)
                    {
                        // Puts the selection back on the current stance's button and clears the
                        // war button the click had selected.
                        RadioButton current = m_LeaderRadioButtonList.GetButtonById((int)mStance);
                        if (current != null)
                        {
                            current.Button.Selected = true;
                        }
                        m_LeaderRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.AT_WAR).Button.Selected = false;
                    }
                }
            }
            else if (m_LeaderRadioButtonList != null)
            {
                m_LeaderRadioButtonList.GetButtonById((int)mStance).Button.Selected = true;
            }
        }

        void OnWarButton()
        {
            int valid;
            string wTag, wName;
            // Sends only when valid is 1 and both tag and name exist in the context, because the
            // stance message carries that tag and name.
            if (mCurrentContext.TryGetValue("valid", out valid) && mCurrentContext.TryGetValue("tag", out wTag)
                && mCurrentContext.TryGetValue("name", out wName) && valid == 1 && !string.IsNullOrEmpty(mAllianceId))
            {
                RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseStance(mAllianceId,
                    (int)AllianceRelationsController.Stances.AT_WAR, wTag, wName));
            }
        }

        private void OnWarConfirmAction(GameObject g)
        {
            // OK selects the war radio whether or not the permission check passes. mStance itself
            // changes only when a relation update or info reply calls SetStance.
            if (g.name == "ok")
            {
                if (CheckEditPermissions())
                    OnWarButton();
                SetRadioButton(AllianceRelationsController.Stances.AT_WAR);
            }
            else
            {
                // Cancel reselects the stance captured when the popup was opened.
                SetRadioButton(mPrevStance);
            }
        }

        public void OnAlertButtonClick()
        {
            if (mStance != AllianceRelationsController.Stances.ON_ALERT)
            {
                // Mirrors the war case: at the relations limit, a move from AT_WAR to ON_ALERT is
                // still offered, while other stances get the limit warning.
                if (IsBelowClassLimit("AllianceRelations") || mStance == AllianceRelationsController.Stances.AT_WAR)
                {
                    ShowConfirmationPopup("[/s.alliance_diplomacy_message_alert]", OnAlertConfirmAction);
                }
                else
                {
                    ShowAtClassLimitWarning("[/s.alliance_diplomacy_relations_limit_warning_text]", false);
                    if (m_LeaderRadioButtonList != null)
                    {
                        RadioButton current = m_LeaderRadioButtonList.GetButtonById((int)mStance);
                        if (current != null)
                        {
                            current.Button.Selected = true;
                        }
                        m_LeaderRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.ON_ALERT).Button.Selected = false;
                    }
                }
            }
            else if (m_LeaderRadioButtonList != null)
            {
                m_LeaderRadioButtonList.GetButtonById((int)mStance).Button.Selected = true;
            }
        }

        void OnAlertButton()
        {
            int valid;
            string wTag, wName;
            if (mCurrentContext.TryGetValue("valid", out valid) && mCurrentContext.TryGetValue("tag", out wTag)
                && mCurrentContext.TryGetValue("name", out wName) && valid == 1 && !string.IsNullOrEmpty(mAllianceId))
            {
                RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseStance(mAllianceId,
                    (int)AllianceRelationsController.Stances.ON_ALERT, wTag, wName));
            }
        }

        private void OnAlertConfirmAction(GameObject g)
        {
            if (g.name == "ok")
            {
                if (CheckEditPermissions())
                    OnAlertButton();
                SetRadioButton(AllianceRelationsController.Stances.ON_ALERT);
            }
            else
            {
                SetRadioButton(mPrevStance);
            }
        }

        /// <summary>
        /// Switching to neutral has no limit check and always goes straight to confirmation unless
        /// the row is already neutral.
        /// </summary>
        public void OnNeutralButtonClick()
        {
            if (mStance != AllianceRelationsController.Stances.NEUTRAL)
            {
                ShowConfirmationPopup("[/s.alliance_diplomacy_message_neutral]", OnNeutralConfirmAction);
            }
        }

        /// <summary>
        /// Same guards as the other senders: valid, tag, name and a non-empty target id.
        /// </summary>
        private void OnNeutralButton()
        {
            int valid;
            string wTag, wName;
            if (mCurrentContext.TryGetValue("valid", out valid) && mCurrentContext.TryGetValue("tag", out wTag)
                && mCurrentContext.TryGetValue("name", out wName) && valid == 1 && !string.IsNullOrEmpty(mAllianceId))
            {
                RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseStance(mAllianceId,
                    (int) AllianceRelationsController.Stances.NEUTRAL, wTag, wName));
            }
        }

        /// <summary>
        /// Same pattern as the war and alert callbacks: OK sends if permitted and selects the
        /// neutral radio; Cancel restores the previous stance.
        /// </summary>
        private void OnNeutralConfirmAction(GameObject g)
        {
            if (g.name == "ok")
            {
                if (CheckEditPermissions())
                    OnNeutralButton();
                SetRadioButton(AllianceRelationsController.Stances.NEUTRAL);
            }
            else
            {
                SetRadioButton(mPrevStance);
            }
        }

        /// <summary>
        /// Sends the FRIENDLY stance only once the row has valid info and a target id.
        /// </summary>
        void OnFriendlyButton()
        {
            int valid;
            string wTag, wName;
            if (mCurrentContext.TryGetValue("valid", out valid) && mCurrentContext.TryGetValue("tag", out wTag)
                && mCurrentContext.TryGetValue("name", out wName) && valid == 1 && !string.IsNullOrEmpty(mAllianceId))
            {
                RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseStance(mAllianceId,
                    (int)AllianceRelationsController.Stances.FRIENDLY, wTag, wName));
            }
        }

        /// <summary>
        /// Friendly stances are limited by the AllianceFriends counter instead of
        /// AllianceRelations, and an over-limit click shows the coalition-titled warning.
        /// </summary>
        public void OnFriendlyButtonClick()
        {
            if (mStance != AllianceRelationsController.Stances.FRIENDLY)
            {
                if (IsBelowClassLimit("AllianceFriends"))
                {
                    ShowConfirmationPopup("[/s.alliance_diplomacy_message_friendly]", OnFriendlyConfirmAction);
                }
                else
                {
                    ShowAtClassLimitWarning("[/s.alliance_diplomacy_friendly_limit_warning_text]", true);
                    if (m_LeaderRadioButtonList != null)
                    {
                        // Reselects the current stance's button and clears the friendly radio the
                        // click had selected.
                        m_LeaderRadioButtonList.GetButtonById((int)mStance).Button.Selected = true;
                        if (mFriendlyRadioButton != null)
                        {
                            mFriendlyRadioButton.Button.Selected = false;
                        }
                    }
                }
            }
        }

        private void OnFriendlyConfirmAction(GameObject g)
        {
            if (g.name == "ok")
            {
                if (CheckEditPermissions())
                    OnFriendlyButton();
                // Unlike the other confirm callbacks, this one writes FRIENDLY into mStance and
                // ui.stance right away, even when the permission check fails.
                SetStance(AllianceRelationsController.Stances.FRIENDLY);
            }
            else if (mFriendlyRadioButton != null)
            {
                mFriendlyRadioButton.Button.Selected = false;
            }
        }

        /// <summary>
        /// Removal applies only to friendly rows; the relations limit only chooses which message
        /// text the same confirmation popup shows.
        /// </summary>
        public void OnRemoveButtonClick()
        {
            if (mStance == AllianceRelationsController.Stances.FRIENDLY)
            {
                if (IsBelowClassLimit("AllianceRelations"))
                {
                    ShowConfirmationPopup("[/s.alliance_diplomacy_message_remove_friend]", OnRemoveConfirmAction);    
                }
                else
                {
                    ShowConfirmationPopup("[/s.alliance_diplomacy_relations_limit_remove_text]", OnRemoveConfirmAction);
                }
            }
        }

        void OnRemoveButton()
        {
            int valid;
            string wTag, wName;
            if (mCurrentContext.TryGetValue("valid", out valid) && mCurrentContext.TryGetValue("tag", out wTag) && mCurrentContext.TryGetValue("name", out wName) && valid == 1 && !string.IsNullOrEmpty(mAllianceId))
            {
                // Sends -1 in place of a stance value, with the same tag and name guards as the
                // stance senders.
                RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseStance(mAllianceId, -1, wTag, wName));
            }
        }

        /// <summary>
        /// Cancel does nothing here; no radio selection needs restoring for removal.
        /// </summary>
        private void OnRemoveConfirmAction(GameObject g)
        {
            if (g.name == "ok" && CheckEditPermissions())
            {
                OnRemoveButton();
            }
        }

        /// <summary>
        /// Looks up the member and rank again at confirm time. A missing rank or missing permission
        /// shows a popup and returns false; a missing member returns false with no popup.
        /// </summary>
        bool CheckEditPermissions()
        {
            mPlayer = RootView.Inst.AllianceControl.FindUserMember();
            if (mPlayer != null)
            {
                mRank = mPlayer.FindRank();
                if (mRank != null && !mRank.HasPermission(AllianceRankController.Permissions.CHANGE_STANCE))
                {
                    GameEventManager.Inst.AddPopupDialog("adipf", "/dialog.messagebox.adipf", null, string.Empty, string.Empty);
                    return false;
                }

                if (mRank == null)
                {
                    GameEventManager.Inst.AddPopupDialog("adipf", "/dialog.messagebox.adipf", null, string.Empty, string.Empty);
                    return false;
                }

                return true;
            }
            return false;
        }

        private bool IsBelowClassLimit(string className)
        {
            // Missing context keys default to 0, so an unknown class reads as 0 < 0 and counts as
            // at its limit; for example, cur 3 and max 5 returns true.
            int cur = Context.Root.GetValueOrElse("objects." + className + ".cur", 0);
            int max = Context.Root.GetValueOrElse("objects." + className + ".max", 0);
            return (cur < max);
        }

        private void ShowAtClassLimitWarning(string message, bool isCoalition)
        {
            // A single OK button; the isCoalition flag only chooses between the friendly and
            // relations titles.
            GenericPopupDialogController.ButtonSetup[] buttons =
                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue);
            string title = string.Empty;
            if (isCoalition)
            {
                title = "[/s.alliance_diplomacy_friendly_limit_warning_title:U]";
            }
            else
            {
                title = "[/s.alliance_diplomacy_relations_limit_warning_title:U]";
            }
            GameEventManager.Inst.AddErrorPopupDialog("relatlimitwarn", title, message, buttons);
        }

        private void ShowConfirmationPopup(string message, Delegate<GameObject> callback)
        {
            // The button ids "ok" and "cancel" are what the confirm callbacks compare against the
            // clicked object's name.
            GenericPopupDialogController.ButtonSetup[] buttonList = new GenericPopupDialogController.ButtonSetup[2];
            buttonList[0] = new GenericPopupDialogController.ButtonSetup();
            buttonList[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            buttonList[0].label = "[/s.ok:U]";
            buttonList[0].id = "ok";
            buttonList[0].contextpath = string.Empty;
            buttonList[1] = new GenericPopupDialogController.ButtonSetup();
            buttonList[1].buttonType = GenericPopupDialogController.ButtonType.Red;
            buttonList[1].label = "[/s.contextbutton_cancel:U]";
            buttonList[1].id = "cancel";
            buttonList[1].contextpath = string.Empty;
            // Captures the stance before the popup opens, so each cancel path can restore the
            // radio selection even if mStance changes while the popup is shown.
            mPrevStance = mStance;
            GameEventManager.Inst.AddPopupDialog("relatconfirm", "[/s.alliance_confirm_title]", message, buttonList, Call<GameObject>.Make(callback), true, false);
        }
    }
}
