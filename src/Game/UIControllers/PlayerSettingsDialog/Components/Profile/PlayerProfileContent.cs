/*
 * Drives the profile tab of the player settings dialog. Start subscribes to player-info XP and
 * name events, requests the player's home planet and sector ranks, fills the nemesis and
 * domination panels from battle results, and hooks validation onto the name input. Renaming is a
 * pipeline: each edit drops approval and, for a long enough name, arms a delay timer; Update
 * counts it down, runs the local profanity check and asks the server; OnNameValidate enables the
 * change button only for the text still in the input. The button then leads through a combat check
 * to a free confirmation popup or a paid spend confirmation. OnTaldevexDestroy detaches handlers
 * and cancels rank requests still pending.
 */
using System;
using System.Collections.Generic;
using Game.Accounts;
using Game.Comms;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Entity;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Login;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.PlayerSettingsDialog;

using Lib.Core.Components;
using Game.Controllers.Managers;
using Game.Controllers.Base;
using Lib.Engine.UIManagement;
using Lib.Engine.Components;
using Game.UIControllers.PersistentBaseHUD;
using Game.UIControllers.PersistentBaseHUD.Components;
using UIControllers.PersistentBaseHUD.Components.Desktop;
using Assets.Game.Src.Game.UIControllers;
using Game.Leaderboard;
using Lib.Engine.Audio;
using Game.UIControllers.HUD;
using com.belvora.net.proto;
using Game.UIControllers.SpendConfirmation;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.Utils;
using Lib.Engine.Platform.DHUnion;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
	public class PlayerProfileContent : TabContent
    {
        private const string mBattleLogContextPath = "dialog.playersettings.battleLog";

        private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(PlayerProfileContent));

        [SerializeField]
        private UILabel mToNextLevelLevelLabel;
        [SerializeField]
        private UILabel mPlanetRank;
        [SerializeField]
        private UIInput mNameLabel;
        [SerializeField]
        private UILabel mSectorRank;
        /// <summary>
        /// Path of the context holding isNameChangeFree and nameChangeCost, which OnChangeName
        /// reads to choose between the free and paid paths.
        /// </summary>
        [SerializeField]
        private ContextPathComponent mContextPathC;
        [SerializeField]
        private NameChangeButton mNameChangeButton;
        [SerializeField]
        private UITable mCurrentProcessTable;
        [SerializeField]
        private GameObject mSpeedUpItemPrefab;
        [SerializeField]
        private TotalBattleResult mNemesis;
        [SerializeField]
        private TotalBattleResult mDominating;
        [SerializeField]
        private UIStretch mStretch;
        [SerializeField]
        private UIAnchor mAnchor;

        [SerializeField]
        private MultiStateButton mRelocateButton;
        [SerializeField]
        private PlayerProfilePicture mPlayerAvatar;
        [SerializeField]
        private CurrentActivitiesFeed mActivitiesFeed;
        [SerializeField]
        private UIWidget mShareButton;
        [SerializeField]
        private NameInputFeedback mNameFeedback;
        /// <summary>
        /// Seconds to wait after an edit before the name is checked. Each qualifying keystroke
        /// restarts the countdown in OnNameChanged.
        /// </summary>
        [SerializeField]
        private float mCheckDelay;


        /// <summary>
        /// Player info controller of the main base. It is null when the lookup or the cast fails,
        /// and the event hookups and UpdatePlayerName check for that.
        /// </summary>
        private BasePlayerInfoController mPlayerInfo;
        /// <summary>
        /// Keeps Start from issuing a second pair of rank requests while one is outstanding. Each
        /// response callback clears it, whatever the response held.
        /// </summary>
        private bool mLoadingData;
        /// <summary>
        /// Pending rank requests are kept so destroy can cancel them. Each is nulled only when its
        /// response arrives with at least one row.
        /// </summary>
        private PlayerLeaderboardRequest mPlayerRequest;
        private PlayerLeaderboardRequest mSectorRequest;

        private EventDelegate mNameChangedEvent;
        /// <summary>
        /// True only after the server confirmed the exact text now in the input. It alone decides
        /// whether the change button is enabled.
        /// </summary>
        private bool mNameOk;
        /// <summary>
        /// Seconds left before the delayed check fires; zero means no check is pending.
        /// </summary>
        private float mNameCheckTimer;
        /// <summary>
        /// Ids given to popup buttons; the popup callbacks compare the clicked GameObject's name
        /// against them.
        /// </summary>
        private static string ID_CHANGE = "change";
        private static string ID_FAIL = "fail";

        void Start()
        {
            // The "as" cast yields null when the registered object is some other controller type.
            mPlayerInfo = RootView.Inst.BaseControl.GetMainBaseObject("PlayerInfo") as BasePlayerInfoController;

            if(mPlayerInfo != null)
            {
                mPlayerInfo.OnXPtoNextLevelUpdated += OnXPChanged;
                mPlayerInfo.OnNameChanged += this.OnNameChangedReturn;
                // Runs the handler once so the XP label is filled before the first update event
                // arrives.
                OnXPChanged(mPlayerInfo.XPtoNextLevel);
            }

            if(!mLoadingData)
            {
                mLoadingData = true;

                // The rank labels stay blank until a response with at least one row fills them in.
                mSectorRank.text = String.Empty;
                mPlanetRank.text = String.Empty;

                // The planet response lands in OnInitPlanetData and the sector response below in
                // OnInitSectorData. Both read only the first row.
                mPlayerRequest = Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboardByPlayer(RootView.Inst.HomePlanet, Singleton<Config>.Inst.USER_ID, 1, Call<OldLeaderboardResponse>.Make(OnInitPlanetData));

                mSectorRequest = Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboardByPlayer(RootView.Inst.HomeSector, Singleton<Config>.Inst.USER_ID, 1, Call<OldLeaderboardResponse>.Make(OnInitSectorData));
            }

            // Runs once per Start; the scratch context it uses is cleared afterwards.
            TotalBattleResults();

            UpdatePlayerName();
            // The handler is removed before it is added, so repeated setup does not stack
            // duplicate character validators on the input.
            mNameLabel.onValidate -= Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;
            mNameLabel.onValidate += Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;
            
            mRelocateButton.ButtonEnabled = true;

            if(!Singleton<RootView>.Inst.IsFeatureEnabled("social_invites"))
            {
                mShareButton.gameObject.SetActive(false);
            }
            mNameFeedback.SetNone();

            // The NGUI EventDelegate binds to OnNameChanged by method name on this component, so
            // renaming that private method would unhook it.
            mNameChangedEvent = new EventDelegate(this, "OnNameChanged");
            mNameLabel.onChange.Add(mNameChangedEvent);

            // Server validation results come back through this RootView event and are matched
            // against the input by name in OnNameValidate.
            Singleton<RootView>.Inst.OnNameValidate += OnNameValidate;
        }

        /// <summary>
        /// Input text with surrounding whitespace trimmed, used for comparisons and checks. The
        /// change itself sends the untrimmed input value.
        /// </summary>
        public string CurrentName
        {
            get
            {
                return mNameLabel.value.Trim();
            }
        }

        /// <summary>
        /// Runs on every input change. Example with a MinNameChar of 3: "Al" shows the short state
        /// and stops any pending check, "Alex" sets the timer to mCheckDelay and shows processing,
        /// and typing back the stored name clears the feedback.
        /// </summary>
        private void OnNameChanged()
        {
            if (CurrentName != mPlayerInfo.PlayerName)
            {
                if (CurrentName.Length >= Singleton<ProfanityFilter>.Inst.MinNameChar)
                {
                    mNameCheckTimer = mCheckDelay;
                    mNameFeedback.SetProcessing();
                }
                else
                {
                    mNameCheckTimer = 0;
                    mNameFeedback.SetShort();
                }
            }
            else
            {
                mNameFeedback.SetNone();
            }
            // Any edit withdraws an earlier approval, so the button stays disabled until
            // OnNameValidate confirms the new text.
            mNameOk = false;
            CheckButtonsState();
        }

        private void CheckButtonsState()
        {
            mNameChangeButton.SetEnabled(mNameOk);
        }

        /// <summary>
        /// Counts the delay down with the game's frame delta. The check fires once, on the frame
        /// the timer reaches zero or below.
        /// </summary>
        private void Update()
        {
            float dt = TimeManager.GetDt(); 
            if (mNameCheckTimer > 0)
            {
                mNameCheckTimer -= dt;
                if (mNameCheckTimer <= 0)
                {
                    mNameCheckTimer = 0;
                    // The name is read again when the timer expires, so the check uses the text
                    // left by the last keystroke.
                    string name = CurrentName;
                    // double check
                    if (Singleton<ProfanityFilter>.Inst.IsAcceptableBaseName(name))
                    {
                        // The server's answer arrives later through OnNameValidate.
                        RootView.Inst.BaseComms.ValidatePlayerName(name);
                    }
                    else
                    {
                        // A name rejected locally is never sent to the server, and the button
                        // stays disabled.
                        mNameFeedback.SetUnavailable();
                    }
                }
            }
        }

        /// <summary>
        /// Ignores replies for text the player has since changed. Example: an answer for "Alex"
        /// that arrives after the input became "Alexa" changes neither the button nor the feedback.
        /// </summary>
        private void OnNameValidate(string name, bool ok)
        {
            if (name == CurrentName)
            {
                mNameOk = ok;
                CheckButtonsState();

                if (ok)
                {
                    mNameFeedback.SetAvailable();
                }
                else
                {
                    mNameFeedback.SetUnavailable();
                }
            }
        }

        /// <summary>
        /// Fills the nemesis panel. The opponent id comes from the battle result manager and the
        /// display name from that opponent's most recent attack summary. Name and count are written
        /// into the given context so the localized templates can read them. An empty id or a
        /// missing summary shows the no-nemesis text instead.
        /// </summary>
        private void TotalNemesis(Lib.Engine.GameData.Context c)
        {
            if(mNemesis == null)
            {
                log.Error("Nemesis is null");
                return;
            }
            
            string opponentID = Singleton<BattleResultManager>.Inst.GetNemisis();
            
            if(string.IsNullOrEmpty(opponentID))
            {
                mNemesis.mNoOpponent.text = Context.Root.Process("[/s.no_nemesis:U]");
                mNemesis.HasOpponent(false);
            }
            else
            {
                BattleResultController data = Singleton<BattleResultManager>.Inst.GetMostRecentSummaryOfAttackByOpponentId(opponentID);
                if (data == null)
                {
                    mNemesis.mNoOpponent.text = Context.Root.Process("[/s.no_nemesis:U]");
                    mNemesis.HasOpponent(false);
                    return;
                }
                
                mNemesis.mOpponentId.text = opponentID;
                
                c["nemesis"] = data.OpponentName;
                c["nemesisCount"] = Singleton<BattleResultManager>.Inst.GetNumOfSucessfullAttacksByOpponentAgainstPlayer(opponentID);
                
                // Underscores in the processed name are shown as spaces.
                mNemesis.mOpponentName.text = c.Process("[/s.nemesis_player]").Replace('_', ' ');
                mNemesis.mTotalSuccessfulAttacks.text = c.Process("[/s.nemesis_count]");
                mNemesis.HasOpponent(true);
            }
        }

        /// <summary>
        /// Mirror of TotalNemesis from the player's side: the dominated opponent, the player's
        /// latest attack against them, and the player's successful attack count, with the
        /// no-domination text as fallback.
        /// </summary>
        private void TotalDominating(Lib.Engine.GameData.Context c)
        {
            if(mDominating == null)
            {
                log.Error("Dominating is null");
                return;
            }
            
            string opponentID = Singleton<BattleResultManager>.Inst.GetDominating();
            
            if(string.IsNullOrEmpty(opponentID))
            {
                mDominating.mNoOpponent.text = Context.Root.Process("[/s.no_domination:U]");
                mDominating.HasOpponent(false);
            }
            else
            {
                BattleResultController data = Singleton<BattleResultManager>.Inst.GetMostRecentSummaryOfAttackByPlayerAgainst(opponentID);
                
                if(data == null)
                {
                    log.Warn("The last dominated battle result controller is null: ", opponentID);
                    mDominating.mNoOpponent.text = Context.Root.Process("[/s.no_domination:U]");
                    mDominating.HasOpponent(false);
                    return;
                }
                
                c["domination"] = data.OpponentName;
                c["dominationCount"] = Singleton<BattleResultManager>.Inst.GetNumOfSuccessfulAttacksByPlayerAgainst(opponentID);
                
                mDominating.mOpponentId.text = opponentID;
                
                mDominating.mOpponentName.text = c.Process("[/s.domination_player]").Replace('_', ' ');
                mDominating.mTotalSuccessfulAttacks.text = c.Process("[/s.domination_count]");
                mDominating.HasOpponent(true);
            }
        }

        /// <summary>
        /// Uses the shared dialog.playerProfile context only as scratch space for the template
        /// values and clears its data afterwards. If that context is missing, neither panel is
        /// touched.
        /// </summary>
        private void TotalBattleResults()
        {
            Context profile = Lib.Engine.GameData.Context.Root.Get("dialog.playerProfile");
            if(profile == null)
            {
                log.Error("Context is null");
                return;
            }
            
            TotalNemesis(profile);
            TotalDominating(profile);
            
            Context.Root.ClearData("dialog.playerProfile");
        }

        /// <summary>
        /// Undoes what Start set up: the character validator, the player-info events and the
        /// name-validation event. It also cancels rank requests that were never answered with rows.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            mNameLabel.onValidate -= Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;

            if(mPlayerInfo != null)
            {
                mPlayerInfo.OnXPtoNextLevelUpdated -= OnXPChanged;
                mPlayerInfo.OnNameChanged -= this.OnNameChangedReturn;
            }
            
            if(mPlayerRequest != null)
            {
                Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mPlayerRequest);
                mPlayerRequest = null;
            }
            
            if(mSectorRequest != null)
            {
                Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mSectorRequest);
                mSectorRequest = null;
            }

            Singleton<RootView>.Inst.OnNameValidate -= OnNameValidate;
        }

        /// <summary>
        /// Only a player leaderboard response with at least one row updates the label, as "#" plus
        /// the first row's rank, so rank 42 gives "#42". Any other response leaves the label blank
        /// and keeps the request reference, but the loading flag is cleared either way.
        /// </summary>
        public void OnInitPlanetData(OldLeaderboardResponse data)
        {
            OldPlayerLeaderboardResponse planetData = data as OldPlayerLeaderboardResponse;
            if(planetData != null && planetData.Rows.Length > 0)
            {
                mPlanetRank.text = StringUtil.EmptyStringBuilder.Append("#").Append(planetData.Rows[0].PlayerRank.ToString()).ToString();
                
                mPlayerRequest = null;
            }

            mLoadingData = false;
        }
        
        /// <summary>
        /// Same handling as OnInitPlanetData, for the sector rank label.
        /// </summary>
        public void OnInitSectorData(OldLeaderboardResponse data)
        {
            OldPlayerLeaderboardResponse sectorData = data as OldPlayerLeaderboardResponse;
            if (sectorData != null && sectorData.Rows.Length > 0)
            {
                mSectorRank.text = StringUtil.EmptyStringBuilder.Append("#").Append(sectorData.Rows[0].PlayerRank.ToString()).ToString();
                
                mSectorRequest = null;
            }

            mLoadingData = false;
        }

        /// <summary>
        /// Opens the same planet view as OnOpenLeaderboardsPlanet. Like the other navigation
        /// handlers it resets the name field, dropping any unsaved edit.
        /// </summary>
        public void OnOpenLeaderboards()
        {
            Singleton<GameEventManager>.Inst.SpawnLeaderboardDialog("Planet");
            UpdatePlayerName();
            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonleaderboard"));
        }
        
        public void OnOpenLeaderboardsPlanet()
        {
            Singleton<GameEventManager>.Inst.SpawnLeaderboardDialog("Planet");
            UpdatePlayerName();
            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonleaderboard"));
        }
        
        public void OnOpenLeaderboardsSector()
        {
            Singleton<GameEventManager>.Inst.SpawnLeaderboardDialog("Sector");
            UpdatePlayerName();
            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonleaderboard"));
        }

        /// <summary>
        /// The new value is not used; the label is rebuilt from the player-info context's
        /// xp_of_total template.
        /// </summary>
        public void OnXPChanged(float newVal)
        {
            if( mPlayerInfo != null )
            {
                mToNextLevelLevelLabel.text = mPlayerInfo.CurrentContext.Process("[/s.xp_of_total]");
            }
        }

        /// <summary>
        /// Handler for the player-info name-changed event. It pushes the accepted name into the
        /// button's label, withdraws approval and feedback, disables the button, and reloads the
        /// input from the stored name.
        /// </summary>
        private void OnNameChangedReturn(string name)
        {
            mNameChangeButton.SucessfulNameChange(name);
            mNameOk = false;
            mNameFeedback.SetNone();
            CheckButtonsState();
            UpdatePlayerName();
        }

        /// <summary>
        /// Entry point of the change button. While the base is in combat only a warning is shown.
        /// Otherwise the raw input must pass both the acceptability and the size check before
        /// OnChangeName runs; if not, an error popup with one accept button appears.
        /// </summary>
        public void OnNameChangedClicked()
        {
            if (Singleton<RootView>.Inst.BaseInCombat)
            {
                SpawnBaseInCombatWarning("[/s.name_change_base_attack]");
            }
            else
            {
                bool goodName = Singleton<ProfanityFilter>.Inst.IsAcceptableBaseName(mNameLabel.value) && Singleton<ProfanityFilter>.Inst.IsCorrextSizeBaseName(mNameLabel.value);
                
                if(goodName)
                {
                    OnChangeName();
                }
                else
                {
                    GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[]
                    {
                        new GenericPopupDialogController.ButtonSetup()
                        {
                            buttonType = GenericPopupDialogController.ButtonType.Red,
                            label = "[/s.common_dialog_genbragpanel_accept_value]",
                            id = ID_FAIL,
                            contextpath = string.Empty,
                            isBackButtonDefault = true
                        }
                    };
                    
                    Singleton<GameEventManager>.Inst.AddErrorPopupDialog( "NAME_CHANGE_ERROR", "[/s.unity_generic_error]", "[/s.unity_name_change_error]", buttons, Call<GameObject>.Make(OnOKClick) );
                }
            }
        }
        
        /// <summary>
        /// Compares the clicked object's name with ID_FAIL to report a failed change to the button.
        /// The name field is reset to the stored name whichever button was pressed.
        /// </summary>
        void OnOKClick(GameObject g)
        {
            if (g.name == ID_FAIL)
            {
                mNameChangeButton.FailedNameChange();
            }
            UpdatePlayerName();
        }
        
        /// <summary>
        /// Only the ID_CHANGE button sends the untrimmed input to the server. Cancel, or any other
        /// id, restores the stored name.
        /// </summary>
        void OnConfirmationClick(GameObject g)
        {
            string name = g.name;
            
            if (name == ID_CHANGE)
            {
                RootView.Inst.BaseComms.ChangePlayerName(mNameLabel.value);
            }
            else
            {
                UpdatePlayerName();
            }
        }
        
        /// <summary>
        /// Overwrites the input and its default text with the stored name from the player-info
        /// context, discarding any unsaved edit. If the controller or its context is missing, the
        /// problem is logged locally and remotely instead of throwing.
        /// </summary>
        private void UpdatePlayerName()
        {
            DebugUtils.Assert(mNameLabel != null, "mNameLabel is null");

            if(mPlayerInfo != null && mPlayerInfo.CurrentContext != null)
            {
                string nameStr =  mPlayerInfo.CurrentContext.Process("[name]");
                mNameLabel.value = nameStr;
                mNameLabel.defaultText = nameStr;
            }
            else
            {
                log.Error("UpdatePlayerName ", mPlayerInfo == null ? "mPlayerInfo" : "mPlayerInfo.CurrentContext", " is null");
                log.Remote("Critical.Error PlayerProfileContent.UpdatePlayerName", "Null reference in UpdatePlayerName");
            }
        }

        /// <summary>
        /// Does nothing unless the button's label differs from the stored name. Only
        /// isNameChangeFree equal to 0 with a cost above 0 takes the paid path. Example: 0 and 50
        /// queue a spend confirmation for 50. A flag of 1, a missing flag (read as -1), or a cost
        /// of 0 shows the free confirmation popup instead.
        /// </summary>
        private void OnChangeName()
        {
            if(!mNameChangeButton.IsProposedNameDifferent)
            {
                return;
            }

            Context context = Context.Root.Get(mContextPathC.Path);
            string message = string.Empty;

            int isFree = context.GetValueOrElse("isNameChangeFree", -1); 
            int cost = context.GetValueOrElse("nameChangeCost", 0);

            // The proposed name is stored in the dialog.nameChange context. The free path clears
            // that data after building its message; the paid path leaves it in place.
            Context nameChangeCtt = Context.Root.Get("dialog.nameChange");
            nameChangeCtt["newName"] = mNameLabel.value;

            if(isFree == 0 && cost > 0)
            {

                OnNameChangeWithCost(cost);
            }
            else
            {             
                // The gold button carries ID_CHANGE, so OnConfirmationClick sends the change. The
                // cancel id falls through to restoring the stored name.
                GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[] 
                {       
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.Gold,
                        label = "[/s.common_free]",
                        id = ID_CHANGE,
                        contextpath = string.Empty
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        label = "[/s.contextbutton_cancel:U]",
                        id = "cancel",
                        contextpath = string.Empty
                    }
                };
                
                message = "[/s.name_change_free]";
                message = context.Process(message);
                Context.Root.ClearData("dialog.nameChange");
                
                Singleton<GameEventManager>.Inst.AddPopupDialog( "CHANGE_NAME", "[/s.coin_store_message_name_change_title]", message, buttons, Call<GameObject>.Make(OnConfirmationClick));
            }
        }

        /// <summary>
        /// Queues the spend confirmation for the given cost with name-change title and body texts.
        /// Confirming sends the untrimmed input; cancelling restores the stored name.
        /// </summary>
        void OnNameChangeWithCost(int cost)
        {
            Singleton<UIManager>.Inst.QueueDialog(
                new SpendConfirmInitData(cost
                    , Call.Make(OnConfirmNameChangeWithCost)
                    , gameObject, "namechange")
            {
                TitleTextOverride = "[/s.dialog_namechange_visual_freenamechange_value]",
                BodyTextOverride = "[/s.name_change_gold_confirmation]",
                HideDisableCheckbox = true,
                OnCancel = Call.Make(OnCancelNameChangeWithCost),
                AlwaysShow = true
            });
        }

        void OnConfirmNameChangeWithCost()
        {
            RootView.Inst.BaseComms.ChangePlayerName(mNameLabel.value);
        }

        void OnCancelNameChangeWithCost()
        {
            UpdatePlayerName();
        }

        public void OnVIPRankButtonClick()
        {
			Singleton<GameEventManager>.Inst.SpawnVIPIncentivesDialog();
        }

        private void UpdateProgressFeed()
        {
            if (mActivitiesFeed != null)
            {
                mActivitiesFeed.OnRegainFocus();
            }
        }

        public void OnRelocateClick()
        {
            UpdatePlayerName();
            Singleton<GameEventManager>.Inst.QueryRelocate();

        }


        public void OnCommunityUpdatesClick()
        {
            Singleton<RootView>.Inst.RequestWhatsNew("0", 0, true);
        }

        /// <summary>
        /// Allows one refresh per 10 seconds, measured against the timestamp kept on the avatar
        /// loader. Example: a refresh at 100 s blocks a click at 105 s and allows one at 110.5 s.
        /// An allowed refresh resets this tab's avatar and the top-left HUD avatar to the default
        /// and registers them for the next image without starting a download. It then asks the
        /// loader for the device account image.
        /// </summary>
        public void OnAvatarRefreshClicked()
        {
            if(Time.time > Singleton<AvatarLoader>.Inst.LastAvatarRefreshTime + 10f)
            {
                log.Info("OnAvatarRefreshClicked. Refresh Avatar Image");
            

                // The timestamp is set before the image request, so clicks made while the request
                // is running are already blocked.
                Singleton<AvatarLoader>.Inst.LastAvatarRefreshTime = Time.time;
                if( mPlayerAvatar != null )
                {
                    mPlayerAvatar.ResetToDefaultAvatar();
                    mPlayerAvatar.AddCallbackWithoutTriggeringDownload();
                }
                
                // update the avatar in the top left hud
                List<BaseHUDComponent> topLeftComponents = Singleton<RootView>.Inst.HudController.GetComponentsByAnchor(BaseHudController.AnchorPoint.TopLeft);
                // Only DesktopTopLeftController entries carry an avatar; other top-left components
                // are skipped.
                for(int i = 0; i < topLeftComponents.Count; ++i)
                {
                    DesktopTopLeftController topLeftController = topLeftComponents[i] as DesktopTopLeftController;
                    if (topLeftController != null)
                    {
                        PlayerProfilePicture avatarPic = topLeftController.PlayerAvatar;
                        if( avatarPic != null )
                        {
                            avatarPic.ResetToDefaultAvatar();
                            avatarPic.AddCallbackWithoutTriggeringDownload();
                            log.Info("Reinit Top Left Hud Avatar ready for refreshed image");
                        }
                    }
                }
                
                Singleton<AvatarLoader>.Inst.GetNativeDeviceAccountImage(true);
            }
            else
            {
                log.Warn("OnAvatarRefreshClicked. Spam Protection blocked refresh Last: ",  Singleton<AvatarLoader>.Inst.LastAvatarRefreshTime, " Now: ", Time.time);
            }
        }

        public void OnPlayerXPBarPressed()
        {           
            UpdatePlayerName();
        }

        public void OnAchievementButtonClicked()
        {
            log.Info("OnAchievementButtonClicked");
            UpdatePlayerName();
            // Without platform comms the click only resets the name field.
            if (RootView.Inst.PlatformComms != null)
            {
                // Players whose main login is not BELVORA are first shown a linking dialog, which
                // then opens the achievements.
                if (Singleton<GameLoginController>.Inst.PrimaryLoginType != AuthPlatform.BELVORA)
                {
                    Singleton<GameEventManager>.Inst.ShowLinkToGoogleDialog(RootView.Inst.PlatformComms.ShowAchievementWindow);
                }
                else
                {
                    RootView.Inst.PlatformComms.ShowAchievementWindow();
                }
            }
        }

        /// <summary>
        /// The loaded dialog is initialized in OnViralDialogLoaded.
        /// </summary>
        public void onViralDialogButtonClick()
        {
            Singleton<UIManager>.Inst.QueueDialog( "SocialInvite", "UIAssets/Prefabs/ViralFeature/ViralDialog.prefab", Call<GameObject>.Make(OnViralDialogLoaded), RootView.LAYER_PRIMARY_DIALOGS, 7);
        }

        public void OnViralDialogLoaded(GameObject dialog)
        {
            ViralDialogController viralDialog = dialog.GetComponent<ViralDialogController>();
            if (viralDialog != null)
            {
                viralDialog.Init();
            }
        }

        /// <summary>
        /// Leaving the tab discards unsaved name edits and tells the activity feed it lost focus,
        /// all before the base handling. OnTabContentEnabled restores the feed's focus after the
        /// base handling.
        /// </summary>
        public override void OnTabContentDisabled()
        {
            UpdatePlayerName();

            if (mActivitiesFeed != null)
            {
                mActivitiesFeed.OnLoseFocus();
            }
            base.OnTabContentDisabled();
        }
        
        public override void OnTabContentEnabled()
        {
            base.OnTabContentEnabled();
            if (mActivitiesFeed != null)
            {
                mActivitiesFeed.OnRegainFocus();
            }
        }

        /// <summary>
        /// Each show reloads the name field and returns focus to the activity feed before the base
        /// handling.
        /// </summary>
        public override void OnShow()
        {
            UpdatePlayerName();
            UpdateProgressFeed();

            base.OnShow();
        }

        /// <summary>
        /// Shows an error popup whose single button uses ID_FAIL and is the back-button default.
        /// OnOKClick resets the name field afterwards.
        /// </summary>
        private void SpawnBaseInCombatWarning(string warning)
        {
            GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[]
            {
                new GenericPopupDialogController.ButtonSetup()
            {
                buttonType = GenericPopupDialogController.ButtonType.Red,
                label = "[/s.common_dialog_genbragpanel_accept_value]",
                id = ID_FAIL,
                contextpath = string.Empty,
                isBackButtonDefault = true
            }
            };

            Singleton<GameEventManager>.Inst.AddErrorPopupDialog( "baseincombatfail", "[/s.unity_generic_error]", warning, buttons, Call<GameObject>.Make(OnOKClick) );
        }

        private void OnFailClick(GameObject g)
        {
            UpdatePlayerName();
        }

        /// <summary>
        /// Chooses, by a config flag, between the external customer service launcher and the
        /// in-game support form dialog. The launcher is given the account id, display name and
        /// level.
        /// </summary>
        public void OnCustomerSupportButtonClicked()
        {
            log.Info("OnCustomerSupportButtonClicked dhu: ", Singleton<Config>.Inst.USE_TORVARIO_CUSTOMER_SERVICE);
            if (Singleton<Config>.Inst.USE_TORVARIO_CUSTOMER_SERVICE) 
            {
                DHCustomerService.Launch(new DHCustomerService.UserInfo() { 
                    Userid = Singleton<UserAccountManager>.Inst.DH_ID, 
                    Nickname = RootView.Inst.BaseControl.PlayerInfo.PlayerNameForDisplay,
                    Level = RootView.Inst.BaseControl.PlayerInfo.PlayerLevel});
            } 
            else 
            {
                Singleton<UIManager>.Inst.QueueDialog( "CSDialog", "UIAssets/Prefabs/CustomerSupport/CustomerSupportForm.prefab", Call<GameObject>.Make(OnCustomerSupportDialogLoaded), RootView.LAYER_PRIMARY_DIALOGS, 0);
            }
        }

        void OnCustomerSupportDialogLoaded(GameObject obj)
        {
        }
        
    }
}
