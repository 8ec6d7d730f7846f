/*
 * Runs a dialog that links the current game account to an account on an external login network.
 * The steps are an optional new-game choice, network selection, remote login, a comparison of the
 * two bases the server returns, a two-step confirmation, and a final link request. Control moves
 * through asynchronous callbacks: OnLoginClicked, then OnReceiveValidAccounts, a button handler,
 * LoginToAccount, OnLoginComplete, InitBaseComparison, startAccountLinking and finally
 * finaliseAccountLinking. Display data is written into the Context node at CONTEXT_STRING, which
 * the views read through PathComponent. A stack of Actions records how to undo each step, and
 * ProcessInput pops it when the back command arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using MiniJSON;
using com.belvora.net.proto;
using Game.Accounts;
using Game.Entity;
using Game.Platform;
using Game.Comms.Framework;
using Game.Controllers.Base;
using Action = System.Action;

namespace Game.UIControllers.AccountLinking
{
    /// <summary>
    /// State is split between fields and the Context node at CONTEXT_STRING; each screen is one
    /// serialized content object that the Set...State methods switch on or off.
    /// </summary>
    public class AccountLinkingDialogController : DialogController
    {
        /// <summary>
        /// Root path of all data this dialog exposes. Awake binds PathComponent to it and
        /// OnTaldevexDestroy clears it.
        /// </summary>
        private const string CONTEXT_STRING = "dialog.accountlinking";
        /// <summary>
        /// bases.0 always receives the current user's base (matched against USER_ID_INT in
        /// InitBaseComparison), bases.1 the other base, and bases.confirm a copy of whichever one
        /// the player picks.
        /// </summary>
        private const string CONTEXT_BASE_DATA_CURRENT = "bases.0";
        private const string CONTEXT_BASE_DATA_OTHER = "bases.1";
        private const string CONTEXT_BASE_DATA_CONFIRM = "bases.confirm";
		private const string CONTEXT_LOCAL_BASE_SOURCE = "bases.source.local";
        private const string CONTEXT_REMOTE_BASE_SOURCE = "bases.source.remote";
        private const string CONTEXT_BASE_TO_KEEP = "bases.confirm.decision.keep";
        private const string CONTEXT_BASE_TO_LOSE = "bases.confirm.decision.lose";

        private static Logger log = Log.GetLoggerForClass(typeof(AccountLinkingDialogController));

        /// <summary>
        /// One base as parsed from the server reply. A missing level or planetId becomes -1 and a
        /// missing totalCoins becomes 0. freshAccount is true only when planetId is exactly 0, so a
        /// missing planetId (-1) counts as not fresh. coinsToBeAdded holds the other base's
        /// totalCoins: bases with 500 and 120 coins get 120 and 500.
        /// </summary>
        protected struct AccountBaseData
        {
            public int id;
            public string name;
            public int level;
            public int planetId;
            public int totalCoins;
            public int coinsToBeAdded;
            public bool freshAccount;
        }

        /// <summary>
        /// Tag shared by every simple message popup; ProcessInput looks it up so that back closes
        /// such a popup before anything else happens.
        /// </summary>
        public const string POPUP_DIALOG_TAG = "ACCOUNT_LINKING_SIMPLE_MESSAGE";

        private Context mCurrentContext;
        /// <summary>
        /// Resolved lazily from Context.Root on first use and cached. OnTaldevexDestroy clears the
        /// data under CONTEXT_STRING, but this cached reference stays.
        /// </summary>
        private Context CurrentContext
        {
            get { if (mCurrentContext == null) { mCurrentContext = Context.Root.Get(CONTEXT_STRING); } return mCurrentContext; }
        }

        [SerializeField]
        private GameObject ContentNewGameScreen;
        [SerializeField]
        private GameObject ContentNetworkSelect;
        [SerializeField]
        private GameObject ContentBaseComparison;
        [SerializeField]
        private GameObject ContentSingleBaseDisplay;
        [SerializeField]
        private GameObject ContentConfirmBaseSelect;
        [SerializeField]
        private GameObject ContentInlineConfirmation;

        [SerializeField]
        private GameObject LoadingGameObject;

        [SerializeField]
        private GameObject FBLoginButton;
        [SerializeField]
        private GameObject KXLLoginButton;
        [SerializeField]
        private GameObject GPLoginButton;
        [SerializeField]
        private GameObject GCLoginButton;
        [SerializeField]
        private GameObject SteamLoginButton;
        /// <summary>
        /// Id of the confirm button in the empty-account popup; OnNewAccountConfirmed compares the
        /// clicked GameObject's name against it.
        /// </summary>
        private static string ID_LINK = "link";

        /// <summary>
        /// Used to show buttons for available login networks.
        /// </summary>
        private bool FBLoginAvail = false;
        private bool KXLLoginAvail = false;
        private bool GPLoginAvail = false;
        private bool GCLoginAvail = false;
        private bool SteamLoginAvail = false;

        [SerializeField]
        protected ContextPathComponent PathComponent;

        /// <summary>
        /// Id of the base chosen to keep, as a string. It is empty until OnCurrentBaseSelected or
        /// OnOtherBaseSelected runs, and OnConfirmBaseSelectionConfirm will not link while it is
        /// empty.
        /// </summary>
        private string mSelectedBaseId = string.Empty;
        /// <summary>
        /// mPlatform holds the AuthPlatform name of the network logged into; non-empty means a
        /// remote session exists for LogoutOfRemoteAccount to end. The three credential fields are
        /// sent unchanged by startAccountLinking.
        /// </summary>
        private string mPlatform = string.Empty;
        private string mAuthType = string.Empty;
        private string mAuthData = string.Empty;

        /// <summary>
        /// Set only by a successful link; while it is false, OnTaldevexDestroy logs out of the
        /// remote account.
        /// </summary>
        private bool mAccountSuccessfullyLinked = false;
        /// <summary>
        /// When true after a successful link, the game disconnects and reloads instead of showing a
        /// success popup. Picking the other base sets it, and so does a successful link from GUEST
        /// or to GPID.
        /// </summary>
        private bool mDisconnectUser = false;

        /// <summary>
        /// Networks of the current and remote accounts. They are written into Context for display,
        /// and on some successful links the remote one becomes PrimaryLoginType.
        /// </summary>
        AuthPlatform mLocalBaseSource = AuthPlatform.UNKNOWN;
        AuthPlatform mRemoteBaseSource = AuthPlatform.UNKNOWN;

        /// <summary>
        /// Undo actions, one pushed per screen change; ProcessInput pops and runs the top entry on
        /// back. SetNetworkSelectState, SetBaseComparisonState and SetSingleBaseDisplayState push
        /// whether they show or hide their screen.
        /// </summary>
        private Stack<Action> mBackButtonFunction = new Stack<Action>();

        /// <summary>
        /// True when opened with AccountLinkType.NewGame. Backing out of network select then
        /// returns to the new-game screen instead of closing, and CloseAfterPopup asks the game for
        /// a base.
        /// </summary>
        bool mIsNew;
        /// <summary>
        /// Null until InitBaseComparison; afterwards index 0 is the current user's base and index 1
        /// the other.
        /// </summary>
        AccountBaseData[] mBaseData;

        private string mValidNetworks;

        /// <summary>
        /// Set for AccountLinkType.GooglePlayGames. In that mode the failure and back paths close
        /// this dialog and open the link-to-Google dialog instead of returning to network select.
        /// </summary>
        private bool mGooglePlayGamesAccountLink = false;

        /// <summary>
        /// A keep flag of -1 means no base chosen yet; a selection sets 1 and 0, and a cancel puts
        /// both back to -1. The loading overlay stays on until a server reply or a screen change
        /// hides it.
        /// </summary>
        protected override void Awake()
        {
            PathComponent.Path = CONTEXT_STRING;
            CurrentContext["bases.0.keep"] = -1;
            CurrentContext["bases.1.keep"] = -1;

            SetLoadingState(true);

            // The current primary login decides the local base source; views show the localized
            // key stored in Context.
            mLocalBaseSource = Singleton<Accounts.GameLoginController>.Inst.PrimaryLoginType;
            CurrentContext[CONTEXT_LOCAL_BASE_SOURCE] = UserAccountManager.AuthPlatformToLocalisedKey(mLocalBaseSource);

            if (Game.Inst != null && Game.Inst.LoadingScreen != null)
            {
                // Turned back on in OnTaldevexDestroy. Both places check for null so they are
                // skipped when Game or its loading screen does not exist.
                Game.Inst.LoadingScreen.DisableLoadingTimer = true;
            }

            base.Awake();
        }

        /// <summary>
        /// NewGame shows the new-game screen and LoginToRemote goes straight to fetching valid
        /// networks. Any other link type only sets the two flags here and leaves the loading
        /// overlay showing.
        /// </summary>
        public void Init(AccountLinkType linkType)
        {
            log.Info("Init. Link Type: ", linkType);
            AccountLinkingAnalytics.LogFunnelStage_OpenDialog();
            mGooglePlayGamesAccountLink = (linkType == AccountLinkType.GooglePlayGames);
            mIsNew = (linkType == AccountLinkType.NewGame);

            if (linkType == AccountLinkType.NewGame)
            {
                OpenNewGameScreen();
            }
            else if (linkType == AccountLinkType.LoginToRemote)
            {
                OnLoginClicked();
            }
        }

        /// <summary>
        /// Clears this dialog's Context data so the next instance starts with no stale bases. It
        /// also logs out of a remote network unless linking succeeded, and re-enables the loading
        /// timer that Awake turned off.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (Context.Root != null)
            {
                Context.Root.ClearData(CONTEXT_STRING);
            }
            if (!mAccountSuccessfullyLinked)
            {
                LogoutOfRemoteAccount();
            }

            if (Game.Inst != null && Game.Inst.LoadingScreen != null)
            {
                Game.Inst.LoadingScreen.DisableLoadingTimer = false;
            }

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Handles the GetValidLinks reply, which is expected to be a JSON object whose
        /// "validLinks" is an array of strings. A known id ("fbid", "kxid", "gpid", "stid") turns
        /// on its button flag unless UserAccountManager reports that network disabled; empty or
        /// unknown ids are skipped. For example, ["fbid","xyz"] with FBID enabled shows only the FB
        /// button. A failed reply, bad JSON or no usable network shows a popup whose close shuts
        /// the dialog as a failed login.
        /// </summary>
        private void OnReceiveValidAccounts(FrameworkResponse response)
        {
            try
            {
                SetLoadingState(false);
                // Flags are reset first so that a repeat fetch, such as after
                // ReturnToNetworkSelect, shows only networks from the latest reply. GCLoginAvail
                // is not touched here.
                FBLoginAvail = false;
                KXLLoginAvail = false;
                GPLoginAvail = false;
                SteamLoginAvail = false;
                if (response.Successful)
                {
                    log.Info("OnReceiveValidAccounts. FrameworkResponse Successful. data: ", response.Data);

                    var rootNode = Json.Deserialize(response.Data) as IDictionary<string, object>;
                    if (rootNode != null)
                    {
                        object validLinksObject;

                        if (!rootNode.TryGetValue("validLinks", out validLinksObject) || validLinksObject == null)
                        {
                            log.Remote("CRITICAL.AccountLinkingDialog.ValidateLinks", "Could not get validLinks from json");

                            OnShowPopupMessage("[/s.accountlink_no_valid_networks]", Call<GameObject>.Make<bool>(CloseAfterPopup, true));

                            return;
                        }

                        // The list cast below throws if validLinks is not a list, and the foreach
                        // throws on a non-string element. Either lands in the catch, which only
                        // logs, so the overlay is already off and no buttons appear.
                        DebugUtils.Assert(validLinksObject is List<object>, 
                            "Unexpected type for validLinks: ", validLinksObject == null ? "null" : validLinksObject.GetType().FullName);

                        bool atLeastOneNetwork = false;

                        List<object> validLinksArr= (List<object>)validLinksObject;
                        foreach (string validLink in validLinksArr)
                        {
							if (string.IsNullOrEmpty (validLink)) {
								continue;
							}

							if (validLink == "fbid" && !Singleton<UserAccountManager>.Inst.IsNetworkDisabled (AuthPlatform.FBID)) {
								FBLoginAvail = true;
								atLeastOneNetwork = true;
							} else if (validLink == "kxid" && !Singleton<UserAccountManager>.Inst.IsNetworkDisabled (AuthPlatform.KXID)) {
								KXLLoginAvail = true;
								atLeastOneNetwork = true;
							} else if (validLink == "gpid" && !Singleton<UserAccountManager>.Inst.IsNetworkDisabled (AuthPlatform.GPID)) {
								GPLoginAvail = true;
								atLeastOneNetwork = true;
							} else if (validLink == "stid" && !Singleton<UserAccountManager>.Inst.IsNetworkDisabled (AuthPlatform.STEAM)) {
								SteamLoginAvail = true;
								atLeastOneNetwork = true;
							}
						}

						log.Info ("Valid links parsed. AtLeastOneNetwork: ", atLeastOneNetwork);

						if (!atLeastOneNetwork) {
							OnShowPopupMessage ("[/s.accountlink_no_valid_networks]", Call<GameObject>.Make<bool> (CloseAfterPopup, true));
						} else {
							// Showing network select also pushes its back action:
							// OpenNewGameScreen for a new game, otherwise Close.
							SetNetworkSelectState (true);
							ShowLoginButtons ();
						}
					}
					else
					{
						log.Remote("CRITICAL.AccountLinkingDialog.ParseJSON", "JSON data is null");

						OnShowPopupMessage("[/s.accountlink_no_valid_networks]", Call<GameObject>.Make<bool>(CloseAfterPopup, true));                        
					}
                }
                else
                {
                    log.Error("OnReceiveValidAccounts. FrameworkResponse was unsuccessful");

                    OnShowPopupMessage("[/s.accountlink_fail_recieve]", Call<GameObject>.Make<bool>(CloseAfterPopup, true));                    
                }
            }
            catch(Exception e)
            {
                log.Remote("CRITICAL.AccountLinkingDialog.OnReceiveValidAccounts", "Exception trying to turn on linking buttons: ", e);
            }
        }

        /// <summary>
        /// mPlatform holds AuthPlatform.ToString(), so comparing it with network.ToString() detects
        /// a switch to a different network; the earlier session is ended so that only one remote
        /// login is held. Cookies are cleared before logging in, and the result arrives in
        /// OnLoginComplete.
        /// </summary>
        public void LoginToAccount(AuthPlatform network)
        {
            log.Info("LoginToAccount: ", network);
            AccountLinkingAnalytics.LogFunnelStage_SelectNetwork(network);

            if (!string.IsNullOrEmpty(mPlatform) && mPlatform != network.ToString()) {
                log.Warn("Logging into a different network. Previously linking to ", mPlatform, " now attempting to link to ", network);
                LogoutOfRemoteAccount();
            }

            Singleton<WebView>.Inst.CleanCookies();
            Singleton<UserAccountManager>.Inst.Login(network, OnLoginComplete);
        }

        private void OnLoginComplete(UserAccountManager.LoginData data, UserAccountManager.LoginResult result)
        {
            log.Info("OnLoginComplete. Network: ", data.socialNetwork, " | Result: ", result);
            AccountLinkingAnalytics.LogFunnelStage_LoggedIn(data.socialNetwork, result == UserAccountManager.LoginResult.Success);
            // The remote source is recorded for display whether the login succeeded or failed.
            SetRemoteBase(data.socialNetwork);

            if (result == UserAccountManager.LoginResult.Success)
            {
                OnUserLoggedIn(data);
            }
            else
            {
                OnLoginFailed();
            }
        }

        /// <summary>
        /// Stores the login credentials for the later link request, then asks the server for both
        /// bases with the device platform; the reply goes to OnBaseComparisonReceived.
        /// </summary>
        private void OnUserLoggedIn(UserAccountManager.LoginData data)
        {
            log.Info(string.Format("Login successful for account linking: network -{0}", data.socialNetwork));
            mRemoteBaseSource = data.socialNetwork;
            mPlatform = data.socialNetwork.ToString();
            mAuthType = data.authType;
            mAuthData = data.authData;
            log.Info("LoginData. authType - ", mAuthType);

            Singleton<RootView>.Inst.FrameworkComms.GetAccountLink(
                mPlatform,
                mAuthType,
                mAuthData,
                Singleton<ClientProperties>.Inst.GetDevicePlatform().ToString(),
                Call<FrameworkResponse>.Make(OnBaseComparisonReceived)
            );
        }

        /// <summary>
        /// Empty mPlatform means there is no session to end, so repeated calls do nothing.
        /// </summary>
        private void LogoutOfRemoteAccount()
        {
            log.Info(string.Format("LogoutOfRemoteAccount. mPlatform = {0}", mPlatform));

            if (string.IsNullOrEmpty(mPlatform))
            {
                return;
            }

            // Only FBID, KXID and GPID have a logout call here; any other value just clears
            // mPlatform.
            switch (mPlatform)
            {
                case "FBID":
                    Singleton<UserAccountManager>.Inst.LogoutOfAccountType(AuthPlatform.FBID);
                    break;
                case "KXID":
                    Singleton<UserAccountManager>.Inst.LogoutOfAccountType(AuthPlatform.KXID);
                    break;
                case "GPID":
					Singleton<UserAccountManager>.Inst.LogoutOfAccountType(AuthPlatform.GPID);
					break;
            }

            mPlatform = string.Empty;
        }

        /// <summary>
        /// A failed reply is shown as an id conflict, and closing that popup shuts the dialog as a
        /// failed login.
        /// </summary>
        private void OnBaseComparisonReceived(FrameworkResponse response)
        {
            if (response.Successful)
            {
                InitBaseComparison(response.Data.ToString());
            }
            else
            {
                log.Error("Failed to get framework login response - ", response.Data);
                OnShowPopupMessage("[/s.accountlink_id_conflict]", Call<GameObject>.Make<bool>(CloseAfterPopup, true));
            }
        }

        /// <summary>
        /// The remote account has no base, so a confirm/cancel popup offers to link it instead of
        /// showing a comparison. The clicked button is reported to OnNewAccountConfirmed, which
        /// tells the two buttons apart by id.
        /// </summary>
        private void OnConnectedAccountIsNew()
        {
            SetSingleBaseDisplayState(false);
            SetBaseComparisonState(false);

            GenericPopupDialogController.ButtonSetup[] buttonSetup = new GenericPopupDialogController.ButtonSetup[]
            {
                new GenericPopupDialogController.ButtonSetup() { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = AccountLinkingDialogController.ID_LINK, label = "[/s.common_confirm]" },
                new GenericPopupDialogController.ButtonSetup() { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "cancel", label = "[/s.contextbutton_cancel:U]"}
            };

            // Back here returns to network select in GooglePlayGames mode; otherwise it closes the
            // fullscreen popup and fetches the networks again.
            if (mGooglePlayGamesAccountLink)
            {
                mBackButtonFunction.Push(ReturnToNetworkSelect);
            }
            else
            {
                mBackButtonFunction.Push(BackButtonPressedOnConnectedAccountIsNew);
            }

            // Context.Process fills the text's placeholders from this dialog's Context values.
            string contextString = CurrentContext.Process(@"[/s.account_linking_no_data_found]");

            Singleton<GameEventManager>.Inst.AddPopupDialog(
                "CONFIRM_LINK_EMPTY_ACCOUNT",
                 "[/s.empty_account_link]",
                 contextString,
                 buttonSetup,
                 Call<GameObject>.Make(OnNewAccountConfirmed),
                 true,
                 false
            );
        }

        private void BackButtonPressedOnConnectedAccountIsNew()
        {
            Singleton<UIManager>.Inst.CloseCurrentVisibleFullscreenDialog();
            OnLoginClicked();
        }

        /// <summary>
        /// Hides the loading overlay and shows a single OK popup under POPUP_DIALOG_TAG. The
        /// callback runs when the popup is dismissed; a null callback only closes the popup.
        /// </summary>
        private void OnShowPopupMessage(string message, Call<GameObject> callback = null)
        {
            SetLoadingState(false);
            GenericPopupDialogController.ButtonSetup[] buttonSetup = new GenericPopupDialogController.ButtonSetup[]
            {
                new GenericPopupDialogController.ButtonSetup() { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label = "[/s.ok:U]", isBackButtonDefault = true },
            };

            Singleton<GameEventManager>.Inst.AddPopupDialog(
                POPUP_DIALOG_TAG,
                "[/s.dialog_mr_title_uppercase]",
                message,
                buttonSetup,
                callback,
                true,
                false
            );
        }

        /// <summary>
        /// Expects a JSON object with exactly two entries keyed by user id, each holding nickname,
        /// level, planetId and totalCoins. With USER_ID_INT 101 and the reply
        /// {"101":{"planetId":3},"202":{"planetId":0}}, index 0 gets 101 and index 1 gets 202,
        /// which is fresh, so GoToBaseComparisonPhase opens OnConnectedAccountIsNew. A null parse
        /// returns with the overlay off and no screen shown.
        /// </summary>
        protected void InitBaseComparison(string data)
        {
            SetLoadingState(false);
            log.Info("base json data: ", data);

            var rootNode = Json.Deserialize(data) as IDictionary<string, object>;

            if (rootNode == null)
            {
                log.Error("base data json is null");
                return;
            }

            // Any count other than two shows a failure popup, and closing it shuts the dialog.
            if (rootNode.Count != 2)
            {
                log.Remote("Expected data on 2 bases. Received " + rootNode.Count, data);

                OnShowPopupMessage("[/s.accountlink_fail]", Call<GameObject>.Make<bool>(CloseAfterPopup, true));

                return;
            }

            mBaseData = new AccountBaseData[2];
            foreach (var kv in rootNode)
            {
                AccountBaseData b;
                b = new AccountBaseData();
                // Keys must be integer strings; int.Parse throws on anything else.
                b.id = int.Parse(kv.Key);

                var attributeData = kv.Value as IDictionary<string, object>;
                if (attributeData == null)
                {
                    log.Error("basedata is null");
                }

                object obj;
                if (attributeData.TryGetValue("nickname", out obj))
                {
                    b.name = obj.ToString();
                }
                else
                {
                    b.name = "No name received";
                }

                object lvl;
                if (attributeData.TryGetValue("level", out lvl))
                {
                    b.level = System.Convert.ToInt32(lvl);
                }
                else
                {
                    b.level = -1;
                }

                object MapId;
                if (attributeData.TryGetValue("planetId", out MapId))
                {
                    b.planetId = System.Convert.ToInt32(MapId);
                }
                else
                {
                    b.planetId = -1;
                }

                object totalC;
                if (attributeData.TryGetValue("totalCoins", out totalC))
                {
                    b.totalCoins = System.Convert.ToInt32(totalC);
                }
                else
                {
                    b.totalCoins = 0;
                }

                // Only planetId 0 marks a base with no progress.
                if (b.planetId == 0)
                {
                    b.freshAccount = true;
                }
                else
                {
                    b.freshAccount = false;
                }

                // Placement is by id, not by order in the reply. If neither key equals the current
                // user id, the later entry overwrites index 1 and index 0 stays all default.
                if (b.id == Singleton<Config>.Inst.USER_ID_INT)
                {
                    mBaseData[0] = b;
                }
                else
                {
                    mBaseData[1] = b;
                }
            }

            // Each side shows what it would gain, which is the other side's coins.
            mBaseData[0].coinsToBeAdded = mBaseData[1].totalCoins;
            mBaseData[1].coinsToBeAdded = mBaseData[0].totalCoins;

            SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_CURRENT), mBaseData[0], mLocalBaseSource);
            SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_OTHER), mBaseData[1], mRemoteBaseSource);

            GoToBaseComparisonPhase();
        }

        /// <summary>
        /// Both bases have progress: the comparison screen. Remote base empty: the confirm popup,
        /// which wins even when both are empty. Only the local base empty: the single-base screen.
        /// </summary>
        public void GoToBaseComparisonPhase()
        {
            if (!mBaseData[0].freshAccount && !mBaseData[1].freshAccount)
            {
                //Going to show base comparison
                SetBaseComparisonState(true);
            }
            else if (mBaseData[1].freshAccount)
            {
                OnConnectedAccountIsNew();
            }
            else if (mBaseData[0].freshAccount) //mBaseData[0].freshAccount - Current Account is empty
            {
                SetSingleBaseDisplayState(true);
            }
        }

        /// <summary>
        /// Copies one base into the given Context node under the keys the views read. It also fills
        /// bases.confirm after a pick.
        /// </summary>
        protected void SetupBaseData(Context c, AccountBaseData data, AuthPlatform network)
        {
            c["network"] = network.ToString();
            c["name"] = data.name;
            c["id"] = data.id;
            c["level"] = data.level;
            c["coins"] = data.totalCoins;
            c["pluscoins"] = data.coinsToBeAdded;
            c["mapid"] = data.planetId;
        }

        /// <summary>
        /// Null-checked because the serialized reference may be unassigned in the prefab.
        /// </summary>
        protected void SetLoadingState(bool active)
        {
            if (LoadingGameObject != null)
            {
                LoadingGameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Always hides network select, which pushes its own back action, and then pushes
        /// ReturnToNetworkSelect. Because this happens even when active is false, hiding adds two
        /// stack entries. The analytics stage is logged on every call.
        /// </summary>
        protected void SetBaseComparisonState(bool active)
        {
            SetLoadingState(false);
            SetNetworkSelectState(false);

            if (ContentBaseComparison != null)
            {
                ContentBaseComparison.SetActive(active);
            }
            mBackButtonFunction.Push(ReturnToNetworkSelect);

            // The analytics label is "currentId:otherId", for example "101:202".
            var bases = (mBaseData.Length >= 2) ? mBaseData[0].id + ":" + mBaseData[1].id : "baseData not set";
            AccountLinkingAnalytics.LogFunnelStage_CompareBasesShown(bases);
        }

        protected void SetSingleBaseDisplayState(bool active)
        {
            SetLoadingState(false);
            SetNetworkSelectState(false);

            if (ContentSingleBaseDisplay != null)
            {
                ContentSingleBaseDisplay.SetActive(active);
            }
            mBackButtonFunction.Push(ReturnToNetworkSelect);
            AccountLinkingAnalytics.LogFunnelStage_EmptyRemoteAccount();
        }

        /// <summary>
        /// The back action is pushed whether the screen is being shown or hidden.
        /// </summary>
        protected void SetNetworkSelectState(bool active)
        {
            if (ContentNetworkSelect != null)
            {
                ContentNetworkSelect.SetActive(active);
            }
            if (mIsNew)
            {
                mBackButtonFunction.Push(OpenNewGameScreen);
            }
            else
            {
                mBackButtonFunction.Push(Close);
            }
        }

        /// <summary>
        /// Starting fresh skips linking: the dialog closes through CloseAfterPopup as a failed
        /// login, which for a new game asks the game to load its base.
        /// </summary>
        public void OnNewGameClicked()
        {
            if (ContentNewGameScreen != null)
            {
                ContentNewGameScreen.SetActive(false);
            }

            SetLoadingState(true);
            CloseAfterPopup(null, true);
        }

        /// <summary>
        /// Hides the new-game screen, turns the overlay on, and requests the valid networks;
        /// OnReceiveValidAccounts handles the reply.
        /// </summary>
        public void OnLoginClicked()
        {
            if (ContentNewGameScreen != null)
            {
                ContentNewGameScreen.SetActive(false);
            }

            SetLoadingState(true);
            Singleton<RootView>.Inst.FrameworkComms.GetValidLinks(Call<FrameworkResponse>.Make(OnReceiveValidAccounts));
        }

        // hides login buttons
        public void HideLoginButtons()
        {
            // The GC and Steam buttons are not hidden here; ShowLoginButtons sets them from their
            // flags.
            if (FBLoginButton != null)
            {
                FBLoginButton.SetActive(false);
            }
            if (KXLLoginButton != null)
            {
                KXLLoginButton.SetActive(false);
            }
            if (GPLoginButton != null)
            {
                GPLoginButton.SetActive(false);
            }
        }

        /// <summary>
        /// Each button's visibility follows the flag set by OnReceiveValidAccounts.
        /// </summary>
        public void ShowLoginButtons()
        {
            log.Info("ShowLoginButtons fb: ", FBLoginAvail, " kxl: ", KXLLoginAvail, " gpl: ", GPLoginAvail, " gc: ", GCLoginAvail, " stm: ", SteamLoginAvail);
            if (FBLoginButton != null)
            {
                FBLoginButton.SetActive(FBLoginAvail);
            }
            if (KXLLoginButton != null)
            {
                KXLLoginButton.SetActive(KXLLoginAvail);
            }
            if (GPLoginButton != null)
            {
                GPLoginButton.SetActive(GPLoginAvail);
            }
            if (GCLoginButton != null)
            {
                GCLoginButton.SetActive(GCLoginAvail);
            }
            if (SteamLoginButton != null)
            {
                SteamLoginButton.SetActive(SteamLoginAvail);
            }

            // Repositioning the table closes the gaps left by hidden buttons.
            TableRepositionComponent 	networkSelectReposition =  ContentNetworkSelect.GetComponent<TableRepositionComponent>();
            if (networkSelectReposition != null)
            {
                networkSelectReposition.Reposition();
            }
        }

        /// <summary>
        /// Called on every login result so that Context shows the localized name of the network
        /// that was tried.
        /// </summary>
        public void SetRemoteBase(AuthPlatform baseSource)
        {
            mRemoteBaseSource = baseSource;
            CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = UserAccountManager.AuthPlatformToLocalisedKey(mRemoteBaseSource);
        }

        #region Login Button Handlers
        /// <summary>
        /// The remote source is set before logging in so that Context names the chosen network
        /// during loading. SetNetworkSelectState(false) hides the list and also pushes another back
        /// action.
        /// </summary>
        public void OnFacebookClicked()
        {
            mRemoteBaseSource = AuthPlatform.FBID;
            CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = UserAccountManager.AuthPlatformToLocalisedKey(mRemoteBaseSource);

            HideLoginButtons();

            if (ContentNewGameScreen != null)
            {
                ContentNewGameScreen.SetActive(false);
            }
            SetNetworkSelectState(false);

            SetLoadingState(true);

            LoginToAccount(AuthPlatform.FBID);
        }

        public void OnBelvoraLiveClicked()
        {
            mRemoteBaseSource = AuthPlatform.KXID;
            CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = UserAccountManager.AuthPlatformToLocalisedKey(mRemoteBaseSource);

            HideLoginButtons();

            if (ContentNewGameScreen != null)
            {
                ContentNewGameScreen.SetActive(false);
            }
            SetNetworkSelectState(false);

            SetLoadingState(true);

            LoginToAccount(AuthPlatform.KXID);
        }

        public void OnGooglePlusClicked()
        {
            mRemoteBaseSource = AuthPlatform.GPID;
			// This handler stores mRemoteBaseSource.ToString(); SetRemoteBase in OnLoginComplete
			// later replaces it with the localized key.
			CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = mRemoteBaseSource.ToString();

            HideLoginButtons();

            if (ContentNewGameScreen != null)
            {
                ContentNewGameScreen.SetActive(false);
            }
            SetNetworkSelectState(false);

            SetLoadingState(true);

			LoginToAccount(AuthPlatform.GPID);
        }

        public void OnGameCenterClicked()
        {
        }

        public void OnSteamClicked()
        {
            mRemoteBaseSource = AuthPlatform.STEAM;
            CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = UserAccountManager.AuthPlatformToLocalisedKey(mRemoteBaseSource);

            HideLoginButtons();

            SetNetworkSelectState(false);

            SetLoadingState(true);

            LoginToAccount(AuthPlatform.STEAM);
        }
        #endregion

        /// <summary>
        /// In GooglePlayGames mode a popup appears, and dismissing it closes this dialog and opens
        /// the link-to-Google dialog. Otherwise network select is shown again and the remote
        /// session is logged out.
        /// </summary>
        public void OnLoginFailed()
        {
            log.Info("OnLoginFailed");

            // That branch skips LogoutOfRemoteAccount; the logout still happens in
            // OnTaldevexDestroy because no link succeeded.
            if (mGooglePlayGamesAccountLink)
            {
                OnShowPopupMessage("[/s.accountlink_loginfail]", Call<GameObject>.Make(CloseAndShowLinkToGoogleDialog));
            }
            else
            {
                SetLoadingState(false);
                SetNetworkSelectState(true);

                // For a new game, network select was just made active, so
                // OnNetworkSelectDialogClose takes its first branch and goes straight back to the
                // new-game screen.
                if (mIsNew)
                {
                    OnNetworkSelectDialogClose();
                }
                else
                {
                    ShowLoginButtons();
                    OnShowPopupMessage("[/s.accountlink_loginfail]", null);
                }
                LogoutOfRemoteAccount();
            }
        }

        /// <summary>
        /// Used as the popup callback; the clicked GameObject is ignored.
        /// </summary>
        public void CloseAndShowLinkToGoogleDialog(GameObject obj)
        {
            Close();
            Singleton<GameEventManager>.Inst.ShowLinkToGoogleDialog(null);
        }

        /// <summary>
        /// Keep flags of 1 and 0 drive the keep/lose display. Keeping the current base leaves
        /// mDisconnectUser false, so a successful link shows a popup instead of reloading, unless
        /// finaliseAccountLinking's GUEST or GPID rule sets it.
        /// </summary>
        public void OnCurrentBaseSelected()
        {
            CurrentContext[CONTEXT_BASE_TO_KEEP] = mLocalBaseSource.ToString();
            CurrentContext[CONTEXT_BASE_TO_LOSE] = mRemoteBaseSource.ToString();
            CurrentContext["bases.0.keep"] = 1;
            CurrentContext["bases.1.keep"] = 0;

            log.Info("picked current base");
            mDisconnectUser = false;
            mSelectedBaseId = mBaseData[0].id.ToString();

            SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_CONFIRM), mBaseData[0], mLocalBaseSource);

            FirstConfirmationOfKeepDelete();
        }

        /// <summary>
        /// Keeping the other base means the game must switch to that user, so a successful link
        /// disconnects and reloads.
        /// </summary>
        public void OnOtherBaseSelected()
        {

            CurrentContext[CONTEXT_BASE_TO_KEEP] = mRemoteBaseSource.ToString();
            CurrentContext[CONTEXT_BASE_TO_LOSE] = mLocalBaseSource.ToString();
            CurrentContext["bases.0.keep"] = 0;
            CurrentContext["bases.1.keep"] = 1;

            log.Info(string.Format("picked other base"));
            mDisconnectUser = true;
            mSelectedBaseId = mBaseData[1].id.ToString();

            SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_CONFIRM), mBaseData[1], mRemoteBaseSource);

            FirstConfirmationOfKeepDelete();
        }

        /// <summary>
        /// First of two confirmations: the inline panel, whose back action hides it again.
        /// </summary>
        public void FirstConfirmationOfKeepDelete()
        {
            AccountLinkingAnalytics.LogFunnelStage_BaseSelected();
            ContentInlineConfirmation.SetActive(true);
            mBackButtonFunction.Push(OnCancelKeepDeleteDisplay);
        }

        /// <summary>
        /// Second confirmation: both selection screens are hidden, and each hide pushes back
        /// actions, before the final confirm content opens.
        /// </summary>
        public void OnConfirmWithKeepDeleteDisplay()
        {
            AccountLinkingAnalytics.LogFunnelStage_ConfirmSelection();
            SetBaseComparisonState(false);
            SetSingleBaseDisplayState(false);
            SetLoadingState(true);
            ContentInlineConfirmation.SetActive(false);
            OpenConfirmBaseLinkContent();
        }

        /// <summary>
        /// Puts both keep flags back to -1 ("none chosen") and hides the inline panel.
        /// </summary>
        public void OnCancelKeepDeleteDisplay()
        {
            CurrentContext["bases.0.keep"] = -1;
            CurrentContext["bases.1.keep"] = -1;
            ContentInlineConfirmation.SetActive(false);
        }

        /// <summary>
        /// Shows the final confirm screen over either selection screen; back runs
        /// OnConfirmBaseSelectionCancel.
        /// </summary>
        public void OpenConfirmBaseLinkContent()
        {
            SetLoadingState(false);

            if (ContentConfirmBaseSelect != null)
            {
                ContentConfirmBaseSelect.SetActive(true);
            }
            if (ContentBaseComparison != null)
            {
                ContentBaseComparison.SetActive(false);
            }
            if (ContentSingleBaseDisplay != null)
            {
                ContentSingleBaseDisplay.SetActive(false);
            }
            mBackButtonFunction.Push(OnConfirmBaseSelectionCancel);
        }

        /// <summary>
        /// The popup reports the clicked button's GameObject, whose name is the button id. The link
        /// button keeps the current base; cancel returns to network select.
        /// </summary>
        void OnNewAccountConfirmed(GameObject go)
        {
            if (go.name == ID_LINK)
            {

                CurrentContext[CONTEXT_BASE_TO_KEEP] = mLocalBaseSource.ToString();
                CurrentContext[CONTEXT_BASE_TO_LOSE] = mRemoteBaseSource.ToString();

                // mSelectedBaseId is not set on this path, so it stays empty unless an earlier
                // pick set it. finaliseAccountLinking treats empty as the current user.
                startAccountLinking(mBaseData[0].id.ToString());

            }
            else if (go.name == "cancel")
            {
                if(mGooglePlayGamesAccountLink)
                {
                    ReturnToNetworkSelect();
                }
                else
                {
                    SetLoadingState(false);
                    SetBaseComparisonState(false);
                    OnLoginClicked();
                }
            }
        }

        /// <summary>
        /// Posts the kept id together with the stored credentials as one JSON object string:
        /// {"keepingUserid":"101","platform":"FBID","auth_type":...,"auth_data":...}. The result
        /// goes to finaliseAccountLinking.
        /// </summary>
        void startAccountLinking(string keepingUserid)
        {
            Dictionary<string, string> loginInfo = new Dictionary<string, string>();
            loginInfo.Add("keepingUserid", keepingUserid);
            loginInfo.Add("platform", mPlatform);
            loginInfo.Add("auth_type", mAuthType);
            loginInfo.Add("auth_data", mAuthData);
            string serializedLoginInfo = Json.Serialize(loginInfo);

            Singleton<RootView>.Inst.FrameworkComms.PutAccountLink(serializedLoginInfo, Call<FrameworkResponse>.Make(finaliseAccountLinking));
        }

        /// <summary>
        /// On success the flag set here stops OnTaldevexDestroy from logging out. On failure the
        /// server's data is only logged, and the popup closes the dialog as a failed login.
        /// </summary>
        void finaliseAccountLinking(FrameworkResponse response)
        {
            AccountLinkingAnalytics.LogFunnelStage_AccountLinkComplete(response.Successful);

            if (response.Successful)
            {
                log.Info("Successfully account linked!");
                mAccountSuccessfullyLinked = true;

                // A GUEST local login gives up its guest token, and the remote network becomes the
                // saved primary login. A GPID remote account also becomes primary. Both cases
                // force the disconnect.
                if (mLocalBaseSource == AuthPlatform.GUEST)
                {
                    log.Info("Local Login is ", mLocalBaseSource, ", Switching to ", mRemoteBaseSource);
                    Singleton<UserAccountManager>.Inst.ClearGuestToken();
                    Singleton<GameLoginController>.Inst.PrimaryLoginType = mRemoteBaseSource;
                    Singleton<GameLoginController>.Inst.SaveLoginPreference();
                    mDisconnectUser = true;
                }
                else if (mRemoteBaseSource == AuthPlatform.GPID) // player may want to move back to facebook or belvora account
                {
                    log.Info("Local Login is ", mLocalBaseSource, ", Switching to ", mRemoteBaseSource);
                    Singleton<GameLoginController>.Inst.PrimaryLoginType = mRemoteBaseSource;
                    Singleton<GameLoginController>.Inst.SaveLoginPreference();
                    mDisconnectUser = true;
                }
                // The disconnect reloads the game through OnCommsDisconnection instead of showing
                // a popup.
                if (mDisconnectUser)
                {
                    SocialInviteSystemController socialInviteController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<SocialInviteSystemController>();

                    log.Info("Setting Callback: ", mSelectedBaseId, ", USER_ID ", Singleton<Config>.Inst.USER_ID);
                    if (socialInviteController != null)
                    {
                        // The social invite callback is registered for the reload only when the
                        // kept base is the current user or no base was recorded (the empty-account
                        // path). Keeping the other base skips it.
                        if (mSelectedBaseId == Singleton<Config>.Inst.USER_ID || mSelectedBaseId == string.Empty)
                        {
                            Game.Inst.GameReloadCallback += socialInviteController.CallbackAccountSwitchComplete;
                        }
                    }

                    Game.Inst.OnCommsDisconnection("Account link successful.", "alinkc");
                }
                else
                {                    
                    OnShowPopupMessage("[/s.accountlink_success]", Call<GameObject>.Make<bool>(CloseAfterPopup, false));
                }
            }
            else
            {
                // Empty data is logged as " no data ".
                string failureMessage = string.IsNullOrEmpty(response.Data) ? " no data " : response.Data;
                log.Info("Failed to account link: ", failureMessage);

                OnShowPopupMessage("[/s.accountlink_fail]", Call<GameObject>.Make<bool>(CloseAfterPopup, true));
            }
        }

        /// <summary>
        /// For a new game, this first asks the game to load its base. A successful outcome
        /// (loginFailed false) opens the social dialog before closing; failures just close.
        /// </summary>
        void CloseAfterPopup(GameObject go, bool loginFailed)
        {
            log.Info("CloseAfterPopup " + loginFailed);

            if (mIsNew)
            {
                Game.Inst.GetBaseOnGameReady();
            }
            if (!loginFailed)
            {
                SocialInviteSystemController socialInviteController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<SocialInviteSystemController>();
                if (socialInviteController != null)
                {
                    socialInviteController.OpenSocialDialog();
                }
            }
            Close();
        }

        /// <summary>
        /// The user-close analytics stage is logged on every close, including after a successful
        /// link.
        /// </summary>
        public override void Close()
        {
            AccountLinkingAnalytics.LogFunnelStage_UserClose();
            base.Close();
        }

        /// <summary>
        /// For a new game with network select visible, this returns to the new-game screen instead
        /// of closing. In every other case it closes as a failed login.
        /// </summary>
        public void OnNetworkSelectDialogClose()
        {
            if (mIsNew && ContentNetworkSelect != null && ContentNetworkSelect.activeInHierarchy)
            {

                if (ContentNewGameScreen != null)
                {
                    ContentNewGameScreen.SetActive(true);
                    SetLoadingState(false);
                }
                
                ContentNetworkSelect.SetActive(false);
            }
            else
            {
                OnCloseButtonPressed();
            }
        }

        public void OnCloseButtonPressed()
        {
            log.Info("OnCloseButtonPressed");
            CloseAfterPopup(null, true);
        }

        /// <summary>
        /// The final confirmation sends the link request for the chosen base; if no base was
        /// picked, it only logs an error.
        /// </summary>
        public void OnConfirmBaseSelectionConfirm()
        {
            AccountLinkingAnalytics.LogFunnelStage_FinalUserConfirmation(mSelectedBaseId);
            if (!string.IsNullOrEmpty(mSelectedBaseId))
            {
                startAccountLinking(mSelectedBaseId);
            }
            else
            {
                log.Error("BaseIndex not set before attempting to link");
            }
        }

        /// <summary>
        /// Restores the screen the pick was made from: the single-base screen when the local base
        /// was empty, otherwise the comparison.
        /// </summary>
        public void OnConfirmBaseSelectionCancel()
        {
            CurrentContext["bases.0.keep"] = -1;
            CurrentContext["bases.1.keep"] = -1;

            if (ContentConfirmBaseSelect != null)
            {
                ContentConfirmBaseSelect.SetActive(false);
            }

            // Reads mBaseData, so this expects InitBaseComparison to have run.
            if (mBaseData[0].freshAccount)
            {
                ContentSingleBaseDisplay.SetActive(true);
            }
            else
            {
                ContentBaseComparison.SetActive(true);
            }
        }

        /// <summary>
        /// In GooglePlayGames mode this closes and opens the link-to-Google dialog. Otherwise it
        /// unwinds every screen and refetches the networks, which shows network select again. Each
        /// unwind step pushes more back entries.
        /// </summary>
        public void ReturnToNetworkSelect()
        {
            if (mGooglePlayGamesAccountLink)
            {
                Close();
                Singleton<GameEventManager>.Inst.ShowLinkToGoogleDialog(null);
            }
            else
            {
                OnConfirmBaseSelectionCancel();
                OnCancelKeepDeleteDisplay();
                SetSingleBaseDisplayState(false);
                SetBaseComparisonState(false);
                OnLoginClicked();
            }
        }

        /// <summary>
        /// Hiding network select pushes a back action. The overlay is turned off only when the
        /// new-game screen exists.
        /// </summary>
        public void OpenNewGameScreen()
        {
            SetNetworkSelectState(false);
            if (ContentNewGameScreen != null)
            {
                ContentNewGameScreen.SetActive(true);
                SetLoadingState(false);
            }
        }

        bool IsGoBackCommand(int action)
        {
            return action == (int)MainSiteMenuController.Command.BACK;
        }

        //actions pushed from controller into the views
        public override bool ProcessInput(int action)
        {
            // Back first dismisses an open message popup. Otherwise it pops and runs one undo
            // step, and with an empty stack it shows the quit popup. Back is always consumed;
            // other actions go to the base class.
            if (IsGoBackCommand(action))
            {
                // Message popups are registered under a tag derived from POPUP_DIALOG_TAG, so the
                // same lookup finds any of them.
                string tag = Singleton<GameEventManager>.Inst.GetGenericPopupTag(POPUP_DIALOG_TAG);
				if (Singleton<UIManager>.Inst.DialogPackageWithTagExistsAndVisible(tag))
				{
					DialogPackage popupDialogPackage = Singleton<UIManager>.Inst.GetDialogPackageWithTag(tag);
					if (popupDialogPackage != null && popupDialogPackage.Dialog != null)
					{
						// When no dialog object is found, the popup is closed by its tag instead.
						popupDialogPackage.Dialog.BackButtonClose();
					}
					else
					{
						Singleton<UIManager>.Inst.CloseDialogWithTag(tag);
					}
					return true;
				}

                // Only one undo step runs per back press; any actions it pushes are handled by
                // later presses.
                if (mBackButtonFunction != null && mBackButtonFunction.Count > 0)
                {
                    Action backFunction = mBackButtonFunction.Pop();
                    backFunction();
                }
                else
                {
                    Singleton<RootView>.Inst.SpawnQuitGamePopup(RootView.LAYER_WARNING_DIALOGS, 0);
                }
                return true;
            }
            return base.ProcessInput(action);
        }
    }
}
