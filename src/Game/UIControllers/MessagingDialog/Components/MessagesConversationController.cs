#region

using System;
using UnityEngine;
using Game.Utils;
using Game.Controllers.Messaging;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

#endregion

namespace Game.UIControllers.MessagingDialog.Components
{
	//! Controller for the Message chat window
	/*! handles events for in chat buttons and the display of messages */
	public class MessagesConversationController : DynamixTaldevexTableSelectedItemAction
	{
		[SerializeField]
		private DynamicTaldevexTableComponent TableMessages;                            //!< DynamixTaldevexTable for the messages

		[SerializeField]
		private ConversationsSelectorController ConversationsSelector = null;      //!< The conversations controller

		[SerializeField]
		private GameObject mNoItemAlert = null;                                    //!< Ref to the "no converstions" alert box

		[SerializeField]
		private GameObject mBlockMessage;                                          //!< gameObj for the blocked message for people on temp ignore

		[SerializeField]
		private GameObject mBlockButton;                                           //!< gameObj for the block button

		[SerializeField]
		private UIScrollBar Scrollbar;                                             //!< UIScrollBar for the messages

		[SerializeField]
		private UIInput InputTextbox;                                              //!< Ref to the UIInput box to recieve user input messages

		[SerializeField]
		private UILabel PlayerName;                                                //!< Ref to the UILable for the person we are chatting with

		[SerializeField]
		private UIWidget AcceptMessageDialog = null;                               //!< Ref to the AcceptMessae UIWidget

		[SerializeField]
		private UIWidget MessagingControls = null;                                 //!< Ref to our UIWidget for the bottom messaging controls

		[SerializeField]
		private UIWidget EditBox = null;

		[SerializeField]
		private UIScrollView ScrollView = null;

		private PrivateConversation mConversation;                                 //!< Our currently displaying conversation
		private string mPath = null;
		private ContextPathComponent mPathComponent = null;

		/// <summary>
		///  return the conext path to the conversation
		/// </summary>
		public string Path
		{
			get
			{
				return mPath;
			}
		}

		/// <summary>
		/// Get the widage context path component
		/// </summary>
		public ContextPathComponent PathComponent
		{
			get
			{
				if(mPathComponent == null)
				{
					mPathComponent = GetComponent<ContextPathComponent>();
				}
				DebugUtils.Assert(mPathComponent != null, "ConversationButtonController: Unable to find path component");
				return mPathComponent;
			}
		}

		/// <summary>
		/// clear up the conversations data
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			// Unhooks every handler and hides the conversation so a destroyed panel gets no more
			// message, state or cull callbacks.
			if(mConversation != null)
			{
				mConversation.OnPrivateMessageRecieved -= HandlePrivateMessageRecieved;
				mConversation.OnConversationStateChanges -= HandleConversationStateChange;
				mConversation.OnPrivateMessageCulled -= HandlePrivateMessageCulled;
				mConversation.Hide();
			}
			mConversation = null;
			base.OnTaldevexDestroy();
		}

		#region Unity Overrides
		// Use this for initialization
		private void Start ()
		{

		}
		#endregion

		#region Dyanmic Taldevex Table Events
		/// <summary>
		/// Respond to a message event for when we recieve a private message
		/// </summary>
		/// <param name="message">Message data for the  new messages</param>
		/// <param name="index">Index of the recieved message</param>
		/// <param name="total">Index of the last message recieved</param>
		private void HandlePrivateMessageRecieved(PrivateMessage message, int index, int total)
		{
			TableMessages.AddItem(message);

			// Messages can arrive in a batch; the table is rescrolled once when index reaches
			// total, not once per message.
			if(index == total) //! Only reposition the table on the last message
			{
				RepositionTable();
			}
		}

		/// <summary>
		/// Respond to a message event for when a private message should be removed
		/// </summary>
		/// <param name="message">Message to cull from the chat</param>
		private void HandlePrivateMessageCulled(PrivateMessage message)
		{
			TableMessages.RemoveItem(message);
		}

		/// <summary>
		/// Respond to our conversation changing state
		/// </summary>
		private void HandleConversationStateChange()
		{
			// Only acceptance is acted on here; a conversation turning pending again does not
			// re-show the accept dialog.
			if(mConversation != null && mConversation.IsAccepted)
			{
				AcceptMessageDialog.gameObject.SetActive(false);
				MessagingControls.gameObject.SetActive(true);
			}
		}

		#endregion

