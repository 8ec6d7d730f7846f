/*
 * Drives a player info popup by writing player details and 0/1 flags into the shared
 * "/dialog.infoPopup" context that the view reads, then changing ignore, whitelist, foe and
 * friendship state from its button handlers. Init must run first. It shows the loading section and
 * records the current ignore, whitelist and foe state. It then fills the details either from an
 * asynchronous player-info query or from an existing alliance-row context, and either path ends by
 * showing the info section. Friendship events reach onFriendshipChanged through subscriptions that
 * Init adds and OnTaldevexDestroy removes, while the conversation-added event is subscribed only
 * while a first message is pending.
 */
using System;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Meta;
using Game.Utils;
using Game.Controllers.Base;
using Game.Controllers.Social;
using Game.Controllers.Messaging;
using Game.UIControllers.MessagingDialog;
using Game.Entity;


namespace Game.UIControllers.PlayerInfo
{
    /// <summary>
    /// State lives partly in fields and partly in the context, and handlers read back context
    /// values written earlier, such as "playerId", "playerName" and "allianceId", so the fill order
    /// in Init matters.
    /// </summary>
    public class PlayerInfoController : DialogController {

        /// <summary>
        /// Set only by Init. Most handlers return early when it is empty, and query responses
        /// carrying a different id are dropped by comparing against it.
        /// </summary>
        private string mPlayerId;
        /// <summary>
        /// Null when the popup is opened without a map object, which writes "fromMeta" as 0.
        /// OnBookmarkClick resolves the bookmarked entity from it.
        /// </summary>
        private MetaObjectController mTargetController;

        /// <summary>
        /// Every flag and detail the view binds to is written here, as an int for flags and mostly
        /// strings for details.
        /// </summary>
        private Context mPlayerInfoContext;
        /// <summary>
        /// The existing private conversation with this player, or null. OnConvoButton uses it to
        /// choose between sending a first message and opening the messaging dialog.
        /// </summary>
        private PrivateConversation mConvo;
        private FriendsController mFriendsController;
        /// <summary>
        /// The friendship being tracked. onFriendshipChanged matches incoming events against its Id
        /// and sets it to null once an event reports it deleted.
        /// </summary>
        private SocialFriendship mFriendship;

        /// <summary>
        /// mLoadingSection and mInfoSection are assigned in the editor, and SetRequesting keeps
        /// exactly one of them active.
        /// </summary>
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject mLoadingSection;
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject mInfoSection;

        private const string DEFAULT_MESSAGE = "[/s.private_msg_sendmsg]";
        private const string DEFAULT_BLOCKED_MESSAGE = "[/s.private_msg_info_ignored]";

        /// <summary>
        /// When false, SetFeedback clears every feedback flag but sets none. SetFriendship lowers
        /// it while replaying the initial friendship, so opening the popup shows no message.
        /// </summary>
        private bool mEnableActionFeetback = true;

        public string PlayerId {
            get { return this.mPlayerId; }
        }

