/*
 * Keeps the alliance officers tab in step with member ranks: the leader gets a row in the leader
 * table, officers get rows in the officers table, and plain members get none. Rows are built when
 * the component wakes and again each time the tab opens. They are rebuilt one at a time when the
 * alliance controller reports a rank change, and all torn down when the tab closes. The step-down,
 * remove and promote buttons open a player picker or send rank commands. mRows tracks every live
 * row so it can be found and destroyed again.
 */
using Game.Comms.Messages;
using Game.Controllers.Alliance;
using Game.Entity;
using Game.UIControllers.Common.Tab;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

internal class OfficersTabContent : TabContent
{
    #region Variables

    [SerializeField]
    private GameObject RowPrefab;

    [SerializeField]
    private UITable LeaderTable;

    [SerializeField]
    private UITable OfficersTable;

    [SerializeField]
    private UIWidget ScrollView;

    [SerializeField]
    private ContextConditionalComponent PromoteButton;

    /// <summary>
    /// Row of the current leader; a new leader row replaces and destroys it.
    /// </summary>
    private OfficersRowController mLeader;
    /// <summary>
    /// Every row this tab has created; RemoveRow keeps it in step with the rows on screen.
    /// </summary>
    private List<OfficersRowController> mRows = new List<OfficersRowController>();
    
    #endregion

    #region Object Overrides

    private void Awake()
    {
        var members = Singleton<RootView>.Inst.AllianceControl.FindAllObjectsOf<AllianceMemberController>();
        var memberLst = new List<AllianceMemberController>(members);
        foreach (AllianceMemberController member in memberLst)
        {
            SetupMember(member);
        }

        RefreshTables();

        // Unsubscribing first keeps a single subscription, since Awake runs again each time the
        // tab opens.
        Singleton<RootView>.Inst.AllianceControl.OnRankChanged -= OnRankChanged;
        Singleton<RootView>.Inst.AllianceControl.OnRankChanged += OnRankChanged;
    }

    private void RefreshTables()
    {
        OfficersTable.Reposition();
        LeaderTable.Reposition();       
    }

    private void SetupMember(AllianceMemberController member)
    {
        // Drops any existing row for this member first. A rank change then moves the member
        // instead of duplicating them, and a demotion to MEMBER leaves no row.
        PruneMembersList(member);

        if (member.Rank != AllianceRankController.DefaultLevels.MEMBER)
        {
            UITable table = null;
            bool isLeader = false;

            if (member.Rank == AllianceRankController.DefaultLevels.LEADER)
            {
                table = LeaderTable;
                isLeader = true;
            }
            else if (member.Rank == AllianceRankController.DefaultLevels.OFFICER)
            {
                table = OfficersTable;
            }

            if (table != null)
            {
                var go = NGUITools.AddChild(table.gameObject, RowPrefab.gameObject);
                go.SetContext(member.FullContextStr);
                NGUITools.AdjustDepth(go, ScrollView.depth);

                var controller = go.GetComponent<OfficersRowController>();
                controller.OnRemove += OnRemoveClick;
                controller.OnStepDown += OnStepDownClick;
                controller.MemberLink = member;
                mRows.Add(controller);

                if (isLeader)
                {
                    // Only one leader row is kept: the previous leader's row is destroyed when
                    // another leader row is built.
                    if (mLeader != null)
                    {
                        RemoveRow(mLeader);
                    }

                    mLeader = controller;
                    // The promote button's context is rebound whenever the leader row changes.
                    PromoteButton.ForceFullRebind();
                }
            }
        }
    }

    private void PruneMembersList(AllianceMemberController member)
    {      
        // remove any prior rows
        foreach (OfficersRowController row in mRows)
        {
            if (object.ReferenceEquals(row.MemberLink, member))
            {
                RemoveRow(row);
                // Stops after the first match, since RemoveRow changes mRows and continuing the
                // foreach would throw.
                break;
            }
        }
    }

    private void RemoveRow(OfficersRowController rowController)
    {
        mRows.Remove(rowController);
        NGUITools.Destroy(rowController.gameObject);
        NGUITools.Destroy(rowController);
    }

    #endregion

    #region Handlers
    public void OnStepDownClick(OfficersRowController c)
    {
        Singleton<UIManager>.Inst.QueueDialog("PlayerList",
                                          "GameAssets/UI/Prefabs/Desktop/Alliance/PlayerList.prefab",
                                          Call<GameObject>.Make(OnStepDownLoaded),
                                          RootView.LAYER_PRIMARY_DIALOGS);

    }