		/// <summary>
		/// Used to scroll() to the bottom of the conversation
		/// </summary>
		private void RepositionTable()
		{
			// Scrolls the table to its end and resets the NGUI scroll view to relative (0, 1) so
			// the newest messages stay in view.
			TableMessages.ScrollPosition = 1;
			TableMessages.OnDataUpdated( true);


			ScrollView.relativePositionOnReset = new Vector2(0f, 1f);
			ScrollView.ResetPosition();
		}

		/// <summary>
		/// Handler for when we select a conversation
		/// </summary>
		/// <param name="newItem">The new conversation to select</param>
		public override void OnItemSelected(object newItem, string path)
		{
			// Picking the same conversation at the same path does nothing, so the message table is
			// not rebuilt for a repeat click.
			if(CurrentSelectedData == newItem && path == Path)    //! stop if we are chosing the same conversation
				return;

			// The old conversation must be unhooked before mConversation is replaced, or its
			// events would keep adding messages to the new view.
			if(mConversation != null)                  //! we were moving conversations, clean up
			{
				mConversation.OnPrivateMessageRecieved -= HandlePrivateMessageRecieved;
				mConversation.OnConversationStateChanges -= HandleConversationStateChange;
				mConversation.OnPrivateMessageCulled -= HandlePrivateMessageCulled;
				mConversation.Hide();
			}


			// Assigning through the property deselects the old list entry and selects the new one
			// before the fields change.
			CurrentSelectedData = newItem;

			mPath = path;
			// A non-conversation item gives null here and Show below throws, so callers must pass
			// a PrivateConversation.
			PrivateConversation newConversation = newItem as PrivateConversation;
			mConversation = newConversation;

			newConversation.Show();

			newConversation.OnPrivateMessageRecieved += HandlePrivateMessageRecieved;
			newConversation.OnConversationStateChanges += HandleConversationStateChange;
			newConversation.OnPrivateMessageCulled += HandlePrivateMessageCulled;

			PathComponent.Path = newConversation.ContextPath;

			// Clearing first and then adding every stored message rebuilds the view from scratch
			// for the newly picked conversation.
			TableMessages.Clear(true);
			foreach(PrivateMessage message in newConversation.Messages)
			{
				TableMessages.AddItem(message);
			}
			RepositionTable();

			// A pending conversation shows accept/reject in place of the send controls until it is
			// accepted.
			if(mConversation.IsPending)
			{
				AcceptMessageDialog.gameObject.SetActive(true);
				MessagingControls.gameObject.SetActive(false);
			}
			else
			{
				AcceptMessageDialog.gameObject.SetActive(false);
				MessagingControls.gameObject.SetActive(true);
			}
			mNoItemAlert.SetActive(false);
		}

		/// <summary>
		/// Set the current conversation
		/// </summary>
		public override object CurrentSelectedData
		{
			// Setting null only deselects the current entry; setting a value deselects the old
			// entry, stores the new one, then selects it.
			set
			{
				if(mData != null)
				{
					DeselectItem(mData);
				}

				mData = value;

				if(mData != null)
				{
					SelectItem(mData);
				}
			}
		}

		/// <summary>
		/// Selects an item based on its item set in the data
		/// </summary>
		/// <param name="id">Datable item in the conversation list</param>
		private void SelectItem(object id)
		{
			if(ConversationsSelector.Table != null)
			{
				// Looks up mData, not the id argument, so it must be called after mData is set.
				DynamicTaldevexTableItem item = ConversationsSelector.Table.GetVisualWithData(mData);
				if(item != null)
					item.Select();
			}
		}

		/// <summary>
		/// Deselects an item based on its item set in the data
		/// </summary>
		/// <param name="id">Datable item in the conversation list</param>
		private void DeselectItem(object id)
		{
			if(ConversationsSelector.Table != null)
			{
				// Also looks up mData, so the setter calls it before mData is overwritten.
				DynamicTaldevexTableItem item = ConversationsSelector.Table.GetVisualWithData(mData);
				if(item != null)
					item.Deselect();
			}
		}

		/// <summary>
		/// Activated when there are no conversations remaining, clean up state
		/// </summary>
		public void OnNoConversations()
		{
			// Guards against a call arriving after the controller is disposed.
			if(IsDisposed) return;

			if(TableMessages != null)
			{
				TableMessages.Clear(true);
			}

			// Clearing selection and path means the next OnItemSelected is never skipped as a
			// repeat.
			CurrentSelectedData = null;
			mPath = string.Empty;
			MessagingControls.gameObject.SetActive(false);
			AcceptMessageDialog.gameObject.SetActive(false);
		}

