/*
 * Handles the alliance overview tab's buttons: leaving the alliance behind a confirmation popup,
 * opening the edit dialog and opening the alliance leaderboards. It also refreshes and rebinds the
 * top-player label whenever the tab opens. That happens through a tab-opened handler hooked up in
 * Start and removed when the component is destroyed.
 */
using Game.Comms.Messages;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common.Tab;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using UnityEngine;

internal class OverviewTabContent : TabContent
{
    #region Variables

    [SerializeField]
    private ContextLabelComponent TopPlayer;

    #endregion

    #region Object Overrides

    private void Start()
    {
        if (mTab != null)
        {
            mTab.OnTabOpenedEvent += TabOpened;
        }
    }

    #endregion

    #region UI Event Handlers

    public void OnLeaveButtonClick()
    {
        float remTime = 0;
        // Leaving is blocked only while the leave timer is found and still above zero; if the
        // context has no timer value, the confirmation is shown as usual. For example, rem = 30
        // shows the cannot-leave popup and returns, while rem = 0 falls through.
        if (Context.Root.TryGetValue("instances.base.BaseAlliance.leaveTimer.rem", out remTime))
        {
            if (remTime > 0)
            {
                Singleton<GameEventManager>.Inst.AddErrorPopupDialog("ALLI_CANNOT_LEAVE",
                                                             "[/s.dialog_atkv_title]",
                                                             "[/s.alliance_cannnot_leave_message]",
                                                             GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                                                             null,
                                                             true,
                                                             false);

                return;
            }
        }

        // Two buttons, OK at index 0 and Cancel at index 1; the confirm callback compares the
        // returned object's name against the "ok" id.
        GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2];

        // OK
        buttons[0] = new GenericPopupDialogController.ButtonSetup();
        buttons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
        buttons[0].label = "[/s.ok:U]";
        buttons[0].id = "ok";
        buttons[0].contextpath = string.Empty;

        // CANCEL
        buttons[1] = new GenericPopupDialogController.ButtonSetup();
        buttons[1].buttonType = GenericPopupDialogController.ButtonType.Red;
        buttons[1].label = "[/s.contextbutton_cancel:U]";
        buttons[1].id = "cancel";
        buttons[1].contextpath = string.Empty;

        Singleton<GameEventManager>.Inst.AddPopupDialog("leaveconfirm",
                                                "[/s.alliance_confirm_title]",
                                                "[/s.alliance_confirm_message]",
                                                buttons,
                                                Call<GameObject>.Make(OnLeaveConfirmAction),
                                                true, false,
                                                "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS);
    }

    private void OnLeaveConfirmAction(GameObject g)
    {
        // Any result other than "ok", including cancel, does nothing.
        if (g.name == "ok")
        {
            Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseLeave());
            // Flags the alliance as busy in the context once the leave command is sent.
            Context.Root["instances.base.BaseAlliance.busy"] = 1;
        }
    }

    public void OnEditButtonClick()
    {
        Singleton<UIManager>.Inst.QueueDialog("PlayerList",
                                          "GameAssets/UI/Prefabs/Desktop/Alliance/Edit.prefab",
                                          Call<GameObject>.Make(OnEditLoaded),
                                          RootView.LAYER_PRIMARY_DIALOGS);
    }

    public void OnOpenLeaderboards()
    {
        Singleton<GameEventManager>.Inst.SpawnLeaderboardDialog("Alliance");
    }
    private void OnEditLoaded(GameObject dialog)
    {

    }

    #endregion

    #region Tab Content Overrides

    protected override void OnTaldevexDestroy()
    {
        base.OnTaldevexDestroy();
        // Unsubscribes after the base teardown so the tab's event stops calling into this
        // destroyed component.
        mTab.OnTabOpenedEvent -= TabOpened;
    }

    private void TabOpened(Tab t, bool opened)
    {
        if (opened)
        {
            // Refreshes the label's context and then forces a full rebind, so the top player shown
            // matches current data each time the tab opens.
            TopPlayer.RefreshContext();
            TopPlayer.ForceFullRebind();
        }
    }

    #endregion
}
