/*
 * Drives a context menu panel with one co-op assist button and a reason label, both judged against
 * the currently selected fleet. Init turns the serialized disabled states into reason and
 * predicate pairs, collects the bracketed bind tokens from their expressions into one bind string,
 * and subscribes to bind updates and fleet selection. Selecting a fleet repoints the bind path at
 * that fleet, and bind updates rerun RefreshPanel, which either disables the button with a reason
 * or enables it and shows the free slot count. Pressing the button asks for assistance toward the
 * co-op leader of the targeted object's battle.
 */
using System;
using System.Text.RegularExpressions;
using Game.Controllers.Managers;
using Game.Controllers.Meta.Planet;
using Game.Entity;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.ContextMenu.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Controllers.Meta;
using System.Collections.Generic;

public class ContextMenuCoopPanel : ContextMenuPanel
{
    /// <summary>
    /// Pairs an expression name, looked up through ExpressionManager and scanned for bind tokens,
    /// with the label text shown when it is true.
    /// </summary>
    [Serializable]
    public struct DisabledStateStruct
    {
        public string State;
        public string Reason;
    }

    /// <summary>
    /// Checked in array order by RefreshPanel, so the first entry that matches decides the outcome.
    /// </summary>
    [UnityEngine.SerializeField] DisabledStateStruct[] m_AssistDisabledStates;

    [UnityEngine.SerializeField]
    private ContextBindDispatchComponent m_BindDispatchComponent;
    [UnityEngine.SerializeField] Game.UIControllers.Common.MultiStateButton.MultiStateButton m_AssistButton;
    [UnityEngine.SerializeField] ContextLabelComponent m_ReasonContextLabel;
    [UnityEngine.SerializeField] ContextPathComponent m_BindContextPath;
    /// <summary>
    /// Built by ProcessAssistButtonStates with one entry per disabled state, in the same order: the
    /// key is the reason text and the value is the predicate.
    /// </summary>
    private KeyValuePair<string, Func<IContext, bool>>[] mAssistButtonUpdateStates;

    /// <summary>
    /// Captures each bracketed run whose contents contain no apostrophe and no digit, stopping at
    /// the first closing bracket.
    /// </summary>
    public static Regex BindExpression = new Regex(@"(\[[^'\d]+?\])");

    public override void Init(ContextMenuController c)
    {
        base.Init(c);

        // Must run before RefreshPanel, which iterates the pairs this builds.
        this.ProcessAssistButtonStates();
        this.RefreshPanel();

        // Removing before adding keeps a repeated Init from registering the same handler twice.
        this.m_BindDispatchComponent.OnBindUpdate -= this.OnBindUpdate;
        this.m_BindDispatchComponent.OnBindUpdate += this.OnBindUpdate;

        Singleton<FleetManager>.Inst.OnFleetSelected -= this.OnNewSelectedFleet;
        Singleton<FleetManager>.Inst.OnFleetSelected += this.OnNewSelectedFleet;
    }

    /// <summary>
    /// Detaches both handlers so neither source calls back into a destroyed panel.
    /// </summary>
    protected override void OnTaldevexDestroy()
    {
        this.m_BindDispatchComponent.OnBindUpdate -= this.OnBindUpdate;
        Singleton<FleetManager>.Inst.OnFleetSelected -= this.OnNewSelectedFleet;
        base.OnTaldevexDestroy();
    }

    public void RefreshPanel()
    {
        m_AssistButton.gameObject.SetActive(true);

        // With no selected fleet there is no context to test, so the button stays visible but
        // disabled with a fixed reason.
        if (Singleton<FleetManager>.Inst.CurrentSelectedFleet == null)
        {
            m_ReasonContextLabel.SetText("[/s.no_fleet_selected]");
            m_ReasonContextLabel.gameObject.SetActive(true);
            m_AssistButton.ButtonEnabled = false;
            return;
        }

        var fleet = Singleton<FleetManager>.Inst.CurrentSelectedFleet;

        // The first predicate that is true for the fleet's context wins. An empty reason disables
        // the button but leaves the label as it was.
        foreach (var updateState in mAssistButtonUpdateStates)
        {
            if (updateState.Value(fleet.CurrentContext))
            {
                if (!string.IsNullOrEmpty(updateState.Key))
                {
                    m_ReasonContextLabel.SetText(updateState.Key);
                    m_ReasonContextLabel.gameObject.SetActive(true);
                }

                m_AssistButton.ButtonEnabled = false;
                return;
            }
        }

        // Missing values default to 0 total and -1 participants, so a context with neither yields
        // 1. With 4 total and 3 participants the result is 1; with 4 and 2 it is 2.
        var numSlotsAvailable = (fleet.CurrentContext.GetValueOrElse("battle.battleInstance.totalSlotsAvailable", 0) -
                                 fleet.CurrentContext.GetValueOrElse("battle.battleInstance.numParticipants", -1));

        // Stored in the scratch context before Process runs, so the processed string can read the
        // count.
        Context.Scratch["i0"] = numSlotsAvailable;
        // Zero, or more than one, picks the plural text and exactly one picks the singular. A
        // negative count also falls to the singular branch.
        if (numSlotsAvailable == 0 || numSlotsAvailable > 1)
        {
            m_ReasonContextLabel.SetText(Context.Scratch.Process("[/s.coop_plural_assist:U]"));
        }
        else
        {
            m_ReasonContextLabel.SetText(Context.Scratch.Process("[/s.coop_assist:U]"));
        }

        m_AssistButton.ButtonEnabled = true;
    }

