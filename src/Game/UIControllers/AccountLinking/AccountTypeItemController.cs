/*
 * One row on the account page. Init stores a network and its link status, sets the button label
 * from the status, and enables the button only for NOT_LINKED and LINKED_NOT_PRIMARY. Clicks are
 * forwarded to ButtonClickListener with this item, so the listener can read Network and State.
 */
using UnityEngine;
using com.belvora.net.proto;
using Game.Accounts;
using Game.Comms.Framework;
using Game.Event;
using Lib.Core.Components;
using Lib.Engine.Components;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Core.Logging;

namespace Game.UIControllers.AccountLinking
{
	public class AccountTypeItemController : TaldevexBehaviour 
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(AccountTypeItemController));
		
		[SerializeField]
		private MultiStateButton	ButtonObject;
		[SerializeField]
		private ContextLabelComponent ButtonText;
		
		public event System.Action<AccountTypeItemController>	ButtonClickListener;
		
		private AuthPlatform							mNetwork;
		private AccountManagementPageController.AccountStatus	mState;
		
		public AuthPlatform Network
		{
			get { return mNetwork; }
		}
		
		public AccountManagementPageController.AccountStatus State
		{
			get { return mState; }
		}

		public void Init(AuthPlatform network, AccountManagementPageController.AccountStatus state)
		{
			mNetwork = network;
			mState = state;
			
			// The key is built from the lowercased status name, e.g. NOT_LINKED gives
			// "[/s.account_page_status_not_linked:U]".
			string loc = StringUtil.EmptyStringBuilder.Append("[/s.account_page_status_").Append(state.ToString().ToLower()).Append(":U]").ToString();
			ButtonText.SetText(loc);
			
			if(mState == AccountManagementPageController.AccountStatus.NOT_LINKED || mState == AccountManagementPageController.AccountStatus.LINKED_NOT_PRIMARY)
			{
				ButtonObject.ButtonEnabled = true;
			}
			else
			{
				ButtonObject.ButtonEnabled = false;
			}
		}
		
		/// <summary>
		/// With no listener attached, a click is only logged.
		/// </summary>
		public void OnButtonClicked()
		{
			log.Info("OnButtonClicked: ", mNetwork, ", State: ", mState);
			if(ButtonClickListener != null)
			{
				ButtonClickListener(this);
			}
		}
	}
}
