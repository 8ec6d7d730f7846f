/*
 * Drives one row of the alliance diplomacy list. The row binds to a data context found through its
 * ContextPathComponent, fills it with the target alliance's basic info requested from the alliance
 * manager, and mirrors that alliance's stance in a radio button list. AllianceControl callbacks,
 * subscribed in Awake, are acted on only for this row's id and only after Init(rel) has run. A
 * stance click may check relation limits, then opens a confirmation popup. On ok the row checks
 * the CHANGE_STANCE permission and raises the matching event, leaving mStance unchanged. On cancel
 * it restores the stance saved when the popup opened.
 */
#region Using Directives

using Game.Comms.Messages;
using Game.Controllers;
using Game.Controllers.Alliance;
using Game.Entity;
using Game.UIControllers.Common;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

#endregion

namespace Game.UIControllers.AllianceDialog.Components.Diplomacy
{
    /// <summary>
    /// DiplomacyRowController
    /// </summary>
    [RequireComponent(typeof(ContextPathComponent))]
    public class DiplomacyRowController : TaldevexBehaviour
    {
        #region FIELDS

        /// <summary>
        /// Init(UIScrollView) gives each of these the list's scroll view, so dragging on the row
        /// scrolls the list. Null entries are skipped.
        /// </summary>
        [SerializeField] private UIDragScrollView[] DragScrollViewComponents;
        /// <summary>
        /// Buttons are looked up by an id equal to the integer value of a Stances member.
        /// </summary>
        [SerializeField] private RadioButtonList mRadioButtonList;
        /// <summary>
        /// CheckFeatureFlag shows or hides this button. The friendly click handlers select it
        /// through its RadioButton component instead of through the list.
        /// </summary>
        [SerializeField] private GameObject m_FriendlyButton;

        private ContextPathComponent mPathComponent;
        private string mLastPath;
        /// <summary>
        /// Holds the context last resolved by CurrentContext, which is also the value that property
        /// returns.
        /// </summary>
        private Context mLastContext;
        /// <summary>
        /// Only Init(rel) with a non-empty target sets this. Until then OnAllianceInfo and
        /// OnAllianceDoesNotExist ignore every callback.
        /// </summary>
        private bool mActiveInit;
        /// <summary>
        /// Holds the stance the row currently shows. SetStance is the only writer, and it also
        /// copies the value to the context key ui.stance.
        /// </summary>
        private AllianceRelationsController.Stances mStance;
        /// <summary>
        /// ShowConforPopup captures the stance here when the popup opens. Each confirm handler
        /// passes it back to SetRadioButton when the popup is answered with anything other than ok.
        /// </summary>
        private AllianceRelationsController.Stances mPrevStance;
        /// <summary>
        /// Holds the local user's alliance rank, or null when no member or rank was found. A null
        /// rank counts as able to change stance in UpdateRadioButtons and SetRadioButtonsEnable.
        /// CheckEditPermissions refreshes it.
        /// </summary>
        private AllianceRankController mRank;
        public UIWidget RowDepth;
        /// <summary>
        /// InitRadioButtons sets this after disabling the buttons, so later SetButtonEnabled calls
        /// do nothing on the player's own alliance row.
        /// </summary>
        private bool isOwnAlliance = false;

        /// <summary>
        /// Names the data cleared from the row's context when the row is destroyed.
        /// </summary>
        private static readonly string ALLIANCE_INFO_CONTEXT = "info";
        /// <summary>
        /// Starts as "0". Init(rel) replaces it with the relation target, or with INVALID_TARGET
        /// when the target is empty. Every AllianceControl callback compares incoming ids against
        /// this value.
        /// </summary>
        private string mAllianceId = "0";

        /// <summary>
        /// OnNeutral, OnWar, OnAlert and OnFriendly are raised only after the popup is answered
        /// with ok and CheckEditPermissions passes. The row passes itself so listeners can read
        /// AllianceId.
        /// </summary>
        public event System.Action<DiplomacyRowController> OnNeutral;

        public event System.Action<DiplomacyRowController> OnWar;

        public event System.Action<DiplomacyRowController> OnAlert;

        public event System.Action<DiplomacyRowController> OnFriendly;