    private void OnNewSelectedFleet(Game.Controllers.Fleet.ProxyFleet pFleet)
    {
        if (pFleet != null)
        {
            m_BindContextPath.Path = "/" + pFleet.FullContextStr;
        }
        else
        {
            m_BindContextPath.Path = string.Empty;
        }
    }

    private void OnBindUpdate(Context context)
    {
        // The passed context is ignored, because RefreshPanel reads the selected fleet's own
        // context. Nothing refreshes while the panel is inactive.
        if (Singleton<FleetManager>.Inst.CurrentSelectedFleet == null || !this.isActiveAndEnabled)
        {
            return;
        }

        this.RefreshPanel();
    }

    private void ProcessAssistButtonStates()
    {
        // With no serialized states, the pairs array and the bind string stay as they were.
        if (m_AssistDisabledStates == null)
        {
            return;
        }

        var len = m_AssistDisabledStates.Length;

        mAssistButtonUpdateStates = new KeyValuePair<string, Func<IContext, bool>>[len];

        var bindStrings = new List<string>();

        for (var i = 0; i < len; ++i)
        {
            mAssistButtonUpdateStates[i] = new KeyValuePair<string, Func<IContext, bool>>
            (
                 m_AssistDisabledStates[i].Reason,
                 Singleton<ExpressionManager>.Inst.Lookup(m_AssistDisabledStates[i].State)
            );

            // Tokens are deduplicated in first-seen order, so a token shared by several states is
            // bound only once.
            var matches = BindExpression.Matches(m_AssistDisabledStates[i].State);
            foreach (Match match in matches)
            {
                if (!bindStrings.Contains(match.Value))
                {
                    bindStrings.Add(match.Value);
                }
            }
        }

        this.SetButtonBindString(this.CollateBindStrings(bindStrings));
    }

    private void SetButtonBindString(string bindString)
    {
        if (this.m_BindDispatchComponent.GetBindString() != bindString)
        {
            this.m_BindDispatchComponent.SetBindString(bindString);
        }
    }

    private string CollateBindStrings(List<string> bindStrings)
    {
        var result = StringUtil.EmptyStringBuilder;

        for (var i = 0; i < bindStrings.Count; ++i)
        {
            result.Append(bindStrings[i]);
        }

        return result.ToString();
    }

    public override int GetHeight()
    {
        return 30;
    }

    public void OnAssistPressed()
    {
        AssistCombat();
    }

    private void AssistCombat()
    {
        // Every check in this chain must pass or the press does nothing: the target is a fleet or
        // planet base, the root controller is a MetaController, the battle has a co-op leader, and
        // a fleet is selected.
        var obj = mController.CurrentContextTarget() as MetaObjectController;
        if (obj != null)
        {
            var view = Singleton<RootView>.Inst;
            if (obj is MetaFleetController || obj is PlanetBaseController)
            {
                var metaController = view.CurrentController as Game.Controllers.MetaController;
                if (metaController != null)
                {
                    var leader = metaController.GetCoopLeader(obj.BattleId);
                    if (leader != null)
                    {
                        var selectedFleet = Singleton<FleetManager>.Inst.CurrentSelectedFleet;
                        if (selectedFleet != null)
                        {
                            // A fleet already on the map sends its map id and fleet id with the
                            // leader id. Otherwise LaunchAndAssist receives only the leader id.
                            if (selectedFleet.MetaFleet != null)
                            {
                                view.SectorComms.RequestCoopAssistance(
                                    selectedFleet.MetaFleet.MapId,
                                    selectedFleet.MetaFleet.Id,
                                    leader.Id);
                            }
                            else
                            {
                                Singleton<FleetManager>.Inst.LaunchAndAssist(leader.Id);
                            }
                        }
                    }
                }
            }
        }
    }
}
