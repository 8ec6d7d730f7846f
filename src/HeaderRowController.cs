/*
 * Shows a dynamic table entry as a header by turning on the one widget whose kind matches its
 * HeaderRow data and hiding the other two; a header type outside the three constants leaves all
 * three hidden.
 */
using Game.UIControllers.AllianceDialog.Components.Roster;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using UnityEngine;

[RequireComponent (typeof(ContextPathComponent))]
public class HeaderRowController : DynamicTaldevexTableItem
{
    [SerializeField]
    private UIWidget m_VoteWidget;

    [SerializeField]
    private UIWidget m_RequestsWidget;

    [SerializeField]
    private UIWidget m_RosterWidget;

    public HeaderRow ItemData
    {
        get { return Data as HeaderRow; }
    }

    public override string GetDataType()
    {
        return "HeaderRow";
    }

    protected override void OnCreate()
    {
        base.OnCreate();
        // ItemData casts Data, so the item must carry a HeaderRow.
        NGUITools.SetActive(m_VoteWidget.gameObject, (ItemData).HeaderType == HeaderRow.TYPE_VOTE);
        NGUITools.SetActive(m_RequestsWidget.gameObject, (ItemData).HeaderType == HeaderRow.TYPE_REQUESTS);
        NGUITools.SetActive(m_RosterWidget.gameObject, (ItemData).HeaderType == HeaderRow.TYPE_ROSTER);
    }

    public void Destroy()
    {
    }
}
