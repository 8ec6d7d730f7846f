using UnityEngine;
using System;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers;
using Game.Controllers.Messaging;
using Game.Entity;
using Game.UIControllers;

namespace Game.UIControllers.MessagingDialog.Components
{   
    /// <summary>
    /// Left-hand conversation list for the messaging dialog: fills it from PrivateMessaging, keeps
    /// it in sync with arrivals and deletions, and keeps one conversation selected.
    /// </summary>
    public class ConversationsSelectorController : TaldevexBehaviour
    {
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ConversationsSelectorController));

        #region public serialized members
#pragma warning disable 649
        /// <summary>
        /// Handles all the messagings
        /// </summary>
        [SerializeField]
        private DynamicTaldevexTableComponent ItemTable;

        /// <summary>
        /// the Player Conversation Controller thats controlling the messages on screen.
        /// </summary>
        [SerializeField]
        private MessagesConversationController MessageSelector;
        #endregion
        [SerializeField]
        private global::Game.UIControllers.Common.MultiStateButton.MultiStateButton IgnoreConversationButton;
        #region public propertys
        /// <summary>
        /// Gets the private conversation table handler.
        /// </summary>
        public DynamicTaldevexTableComponent Table
        {
            get { return ItemTable; }
        }
        #endregion

        #region private functions
        /// <summary>
        /// Cleanup registers
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (RootView.Inst.PrivateMessaging != null)
            {
                // Unsubscribes the handlers added in Start so a destroyed list gets no more
                // events.
                RootView.Inst.PrivateMessaging.OnPrivateConversationRecieved -= HandleNewPrivateConversation;
                RootView.Inst.PrivateMessaging.OnPrivateConversationDelete -= DeleteConversation;
            }
            base.OnTaldevexDestroy();
        }

        void Update()
        {
        }

        /// <summary>
        /// Basic Unity Start
        /// </summary>
        void Start()
        {
            //Clear our list
            ItemTable.Clear(true);

            // if conversation exists
            if(RootView.Inst.PrivateMessaging.Conversations != null)
            {
                //Lets sort them all up
                RootView.Inst.PrivateMessaging.Conversations.Sort();

                // Add the conversations to the list
                foreach (PrivateConversation conversation in RootView.Inst.PrivateMessaging.Conversations)
                {
                    // Each conversation's time is refreshed as it is added so its shown age is
                    // current.
                    ItemTable.AddItem(conversation);
                    conversation.UpdateTime();
                }
            }

            //Spit things out
            ItemTable.Reposition();

            // Lets figure out
            SelectAnotherConversation();

            // Subscribing after the initial fill means a conversation that arrives during Start is
            // not added twice.
            RootView.Inst.PrivateMessaging.OnPrivateConversationRecieved += HandleNewPrivateConversation;
            RootView.Inst.PrivateMessaging.OnPrivateConversationDelete += DeleteConversation;
        }

        /// <summary>
        /// If a new conversation has been added, find it and add it to the list!
        /// </summary>
        /// <param name="conv"></param>
        public void HandleNewPrivateConversation(PrivateConversation conv)
        {
            ItemTable.AddItem(conv);
            conv.UpdateTime();

            //Lets sort the last conversation back to the top
            (ItemTable.Data as Lib.Engine.Components.GUI.TaldevexTable.ArrayTaldevexTableDataView).SortItems();

            //Spit things out
            ItemTable.Reposition();

            // if this is the first conversation
            if (ItemTable.Data.Count == 1)
            {
                // Later arrivals leave the current selection alone; only the first one fills an
                // empty dialog.
                SelectAnotherConversation();
            }
        }
        
        /// <summary>
        /// Removes a conversation from the list and selects another one if it was shown.
        /// </summary>
        /// <param name="conv"></param>
        public void DeleteConversation(PrivateConversation conv)
        {
            ItemTable.RemoveItem(conv);

            // A new conversation is picked only when the removed one was the one on screen.
            if (conv.IsShown)
            {
                SelectAnotherConversation();
            }
        }

        /// <summary>
        /// Call this to select another conversation in the dialog window, doesnt have to be the top.
        /// </summary>
        private void SelectAnotherConversation()
        {
            // if the default looking for is specified (used on dialog load at least), use that
            if (!string.IsNullOrEmpty(RootView.Inst.PrivateMessaging.DefaultConvoId)  && RootView.Inst.PrivateMessaging.Conversations != null)
            {
                // The index comes from the PrivateMessaging list and is used as the table index,
                // so the two orders must match.
                int index = RootView.Inst.PrivateMessaging.GetConversationIndexById(RootView.Inst.PrivateMessaging.DefaultConvoId);

                // found
                if (index != -1)
                {
                    // Set the new conversation on the message selector
                    ItemTable.JumpToItem(index, DynamicTaldevexTableComponent.Alignment.CENTRE);
                    DynamicTaldevexTableItem curItemView = ItemTable.GetVisualWithId(index);
                    if (curItemView != null)
                    {
                        PrivateConversation conv = curItemView.Data as PrivateConversation;
                        if (conv != null)
                        {
                            ItemTable.OnItemClicked(curItemView.Data, conv.ContextPath);

                            // reset the ID so when the dialog is closed and reopened first item is selected instead of previous
                            // one
                            RootView.Inst.PrivateMessaging.DefaultConvoId = string.Empty;
                        }
                        else
                        {
                            log.Error("SelectAnotherConversation: PrivateConversation conv is null");
                        }
                    }
                    else
                    {
                        log.Error("SelectAnotherConversation: DynamicTaldevexTableItem data is null");
                    }
                    // When the default id is found the method returns even if selection failed, so
                    // the blank-window fallback does not run.
                    return;
                }
            }
            if (ItemTable.Data != null && ItemTable.Data.Count > 0)
            {
                // After sorting, index 0 is the top of the list, so it is the one picked.
                PrivateConversation topConvo = ItemTable.Data[0] as PrivateConversation;
                if (topConvo != null)
                {
                    ItemTable.OnItemClicked(topConvo, topConvo.ContextPath);
                }
                else
                {
                    log.Error("SelectAnotherConversation: PrivateConversation topConvo is null");
                }
                return;
            }
            // we cant find not conversation to show as we dont have any good convos! Find a blank message window
            MessageSelector.OnNoConversations();
        }


        /// <summary>
        /// Adds a user to the ignore list then deletes the conversation
        /// </summary>
        public void IgnorePlayer(PrivateConversation conv)
        {
            // add the user to the ignore list
            ChatUIController chatController = RootView.Inst.ChatController;

            // if null, probably open greyed out, cant do it
            if (chatController != null)
            {
                // Without a chat controller the player is not ignored, but the conversation is
                // still deleted.
                chatController.ForceIgnoreUserById(conv.PlayerId, true);
            }

            // delete this conversation
            DeleteConversation(conv);
        }

        #endregion
    }
}