        /// <summary>
        /// Context flags are set before the detail fill so they are already valid while the loading
        /// section is shown. SetConvo and SetFriendship come after the context is fetched because
        /// both write into it.
        /// </summary>
        public void Init(string playerId, MetaObjectController targetController, string reqContextPath)
        {
            SetRequesting(true);

            this.mPlayerId = playerId;

            mFriendsController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<FriendsController>();

            mPlayerInfoContext = Context.Root.Get("/dialog.infoPopup");

            mTargetController = targetController;

            // Convert.ToInt32 of a bool yields 1 or 0, the form every flag toggle in this class
            // relies on when it casts the value back to int.
            mPlayerInfoContext["fromMeta"] = Convert.ToInt32(targetController != null);
            mPlayerInfoContext["ignored"] = Convert.ToInt32(Singleton<RootView>.Inst.ChatController.IsPlayerIgnored(playerId));
            mPlayerInfoContext["whitelisted"] = Convert.ToInt32(mFriendsController.IsWhitelisted(mPlayerId));
            mPlayerInfoContext["foelisted"] = Convert.ToInt32(mFriendsController.IsFoelisted(mPlayerId));

            // The context persists outside this popup, so feedback left over from an earlier
            // opening is reset here.
            ClearFeedback();

            // With no path, details arrive later through the query callback with playerId bound as
            // the second argument. With a path, they are copied at once, and that copy also
            // switches to the info section.
            if (string.IsNullOrEmpty(reqContextPath))
                Singleton<RootView>.Inst.PlayerInfoManager.RequestInfo(playerId, Call<PlayerInfoQueryResponse>.Make<string>(SetPlayerInfoDataFromQuery, playerId));
            else
                SetInfoContextFromAllianceRow(reqContextPath);

            // SetFriendship replays the friendship through onFriendshipChanged with feedback
            // disabled, so the "friendship" and "friend" flags start correct without showing a
            // message.
            SetConvo(Singleton<RootView>.Inst.PrivateMessaging.FindConversationById(PrivateConversation.MakeId(mPlayerId)));
            SetFriendship(Singleton<RootView>.Inst.SocialFriendsController.FindFriendshipById(SocialFriendship.MakeId(mPlayerId)));

            // These subscriptions are removed in OnTaldevexDestroy. Keep the two in step, or a
            // destroyed dialog keeps receiving friendship events.
            Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipAdded += onFriendshipChanged;
            Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipChanged += onFriendshipChanged;

            // Guarantees "name" is never null before details arrive, since
            // OnRelocateFriendshipClick and the view read it.
            if (mPlayerInfoContext.GetValueOrElse("name", default(string)) == null)
                mPlayerInfoContext["name"] = string.Empty;

        }
        
        /// <summary>
        /// Each member maps to exactly one context flag in SetFeedback. "feed_player_list_full" is
        /// cleared by ClearFeedback but has no member here.
        /// </summary>
        public enum FEEDBACK
        {
            Friend_added,
            Friend_accepted,
            Friend_removed,
            Friend_full,
            Enemy_added,
            Enemy_removed,
            Whitelist_added,
            Request_canceled,
            Request_failed
        }

        /// <summary>
        /// Resets "feedbackRequired" and all per-action flags to 0, so after SetFeedback at most
        /// one action flag is 1.
        /// </summary>
        private void ClearFeedback()
        {
            mPlayerInfoContext["feedbackRequired"] = 0;
            mPlayerInfoContext["friend_added"] = 0;
            mPlayerInfoContext["friend_removed"] = 0;
            mPlayerInfoContext["friend_accepted"] = 0;
            mPlayerInfoContext["feed_player_list_full"] = 0;
            mPlayerInfoContext["friend_full"] = 0;
            mPlayerInfoContext["enemy_added"] = 0;
            mPlayerInfoContext["enemy_removed"] = 0;
            mPlayerInfoContext["whitelist_added"] = 0;
            mPlayerInfoContext["request_canceled"] = 0;
            mPlayerInfoContext["request_failed"] = 0;
        }

        /// <summary>
        /// Clears first, then raises "feedbackRequired" and one flag. For example, Friend_added
        /// sets feedbackRequired=1 and friend_added=1, with every other flag left at 0. For an
        /// ignored player, or while feedback is disabled, everything stays 0.
        /// </summary>
        private void SetFeedback(FEEDBACK f)
        {
            ClearFeedback();

            if ( Singleton<RootView>.Inst.ChatController.IsPlayerIgnored(mPlayerId) || !mEnableActionFeetback)
                return;

            mPlayerInfoContext["feedbackRequired"] = 1;

            switch (f)
            {
                case FEEDBACK.Enemy_added:
                    mPlayerInfoContext["enemy_added"] = 1;
                    break;
                case FEEDBACK.Enemy_removed:
                    mPlayerInfoContext["enemy_removed"] = 1;
                    break;
                case FEEDBACK.Friend_added:
                    mPlayerInfoContext["friend_added"] = 1;
                    break;
                case FEEDBACK.Friend_removed:
                    mPlayerInfoContext["friend_removed"] = 1;
                    break;
                case FEEDBACK.Friend_accepted:
                    mPlayerInfoContext["friend_accepted"] = 1;
                    break;
                case FEEDBACK.Friend_full:
                    mPlayerInfoContext["friend_full"] = 1;
                    break;
                case FEEDBACK.Whitelist_added:
                    mPlayerInfoContext["whitelist_added"] = 1;
                    break;
                case FEEDBACK.Request_canceled:
                    mPlayerInfoContext["request_canceled"] = 1;
                    break;
                case FEEDBACK.Request_failed:
                    mPlayerInfoContext["request_failed"] = 1;
                    break;
            }
        }

