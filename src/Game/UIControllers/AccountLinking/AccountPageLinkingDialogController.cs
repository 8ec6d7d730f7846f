/*
 * Drives a multi-step account-linking dialog. Init logs the user into the chosen network; on
 * success a new AccountLinkingController fetches a comparison of the local and remote bases, and
 * the results fill the shared Context under "dialog.accountlinking". A stack of State values
 * decides which child GameObjects are visible: each step pushes a state, and back or cancel pops
 * to the previous non-loading one. Button handlers record which base to keep and then ask the
 * controller to link, and the completion handler may switch the primary login type and force a
 * reconnect. Destroying the dialog unsubscribes from the controller, clears the context and logs
 * out of the remote network unless linking succeeded.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Comms.Framework;
using Game.Controllers.Base;
using Game.Event;
using Game.Accounts;
using Game.Entity;
using Game.Script;
using Lib.Engine.Script;

namespace Game.UIControllers.AccountLinking
{
	public class AccountPageLinkingDialogController : DialogController
	{
		private const string	CONTEXT_STRING				= "dialog.accountlinking";
		private const string	CONTEXT_BASE_DATA_CURRENT	= "bases.0";
		private const string	CONTEXT_BASE_DATA_OTHER		= "bases.1";
		private const string	CONTEXT_BASE_DATA_CONFIRM	= "bases.confirm";
		private const string	CONTEXT_LOCAL_BASE_SOURCE  	= "bases.source.local";
		private const string	CONTEXT_REMOTE_BASE_SOURCE 	= "bases.source.remote";

		private const string	CONTEXT_BASE_TO_KEEP		= "bases.confirm.decision.keep";
		private const string	CONTEXT_BASE_TO_LOSE		= "bases.confirm.decision.lose";

		/// <summary>
		/// Each value maps to GameObjects through StateToDialogMappings; None is returned by
		/// CurrentDialogState only when the stack is empty.
		/// </summary>
		private enum State
		{
			None,
			Loading,
			LinkToEmptyRemoteAccount,
			BaseComparisonTwoValidBases,
			BaseComparisonTwoValidBasesInlineConfirmation,
			BaseComparisonTwoValidBasesFinalConfirmation
		}

		/// <summary>
		/// Inspector-set pairing; SetStateVisibilty toggles every entry whose state matches, so one
		/// state can drive several objects.
		/// </summary>
		[System.Serializable] private class StateDialogMapping : Lib.Core.SyviTia
		{
			public State				state;
			public GameObject			gameobject;
		}

		public const string POPUP_DIALOG_TAG = "ACCOUNT_LINKING_SIMPLE_MESSAGE";

		#region Serialized private variables
		[SerializeField] private Lib.Engine.Components.ContextPathComponent	PathComponent;
		#endregion

		#region Public variables
		#endregion
		#region Protected variables
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(AccountPageLinkingDialogController));
		#endregion
		#region Private variables
		private Context							CurrentContext;
		private AccountLinkingController 		mAccountLinkingController;
		/// <summary>
		/// Holds the path of shown states; only the top entry is visible, and Loading entries are
		/// skipped when popping.
		/// </summary>
		private Stack<State>					mStateStack = new Stack<State>();
		private com.belvora.net.proto.AuthPlatform 		mLocalAccountType = com.belvora.net.proto.AuthPlatform.NONE;
		/// <summary>
		/// Written only after a successful login, so it stays NONE if login fails, and that NONE
		/// value is still passed to LogoutOfAccountType on destroy.
		/// </summary>
		private com.belvora.net.proto.AuthPlatform 		mRemoteAccountType = com.belvora.net.proto.AuthPlatform.NONE;
		[SerializeField] private StateDialogMapping[]	StateToDialogMappings;
		
		private AccountLinkingController.AccountBaseData	mLocalBaseData;
		private AccountLinkingController.AccountBaseData	mRemoteBaseData;
		
		/// <summary>
		/// Set to true only when the remote base is chosen; on success it makes
		/// OnAccountLinkComplete drop the comms connection instead of showing the success popup.
		/// </summary>
		private bool			mDisconnectUser = false;
		/// <summary>
		/// Once true, OnTaldevexDestroy skips the remote logout so the new link is kept.
		/// </summary>
		private bool			mAccountSuccessfullyLinked = false;
		
		public  Action<AccountPageLinkingDialogController>	OnAccountLinkFinished;
		
		/// <summary>
		/// Stays empty on the link-to-empty-remote path; OnAccountLinkComplete treats empty the
		/// same as the current USER_ID when deciding whether to register the reload callback.
		/// </summary>
		private string mSelectedBaseId = string.Empty;
		private string mPlatform = string.Empty;
		private string mAuthType = string.Empty;
		private string mAuthData = string.Empty;
		#endregion
		#region DialogController implementation
		/// <summary>
		/// Loading is pushed before any request, so the stack has a bottom entry while login and
		/// the base comparison run.
		/// </summary>
		public void Init(com.belvora.net.proto.AuthPlatform network)
		{
			log.Info("Init: ", network);
			
			//First thing to do is to show loading screen. We want to display only 1 dialog at a time
			PushDialog(State.Loading);
			
			AccountLinkingAnalytics.LogFunnelStage_SelectNetwork(network);
			UserAccountManager.Inst.Login(network, OnUserLoggedIn);
		}
		
		/// <summary>
		/// Listeners are notified first, before the controller reference and context data are
		/// cleared.
		/// </summary>
		protected override void OnTaldevexDestroy()
		{			
			if (OnAccountLinkFinished != null)
			{
				OnAccountLinkFinished(this);
			}
			// Log out of the linked account
			if (!mAccountSuccessfullyLinked)
			{
				UserAccountManager.Inst.LogoutOfAccountType(mRemoteAccountType);
			}
			// Clear local account linking controller
			if (mAccountLinkingController != null)
			{
				mAccountLinkingController.OnBaseComparisonReceived	-= OnBaseDataReceived;
				mAccountLinkingController.OnAccountLinkComplete 	-= OnAccountLinkComplete;
				mAccountLinkingController.OnError 					-= OnError;
				mAccountLinkingController							= null;
			}
			if (Context.Root != null)
			{
				Context.Root.ClearData(CONTEXT_STRING);
			}
			base.OnTaldevexDestroy();
		}
		#endregion
		#region Account linking controller event handlers
		/// <summary>
		/// Any controller error shows its message; after OK the dialog closes without opening the
		/// social dialog.
		/// </summary>
		private void OnError(string localisedMessage, string readableMessage)
		{
			log.Info("OnError: ", readableMessage);
			OnShowPopupMessage(localisedMessage, Call<GameObject>.Make<bool>(CloseAfterPopup, true));
		}
		
		/// <summary>
		/// On failure this ends in a popup. On success it stores the platform and auth values that
		/// both GetBaseComparison and the later StartAccountLinking call need, then wires up a
		/// fresh controller.
		/// </summary>
		private void OnUserLoggedIn(UserAccountManager.LoginData data, UserAccountManager.LoginResult result)
		{
			log.Info("OnUserLoggedIn: ", data.socialNetwork, " result: ", result);
			AccountLinkingAnalytics.LogFunnelStage_LoggedIn(data.socialNetwork, result == UserAccountManager.LoginResult.Success);
			
			if (result != UserAccountManager.LoginResult.Success)
			{
				log.Error("Login Failed");
				OnShowPopupMessage("[/s.accountlink_loginfail]", Call<GameObject>.Make<bool>(CloseAfterPopup, true));
				return;
			}
			
			if (mAccountLinkingController != null)
			{
				//Should never happen because we should not allow user to select a network if a login is running
				log.Error("Critical.Error.AcountPageLinkingDialogController.Init already called. mAccountLinkingController is not null");
				return;
			}
			
			mPlatform = data.socialNetwork.ToString();			
			if (string.IsNullOrEmpty(mPlatform))
			{
				log.Error("Critical.Error.AcountPageLinkingDialogController.Init AuthPlatform is not setup for Account Linking in Framework Mapping: ", data.socialNetwork);				
				Close();
				return;
			}
			
			mAuthType 	= data.authType;
			mAuthData 	= data.authData;			
			mLocalAccountType 	= GameLoginController.Inst.PrimaryLoginType;			
			mRemoteAccountType 	= data.socialNetwork;
			
			PathComponent.Path	= CONTEXT_STRING;
			CurrentContext		= Context.Root.Get(CONTEXT_STRING);
			// -1 marks neither base as chosen; the use-local and use-remote handlers later write 1
			// for the kept base and 0 for the other.
			CurrentContext[CONTEXT_BASE_DATA_CURRENT + ".keep"] 	= -1;
			CurrentContext[CONTEXT_BASE_DATA_OTHER + ".keep"] 		= -1;
			CurrentContext[CONTEXT_LOCAL_BASE_SOURCE] = UserAccountManager.AuthPlatformToLocalisedKey(mLocalAccountType);
			CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = UserAccountManager.AuthPlatformToLocalisedKey(mRemoteAccountType);
			
			// Handlers are attached before the request is sent, so even a response delivered
			// during the call reaches them.
			mAccountLinkingController = new AccountLinkingController();
			mAccountLinkingController.OnBaseComparisonReceived 	+= OnBaseDataReceived;
			mAccountLinkingController.OnAccountLinkComplete 	+= OnAccountLinkComplete;
			mAccountLinkingController.OnError 					+= OnError;
			
			mAccountLinkingController.GetBaseComparison(mPlatform, mAuthType, mAuthData);
		}
		#endregion
		
		#region Dialog actions
		/// <summary>
		/// Close rather than PopDialog, so the whole dialog ends regardless of stack depth.
		/// </summary>
		public void OnClosePressed()
		{
			log.Info("OnClosePressed");
			
			Close();
		}
		
		public void OnCancelPressed()
		{
			log.Info("OnCancelPressed");
			
			PopDialog();
		}
		
		/// <summary>
		/// mSelectedBaseId is not set on this path, so the local base id is passed directly.
		/// </summary>
		public void OnLinkToEmptyRemoteAccountConfirm()
		{
			CurrentContext[CONTEXT_BASE_TO_KEEP] = mLocalAccountType.ToString();
			CurrentContext[CONTEXT_BASE_TO_LOSE] = mRemoteAccountType.ToString();
			
			mAccountLinkingController.StartAccountLinking(mLocalBaseData.id.ToString(), mPlatform, mAuthType, mAuthData);
			
			PushDialog(State.Loading);
		}
		
		/// <summary>
		/// The local base is kept and the user stays connected. The confirmation panel shows the
		/// local base as primary, with the remote base's coins as the amount added.
		/// </summary>
		public void OnTwoBaseCompareUseLocal()
		{
			log.Info("OnTwoBaseCompareUseLocal");
			
			CurrentContext[CONTEXT_BASE_TO_KEEP] = mLocalAccountType.ToString();
			CurrentContext[CONTEXT_BASE_TO_LOSE] = mRemoteAccountType.ToString();
			CurrentContext[CONTEXT_BASE_DATA_CURRENT + ".keep"] = 1;
			CurrentContext[CONTEXT_BASE_DATA_OTHER + ".keep"] = 0;
			mDisconnectUser = false;
			mSelectedBaseId = mLocalBaseData.id.ToString();
			SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_CONFIRM), mLocalBaseData, mRemoteBaseData, mLocalAccountType);
			
			PushDialog(State.BaseComparisonTwoValidBasesInlineConfirmation);
		}
		
		/// <summary>
		/// Mirrors OnTwoBaseCompareUseLocal with the remote base kept; mDisconnectUser is set so a
		/// successful link triggers a reconnect.
		/// </summary>
		public void OnTwoBaseCompareUseRemote()
		{
			log.Info("OnTwoBaseCompareUseRemote");
			
			CurrentContext[CONTEXT_BASE_TO_KEEP] = mRemoteAccountType.ToString();
			CurrentContext[CONTEXT_BASE_TO_LOSE] = mLocalAccountType.ToString();
			CurrentContext[CONTEXT_BASE_DATA_CURRENT + ".keep"] = 0;
			CurrentContext[CONTEXT_BASE_DATA_OTHER + ".keep"] = 1;
			mDisconnectUser = true;
			mSelectedBaseId = mRemoteBaseData.id.ToString();
			SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_CONFIRM), mRemoteBaseData, mLocalBaseData, mRemoteAccountType);
			
			PushDialog(State.BaseComparisonTwoValidBasesInlineConfirmation);
		}
		
		public void OnTwoBaseCompareInlineConfirm()
		{
			log.Info("OnTwoBaseCompareInlineConfirm");
			
			PushDialog(State.BaseComparisonTwoValidBasesFinalConfirmation);
		}
		
		public void OnTwoBaseCompareFinalConfirm()
		{
			log.Info("OnTwoBaseCompareFinalConfirm");
			
			// Sends the base chosen earlier; Loading is then pushed on top, leaving the
			// confirmation steps below it on the stack.
			mAccountLinkingController.StartAccountLinking(mSelectedBaseId, mPlatform, mAuthType, mAuthData);
			
			PushDialog(State.Loading);
		}
		
		/// <summary>
		/// Expects exactly two bases, one flagged isLocalAccount; any other count, or neither
		/// flagged, closes the dialog. Example: bases = [remote, local] takes the else-if branch,
		/// giving local = bases[1] and remote = bases[0].
		/// </summary>
		private void OnBaseDataReceived(List<AccountLinkingController.AccountBaseData> bases)
		{
			if (bases.Count != 2)
			{
				log.Error("AccountLinkingBaseComparisonController.Init - Invalid number of Bases");
				Close();
				return;
			}
			
			if (bases[0].isLocalAccount)
			{
				mLocalBaseData = 	bases[0];
				mRemoteBaseData = 	bases[1];
			}
			else if (bases[1].isLocalAccount)
			{
				mLocalBaseData = 	bases[1];
				mRemoteBaseData = 	bases[0];
			}
			else
			{
				log.Remote("ERROR.AccountPageLinkingDialogController.OnBaseDataReceived", "AccountLinkingBaseComparisonController.Init - Neither base belongs to the local user");
				Close();
				return;
			}
			
			// Each panel gets its own base plus the other base's coins, shown as "pluscoins".
			SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_CURRENT), mLocalBaseData, mRemoteBaseData, mLocalAccountType);
			SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_OTHER), 	 mRemoteBaseData, mLocalBaseData, mRemoteAccountType);
			
			// Two non-fresh bases lead to the comparison choice, and a non-fresh local base with a
			// fresh remote base leads to the simpler empty-remote confirmation. Any combination
			// with a fresh local base is only logged remotely, and no new state is pushed.
			if (!mLocalBaseData.freshAccount && !mRemoteBaseData.freshAccount)
			{
				PushDialog(State.BaseComparisonTwoValidBases);
			}
			else if (!mLocalBaseData.freshAccount && mRemoteBaseData.freshAccount)
			{
				PushDialog(State.LinkToEmptyRemoteAccount);
			}
			else
			{
				log.Remote("ERROR.AccountPageLinkingDialogController.OnBaseDataReceived", "Unsupported Base Combination. Is Fresh Account? (Local: ", mLocalBaseData.freshAccount, "), (Remote: ", mRemoteBaseData.freshAccount, ")");
			}
		}
		
		/// <summary>
		/// Writes one base's display fields into c; pluscoins comes from otherAccount so the panel
		/// can show what the link would add.
		/// </summary>
		protected void SetupBaseData(Context c, AccountLinkingController.AccountBaseData data, AccountLinkingController.AccountBaseData otherAccount, com.belvora.net.proto.AuthPlatform network)
		{
			c["network"] = network.ToString();
			c["name"] = data.name;
			c["id"] = data.id;
			c["level"] = data.level;
			c["coins"] = data.totalCoins;
			c["pluscoins"] = otherAccount.totalCoins;
			c["mapid"] = data.planetId;
		}
		
		/// <summary>
		/// On success the primary login may switch. Example: a local GUEST linking to any other
		/// network makes that network primary and clears the guest token; a non-guest local account
		/// linking to KIXKEN makes KIXKEN primary. The new type is saved only when it differs from
		/// the old one.
		/// </summary>
		private void OnAccountLinkComplete(FrameworkResponse response)
		{
			log.Info("OnAccountLinkComplete. Success: ", response.Successful, " Data: ", response.Data);
			AccountLinkingAnalytics.LogFunnelStage_AccountLinkComplete(response.Successful);
			
			if (response.Successful)
			{
				log.Info("Successfully account linked!");
				mAccountSuccessfullyLinked = true;
				
				com.belvora.net.proto.AuthPlatform newLocalAccountType = mLocalAccountType;
				
				// We switch the primary login in the following cases:
				// A: If we link into a kixken account we switch to kixken.
				// B: We switch to a local auth account if the guest account is linked with a real account. ex. guest into Facebook or kixken
				if (mRemoteAccountType == com.belvora.net.proto.AuthPlatform.KIXKEN)
				{
					newLocalAccountType = com.belvora.net.proto.AuthPlatform.KIXKEN;
				}
				if (mLocalAccountType == com.belvora.net.proto.AuthPlatform.GUEST)
				{
					newLocalAccountType = mRemoteAccountType;
					UserAccountManager.Inst.ClearGuestToken();
				}
				
				if (newLocalAccountType != mLocalAccountType)
				{
					log.Info("Local Login is ", mLocalAccountType, ", Switching to ", newLocalAccountType);
					GameLoginController.Inst.PrimaryLoginType = newLocalAccountType;
					GameLoginController.Inst.SaveLoginPreference();
				}
				
				// Drops the connection when the remote base was chosen or the remote network is
				// KIXKEN. The social invite callback is hooked to the game reload only when the
				// kept base id matches the current USER_ID or is empty.
				if (mDisconnectUser || mRemoteAccountType == com.belvora.net.proto.AuthPlatform.KIXKEN)
				{
					log.Info("OnCommsDisconnection mSelectedBaseId ", mLocalAccountType, ", USER_ID ", Config.Inst.USER_ID);

					SocialInviteSystemController ss = Singleton<RootView>.Inst.BaseControl.FindFirstObj<SocialInviteSystemController>();
					log.Info("Setting Callback: ", mSelectedBaseId, ", USER_ID ", Config.Inst.USER_ID);
					if (ss != null)
					{
						if (mSelectedBaseId == Config.Inst.USER_ID || mSelectedBaseId == string.Empty)
						{
							Game.Inst.GameReloadCallback += ss.CallbackAccountSwitchComplete;					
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
				// The response data is only logged; the user sees the ID-conflict message whatever
				// the cause.
				string data = 	string.IsNullOrEmpty(response.Data) ? " no data " : response.Data;
				log.Info("Failed to account link: ", data);
				OnShowPopupMessage("[/s.accountlink_id_conflict]", Call<GameObject>.Make<bool>(CloseAfterPopup, true));
			}
		}
		
		/// <summary>
		/// The popup has one OK button and the POPUP_DIALOG_TAG tag, which ProcessInput looks up so
		/// the back key can dismiss it.
		/// </summary>
		private void OnShowPopupMessage(string messageLocalisedKey, Call<GameObject> callback = null)
		{						
			GenericPopupDialogController.ButtonSetup[] buttons = {						
							new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label="[/s.ok:U]", isBackButtonDefault=true},};
			Singleton<GameEventManager>.Inst.AddPopupDialog(AccountPageLinkingDialogController.POPUP_DIALOG_TAG, "[/s.dialog_mr_title_uppercase]", messageLocalisedKey, buttons, callback, blockInputOnPopup:true, loadFromResource:false);
		}
		
		/// <summary>
		/// The error and failure paths pass true; only the success popup passes false, which also
		/// opens the social dialog after closing.
		/// </summary>
		private void CloseAfterPopup(GameObject go,  bool loginFailed)
		{
			log.Info("CloseAfterPopup " + loginFailed);
			
			Close();
			
			if (!loginFailed)
			{
				SocialInviteSystemController ss = Singleton<RootView>.Inst.BaseControl.FindFirstObj<SocialInviteSystemController>();
				if (ss != null)
				{
					ss.OpenSocialDialog();
				}
			}
		}
		#endregion
		
		#region State dialog methods
		private State CurrentDialogState
		{
			get { return mStateStack.Count > 0 ? mStateStack.Peek() : State.None; }
		}
		
		/// <summary>
		/// Hides the current top state before showing the new one, so one mapped state is visible
		/// at a time; it then reports the funnel stage for the new state.
		/// </summary>
		private void PushDialog(State state)
		{
			if (mStateStack.Count > 0)
			{
				SetStateVisibilty(mStateStack.Peek(), false);
			}
			SetStateVisibilty(state, true);
			mStateStack.Push(state);
			LogDialogPush(state);
		}
		
		private void LogDialogPush(State state)
		{
			if (state == State.BaseComparisonTwoValidBases)
			{
				AccountLinkingAnalytics.LogFunnelStage_CompareBasesShown(mLocalBaseData.id + ":" + mRemoteBaseData.id);
			}
			else if (state == State.BaseComparisonTwoValidBasesInlineConfirmation)
			{
				AccountLinkingAnalytics.LogFunnelStage_BaseSelected();
			}
			else if (state == State.BaseComparisonTwoValidBasesFinalConfirmation)
			{
				AccountLinkingAnalytics.LogFunnelStage_ConfirmSelection();
			}
			else if (state == State.LinkToEmptyRemoteAccount)
			{
				AccountLinkingAnalytics.LogFunnelStage_EmptyRemoteAccount();
			}
		}
        
		/// <summary>
		/// Example: with stack Loading, BaseComparisonTwoValidBases,
		/// BaseComparisonTwoValidBasesInlineConfirmation, one pop hides the inline confirmation and
		/// shows the comparison again. A second pop removes the comparison, discards the Loading
		/// below it and, with the stack empty, closes the dialog. Skipped Loading entries need no
		/// hiding because PushDialog already hid them.
		/// </summary>
		public void PopDialog()
		{
			if (mStateStack.Count == 0)
			{
				log.Warn("PopDialog called but there are no Dialogs on the Stack. Closing Dialog");
				Close();
			}
			else
			{
				SetStateVisibilty(mStateStack.Peek(), false);
				mStateStack.Pop();
				
				//Skip the Loading Dialog
				while (mStateStack.Count > 0 && mStateStack.Peek() == State.Loading)
				{
					mStateStack.Pop();
				}
				
				if (mStateStack.Count > 0)
				{
					SetStateVisibilty(mStateStack.Peek(), true);
				}
				else
				{
					log.Warn("PopDialog: Popped the last Dialog from the Stack");
					Close();
				}
			}
		}
        
		/// <summary>
		/// Each Close call in this class logs the UserClose funnel stage, including those after
		/// errors or a successful link.
		/// </summary>
		public override void Close()
		{
			AccountLinkingAnalytics.LogFunnelStage_UserClose();

			base.Close();
		}

		private void SetStateVisibilty(State state, bool visible)
		{
			log.Info("SetStateVisibilty - ", state, ": ", visible);
			
			foreach (StateDialogMapping mapping in StateToDialogMappings)
			{
				if (mapping.state == state)
				{
					mapping.gameobject.SetActive(visible);
				}
			}
		}
		#endregion
		#region Trapdoor methods
		private bool IsGoBackCommand(int action)
		{
			return (action == Lib.Engine.Event.InputActionType.GoBack);
		}
		
		/// <summary>
		/// Back is always consumed here. A visible popup with this dialog's tag is closed first,
		/// through its own back-button handler when it has a dialog; otherwise the dialog steps
		/// back one state.
		/// </summary>
		public override bool ProcessInput(int action)
		{
			if (IsGoBackCommand(action))
			{
				string popUpTag = Singleton<GameEventManager>.Inst.GetGenericPopupTag(POPUP_DIALOG_TAG);
				if (UIManager.Inst.DialogPackageWithTagExistsAndVisible(popUpTag))
				{
					DialogPackage dialogPackage = UIManager.Inst.GetDialogPackageWithTag(popUpTag);
					if (dialogPackage != null && dialogPackage.Dialog != null)
					{
						dialogPackage.Dialog.BackButtonClose();
					}
					else
					{
						UIManager.Inst.CloseDialogWithTag(popUpTag);
					}
					return true;
				}		
				PopDialog();
				return true;
			}
			return base.ProcessInput(action);
		}
		#endregion
	}
}