    private void OnStepDownLoaded(GameObject dialog)
    {
        var playerPicker = dialog.GetComponent<Game.AlliancePlayerPicker.AllianceDialog.AlliancePlayerPicker>();
        // With noLeader true and onlyMembers false, anyone but the leader, officers included, can
        // be picked as the new leader.
        playerPicker.Init(true, false);
        playerPicker.OnPickPlayerClick += OnNewLeaderClicked;
    }

    public void OnNewLeaderClicked(string playerId)
    {
        Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChangeLeader(playerId));

        if (mLeader != null)
        {
            // Drops the current leader row once the change-leader command is sent; only the
            // officers table is repositioned afterwards.
            RemoveRow(mLeader);
        }

        // Reposition tables
        OfficersTable.Reposition();
    }

    public void OnRemoveClick(OfficersRowController c)
    {
        // set them back to member

        string playerId;
        if (c.CurrentContext.TryGetValue("playerId", out playerId))
        {
            var ranks = Singleton<RootView>.Inst.AllianceControl.FindAllObjectsOf<AllianceRankController>();
            var rankList = new List<AllianceRankController>(ranks);
            // Sends a change-rank command for every rank whose level is MEMBER, using that rank's
            // Id parsed as an int; the row is removed even if the context has no playerId.
            foreach (AllianceRankController r in rankList)
            {
                if (r.Level == AllianceRankController.DefaultLevels.MEMBER)
                {
                    Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChangeRank(playerId, int.Parse(r.Id)));
                }
            }
        }

        RemoveRow(c);

        // Reposition tables
        OfficersTable.Reposition();
    }

    #endregion

    #region Tab Content Overrides

    protected override void OnTaldevexDestroy()
    {
        if (mTab != null)
        {
            mTab.OnTabOpenedEvent -= TabOpened;
        }

        if (Singleton<RootView>.Inst.AllianceControl != null)
        {
            Singleton<RootView>.Inst.AllianceControl.OnRankChanged -= OnRankChanged;
        }

        base.OnTaldevexDestroy();
    }

    private void TabOpened(Tab t, bool opened)
    {
        if (opened)
        {
            // Reopening rebuilds the rows by rerunning Awake, which also resubscribes to rank
            // changes.
            Awake();
        }
        else
        {
            // remove all rows
            while (mRows.Count > 0)
            {
                OfficersRowController row = mRows[0];
                RemoveRow(row);
                row = null;
            }

            mRows.Clear();

            // reposition the tables
            OfficersTable.children.Clear();
            OfficersTable.Reposition();
            LeaderTable.children.Clear();
            LeaderTable.Reposition();

            // While the tab is closed, rank changes no longer add rows.
            Singleton<RootView>.Inst.AllianceControl.OnRankChanged -= OnRankChanged;
        }
    }

    public void OnRankChanged(AllianceMemberController member)
    {
        SetupMember(member);

        // Reposition tables
        RefreshTables();
    }

    private void Start()
    {
        if (mTab != null)
        {
            // The tab event is subscribed here rather than in Awake, because Awake is rerun on
            // every open and would add the handler again.
            mTab.OnTabOpenedEvent += TabOpened;
        }
    }

    private void Update()
    {

    }

    #endregion

    #region UI Event Handlers

    public void OnPromotePlayerClick()
    {
        Singleton<UIManager>.Inst.QueueDialog("PlayerList",
                                        "GameAssets/UI/Prefabs/Desktop/Alliance/PlayerList.prefab",
                                        Call<GameObject>.Make(OnPromoteDialogLoaded),
                                        RootView.LAYER_PRIMARY_DIALOGS);
    }

    private void OnPromoteDialogLoaded(GameObject dialog)
    {
        var playerPicker = dialog.GetComponent<Game.AlliancePlayerPicker.AllianceDialog.AlliancePlayerPicker>();
        // With both filters on, only plain members are offered for promotion.
        playerPicker.Init(true, true);
        playerPicker.OnPickPlayerClick += OnPromotePlayerClicked;
    }

    public void OnPromotePlayerClicked(string playerId)
    {
        var ranks = Singleton<RootView>.Inst.AllianceControl.FindAllObjectsOf<AllianceRankController>();
        var rankList = new List<AllianceRankController>(ranks);
        // Every rank with the OFFICER level gets a change-rank command; no row is created here,
        // since officer rows are only added through SetupMember.
        foreach (AllianceRankController r in rankList)
        {
            if (r.Level == AllianceRankController.DefaultLevels.OFFICER)
            {
                Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChangeRank(playerId, int.Parse(r.Id)));
            }
        }
    }

    #endregion
}