        /// <summary>
        /// "convo" is 1 when a conversation exists and 0 for null, which DoIgnorePlayer passes to
        /// hide it.
        /// </summary>
        private void SetConvo(PrivateConversation conv)
        {
            mConvo = conv;
            if (mConvo != null) {
                mPlayerInfoContext["convo"] = 1;
            }
            else {
                mPlayerInfoContext["convo"] = 0;
            }
        }

        private void SetFriendship(SocialFriendship frnd)
        {
            this.mFriendship = frnd;

            mEnableActionFeetback = false;
            onFriendshipChanged(frnd);
            mEnableActionFeetback = true;
        }

        /// <summary>
        /// Removes the friendship handlers that Init added and any pending conversation-added
        /// handler. Each is skipped when its RootView member is null.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (Singleton<RootView>.Inst.PrivateMessaging != null)
                Singleton<RootView>.Inst.PrivateMessaging.OnNewConversationAdded -= this.OpenPrivateConversationDialog;
            if (Singleton<RootView>.Inst.SocialFriendsController != null) {
                Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipAdded -= this.onFriendshipChanged;
                Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipChanged -= this.onFriendshipChanged;
            }

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// The two sections are always toggled together, so the loading and info views are never
        /// shown at once.
        /// </summary>
        private void SetRequesting(bool requesting)
        {
            mLoadingSection.SetActive(requesting);
            mInfoSection.SetActive(!requesting);
        }

        /// <summary>
        /// The id check drops a late response meant for a different player, for example when the
        /// popup was re-initialised before the first query returned.
        /// </summary>
        public void SetPlayerInfoDataFromQuery(PlayerInfoQueryResponse data, string playerId)
        {
            if (playerId != this.mPlayerId)
                return;

            mPlayerInfoContext["playerId"]      = playerId;
            mPlayerInfoContext["allianceId"]    = data.allianceId;
            mPlayerInfoContext["allianceTag"]   = data.allianceTag;
            mPlayerInfoContext["allianceName"]  = data.allianceName;
            mPlayerInfoContext["playerName"]    = data.playerName;
            
            // Without a VIP rank, the default rank path is shown and "playerVIPRank" becomes an
            // empty string, which OnFriendshipClick later forwards as is.
            if (!string.IsNullOrEmpty(data.playerVIPRank))
            {
                string pathVIP = VIPIncentivesController.GetVIPLevelPath(data.playerVIPRank, true);
                mPlayerInfoContext["playerVIP"] = pathVIP;
                mPlayerInfoContext["playerVIPRank"] = data.playerVIPRank;
            }
            else
            {
                mPlayerInfoContext["playerVIP"] = VIPIncentivesController.DEFAULT_VIP_RANK;
                mPlayerInfoContext["playerVIPRank"] = string.Empty;
            }

            mPlayerInfoContext["playerLevel"] = data.playerLevel;
            mPlayerInfoContext["playerRatingScore"] = data.playerRatingScore;
            // The display keys hold absolute values while "origMetaId" keeps the signed one. For
            // example, a metaId of -1234 gives "metaId" = 1234 and "origMetaId" = -1234, and
            // "sector" is the absolute value of the sector map for -1234.
            mPlayerInfoContext["sector"]        = Math.Abs(MetaUtils.GetSectorMap(data.metaId));
            mPlayerInfoContext["metaId"]        = Math.Abs(data.metaId);
            mPlayerInfoContext["origMetaId"] = data.metaId;
            // "name" mirrors "playerName" so readers of either key see the queried name.
            mPlayerInfoContext["name"] = mPlayerInfoContext["playerName"];
            SetRequesting(false);
        }

        /// <summary>
        /// The base alliance is copied first and the row second, so row values overwrite only the
        /// player-specific keys.
        /// </summary>
        private void SetInfoContextFromAllianceRow(string reqContextPath)
        {
            Context baseAlliance = Context.Root.Exists("instances.base.BaseAlliance") as Context;
            Context playerAlliance = Context.Root.Exists(reqContextPath) as Context;
            SetInfoContextFromBaseAllianceContext(baseAlliance);
            SetInfoContextFromPlayerAllianceContext(playerAlliance);
        }