        /// <summary>
        /// Raised on every info button click, with no confirmation step.
        /// </summary>
        public event System.Action<DiplomacyRowController> OnInfo;

        /// <summary>
        /// Raised when AllianceControl reports that this row's alliance does not exist, but only
        /// once Init(rel) has run.
        /// </summary>
        public event System.Action<DiplomacyRowController> OnAllianceDoesntExists;
        #endregion

        #region PROPERTIES

        public string AllianceId { get { return mAllianceId; } }

        /// <summary>
        /// Called after each change to button state. Does nothing when RowDepth is unassigned.
        /// </summary>
        public void ResetDepth()
        {
            if (RowDepth != null)
            {
                NGUITools.AdjustDepth(this.gameObject, RowDepth.depth);
            }
        }

        /// <summary>
        /// Resolves the row's context from the component's full path under Context.Root. The
        /// component is fetched lazily, so the property also works if it is read before Awake.
        /// </summary>
        public Context CurrentContext
        {
            get
            {
                if (mPathComponent == null) mPathComponent = GetComponent<ContextPathComponent>();
                DebugUtils.Assert(mPathComponent != null, "DiplomacyRowController: Unable to find path component");
                string curPath = mPathComponent.FullContextPath;
                if (mLastPath != curPath) mLastContext = Context.Root.Get(curPath);
                return mLastContext;
            }
        }
        #endregion

        #region Init
        /// <summary>
        /// Assigns the list's scroll view to each drag component. A null array is skipped.
        /// </summary>
        public void Init(UIScrollView scrollView)
        {
            if (DragScrollViewComponents != null)
            {
                int size = DragScrollViewComponents.Length;
                for (int i = 0; i < size; i++)
                {
                    UIDragScrollView row = DragScrollViewComponents[i];
                    if (row != null) row.scrollView = scrollView;
                }
            }
        }
        /// <summary>
        /// Binds the row to rel.Target. It writes default basic info, marks the row valid, stores
        /// allianceId and rebinds, then requests the real info, whose reply arrives through
        /// OnAllianceInfo. An empty target leaves the context untouched and marks the row
        /// INVALID_TARGET, so a later UpdateRadioButtons with a real target calls Init again.
        /// </summary>
        public void Init(AllianceRelationsController rel)
        {
            string id = rel.Target;
            if (id != string.Empty)
            {
                AllianceInfoBasic.WriteDefaultsToContext(CurrentContext);
                CurrentContext["valid"] = 1;
                CurrentContext["allianceId"] = id;
                // The rebind comes after all context writes so bound widgets pick up the defaults
                // and the new id together.
                mPathComponent.ForceFullRebind();
                mAllianceId = id;
                RootView.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerGetBasic(Config.Inst.USER_ID, id));
                AllianceMemberController member = RootView.Inst.AllianceControl.FindUserMember();
                // The rank stays unchanged when the user has no member entry.
                if (member != null) mRank = member.FindRank();
                SetStance(rel.Stance);
                // Only from here on are the info and does-not-exist callbacks acted upon for this
                // row.
                mActiveInit = true;
            }
            else mAllianceId = AllianceRelationsController.INVALID_TARGET;
        }
        /// <summary>
        /// Shows the friendly button only when the context has valid = 1 and the
        /// alliance_friendly_states feature version is 1. Version 0 hides it, and any other version
        /// leaves its state unchanged. An invalid row always hides it.
        /// </summary>
        public void CheckFeatureFlag()
        {
            if (this.CurrentContext.GetValueOrElse("valid",0) == 1 )
            {
                if (RootView.Inst.GetFeatureVersion("alliance_friendly_states") == 0 && m_FriendlyButton != null)
                {
                    m_FriendlyButton.SetActive(false);
                }
                else if (RootView.Inst.GetFeatureVersion("alliance_friendly_states") == 1 && m_FriendlyButton != null)
                {
                    m_FriendlyButton.SetActive(true);
                }
            }
            else if (m_FriendlyButton != null)
            {
                m_FriendlyButton.SetActive(false);
            }
        }
        #endregion

        /// <summary>
        /// Keeps mStance and ui.stance in step. Unlike SetRadioButton, it does not touch the
        /// buttons.
        /// </summary>
        private void SetStance(AllianceRelationsController.Stances rel)
        {
            mStance = rel;
            CurrentContext["ui.stance"] = (int)rel;
        }

