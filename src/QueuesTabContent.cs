/*
 * Keeps the activities feed's focus in line with the tab's visibility. Opening, showing or
 * enabling the tab calls OnRegainFocus, and closing or disabling it calls OnLoseFocus. A missing
 * feed is skipped in each case.
 */
using Game.UIControllers.Common.Tab;
using Game.UIControllers.PlayerSettingsDialog.Components.Profile;
using UnityEngine;

public class QueuesTabContent : TabContent
{
    [SerializeField]
    private CurrentActivitiesFeed mActivitiesFeed;

    #region Object Overrides

    private void Start ()
    {
	    if (mTab != null)
        {
            // Removing before adding keeps a single subscription if Start runs with the handler
            // already attached.
            mTab.OnTabOpenedEvent -= TabOpened;
            mTab.OnTabOpenedEvent += TabOpened;
        }
	}

    #endregion

    #region Tab Content Overrides

    protected override void OnTaldevexDestroy()
    {
        base.OnTaldevexDestroy();
        mTab.OnTabOpenedEvent -= TabOpened;
    }

    private void TabOpened(Tab t, bool opened)
    {
        if (opened)
        {
            if (mActivitiesFeed != null)
            {
                mActivitiesFeed.OnRegainFocus();
            }
        }
        else
        {
            if (mActivitiesFeed != null)
            {
                mActivitiesFeed.OnLoseFocus();
            }
        }
    }

    public override void OnShow()
    {
        base.OnShow();
        if (mActivitiesFeed != null)
        {
            mActivitiesFeed.OnRegainFocus();
        }
    }

    public override void OnTabContentEnabled()
    {
        // Focus is regained before the base enable runs, and lost before the base disable runs.
        if (mActivitiesFeed != null)
        {
            mActivitiesFeed.OnRegainFocus();
        }

        base.OnTabContentEnabled();
    }

    public override void OnTabContentDisabled()
    {
        if (mActivitiesFeed != null)
        {
            mActivitiesFeed.OnLoseFocus();
        }

        base.OnTabContentDisabled();
    }

    #endregion
}
