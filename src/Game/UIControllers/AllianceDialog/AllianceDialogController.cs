/*
 * Drives the alliance dialog's tabs. Init splits the tab group into a creation set (create, join,
 * invitations) and a member set (all other tabs). It reads whether the base has an alliance, shows
 * one set, hides the other, and picks a start tab. When the base is in an alliance, GetBasicData
 * subscribes to basic-info events and requests the data; OnAllianceInfo copies the rank for the
 * matching alliance into the shared context. AllianceCreated switches between the two sets after a
 * create or leave. RefreshTabs applies the diplomacy feature flag and re-sorts the tabs.
 */
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections.Generic;
using Game.Comms.Messages;
using Game.Controllers;
using Game.Entity;
using Game.UIControllers.Common.Tab;
using UnityEngine;

namespace Game.UIControllers.AllianceDialog
{
    public class AllianceDialogController : DialogController
    {
        /// <summary>
        /// These ids are compared with each Tab's mTabId and with the desiredTab argument; which
        /// ones sort into the creation set depends on the checks in Init.
        /// </summary>
        public const string TAB_REQUESTS = "requests";
        public const string TAB_CREATE = "create";
        public const string TAB_JOIN = "join";
        public const string TAB_INVITATIONS = "invitations";
        public const string TAB_OVERVIEW = "overview";
        public const string TAB_ROSTER = "roster";
        public const string TAB_FEED = "feed";
        public const string TAB_NOTICES = "notices";
        public const string TAB_HELP = "help";
        public const string TAB_DIPLOMACY = "diplomacy";

        public TabGroupManager mTabGroup;

        [SerializeField]
        private RosterViewController View;

        [SerializeField]
        private TabGroupManager TabManager;

        [SerializeField]
        private UIWidget BusyScreen;

        private bool mAllianceCreated = false;
        private string mAllianceId;
        /// <summary>
        /// Filled by Init from mTabGroup.mTabs; the two lists together hold every tab, and
        /// EnableCreateTabs and EnableMemberTabs toggle them.
        /// </summary>
        private List<Tab> mCreationTabs = new List<Tab>();
        private List<Tab> mMemberTabs = new List<Tab>();

        /// <summary>
        /// The lists are appended to, not cleared, so Init is meant to run once per dialog.
        /// </summary>
        public void Init(string desiredTab = null, int playerLevel = 0)
        {
            mTabGroup.Init();

            foreach (Tab tab in mTabGroup.mTabs)
            {
                if (tab.mTabId == TAB_CREATE || tab.mTabId == TAB_JOIN || tab.mTabId == TAB_INVITATIONS)
                {
                    mCreationTabs.Add(tab);
                }
                else
                {
                    mMemberTabs.Add(tab);
                }
            }

            mTabGroup.SelectDefaultTabBool = false;
            // An allianceId of "0" in the context means the base is not in an alliance.
            if ((string)Context.Root["instances.base.BaseAlliance.allianceId"] == "0")
            {
                // A requested tab is used only if it belongs to the creation set; member-tab
                // requests fall back to the level rule below.
                if (desiredTab == TAB_CREATE || desiredTab == TAB_JOIN || desiredTab == TAB_INVITATIONS)
                {
                    mTabGroup.StartTab = desiredTab;
                }
                else
                {
                    // For example, playerLevel 19 starts on join and 20 starts on create. With the
                    // default playerLevel of 0 it starts on join.
                    mTabGroup.StartTab = (playerLevel < 20 ? TAB_JOIN : TAB_CREATE);
                }

                mAllianceCreated = false;
                EnableCreateTabs(true);
                EnableMemberTabs(false);
            }
            else
            {
                // Any other desiredTab, including null or a creation tab, starts on overview.
                if (desiredTab == TAB_REQUESTS || desiredTab == TAB_OVERVIEW || desiredTab == TAB_ROSTER || 
                    desiredTab == TAB_FEED || desiredTab == TAB_NOTICES || desiredTab == TAB_HELP || desiredTab == TAB_DIPLOMACY)
                {
                    mTabGroup.StartTab = desiredTab;
                }
                else
                {
                    mTabGroup.StartTab = TAB_OVERVIEW;
                }

                mAllianceCreated = true;
                EnableCreateTabs(false);
                EnableMemberTabs(true);
            }

            // The sets must be toggled and mAllianceCreated set before this call, because
            // GetBasicData and RefreshTabs both read that flag.
            GetBasicData();
            RefreshTabs();
        }

