/*
 * Runs a four-tab group where at most one tab GameObject is shown at a time. Start opens the
 * Profile tab, and later clicks go through OnTabClicked, which maps the enum to its GameObject and
 * hands it to activateTab. activateTab hides the last tab it showed, shows the new one and
 * remembers it.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components
{
	public class SettingTabGroup : TaldevexBehaviour
	{
		public GameObject mProfile;

		public GameObject mFeed;

		public GameObject mMissions;

		public GameObject mSettings;

		private GameObject mActiveTab;

		private Tabs mActiveTabType;

		public enum Tabs
		{
			None,
			Profile,
			Feed,
			Missions,
			Settings,
			_LastDoNotUse
		}

		private void Start()
		{
			OnTabClicked(Tabs.Profile);
		}

		/// <summary>
		/// Tabs.None and _LastDoNotUse fall into the default branch and change nothing.
		/// </summary>
		public void OnTabClicked(Tabs tab)
		{
			if (tab == mActiveTabType)
			{
				return;
			}
			switch (tab)
			{
			case Tabs.Feed:
				activateTab(mFeed);
				break;
			case Tabs.Missions:
				activateTab(mMissions);
				break;
			case Tabs.Profile:
				activateTab(mProfile);
				break;
			case Tabs.Settings:
				activateTab(mSettings);
				break;
			default:
				break;
			}
		}

		private void activateTab(GameObject tab)
		{
			// An unassigned tab field is ignored, so the current tab stays visible.
			if (tab == null)
			{
				return;
			}
			if (mActiveTab != null)
			{
				NGUITools.SetActive(mActiveTab, false);
			}
			NGUITools.SetActive(tab, true);
			mActiveTab = tab;
		}
	}
}
