/*
 * A dialog that shows one alliance's details and lets the player join it, accept an invite to it,
 * or open the diplomacy dialog. Init shows a loading state, writes default values into the
 * dialog's data context and sends a request for alliance info. The matching AllianceControl event
 * then reveals the info or the invalid-alliance container. Every handler checks the event's
 * alliance id against mAllianceId, so responses for other alliances are ignored. Handlers for
 * alliance and invite events are subscribed in Awake and Init and removed in the destroy hook.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Comms.Messages;
using Game.UIControllers.Common;
using Game.Controllers;
using Game.Entity;
using Game.Controllers.Base;
using Game.Controllers.Alliance;

namespace Game.UIControllers.AllianceInfoDialog
{
    /// <summary>
    /// The dialog's data lives in the Context found at this component's FullContextPath, with
    /// alliance fields under the "info" child and the invited and requested flags set as 0 or 1.
    /// </summary>
    [RequireComponent(typeof(ContextPathComponent))]
    public class AllianceInfoDialogController : DialogController
    {
        [SerializeField]
        private UnityEngine.GameObject mInfoContainer;

        [SerializeField]
        private UnityEngine.GameObject mInvalidAllianceContainer;

        [SerializeField]
        private UnityEngine.GameObject mLoading;

        [SerializeField]
        private UnityEngine.GameObject mDisabledJoinButton;

        [SerializeField]
        private SimpleButton mJoinButton;

        [SerializeField]
        private SimpleButton mCloseButton;

        [SerializeField]
        private SimpleButton mDiplomacyButton;

        static readonly string ALLIANCE_INFO_CONTEXT = "info";
        static readonly string ALLIANCE_INVITED_CONTEXT = "invited";
        static readonly string ALLIANCE_REQUESTED_CONTEXT = "requested";

        /// <summary>
        /// "0" means no alliance has been set; with that id Join only closes the dialog, and events
        /// for other alliances never match it.
        /// </summary>
        string mAllianceId = "0";
        /// <summary>
        /// Null when the player has no pending invite from this alliance; Join accepts the invite
        /// when one is set, ahead of the public and private paths.
        /// </summary>
        string mInviteId;
        /// <summary>
        /// Chooses between a direct join and an invite request in Join; set from the basic info or
        /// from the full-info response.
        /// </summary>
        bool mAlliancePublic;
        Call<string> mOnInviteAccepted;

        protected override void Awake()
        {
            base.Awake();
			BaseAllianceInviteController.OnNewAllianceInvite -= this.OnNewAllianceInvite; // safety for multiple event hooks 
			BaseAllianceInviteController.OnNewAllianceInvite += this.OnNewAllianceInvite;
        }

        /// <summary>
        /// Called for every new invite from any alliance; it acts only when the invite belongs to
        /// the shown alliance. Once an invite exists the requested flag is cleared, so the UI shows
        /// the invite rather than a pending request.
        /// </summary>
        void OnNewAllianceInvite(BaseAllianceInviteController invite)
        {
            if (invite.AllianceId == this.mAllianceId)
            {
                this.mInviteId = invite.Id;
                ContextPathComponent component = base.GetComponent<ContextPathComponent>();
                Context context = Context.Root.Get(component.FullContextPath);
                context[ALLIANCE_INVITED_CONTEXT] = (this.mInviteId != null ? 1 : 0);
                if(this.mInviteId != null)
                    context[ALLIANCE_REQUESTED_CONTEXT] = 0;
            }
        }

        /// <summary>
        /// Removes all three AllianceControl handlers even though each Init adds only some of them;
        /// removing a handler that was never added has no effect on a C# event.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
			if (Singleton<RootView>.Inst.AllianceControl != null)
			{
				Singleton<RootView>.Inst.AllianceControl.OnFullAllianceInfo -= this.OnFullAllianceInfo;
				Singleton<RootView>.Inst.AllianceControl.OnAllianceDoesNotExist -= this.OnAllianceDoesNotExist;
				Singleton<RootView>.Inst.AllianceControl.OnExtraAllianceInfo -= this.OnExtraAllianceInfo;
			}
			BaseAllianceInviteController.OnNewAllianceInvite -= this.OnNewAllianceInvite;
        }

        private void SetJoinButtonEnabled(bool enabled)
        {
            if (mDisabledJoinButton != null)
                mDisabledJoinButton.SetActive(!enabled);

            if (mJoinButton != null)
                mJoinButton.gameObject.SetActive(enabled);
        }

        /// <summary>
        /// Puts the dialog in its loading state until an info response or a does-not-exist response
        /// arrives.
        /// </summary>
        private void InitObjectsActive(bool hideDiplomacyButton)
        {
            mInfoContainer.SetActive(false);
            mInvalidAllianceContainer.SetActive(false);
            mLoading.SetActive(true);
            SetJoinButtonEnabled(false);
            mCloseButton.gameObject.SetActive(true);

            // The feature flag defaults to 1 when absent, so the diplomacy button is kept unless
            // the flag is 0 or the caller asks to hide it. The button is destroyed, not just
            // hidden, and the field is cleared.
            int allianceDiplomacy = Context.Root.GetValueOrElse("instances.base.GameFeatures.alliance_diplomacy", 1);
			if (allianceDiplomacy == 0 || hideDiplomacyButton)
			{
				Destroy(mDiplomacyButton.gameObject);
				mDiplomacyButton = null;
			}
        }


		/// <summary>
		/// Scans the base's existing invite controllers and returns the id of the first one from
		/// the given alliance, or null when there is none.
		/// </summary>
		string FindAllianceInvite(string allianceId)
		{
			foreach(var inviteController in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BaseAllianceInviteController>())
			{
				if(inviteController.AllianceId == allianceId)
				{
					return inviteController.Id;
				}
			}

			return null;
		}

        /// <summary>
        /// Entry point used when only the alliance id is known; it requests full info from the
        /// alliance manager. Context values are written and rebound before the objects are
        /// activated. mAllianceId must be set before WriteStanceInfo, which reads it, and before
        /// the handlers are hooked up, because they filter on it.
        /// </summary>
        public void Init(string allianceId, Call<string> onInviteAccepted, bool hideDiplomacyButton)
        {
            mOnInviteAccepted = onInviteAccepted;
			mInviteId = FindAllianceInvite(allianceId);

            ContextPathComponent component = base.GetComponent<ContextPathComponent>();
            Context context = Context.Root.Get(component.FullContextPath);
            Context infoContext = context.Get(ALLIANCE_INFO_CONTEXT);
            AllianceInfoFull.WriteDefaultsToContext(infoContext);
            context[ALLIANCE_INVITED_CONTEXT] = (this.mInviteId != null ? 1 : 0);
            // Marks an invite request the player has already sent, so a private alliance doesn't
            // show a second request option.
            context[ALLIANCE_REQUESTED_CONTEXT] = Singleton<RootView>.Inst.AllianceControl.HasUserRequestedInvite(allianceId) ? 1 : 0;
            infoContext["allianceId"] = allianceId;

            // rebind the new context values
            component.ForceFullRebind();

            InitObjectsActive(hideDiplomacyButton);

            mAllianceId = allianceId;

            WriteStanceInfo(infoContext);

            Singleton<RootView>.Inst.AllianceControl.OnFullAllianceInfo += this.OnFullAllianceInfo;
            Singleton<RootView>.Inst.AllianceControl.OnAllianceDoesNotExist += this.OnAllianceDoesNotExist;
            Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerGetFull(Singleton<Config>.Inst.USER_ID, allianceId));
        }

        /// <summary>
        /// Entry point used when basic info is already at hand. Extra-info defaults are written
        /// first and the basic info on top, so the known fields show at once while the rest is
        /// requested. Only the extra-info event is subscribed here.
        /// </summary>
        public void Init(string allianceId, Call<string> onInviteAccepted, AllianceInfoBasic info, bool hideDiplomacyButton)
        {
            mOnInviteAccepted = onInviteAccepted;
			mInviteId = FindAllianceInvite(allianceId);

            mAlliancePublic = info.mPublic;

            ContextPathComponent component = base.GetComponent<ContextPathComponent>();
            Context context = Context.Root.Get(component.FullContextPath);
            Context infoContext = context.Get(ALLIANCE_INFO_CONTEXT);
            AllianceInfoExtra.WriteDefaultsToContext(infoContext);
            info.WriteToContext(infoContext);

            context[ALLIANCE_INVITED_CONTEXT] = (this.mInviteId != null ? 1 : 0);
            context[ALLIANCE_REQUESTED_CONTEXT] = Singleton<RootView>.Inst.AllianceControl.HasUserRequestedInvite(allianceId) ? 1 : 0;
            infoContext["allianceId"] = allianceId;

            // rebind the new context values
            component.ForceFullRebind();

            InitObjectsActive(hideDiplomacyButton);

            mAllianceId = allianceId;

            WriteStanceInfo(infoContext);

            Singleton<RootView>.Inst.AllianceControl.OnExtraAllianceInfo += this.OnExtraAllianceInfo;
            Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerGetExtra(Singleton<Config>.Inst.USER_ID, mAllianceId));
        }

        /// <summary>
        /// The stance text has three cases: a known relation uses that relation's own string; no
        /// relation and another alliance gives neutral; no relation and the player's own alliance
        /// gives allied.
        /// </summary>
        private void WriteStanceInfo(Context infoContext)
        {
            AllianceRelationsController relationship = Singleton<RootView>.Inst.AllianceControl.FindAllianceRelation(mAllianceId);
            if(relationship != null)
            {
                infoContext["stance"] = relationship.GetRelationString();
            }
            else if(mAllianceId != Singleton<RootView>.Inst.AllianceControl.AllianceId)
            {
                infoContext["stance"] = Context.Scratch.Process("[/s.alliance_dialog_neutral]"); // neutral
            }
            else
            {
                infoContext["stance"] = Context.Scratch.Process("[/s.alliance_dialog_allied]"); // allied
            }
        }


        /// <summary>
        /// Swaps the loading indicator for the invalid-alliance container and keeps joining
        /// disabled.
        /// </summary>
        void OnAllianceDoesNotExist(string allianceId)
        {
            if (mAllianceId == allianceId)
            {
                mInfoContainer.SetActive(false);
                mInvalidAllianceContainer.SetActive(true);
                mLoading.SetActive(false);
                SetJoinButtonEnabled(false);
            }
        }

        /// <summary>
        /// Full info also carries the public flag, so it updates mAlliancePublic before Join can
        /// use it.
        /// </summary>
        void OnFullAllianceInfo(string allianceId, AllianceInfoFull info)
        {
            if (mAllianceId == allianceId)
            {
                mAlliancePublic = info.mBasic.mPublic;

                mInfoContainer.SetActive(true);
                mInvalidAllianceContainer.SetActive(false);
                mLoading.SetActive(false);
                // Joining is offered only while the player is not in any alliance.
                SetJoinButtonEnabled(!Singleton<RootView>.Inst.AllianceControl.IsInAlliance);

                ContextPathComponent component = base.GetComponent<ContextPathComponent>();
                Context context = Context.Root.Get(component.FullContextPath);
                Context infoContext = context.Get(ALLIANCE_INFO_CONTEXT);
                info.WriteToContext(infoContext);
            }
        }

        /// <summary>
        /// Same reveal as the full-info handler, but the public flag is left as the basic info set
        /// it in Init.
        /// </summary>
        void OnExtraAllianceInfo(string allianceId, AllianceInfoExtra info)
        {
            if (mAllianceId == allianceId)
            {
                mInfoContainer.SetActive(true);
                mInvalidAllianceContainer.SetActive(false);
                mLoading.SetActive(false);
                SetJoinButtonEnabled(!Singleton<RootView>.Inst.AllianceControl.IsInAlliance);

                ContextPathComponent component = base.GetComponent<ContextPathComponent>();
                Context context = Context.Root.Get(component.FullContextPath);
                Context infoContext = context.Get(ALLIANCE_INFO_CONTEXT);
                info.WriteToContext(infoContext);
            }
        }

        /// <summary>
        /// Accepting an invite takes precedence. Otherwise a public alliance is joined directly,
        /// and a private one gets an invite request, which is marked in the context and recorded
        /// with AllianceControl before the message is sent. The dialog closes in every case.
        /// </summary>
        public void Join()
        {
            if (this.mInviteId != null)
            {
                Singleton<RootView>.Inst.BaseComms.AcceptAllianceInvite(this.mInviteId);
                if (this.mOnInviteAccepted != null)
                    this.mOnInviteAccepted.Process(this.mInviteId);
            }
            else if (this.mAllianceId != "0")
            {
                if (this.mAlliancePublic)
                {
                    Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseJoin(mAllianceId));
                }
                else
                {
                    Context context = Context.Root.Get(GetComponent<ContextPathComponent>().FullContextPath);
                    context[ALLIANCE_REQUESTED_CONTEXT] = 1;
                    Singleton<RootView>.Inst.AllianceControl.OnRequestedInvite(mAllianceId);
                    Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseRequestInvite(mAllianceId));
                }
            }

            Close();
        }

        /// <summary>
        /// Closes dialogs tagged "Alliance", opens the alliance dialog on its diplomacy view, and
        /// copies this alliance's name into the search-name field of the current-alliance context
        /// when both the context and the name exist. This dialog then closes itself.
        /// </summary>
        public void OnDiplomacyClick()
        {
			Singleton<UIManager>.Inst.CloseDialogWithTag("Alliance");
            Singleton<GameEventManager>.Inst.SpawnAllianceDialog("diplomacy");
            Context globalContext = Context.Root.Get(Config.ALLIANCE_BASE_CURRENT);
            if (globalContext != null)
            {
                Context infoContext = Context.Root.Get(GetComponent<ContextPathComponent>().FullContextPath).Get(ALLIANCE_INFO_CONTEXT);
                string allianceName = string.Empty;
                if (infoContext.TryGetValue("name", out allianceName))
                    globalContext[Config.ALLIANCE_SEARCH_NAME] = allianceName;
            }

            Close();
        }
    }
}