        public void ArrayEnabledSet(bool enabled)
        {
            mTabGroup.SortTabs();
        }

        private void EnableCreateTabs(bool enable)
        {
            foreach (Tab tab in mCreationTabs)
            {
                NGUITools.SetActive(tab.gameObject, enable);
            }
        }

        private void EnableMemberTabs(bool enable)
        {
            foreach (Tab tab in mMemberTabs)
            {
                NGUITools.SetActive(tab.gameObject, enable);
            }
        }

        /// <summary>
        /// created is true after joining or creating an alliance and false after leaving; tab is
        /// the tab selected once the visible set has changed.
        /// </summary>
        public void AllianceCreated(bool created, string tab)
        {
            mAllianceCreated = created;
            if (created)
            {
                EnableCreateTabs(false);
                EnableMemberTabs(true);

                GetBasicData();
            }
            else
            {
                EnableCreateTabs(true);
                EnableMemberTabs(false);

                // Stops receiving rank updates once there is no alliance, because GetBasicData is
                // skipped in this branch.
                Singleton<RootView>.Inst.AllianceControl.OnBasicAllianceInfo -= OnAllianceInfo;
            }

            RefreshTabs();
            mTabGroup.SelectTabByString(tab);
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if (Singleton<RootView>.Inst.AllianceControl != null)
            {
                // The handler is removed on destroy so the alliance controller no longer calls
                // into a destroyed dialog.
                Singleton<RootView>.Inst.AllianceControl.OnBasicAllianceInfo -= OnAllianceInfo;
            }
        }

        private void OnAllianceInfo(string allianceId, AllianceInfoBasic info)
        {
            // Responses for other alliances are ignored; mAllianceId is set in GetBasicData.
            if (mAllianceId == allianceId)
            {
                string path = StringUtil.EmptyStringBuilder
                    .Append(AllianceController.INSTANCE_CONTEXT_PATH)
                    .Append(".info")
                    .ToString();

                Context context = Context.Root.Get(path);
                if (context != null)
                {
                    // Only the rank is copied. If the ".info" context does not exist yet, the
                    // update is skipped, but the context is still refreshed.
                    context["rank"] = info.mRank;
                }

                gameObject.ForceUpdateContext();
            }
        }

        public void GetBasicData()
        {
            // Does nothing for a base without an alliance.
            if (mAllianceCreated)
            {
                // The handler is subscribed before the request is sent, so the reply cannot arrive
                // unhandled.
                Singleton<RootView>.Inst.AllianceControl.OnBasicAllianceInfo += OnAllianceInfo;
                mAllianceId = Singleton<RootView>.Inst.AllianceControl.AllianceId;
                Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerGetBasic(Singleton<Config>.Inst.USER_ID, mAllianceId));
            }
        }

        public void RefreshTabs()
        {
            int diplomacyEnabled = 1;
            // The out argument overwrites the initial 1, so the tab is changed only when the
            // feature key exists. In that case 1 shows the diplomacy tab and any other value, such
            // as 0, hides it.
            if (Context.Root.TryGetValue("instances.base.GameFeatures.alliance_diplomacy", out diplomacyEnabled))
            {
                if (mAllianceCreated)
                {
                    Tab diplomacyTab = mTabGroup.GetTabByString(TAB_DIPLOMACY);
                    NGUITools.SetActive(diplomacyTab.gameObject, diplomacyEnabled == 1);
                }
            }

            // Sorting runs after the visibility changes so the order reflects which tabs are
            // active.
            mTabGroup.SortTabs();
        }
    }
}
