/*
 * A popup that acts on one incoming friend request. Init must run first, because it sets the
 * dialog's context and stores the friendship id and player id that every button uses. Accept and
 * reject each send a plstate command for the friendship through HydraComms and then close the
 * dialog. Block first asks for confirmation in a generic popup; on OK it ignores the player in
 * chat, sends the ignore state and closes.
 */
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Game.Controllers.Social;

namespace Game.UIControllers.SocialFriends.Components.Requests
{
    class RequestConformationPopupDialog : DialogController
    {
        /// <summary>
        /// These defaults stay in place until Init replaces them.
        /// </summary>
        string mFrienshipId = "0";
        string mPlayerId = string.Empty;
        
       
        public void Init(string context, string frienshipId,string playerId)
        {
            ComponentExtentions.SetContext(gameObject, context);
            mPlayerId = playerId;
            mFrienshipId = frienshipId;
        }

        public void OnAcceptRequestClick()
        {
            // The payload is the local USER_ID, then " plstate ", then the target state constant,
            // all sent against the stored friendship id.
            Singleton<RootView>.Inst.HydraComms.SendSocialFriendsCommand(mFrienshipId, Singleton<Config>.Inst.USER_ID + " plstate " + FriendshipInfo.FS_ACCEPT);
            BackButtonClose();
        }



        public void OnRejectRequestClick()
        {
            Singleton<RootView>.Inst.HydraComms.SendSocialFriendsCommand(mFrienshipId, Singleton<Config>.Inst.USER_ID + " plstate " + FriendshipInfo.FS_DELETE);
            BackButtonClose();
        }
        
        public void OnBlockRequestClick()
        {
            DisplayComformation("[/s.dialog_block_user]", Call<UnityEngine.GameObject>.Make(DoIgnorePlayer));
        }

        /// <summary>
        /// Builds a two-button popup. The button ids matter because the callback compares the name
        /// of the GameObject it receives against "ok".
        /// </summary>
        void DisplayComformation(string text, Call<UnityEngine.GameObject> callback)
        {
            GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2];
            buttons[0] = new GenericPopupDialogController.ButtonSetup();
            buttons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            buttons[0].label = "[/s.ok:U]";
            buttons[0].id = "ok";
            buttons[0].contextpath = string.Empty;

            buttons[1] = new GenericPopupDialogController.ButtonSetup();
            buttons[1].buttonType = GenericPopupDialogController.ButtonType.Red;
            buttons[1].label = "[/s.contextbutton_cancel:U]";
            buttons[1].id = "cancel";
            buttons[1].contextpath = string.Empty;

            Singleton<GameEventManager>.Inst.AddPopupDialog(
                "deleteconvconfm",
                "[/s.dialog_nesmiss_title]",
                text,
                buttons,
                callback,
                true,
                false,
                "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                RootView.LAYER_WARNING_DIALOGS,
                0,
                string.Empty);
        }


        private void DoIgnorePlayer(UnityEngine.GameObject g)
        {
            // Any other button, such as cancel, sends nothing and leaves this dialog open.
            if (g.name == "ok")
            {
                var chatController = Singleton<RootView>.Inst.ChatController;
                // The chat ignore is skipped when no chat controller exists, but the ignore
                // command is still sent.
                if (chatController != null)
                    chatController.ForceIgnoreUserById(mPlayerId, true);

                Singleton<RootView>.Inst.HydraComms.SendSocialFriendsCommand(mFrienshipId, Singleton<Config>.Inst.USER_ID + " plstate " + FriendshipInfo.FS_IGNORE);

                BackButtonClose();
            }
        }        
    }
}