        /// <summary>
        /// Only non-empty values overwrite existing keys. "allianceId" and "allianceTag" are both
        /// written only when the tag is non-empty.
        /// </summary>
        private void SetInfoContextFromBaseAllianceContext(Context c)
        {
            string allianceId = c.GetValueOrElse("Id", string.Empty);
            string allianceTag = c.GetValueOrElse("current.info.tag", string.Empty);
            string allianceName = c.GetValueOrElse("current.info.name", string.Empty);

            if (!string.IsNullOrEmpty(allianceTag))
                mPlayerInfoContext["allianceId"] = allianceId;
            if (!string.IsNullOrEmpty(allianceTag))
                mPlayerInfoContext["allianceTag"] = allianceTag;
            if (!string.IsNullOrEmpty(allianceName))
                mPlayerInfoContext["allianceName"] = allianceName;
        }

        /// <summary>
        /// Copies one alliance-row context. Missing strings leave earlier values alone, but
        /// "playerLevel" is always written and becomes -1 when the row has no level.
        /// </summary>
        private void SetInfoContextFromPlayerAllianceContext(Context c)
        {
            string playerName = c.GetValueOrElse("name", string.Empty);
            if (!string.IsNullOrEmpty(playerName))
            {
                mPlayerInfoContext["playerName"] = playerName;
                mPlayerInfoContext["name"] = playerName;
            }

            string playerId = c.GetValueOrElse("playerId", string.Empty);
            if (!string.IsNullOrEmpty(playerId))
                mPlayerInfoContext["playerId"] = playerId;

            mPlayerInfoContext["playerLevel"] = c.GetValueOrElse("level", -1);

            int metaId = c.GetValueOrElse("location", -1);
            // Only locations of 100 or more count as map positions. For example, 57 leaves
            // "metaId" and "sector" untouched, while 250 writes both.
            if (metaId >= 100)
            {
                mPlayerInfoContext["metaId"] = metaId;
                mPlayerInfoContext["sector"] = MetaUtils.GetSectorMap(metaId);
            }

            int rank = c.GetValueOrElse("medals", -1);
            // A medal count of 0 is still written, and only the -1 fallback for a missing value is
            // skipped.
            if (rank >= 0)
                mPlayerInfoContext["playerRatingScore"] = rank;

            string playerVIPRank = c.GetValueOrElse("vip", string.Empty);
            if (!string.IsNullOrEmpty(playerVIPRank))
            {
                mPlayerInfoContext["playerVIP"] = VIPIncentivesController.GetVIPLevelPath(playerVIPRank, true);
                mPlayerInfoContext["playerVIPRank"] = playerVIPRank;
            }

            // Ends the loading state synchronously, because this path needs no query.
            SetRequesting(false);
        }

        /// <summary>
        /// The popup closes before bookmarking. The target is the entity that the current MetaView
        /// maps from mTargetController.
        /// </summary>
        public void OnBookmarkClick()
        {
            if (string.IsNullOrEmpty(mPlayerId))
                return;

            Close();

            MetaView metaView = (MetaView)Singleton<RootView>.Inst.CurrentView;
            metaView.BookmarkObject(metaView.GetEntityFromController(mTargetController));
        }

        /// <summary>
        /// Asks the server to locate the player's base and then closes every open dialog, not only
        /// this one.
        /// </summary>
        public void OnLocateClick()
        {
            if (string.IsNullOrEmpty(mPlayerId))
                return;

            Singleton<RootView>.Inst.BaseComms.LocatePlayerBaseById(mPlayerId);
            CloseAll();
        }

        /// <summary>
        /// Ignoring needs confirmation through a two-button popup whose callback is DoIgnorePlayer.
        /// Un-ignoring happens immediately, flips the "ignored" flag and clears any feedback.
        /// </summary>
        public void OnIgnoreClick()
        {
            if (string.IsNullOrEmpty(mPlayerId))
                return;

            if (!Singleton<RootView>.Inst.ChatController.IsPlayerIgnored(mPlayerId))
            {
                GenericPopupDialogController.ButtonSetup[] buttSetup = new GenericPopupDialogController.ButtonSetup[]
                {
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        label = "[/s.ok:U]",
                        id = "ok",
                        contextpath = string.Empty,
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.Red,
                        label = "[/s.contextbutton_cancel:U]",
                        id = "cancel",
                        contextpath = string.Empty,
                    }
                };

                Singleton<GameEventManager>.Inst.AddPopupDialog("deleteconvconfm",
                                                                "[/s.dialog_nesmiss_title]",
                                                                "[/s.dialog_block_user]",
                                                                buttSetup,
                                                                Call<UnityEngine.GameObject>.Make(DoIgnorePlayer),
                                                                true);
            }
            else
            {

                Singleton<RootView>.Inst.ChatController.ForceIgnoreUserById(this.mPlayerId, false);
                this.UpdateIgnoreContext();
                ClearFeedback();

            }
        }

