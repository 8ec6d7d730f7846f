/*
 * A table row for one alliance member. OnCreate points the row's context path at the member's
 * context, and CurrentContext resolves that path in the root context. Most button handlers read
 * "playerId" from that context and send an alliance command through BaseComms, or open a popup
 * through GameEventManager. Step-down mode is a single root flag written by SetButtonStatus and
 * reset by the roster table. Leave and kick also act on the table or on root flags, not only on
 * the row.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Game.Entity;
using Lib.Engine.Components.GUI;
using Game.Controllers.Alliance;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Game.Controllers;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;

/// <summary>
/// Unity adds a ContextPathComponent when this component is added, so the path lookups below have a
/// component to find.
/// </summary>
[RequireComponent(typeof(ContextPathComponent))]
public class RosterRowController : DynamicTaldevexTableItem
{
    [SerializeField] private UIDragScrollView[] DragScrollViewComponents;
    [SerializeField] private UIButton KickButton;
    [SerializeField] private UIWidget ButtonWidget;
    [SerializeField] private UIWidget ButtonNewLeader;
    [SerializeField] private MultiStateButton mButtonStepDown;

    private string mLastPath = null;
    private Context mLastContext = null;

    /// <summary>
    /// The as cast yields null when the row's Data is not an AllianceMemberController.
    /// </summary>
    public AllianceMemberController ItemData { get { return Data as AllianceMemberController; } }
    public override string GetDataType() { return "AllianceMemberController"; }

    protected override void OnCreate()
    {
        base.OnCreate();

        // The path is set after base.OnCreate and comes from the member's FullContextStr. The
        // playerId lookups in the handlers depend on this binding.
        PathComponent.Path = ItemData.FullContextStr;
    }

    protected override void OnReturn()
    {
    }

    public void Destroy()
    {
    }

    /// <summary>
    /// For any rank other than LEADER, both button widgets get their left anchors set to (0,0). For
    /// LEADER the anchors keep their current values.
    /// </summary>
    public void SetRowMode(AllianceRankController.DefaultLevels rank)
    {
        if (rank != AllianceRankController.DefaultLevels.LEADER)
        {
            ButtonWidget.leftAnchor.Set(0,0);
            ButtonNewLeader.leftAnchor.Set(0,0);
        }
    }

    /// <summary>
    /// Resolves the row's full context path through Context.Root.Get and returns the resulting
    /// context, which the handlers read playerId from.
    /// </summary>
    public Context CurrentContext
    {
        get
        {
            if(mPathComponent == null)
            {
                mPathComponent = GetComponent<ContextPathComponent>();
            }
            DebugUtils.Assert(mPathComponent != null, "RosterRowController: Unable to find path component");
            string newPath = mPathComponent.FullContextPath;
            if(mLastPath != newPath)
            {
                mLastContext = Context.Root.Get(newPath);
            }

            return mLastContext;
        }
    }

    /// <summary>
    /// Forces the context-bound components on this GameObject to update.
    /// </summary>
    public void RefreshControl()
    {
        ComponentExtentions.ForceUpdateContext(gameObject);
    }

    /// <summary>
    /// The two button groups are exclusive: show = true shows the new-leader button and hides the
    /// normal button widget, and false does the reverse.
    /// </summary>
    public void ShowPickButtons(bool show)
    {
        NGUITools.SetActive(ButtonWidget.gameObject, !show);
        NGUITools.SetActive(ButtonNewLeader.gameObject, show);
    }

    public event System.Action<RosterRowController> OnKick;
    public event System.Action<RosterRowController> OnPromote;
    public event System.Action<RosterRowController> OnDemote;
    public event System.Action<RosterRowController> OnStepDown;
    public event System.Action<RosterRowController> OnChoose;
    public event System.Action<RosterRowController> OnVoteYes;
    public event System.Action<RosterRowController> OnVoteNo;
    public event System.Action<RosterRowController> OnLeave;
    public event System.Action<RosterRowController> OnLocate;
    public event System.Action<RosterRowController> OnCancel;
    public event System.Action<RosterRowController> OnInfo;
    public event System.Action<RosterRowController> OnManage;

    /// <summary>
    /// The step-down button reference is optional, so a missing reference leaves this a no-op.
    /// </summary>
    public void SetStepDownButtonEnabled(bool state)
    {
        if(mButtonStepDown != null)
        {
            mButtonStepDown.ButtonEnabled = state;
        }
    }

    /// <summary>
    /// Kicking the leader sends the remove-inactive-leader command and clears the vote status
    /// locally. For any other rank the row sends a kick with the row's playerId and removes the
    /// member from the table at once, without waiting for a server event.
    /// </summary>
    public void OnKickConfirmAction()
    {
        if(ItemData.Rank == AllianceRankController.DefaultLevels.LEADER)
        {
            RootView.Inst.BaseComms.SendAllianceCommand(Game.Comms.Messages.AllianceMessage.AllianceClient2BaseRemoveInactiveLeader());
            if (RootView.Inst.AllianceControl != null)
            {
                RootView.Inst.AllianceControl.LeaderVoteActive = AllianceController.KICKING_LEADER_STATUS.NONE;
            }
        }
        else
        {
            string pid = null;
            if (CurrentContext.TryGetValue<string>("playerId", out pid))
            {
                RootView.Inst.BaseComms.SendAllianceCommand(Game.Comms.Messages.AllianceMessage.AllianceClient2BaseKick(pid));
            }

            Table.ScrollPosition = Table.ScrollPosition;
            Table.RemoveItem(ItemData);
            Table.Reposition();
        }
    }

    /// <summary>
    /// Sends a change-rank command for each rank whose level is OFFICER. With two such ranks, two
    /// commands go out. int.Parse throws FormatException if a rank Id is not numeric.
    /// </summary>
    public void OnPromoteButtonClick()
    {
        string pid = null;
        if (CurrentContext.TryGetValue<string>("playerId", out pid))
        {
            var all_ranks = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceRankController>();
            foreach (var rank in all_ranks)
            {
                if (rank.Level == AllianceRankController.DefaultLevels.OFFICER)
                {
                    RootView.Inst.BaseComms.SendAllianceCommand(Game.Comms.Messages.AllianceMessage.AllianceClient2BaseChangeRank(pid, int.Parse(rank.Id)));
                }
            }
        }
    }

    /// <summary>
    /// Same as promote but targets ranks at MEMBER level. The ranks are copied into a list before
    /// the loop.
    /// </summary>
    public void OnDemoteButtonClick()
    {
        string pid = null;
        if (CurrentContext.TryGetValue<string>("playerId", out pid))
        {
            var all_ranks = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceRankController>();
            IList<AllianceRankController> ranks = new List<AllianceRankController>(all_ranks);
            foreach (var rank in ranks)
            {
                if (rank.Level == AllianceRankController.DefaultLevels.MEMBER)
                {
                    RootView.Inst.BaseComms.SendAllianceCommand(Game.Comms.Messages.AllianceMessage.AllianceClient2BaseChangeRank(pid, int.Parse(rank.Id)));
                }
            }
        }
    }

    /// <summary>
    /// Only turns on the shared step-down flag. No command is sent until OnChooseButtonClick picks
    /// the new leader.
    /// </summary>
    public void OnStepDownButtonClick()
    {
        SetButtonStatus(true);
    }

    /// <summary>
    /// The flag is cleared only after a change-leader command is sent. Without a playerId the flag
    /// stays at 1.
    /// </summary>
    public void OnChooseButtonClick()
    {
        string pid = null;
        if (CurrentContext.TryGetValue<string>("playerId", out pid))
        {
            RootView.Inst.BaseComms.SendAllianceCommand(Game.Comms.Messages.AllianceMessage.AllianceClient2BaseChangeLeader(pid));
            SetButtonStatus(false);
        }
    }

    public void OnVoteYesClick()
    {
        RootView.Inst.BaseComms.SendAllianceCommand(Game.Comms.Messages.AllianceMessage.AllianceClient2BaseVoteInactiveLeader(true));
    }

    public void OnVoteNoClick()
    {
        RootView.Inst.BaseComms.SendAllianceCommand(Game.Comms.Messages.AllianceMessage.AllianceClient2BaseVoteInactiveLeader(false));
    }

    /// <summary>
    /// A missing timer key or a remaining time of 0 or less leads to the confirmation popup. A
    /// positive remaining time, for example 12.5, shows the cannot-leave error instead.
    /// </summary>
    public void OnLeaveClick()
    {
        float timer = 0f;
        if (Context.Root.TryGetValue<float>("instances.base.BaseAlliance.leaveTimer.rem", out timer) && timer > 0f)
        {
            Singleton<GameEventManager>.Inst.AddPriorityErrorPopupDialog("ALLI_CANNOT_LEAVE", "[/s.dialog_atkv_title]", "[/s.alliance_cannnot_leave_message]", GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue));
        }
        else
        {
            var buttonSetup = new GenericPopupDialogController.ButtonSetup[2];
            // OnLeaveConfirmAction compares the clicked object's name with "ok". The id "ok" here
            // is the value that name must match.
            buttonSetup[0] = new GenericPopupDialogController.ButtonSetup
            {
                buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                label = "[/s.ok:U]",
                id = "ok",
                contextpath = string.Empty
            };
            buttonSetup[1] = new GenericPopupDialogController.ButtonSetup
            {
                buttonType = GenericPopupDialogController.ButtonType.Red,
                label = "[/s.contextbutton_cancel:U]",
                id = "cancel",
                contextpath = string.Empty
            };
            Singleton<GameEventManager>.Inst.AddPopupDialog("leaveconfirm", "[/s.alliance_confirm_title]", "[/s.alliance_confirm_message]", buttonSetup, Call<GameObject>.Make(OnLeaveConfirmAction));
        }
    }

    /// <summary>
    /// Any name other than "ok", including "cancel", does nothing. Confirming sends the leave
    /// command and sets the base alliance busy flag to 1.
    /// </summary>
    private void OnLeaveConfirmAction(GameObject g)
    {
        if (g.name == "ok")
        {
            RootView.Inst.BaseComms.SendAllianceCommand(Game.Comms.Messages.AllianceMessage.AllianceClient2BaseLeave());
            Context.Root["instances.base.BaseAlliance.busy"] = 1;
        }
    }

    public void OnLocateClick()
    {
        string pid = null;
        if (CurrentContext.TryGetValue<string>("playerId", out pid))
        {
            RootView.Inst.BaseComms.LocatePlayerBaseById(pid);
        }
    }

    public void OnCancelClick()
    {
        SetButtonStatus(false);
    }

    public void OnInfoClick()
    {
        // A missing playerId becomes an empty string, and the popup still opens with it.
        string pid = CurrentContext.GetValueOrElse("playerId", string.Empty);
        Singleton<GameEventManager>.Inst.SpawnPlayerInfoPopup(pid, null, PathComponent.FullContextPath);
    }

    public void OnManageClick()
    {
        Singleton<GameEventManager>.Inst.SpawnAllianceMemberManageDialog(this);
    }

    /// <summary>
    /// One key at the root context, shared by every row and by the roster table. Writes 1 for show
    /// and 0 otherwise.
    /// </summary>
    public void SetButtonStatus(bool show)
    {
        Context.Root["/dialogs.alliance.stepdown"] = show ? 1 : 0;
    }
}
