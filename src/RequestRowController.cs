/*
 * A row in the friend request table, bound to one SocialFriendship through Data. On creation it
 * sets its context path from the friendship, and its buttons act on that request. Accept and
 * reject send a plstate command for the friendship id at once, info opens the player info popup,
 * and block asks for confirmation before ignoring the player in chat and sending the ignore state.
 * ManagerRequest queues a RequestConformationPopupDialog and, once it loads, initialises it with
 * this row's path, friendship id and player id.
 */
using System.Timers;
using UnityEngine;
using Game;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Social;
using Game.UIControllers;
using Game.UIControllers.SocialFriends.Components.Requests;

/// <summary>
/// RequireComponent keeps the ContextPathComponent that PathComponent and CurrentContext rely on
/// attached to the row.
/// </summary>
[RequireComponent(typeof(ContextPathComponent))]
public class RequestRowController : DynamicTaldevexTableItem
{
    [SerializeField]
    UIDragScrollView[] DragScrollViewComponents;

    /// <summary>
    /// ItemData is null when Data is not a SocialFriendship, so every member that reads it assumes
    /// the row was given a friendship.
    /// </summary>
    public SocialFriendship ItemData
    {
        get
        {
            return Data as SocialFriendship;
        }
    }

    public override string GetDataType()
    {
        return "RequestRowController";
    }


    protected override void OnCreate()
    {
        base.OnCreate();
        // Prefixes a slash to the friendship's context path; for example, "a" becomes "/a".
        PathComponent.Path = "/" + ItemData.ContextPath;
    }

    string mLastPath;
    Context mLastContext;
    /// <summary>
    /// Resolves the row's full context path and looks up its context. The cached context is reused
    /// when the path matches mLastPath, and because mLastPath starts null, the first call always
    /// performs the lookup.
    /// </summary>
    public Context CurrentContext
    {
        get
        {
            if (mPathComponent == null)
            {
                mPathComponent = GetComponent<ContextPathComponent>();
            }

            DebugUtils.Assert(mPathComponent != null, "RosterRowController: Unable to find path component");
            string path = mPathComponent.FullContextPath;

            if (mLastPath != path)
            {
                mLastContext = Context.Root.Get(path);
            }

            return mLastContext;
        }
    }

    public void RefreshControl()
    {
        ComponentExtentions.ForceUpdateContext(this.gameObject);
    }




    public void ManagerRequest()
    {
        // Queues the dialog on the primary dialog layer; its Init happens in OnManagerDialogLoaded
        // after the prefab loads.
        Singleton<UIManager>.Inst.QueueDialog("Friend Request",
            "GameAssets/UI/Prefabs/Desktop/SocialFriends/RequestConformationPopupDialog.prefab",
            Call<UnityEngine.GameObject>.Make(OnManagerDialogLoaded),
            RootView.LAYER_PRIMARY_DIALOGS,
            10);

    }

    void OnManagerDialogLoaded(UnityEngine.GameObject dialog)
    {
        RequestConformationPopupDialog conformPopup = dialog.GetComponent<RequestConformationPopupDialog>();
        // A loaded object without the dialog component is left uninitialised.
        if (conformPopup != null)
        {
            conformPopup.Init(PathComponent.Path,ItemData.Id, ItemData.PlayerId);
        }

    }


    public void OnInfoClick()
    {
        Singleton<GameEventManager>.Inst.SpawnPlayerInfoPopup(ItemData.PlayerId, null, string.Empty);

    }


    public void OnAcceptRequestClick()
    {
            // Sends the accept state at once, with no confirmation and no local change to the row.
            Singleton<RootView>.Inst.HydraComms.SendSocialFriendsCommand(ItemData.Id, Singleton<Config>.Inst.USER_ID + " plstate " + FriendshipInfo.FS_ACCEPT);
        
    }



    public void OnRejectRequestClick()
    {
        // The reject path sends the delete state the same way.
        Singleton<RootView>.Inst.HydraComms.SendSocialFriendsCommand(ItemData.Id, Singleton<Config>.Inst.USER_ID + " plstate " + FriendshipInfo.FS_DELETE);

    }

    /// <summary>
    /// Uses the same confirmation flow as RequestConformationPopupDialog.
    /// </summary>
    public void OnBlockRequestClick()
    {         
        DisplayComformation("[/s.dialog_block_user]", Call<UnityEngine.GameObject>.Make(DoIgnorePlayer));
    }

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

    void DoIgnorePlayer(UnityEngine.GameObject g)
    {
        // Only the OK button acts, and cancel does nothing.
        if (g.name == "ok")
        {
            var chatController = Singleton<RootView>.Inst.ChatController;
            // The chat ignore needs a chat controller, but the ignore command is sent either way.
            if (chatController != null)
                chatController.ForceIgnoreUserById(ItemData.PlayerId, true);

            Singleton<RootView>.Inst.HydraComms.SendSocialFriendsCommand(ItemData.Id, Singleton<Config>.Inst.USER_ID + " plstate " + FriendshipInfo.FS_IGNORE);

        }
     
    }
}
