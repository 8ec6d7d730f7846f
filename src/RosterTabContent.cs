/*
 * Connects a tab to the roster table. From Start until destroy it listens for the tab's open
 * events and asks the table controller to fill its rows each time the tab opens.
 */
using UnityEngine;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.AllianceDialog.Components.Roster;

class RosterTabContent : TabContent
{
    [SerializeField] private RosterTableController TableController;

    private void Start()
    {
        if (mTab != null)
        {
            mTab.OnTabOpenedEvent += TabOpened;
        }
    }

    protected override void OnTaldevexDestroy()
    {
        if (mTab != null)
        {
            mTab.OnTabOpenedEvent -= TabOpened;
        }
        base.OnTaldevexDestroy();
    }

    /// <summary>
    /// Close events are ignored. Repeated opens are harmless because UpdateRows returns early once
    /// its Initialized flag is set.
    /// </summary>
    private void TabOpened(Tab t, bool opened)
    {
        if (opened)
        {
            TableController.UpdateRows();
        }
    }

    private void Update()
    {
    }
}