        /// <summary>
        /// The callback receives the pressed button object, and only the one named "ok" proceeds.
        /// Ignoring also removes a foe-list entry, flipping "foelisted" only if the removal
        /// succeeded, and hides the conversation flag.
        /// </summary>
        private void DoIgnorePlayer(UnityEngine.GameObject g)
        {
            if (g.name == "ok")
            {
                ChatUIController chatUIController = Singleton<RootView>.Inst.ChatController;
                chatUIController.ForceIgnoreUserById(mPlayerId, true);

                if (mFriendsController.IsFoelisted(mPlayerId))
                    updateFoeListed(mFriendsController.RemoveFromFoelist(mPlayerId));
              
                this.UpdateIgnoreContext();
                this.SetConvo(null);
                ClearFeedback();
            }
        }

        /// <summary>
        /// Flips the stored flag (0→1, 1→0) without re-reading the chat controller, so it stays
        /// accurate only when each call follows exactly one real change.
        /// </summary>
        private void UpdateIgnoreContext()
        {
            int context = ((int)mPlayerInfoContext["ignored"] + 1) % 2;
            mPlayerInfoContext["ignored"] = context;
        }

        /// <summary>
        /// With no conversation, a first message is sent and the popup waits for
        /// OnNewConversationAdded. Removing the handler before adding it keeps repeated clicks from
        /// subscribing twice. With a conversation, the dialog opens directly.
        /// </summary>
        public void OnConvoButton()
        {
            if (mConvo == null)
            {
                Singleton<RootView>.Inst.PrivateMessaging.SendMessage(mPlayerInfoContext["playerId"].ToString(),
                    mPlayerInfoContext["playerName"].ToString(),
                    mPlayerInfoContext["allianceId"].ToString(),
                    mPlayerInfoContext["allianceTag"].ToString(), "test first convo", "_1");

                if (Singleton<RootView>.Inst.PrivateMessaging != null)
                {
                    Singleton<RootView>.Inst.PrivateMessaging.OnNewConversationAdded -= this.OpenPrivateConversationDialog;
                    Singleton<RootView>.Inst.PrivateMessaging.OnNewConversationAdded += this.OpenPrivateConversationDialog;
                }
            }
            else
            {
                OpenPrivateConversationDialog(PrivateConversation.MakeId(mPlayerId));
            }
        }

        /// <summary>
        /// Runs both as a direct call and as the OnNewConversationAdded handler. A matching id
        /// closes this popup and queues the messaging dialog. Any other id only shows the
        /// conversation-limit popup when messaging is full. Either way the handler is removed at
        /// the end, so at most one event is handled per subscription.
        /// </summary>
        public void OpenPrivateConversationDialog(string id)
        {
            ClearFeedback();

            if (PrivateConversation.MakeId(mPlayerId) == id)
            {
                // The call holds the player's id, not this popup, which Close disposes before the
                // messaging dialog loads; a call on a disposed target is dropped.
                string playerId = mPlayerInfoContext["playerId"].ToString();
                Close();
                Singleton<UIManager>.Inst.QueueDialog("Messaging", "GameAssets/UI/Prefabs/Desktop/Messaging/Messaging.prefab",
                                        Call<UnityEngine.GameObject>.Make((UnityEngine.GameObject g) =>
                                            {
                                                MessagingDialogController mdc = g.GetComponent<MessagingDialogController>();
                                                mdc.Init(playerId);
                                            }),
                                        RootView.LAYER_PRIMARY_DIALOGS,
                                        1);
            }
            else
            {
                if (Singleton<RootView>.Inst.PrivateMessaging.IsFull)
                {
                    GenericPopupDialogController.ButtonSetup[] buttSetup = new GenericPopupDialogController.ButtonSetup[1]{
                        new GenericPopupDialogController.ButtonSetup()
                        {
                            buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                            id = "ok",
                            label = "[/s.ok:U]",
                        }
                    };

                    Singleton<GameEventManager>.Inst.AddPopupDialog("privatemessagingpopup",
                                                                    "[/s.dialog_nesmiss_title]",
                                                                    "[/s.private_msg_convo_limit]",
                                                                    buttSetup,
                                                                    null,
                                                                    true);
                }
            }


            if (Singleton<RootView>.Inst.PrivateMessaging != null)
                Singleton<RootView>.Inst.PrivateMessaging.OnNewConversationAdded -= this.OpenPrivateConversationDialog;

        }