		/// <summary>
		/// Event handler for when we submit our messages
		/// </summary>
		public void OnSendMessage()
		{
			// Empty input or no open conversation sends nothing; the text is trimmed only when
			// sent, so whitespace alone is still sent.
			if(InputTextbox.value != string.Empty && mConversation != null)
			{
				Singleton<RootView>.Inst.PrivateMessaging.SendMessage(mConversation.PlayerId, mConversation.PlayerName, mConversation.AllianceId, mConversation.AllianceTag, InputTextbox.value.Trim());
				InputTextbox.value = string.Empty;
			}
		}

		/// <summary>
		/// Event handler for when we ignore a player
		/// </summary>
		public void OnIgnorePlayer()
		{
			DisplayComformation("[/s.dialog_block_user]", Lib.Core.Process.Call<GameObject>.Make(DoIgnorePlayer));
		}

		/// <summary>
		/// event response to respond to the ignore button being clicked
		/// </summary>
		/// <param name="g">Button that was pressed</param>
		private void DoIgnorePlayer(GameObject g)
		{
			// The popup reports the pressed button; only the one with id "ok" carries out the
			// block.
			if(g.name == "ok")
				ConversationsSelector.IgnorePlayer(mConversation);
		}

		/// <summary>
		/// Fired when we accept a message box
		/// </summary>
		public void OnAcceptMessage()
		{
			if(mConversation != null)
			{
				// Builds the accept command as user id, " plstate ", the accept state and the chat
				// language, separated by spaces.
				string playMessage = StringUtil.EmptyStringBuilder.Append(Singleton<Config>.Inst.USER_ID).Append(" plstate ").Append(ConversationPlayInfo.PLS_ACCEPT).Append(" ").Append(Singleton<Config>.Inst.ChatLanguage).ToString();
				Singleton<RootView>.Inst.HydraComms.SendPrivateMessageCommand(mConversation.Id, playMessage);
				AcceptMessageDialog.gameObject.SetActive(false);
				MessagingControls.gameObject.SetActive(true);
			}
		}

		/// <summary>
		/// Event response for when the reject message button is pressed
		/// Opens a confirmation dialog box
		/// </summary>
		public void OnRejectMessage()
		{
			DisplayComformation("[/s.dialog_reject_user]", Lib.Core.Process.Call<GameObject>.Make(DoRejectMessage));
		}

		/// <summary>
		/// event response to respond to the reject button being clicked
		/// </summary>
		/// <param name="g">Button that was pressed</param>
		private void DoRejectMessage(GameObject g)
		{
			// After the delete mConversation is cleared, so later send, accept or reject calls do
			// nothing until a new conversation is picked.
			if(g.name == "ok" && mConversation != null)
			{
				AcceptMessageDialog.gameObject.SetActive(false);
				mConversation.Delete();
				mConversation = null;
			}
		}

		/// <summary>
		/// Event handler for when the block button is pressed 
		/// </summary>
		public void OnBlockMessage()
		{
			DisplayComformation("[/s.dialog_block_user]", Lib.Core.Process.Call<GameObject>.Make(DoIgnorePlayer));
		}

		/// <summary>
		/// Displays a confirmation popup off of a given string, pop up calls back into the passed process call
		/// </summary>
		/// <param name="text">Text that will be displayed by the poup</param>
		/// <param name="callback">Callback to respond to the confirmation of the pop up</param>
		private void DisplayComformation(string text, Lib.Core.Process.Call<GameObject> callback)
		{
			GenericPopupDialogController.ButtonSetup okButton = new GenericPopupDialogController.ButtonSetup();
			okButton.buttonType = GenericPopupDialogController.ButtonType.GenBlue;
			okButton.label = "[/s.ok:U]";
			okButton.id = "ok";
			okButton.contextpath = string.Empty;

			GenericPopupDialogController.ButtonSetup cancelButton = new GenericPopupDialogController.ButtonSetup();
			cancelButton.buttonType = GenericPopupDialogController.ButtonType.Red;
			cancelButton.label = "[/s.contextbutton_cancel:U]";
			cancelButton.id = "cancel";
			cancelButton.contextpath = string.Empty;

			// Button ids "ok" and "cancel" are the names the callbacks compare against.
			GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2] { okButton, cancelButton };


			Singleton<GameEventManager>.Inst.AddPopupDialog(
			"deleteconvconfm",
			"[/s.dialog_nesmiss_title]", 
			text, 
			buttons,
			callback,
			true, //!< Blocking
			false, //!< No time out
			"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab"
			);
		}
	}
}
