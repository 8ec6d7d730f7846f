/*
 * Shows the current primary login type and offers logout or, for guest accounts, deletion of the
 * guest token, each behind a yes/no confirmation popup. It subscribes to GameLoginController's
 * primary-type change event in Awake and unsubscribes on destroy, so the label follows changes
 * such as a successful account link.
 */
using UnityEngine;
using com.belvora.net.proto;
using Game.Accounts;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine;
using Lib.Engine.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core;
using Game.Event;
using Game.Entity;
using Game.Script;

namespace Game.UIControllers.AccountLinking
{
	public class AccountPagePrimaryAccountItemController : TaldevexBehaviour 
	{
		private const string	CONFIRMATION_DIALOG_TITLE 					= "[/s.accounts_page_title]";
		private const string	CONFIRMATION_DIALOG_DELETE_GUEST_TOKEN_BODY	= "[/s.delete_guest_token_warning]";
		private const string	CONFIRMATION_DIALOG_LOGOUT_BODY				= "[/s.account_logout_warning]";
		
		[SerializeField]
		private GameObject				LogoutButton;
		[SerializeField]
		private GameObject				DeleteGuestAccountButton;
		[SerializeField]
		private ContextLabelComponent	PrimaryAccountLabelValue;
		
		private void Awake()
		{
			SetPrimaryAccount(GameLoginController.Inst.PrimaryLoginType);
			GameLoginController.Inst.OnPrimaryLoginTypeChanged += SetPrimaryAccount;
		}
		
		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			
			GameLoginController.Inst.OnPrimaryLoginTypeChanged -= SetPrimaryAccount;
		}
		
		/// <summary>
		/// Builds the label key from the enum name, e.g. GUEST gives "[/s.GUEST]"; the delete
		/// button is shown only for GUEST. Either serialized reference may be unset.
		/// </summary>
		public void SetPrimaryAccount(AuthPlatform network)
		{
			if(DeleteGuestAccountButton != null)
			{
				DeleteGuestAccountButton.SetActive(network == AuthPlatform.GUEST);
			}
			if(PrimaryAccountLabelValue != null)
			{
				string val = "[/s." + network.ToString() + "]";
				PrimaryAccountLabelValue.SetText(val);
			}
		}
		
		public void OnDeleteGuestAccountClicked()
		{
			Debug.Log("OnDeleteGuestTokenClicked");
			SpawnConfirmationPopup(CONFIRMATION_DIALOG_TITLE, CONFIRMATION_DIALOG_DELETE_GUEST_TOKEN_BODY, Call.Make(DeleteGuestAccount));
		}
		
		public void OnLogoutClicked()
		{
			Debug.Log("OnLogoutClicked");
			SpawnConfirmationPopup(CONFIRMATION_DIALOG_TITLE, CONFIRMATION_DIALOG_LOGOUT_BODY, Call.Make(Logout));
		}
		
		/// <summary>
		/// The yes callback travels with the popup callback; "no" is also the back-button default,
		/// so backing out runs nothing.
		/// </summary>
		private void SpawnConfirmationPopup(string title, string bodyText, Call yesCallback)
		{
			GenericPopupDialogController.ButtonSetup[] buttons = 
				{
					new GenericPopupDialogController.ButtonSetup{buttonType=GenericPopupDialogController.ButtonType.GenBlue,id="yes",label="[/s.yes:U]"},
					new GenericPopupDialogController.ButtonSetup{buttonType=GenericPopupDialogController.ButtonType.GenBlue,id="no",label="[/s.no:U]", isBackButtonDefault=true},
				};
			Singleton<GameEventManager>.Inst.AddPopupDialog("AccountPageConfirmation", title, bodyText, buttons, Call<GameObject>.Make(OnConfirmationDialogButtonPressed, yesCallback), blockInputOnPopup:true, loadFromResource:false);
		}
		
		/// <summary>
		/// Runs yesCallback only when the pressed button's GameObject is named "yes".
		/// </summary>
		private void OnConfirmationDialogButtonPressed(GameObject obj, Call yesCallback)
		{
			if(obj.name == "yes" && yesCallback != null)
			{
				yesCallback.Process();
			}
		}
		
		/// <summary>
		/// Clears the guest token and then logs out, whereas Logout leaves the token in place.
		/// </summary>
		private void DeleteGuestAccount()
		{
			Debug.Log("DeleteGuestAccount");
			UserAccountManager.Inst.ClearGuestToken();
			Game.Inst.Logout();
		}
		
		private void Logout()
		{
			Debug.Log("Logout");
			Game.Inst.Logout();
		}
	}
}