        /// <summary>
        /// The "whitelisted" flag flips only when the friends controller reports success. Removal
        /// reuses the Friend_removed feedback.
        /// </summary>
        public void OnWhitelistClick()
        {
            if (string.IsNullOrEmpty(mPlayerId))
                return;

            bool successChange = false;
            if (mFriendsController.IsWhitelisted(mPlayerId)) {
                successChange = mFriendsController.RemoveFromWhitelist(mPlayerId);
            }
            else {
                successChange = mFriendsController.AddToWhitelist(mPlayerId);
            }

            if (successChange)
            {
                // For example, a stored 1 becomes (1+1)%2 = 0, so the removal branch above gives
                // the Friend_removed feedback.
                int context = ((int)mPlayerInfoContext["whitelisted"] + 1) % 2;
                mPlayerInfoContext["whitelisted"] = context;

                if (context == 1)
                    SetFeedback(FEEDBACK.Whitelist_added);
                else
                    SetFeedback(FEEDBACK.Friend_removed);
            }
        }

        /// <summary>
        /// Removal from the foe list is immediate and always shows Enemy_removed. Adding goes
        /// through a confirmation popup whose callback receives foeChanged, still false here.
        /// </summary>
        public void OnFoeClick()
        {
            bool foeChanged = false;

            if (mFriendsController.IsFoelisted(mPlayerId))
            {
                foeChanged = mFriendsController.RemoveFromFoelist(mPlayerId);
                this.updateFoeListed(foeChanged);
                SetFeedback(FEEDBACK.Enemy_removed);
            }
            else
            {
                GenericPopupDialogController.ButtonSetup[] buttSetup = new GenericPopupDialogController.ButtonSetup[]
                {
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        label = "[/s.ok:U]",
                        id = "ok",
                        contextpath = string.Empty,
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.Red,
                        label = "[/s.contextbutton_cancel:U]",
                        id = "cancel",
                        contextpath = string.Empty,
                    }
                };

                Singleton<GameEventManager>.Inst.AddPopupDialog("deleteconvconfm",
                                                                "[/s.dialog_nesmiss_title]",
                                                                mPlayerInfoContext.Process("[/s.dialog_add_to_foes]"),
                                                                buttSetup,
                                                                Call<UnityEngine.GameObject>.Make<bool>(DoOnFoeClick, foeChanged),
                                                                true);
            }
        }

        /// <summary>
        /// The incoming foeChanged is replaced by the result of AddToFoelist, so the flag flips
        /// only when the add succeeded, while Enemy_added feedback is shown regardless.
        /// </summary>
        public void DoOnFoeClick(UnityEngine.GameObject g, bool foeChanged)
        {

            if (g.name == "ok" && !string.IsNullOrEmpty(mPlayerId))
            {

                foeChanged = mFriendsController.AddToFoelist(mPlayerId);
                this.updateFoeListed(foeChanged);

                SetFeedback(FEEDBACK.Enemy_added);
            }


        }

        /// <summary>
        /// Flips "foelisted" only on a reported change, keeping the flag in step with the friends
        /// controller.
        /// </summary>
        private void updateFoeListed(bool foeChanged)
        {
            if (foeChanged)
            {
                int context = ((int)mPlayerInfoContext["foelisted"] + 1) % 2;
                mPlayerInfoContext["foelisted"] = context;
            }
        }

        /// <summary>
        /// When the "social_friends" feature is off, the button acts as the whitelist toggle.
        /// Otherwise a missing or inactive friendship sends a request built from context values,
        /// using defaults such as name "none", alliance "0" and level 1 when keys are absent. Any
        /// other state deletes the friendship. In both cases the outcome reaches the popup later
        /// through onFriendshipChanged.
        /// </summary>
        public void OnFriendshipClick()
        {
            if (string.IsNullOrEmpty(mPlayerId))
                return;

            if (!Singleton<RootView>.Inst.GameFeatures.IsEnabled("social_friends"))
            {
                this.OnWhitelistClick();
                return;
            }

            if (mFriendship == null || (mFriendship != null && mFriendship.IsInactive))
            {
                string name = mPlayerInfoContext.GetValueOrElse("playerName", "none");
                string allianceId = mPlayerInfoContext.GetValueOrElse("allianceId", "0");
                int level = mPlayerInfoContext.GetValueOrElse("playerLevel", 1);
                int medals = mPlayerInfoContext.GetValueOrElse("origMetaId", 0);
                string vip = mPlayerInfoContext.GetValueOrElse("playerVIPRank", string.Empty);

                Singleton<RootView>.Inst.SocialFriendsController.RequestFrienship(mPlayerId, name, allianceId, level, medals, vip);
            }
            else if (mFriendship != null && mFriendship.IsActive)
            {
                mFriendship.Delete();
            }
            else
            {
                mFriendship.Delete();
            }

        }

        /// <summary>
        /// Passes name, map id and level from the context with string fallbacks, then closes this
        /// popup.
        /// </summary>
        public void OnRelocateFriendshipClick()
        {
            Singleton<GameEventManager>.Inst.QueryRelocate(mPlayerId,
                                                           mPlayerInfoContext.GetValueOrElse("name", "unknown"),
                                                           mPlayerInfoContext.GetValueOrElse("metaId", "-1"),
                                                           mPlayerInfoContext.GetValueOrElse("playerLevel", "-1"));

            Close();
        }

        /// <summary>
        /// Handles friendship add and change events as well as the initial replay from
        /// SetFriendship. An event for the tracked friendship updates its state. An active
        /// friendship for this player is adopted when none is tracked. Other events change only the
        /// "friend" flag, which is recomputed from the event's IsAccepted at the end of every
        /// non-null call.
        /// </summary>
        public void onFriendshipChanged(SocialFriendship frnd)
        {
            // During the initial replay a null friendship lands here, so a player with no
            // friendship starts with both flags at 0.
            if (frnd == null) {
                mPlayerInfoContext["friendship"] = 0;
                mPlayerInfoContext["friend"] = 0;
                return;
            }

            if (mFriendship != null && frnd.Id == mFriendship.Id)
            {
                if (frnd.IsDeleted)
                {
                    mFriendship = null;
                    mPlayerInfoContext["friendship"] = 0;

                    // Deletion feedback is suppressed for foe-listed or ignored players. Otherwise
                    // the first matching reason wins, in the order no-fit, cancelled, then
                    // declined/ignored/timeout, and Friend_removed covers any other deletion.
                    if (!mFriendsController.IsFoelisted(mPlayerId) && (int)mPlayerInfoContext["ignored"] == 0) {
                        if (frnd.IsNoFit)
                            SetFeedback(FEEDBACK.Friend_full);
                        else if (frnd.IsRequestCanceled)
                            SetFeedback(FEEDBACK.Request_canceled);
                        else if (frnd.IsRequestDeclined || frnd.IsIgnored || frnd.IsTimeout)
                            SetFeedback(FEEDBACK.Request_failed);
                        else
                            SetFeedback(FEEDBACK.Friend_removed);
                    }
                }
                else if (frnd.IsAccepted)
                {
                    mPlayerInfoContext["friendship"] = 1;
                    SetFeedback(FEEDBACK.Friend_accepted);
                }
                else if (frnd.IsActive)
                {   
                    mPlayerInfoContext["friendship"] = 1;
                    
                }
                else if (frnd.IsInactive)
                {
                    mPlayerInfoContext["friendship"] = 0;
                }

            }
            else if (frnd.PlayerId == mPlayerId && mFriendship == null && frnd.IsActive)
            {
                mFriendship = frnd;
                mPlayerInfoContext["friendship"] = 1;
                SetFeedback(FEEDBACK.Friend_added);
            }

            if (frnd != null && frnd.IsAccepted)
            {
                mPlayerInfoContext["friend"] = 1;
            }
            else
            {
                mPlayerInfoContext["friend"] = 0;
            }
        }
    }
}