        #region Unity lifecycle
        /// <summary>
        /// Runs once per row. Each of the three handlers added here is removed again in
        /// OnTaldevexDestroy.
        /// </summary>
        private void Awake()
        {
            mPathComponent = GetComponent<ContextPathComponent>();
            DebugUtils.Assert(mPathComponent != null, "DiplomacyRowController: Unable to find path component");
            // These handlers are removed in OnTaldevexDestroy; every subscription added here needs a
            // matching removal there.
            RootView.Inst.AllianceControl.OnBasicAllianceInfo += OnAllianceInfo;
            RootView.Inst.AllianceControl.OnAllianceDoesNotExist += OnAllianceDoesNotExist;
            RootView.Inst.AllianceControl.OnRelationRemoved += OnAllianceRelationsRemoved;
        }

        /// <summary>
        /// Clears the info data from the row's context, then unhooks the Awake handlers from the
        /// shared AllianceControl so it holds no reference to a destroyed row. The base call runs
        /// last.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (CurrentContext != null) CurrentContext.ClearData(ALLIANCE_INFO_CONTEXT);
            if (RootView.Inst.AllianceControl != null)
            {
                RootView.Inst.AllianceControl.OnBasicAllianceInfo -= OnAllianceInfo;
                RootView.Inst.AllianceControl.OnAllianceDoesNotExist -= OnAllianceDoesNotExist;
                RootView.Inst.AllianceControl.OnRelationRemoved -= OnAllianceRelationsRemoved;
            }
            base.OnTaldevexDestroy();
        }


        /// <summary>
        /// When this alliance's relation is removed, the row falls back to neutral. Members without
        /// CHANGE_STANCE then get the member layout, which leaves only the neutral button enabled.
        /// </summary>
        private void OnAllianceRelationsRemoved(string allianceId)
        {
            if (allianceId == mAllianceId)
            {
                SetRadioButton(AllianceRelationsController.Stances.NEUTRAL);
                if (mRank != null && !mRank.HasPermission(AllianceRankController.Permissions.CHANGE_STANCE))
                {
                   SetMemberRadioButtons();
                }
            }            
        }

        /// <summary>
        /// A row still marked INVALID_TARGET takes its first real relation through Init. Otherwise
        /// any valid relation, even one for another alliance, re-applies the permission layout to
        /// this row. For example, a row for A receiving a relation for B, with a user lacking
        /// CHANGE_STANCE, is cut down to A's current stance button while A's stance stays as it
        /// was.
        /// </summary>
        public void UpdateRadioButtons(AllianceRelationsController rel)
        {
            if (mAllianceId == AllianceRelationsController.INVALID_TARGET && rel.Target != AllianceRelationsController.INVALID_TARGET)
            {
                Init(rel);
            }
            else
            {
                if (rel.Target != AllianceRelationsController.INVALID_TARGET)
                {
                    if (rel.Target == mAllianceId) SetStance(rel.Stance);
                    if (mRank != null && !mRank.HasPermission(AllianceRankController.Permissions.CHANGE_STANCE))
                    {
                        SetMemberRadioButtons();
                    }
                    else
                    {
                        EnableRadioButtons();
                    }
                }
                // The stance is stored and the visible selection changes only when the relation is
                // for this row's alliance.
                if (rel.Target == mAllianceId)
                {
                    SetRadioButton(rel.Stance);
                }
            }
        }

        /// <summary>
        /// Ignores replies for other ids and replies that arrive before Init(rel). For a match it
        /// writes the info, marks the row valid, rechecks the friendly flag, and selects the
        /// current relation's stance when AllianceControl has one.
        /// </summary>
        private void OnAllianceInfo(string allianceId, AllianceInfoBasic info)
        {
            if (!mActiveInit) return;
            if (mAllianceId == allianceId)
            {
                info.WriteToContext(this.CurrentContext);
                CurrentContext["valid"] = 1;
                CheckFeatureFlag();
                AllianceRelationsController rel = RootView.Inst.AllianceControl.FindAllianceRelation(mAllianceId);
                if (rel != null)
                {
                    SetRadioButton(rel.Stance);
                }
            }
        }

        private void OnAllianceDoesNotExist(string allianceId)
        {
            if (!mActiveInit) return;
            if (mAllianceId == allianceId)
            {
                if(OnAllianceDoesntExists != null) OnAllianceDoesntExists(this);
            }
        }
        #endregion

        /// <summary>
        /// Selects neutral first, then reads allianceId from the context, doing nothing more if the
        /// key is absent. The own alliance gets disabled buttons and a neutral stance. Another
        /// alliance gets enabled buttons and its known relation selected, or only a neutral stance
        /// stored when there is no relation.
        /// </summary>
        public void InitRadioButtons()
        {
            ClearRadioButtons();
            string id = string.Empty;

            if (CurrentContext.TryGetValue("allianceId", out id))
            {
                mAllianceId = id;
                if (mAllianceId == RootView.Inst.AllianceControl.AllianceId)
                {
                    DisableRadioButtons();
                    SetStance(AllianceRelationsController.Stances.NEUTRAL);
                    isOwnAlliance = true;
                }
                else
                {
                    isOwnAlliance = false;
                    EnableRadioButtons();
                    AllianceRelationsController rel = RootView.Inst.AllianceControl.FindAllianceRelation(id);
                    if (rel != null)
                    {
                        SetRadioButton(rel.Stance);
                    }
                    else
                    {
                        SetStance(AllianceRelationsController.Stances.NEUTRAL);
                    }
                }
            }
        }

        /// <summary>
        /// Members without CHANGE_STANCE always get the member layout, whatever enabled says. For
        /// others the flag applies only while the stance is neutral, so a row at war, on alert or
        /// friendly keeps its buttons. AllianceControl is asked to refresh the diplomacy UI in
        /// every case.
        /// </summary>
        public void SetRadioButtonsEnable(bool enabled)
        {
            if (mRank != null && !mRank.HasPermission(AllianceRankController.Permissions.CHANGE_STANCE))
            {
                SetMemberRadioButtons();
            }
            else
            {
                if (mStance == AllianceRelationsController.Stances.NEUTRAL)
                {
                    SetButtonEnabled(enabled);
                }
            }
            RootView.Inst.AllianceControl.UpdateDiplomacyUI();
        }

        /// <summary>
        /// Sets all four stance buttons to the same state. Own-alliance rows are skipped.
        /// </summary>
        private void SetButtonEnabled(bool enabled)
        {
            if (isOwnAlliance)
                return;

            mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.ON_ALERT).SetEnabled(enabled);
            mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.AT_WAR).SetEnabled(enabled);
            mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.NEUTRAL).SetEnabled(enabled);
            mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.FRIENDLY).SetEnabled(enabled);
        }

        /// <summary>
        /// Disables everything, then re-enables only the button for mStance, so that button stays
        /// enabled.
        /// </summary>
        public void SetMemberRadioButtons()
        {
            DisableRadioButtons();
            mRadioButtonList.GetButtonById((int)mStance).SetEnabled(true);
        }
        public void DisableRadioButtons()
        {
            SetButtonEnabled(false);
            ResetDepth();
        }
        public void EnableRadioButtons()
        {
            SetButtonEnabled(true);
            ResetDepth();
        }
        /// <summary>
        /// Selects the button through the list's click handler, stores the stance, then reapplies
        /// the depth. A missing list skips only the selection.
        /// </summary>
        private void SetRadioButton(AllianceRelationsController.Stances ind)
        {
            if (mRadioButtonList != null) mRadioButtonList.OnButtonClicked((int)ind);
            SetStance(ind);
            ResetDepth();
        }

        /// <summary>
        /// Selects neutral in the list without storing a stance.
        /// </summary>
        private void ClearRadioButtons()
        {
            if (mRadioButtonList != null) mRadioButtonList.OnButtonClicked((int)AllianceRelationsController.Stances.NEUTRAL);
        }

        /// <summary>
        /// Refreshes mRank from the user's member entry. It returns true only for a rank with
        /// CHANGE_STANCE. A missing rank or missing permission shows the adipf popup and returns
        /// false. No member entry returns false with no popup.
        /// </summary>
        private bool CheckEditPermissions()
        {
            AllianceMemberController member = RootView.Inst.AllianceControl.FindUserMember();
            if (member != null)
            {
                mRank = member.FindRank();
                if (mRank != null && !mRank.HasPermission(AllianceRankController.Permissions.CHANGE_STANCE))
                {
                    GameEventManager.Inst.AddPopupDialog("adipf", "/dialog.messagebox.adipf", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
                    return false;
                }
                else if (mRank == null)
                {
                    GameEventManager.Inst.AddPopupDialog("adipf", "/dialog.messagebox.adipf", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads objects.&lt;className&gt;.cur and .max from the root context, each defaulting to
        /// 0. For example, cur 3 and max 5 gives true. When neither value is present, 0 &lt; 0 is
        /// false, so the limit counts as reached.
        /// </summary>
        private bool IsBelowClassLimit(string className)
        {
            int amount = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("objects.").Append(className).Append(".cur").ToString(), 0);
            int max = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("objects.").Append(className).Append(".max").ToString(), 0);
            return amount < max;
        }

        /// <summary>
        /// isCoalition only picks the title: the friendly-limit title or the relations-limit title.
        /// Both use a single OK button.
        /// </summary>
        private void ShowAtClassLimitWarning(string message, bool isCoalition)
        {
            GenericPopupDialogController.ButtonSetup[] b = GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue);
            string title = string.Empty;
            if (isCoalition)
            {
                title = "[/s.alliance_diplomacy_friendly_limit_warning_title:U]";
            }
            else
            {
                title = "[/s.alliance_diplomacy_relations_limit_warning_title:U]";
            }
            GameEventManager.Inst.AddErrorPopupDialog("relatlimitwarn", title, message, b, null);
        }

        /// <summary>
        /// Builds ok and cancel buttons. The confirm handlers treat a callback GameObject named ok
        /// as acceptance and anything else as cancel. mPrevStance is saved before the popup opens
        /// so a cancel can restore it.
        /// </summary>
        private void ShowConforPopup(string message, Delegate<GameObject> callback )
        {
            GenericPopupDialogController.ButtonSetup[] b = new GenericPopupDialogController.ButtonSetup[2];

            b[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            b[0].label = "[/s.ok:U]";
            b[0].id = "ok";
            b[0].contextpath = string.Empty;
            b[1].buttonType = GenericPopupDialogController.ButtonType.Red;
            b[1].label = "[/s.contextbutton_cancel:U]";
            b[1].id = "cancel";
            b[1].contextpath = string.Empty;
            mPrevStance = mStance;
            GameEventManager.Inst.AddPopupDialog("relatconfirm", "[/s.alliance_confirm_title]", message, b, Call<GameObject>.Make(callback), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
        }

        /// <summary>
        /// Clicking the stance already held opens no popup; the neutral button is forced back to
        /// selected.
        /// </summary>
        public void OnNeutralButtonClick()
        {
            if (mStance != AllianceRelationsController.Stances.NEUTRAL)
            {
                ShowConforPopup("[/s.alliance_diplomacy_message_neutral]", OnNeutralConfirmAction);
            }
            else
            {
                // make sure nothing changes, reclick to show your choice
                mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.NEUTRAL).Button.Selected = true;
                return;
            }
        }

        /// <summary>
        /// On ok, the event fires only if the permission check passes. On cancel, the earlier
        /// stance is reselected and the neutral button deselected.
        /// </summary>
        private void OnNeutralConfirmAction(GameObject g)
        {
            if (g.name == "ok")
            {
                if (CheckEditPermissions())
                {
                    if (OnNeutral != null) OnNeutral(this);
                }
            }
            else
            {
                SetRadioButton(mPrevStance);
                mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.NEUTRAL).Button.Selected = false;
            }
        }

        /// <summary>
        /// A switch from ON_ALERT to war is allowed even at the relation limit. From any other
        /// stance it needs objects.AllianceRelations.cur below max. For example, cur 10, max 10 and
        /// stance NEUTRAL shows the warning, reselects neutral and deselects war.
        /// </summary>
        public void OnWarButtonClick()
        {
            if (mStance != AllianceRelationsController.Stances.AT_WAR)
            {
                if (IsBelowClassLimit("AllianceRelations") || mStance == AllianceRelationsController.Stances.ON_ALERT )
                {
                    ShowConforPopup("[/s.alliance_diplomacy_message_war]", OnWarConfirmAction);
                }
                else
                {
                    ShowAtClassLimitWarning("[/s.alliance_diplomacy_relations_limit_warning_text]", false);
                    SetRadioButton(mStance);
                    mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.AT_WAR).Button.Selected = false;
                }
            }
            else
            {
                // make sure nothing changes, reclick to show your choice
                mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.AT_WAR).Button.Selected = true;
                return;
            }
        }

        /// <summary>
        /// On ok, the event fires only if the permission check passes. On cancel, the earlier
        /// stance is reselected and the war button deselected.
        /// </summary>
        private void OnWarConfirmAction(GameObject g)
        {
            if (g.name == "ok")
            {
                if (CheckEditPermissions())
                {
                    if (OnWar != null) OnWar(this);

                }
            }
            else
            {
                SetRadioButton(mPrevStance);
                mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.AT_WAR).Button.Selected = false;
            }
        }

        /// <summary>
        /// Mirrors the war handler: a switch from AT_WAR skips the AllianceRelations limit, and any
        /// other stance must be below it.
        /// </summary>
        public void OnAlertButtonClick()
        {
            if (mStance != AllianceRelationsController.Stances.ON_ALERT)
            {
                if (IsBelowClassLimit("AllianceRelations") || mStance == AllianceRelationsController.Stances.AT_WAR)
                {
                    ShowConforPopup("[/s.alliance_diplomacy_message_alert]", OnAlertConfirmAction);
                }                
                else
                {
                    ShowAtClassLimitWarning("[/s.alliance_diplomacy_relations_limit_warning_text]", false);
                    SetRadioButton(mStance);
                    mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.ON_ALERT).Button.Selected = false;
                }
            }
            else
            {
                // make sure nothing changes, reclick to show your choice
                mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.ON_ALERT).Button.Selected = true;
                return;
            }
        }

        /// <summary>
        /// On ok, the event fires only if the permission check passes. On cancel, the earlier
        /// stance is reselected and the alert button deselected.
        /// </summary>
        private void OnAlertConfirmAction(GameObject g)
        {
            if (g.name == "ok")
            {
                if (CheckEditPermissions())
                {
                    if (OnAlert != null) OnAlert(this);
                }
            }
            else
            {
                SetRadioButton(mPrevStance);
                mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.ON_ALERT).Button.Selected = false;
            }
        }

        public void OnInfoButtonClick()
        {
            if (OnInfo != null) OnInfo(this);
        }

        /// <summary>
        /// Friendly uses the AllianceFriends limit with no exemption. At the limit, the current
        /// stance's button is reselected directly, without SetRadioButton, so mStance and the depth
        /// are left as they are.
        /// </summary>
        public void OnFriendlyButtonClick()
        {
            if (mStance != AllianceRelationsController.Stances.FRIENDLY)
            {
                if (IsBelowClassLimit("AllianceFriends"))
                {
                    ShowConforPopup("[/s.alliance_diplomacy_message_friendly]", OnFriendlyConfirmAction);
                }
                else
                {
                    ShowAtClassLimitWarning("[/s.alliance_diplomacy_friendly_limit_warning_text]", true);
                    // reset the radio button
                    mRadioButtonList.GetButtonById((int)mStance).Button.Selected = true;
                    mRadioButtonList.GetButtonById((int)AllianceRelationsController.Stances.FRIENDLY).Button.Selected = false;
                }
            }
            else
            {
                // Reselection goes through m_FriendlyButton rather than a list lookup, and is
                // skipped when that button is unassigned.
                if (m_FriendlyButton != null) m_FriendlyButton.GetComponent<RadioButton>().Button.Selected = true;
            }
        }

        /// <summary>
        /// On cancel, the saved stance is restored and the friendly button deselected when it is
        /// assigned.
        /// </summary>
        private void OnFriendlyConfirmAction(GameObject g)
        {
            if (g.name == "ok")
            {
                if (CheckEditPermissions())
                {
                    if (OnFriendly != null) OnFriendly(this);
                }
            }
            else
            {
                SetRadioButton(mPrevStance);
                if (m_FriendlyButton != null) m_FriendlyButton.GetComponent<RadioButton>().Button.Selected = false;
            }
        }
    }
}
