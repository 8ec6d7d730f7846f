/*
 * Runs the relocation dialog, with three target tabs (friends, alliance, random) and free and
 * instant relocate buttons. Its state lives in the "/dialog.relocate" context: "mode" holds the
 * current tab, "target.*" holds the chosen player, and "freeTimeRemaining.rem" and
 * "instTimeRemaining.rem" hold the cooldowns. UpdateContext decides which relocate button is
 * enabled from the cooldowns and from whether a target is needed and set. The friend selector
 * writes "target.id" into the same context, and UpdateContext reads it back. An Init overload must
 * set mContext before tabs or buttons are used.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.UIControllers.Common.MultiStateButton;
using UnityEngine;


namespace Game.UIControllers.Relocation
{
    /// <summary>
    /// Plain holder for one player returned by a relocation query; Init turns it into "target.*"
    /// values.
    /// </summary>
    public class PlayerRelocateQuieryInstace
    {
        public string id;
        public string name;
        public string location;

        public string level;

        public PlayerRelocateQuieryInstace(string i, string n, string l, string lev)
        {
            id = i;
            name = n;
            location = l;
            level = lev;
        }
    }

    public class RelocationController : DialogController
    {
        // Enums with a corresponding straing representation (A little obtuse).
        public const string TARGET_FRIENDS = "friends";
        public const string TARGET_ALLIANCE = "alliance";
        public const string TARGET_RANDOM = "random";
        /// <summary>
        /// The selected tab state really is "normal", the button's default look.
        /// </summary>
        private const string TAB_STATE_SELECTED = "normal";
        private const string TAB_STATE_UNSELECTED = "unselected";
        /// <summary>
        /// Placeholder target id. The friend selector's cancel writes the same "-1".
        /// </summary>
        private const string TARGET_NOT_DETERMINED = "-1";

        private const string CONTEXT_STR = "/dialog.relocate";
        public MultiStateButton mFriendTab;
        public MultiStateButton mAllianceTab;
        public MultiStateButton mRandomTab;

        public UILabel mMessageFriend;
        public UILabel mMessageRandom;
        public UILabel mMessageAlliance;

        public MultiStateButton mBtnRelocateFree;
        public MultiStateButton mBtnRelocateInst;
        public MultiStateButton mBtnFriendSelector;

        public UILabel mFreeButtonTimer;
        public UILabel mInstButtonTimer;

        private Context mContext;
        public GameObject mAvatar;

        // Start off with the Alliance as our target list.
        private string mCurrentTab = TARGET_ALLIANCE;

        // Set to 'not determined' to force user to pick out a player if one is needed.
        private string mTargetPlayerId = TARGET_NOT_DETERMINED;

        private static Logger log = Log.GetLoggerForClass(typeof(RelocationController));

        void Start()
        {
        }

        void Update()
        {

        }

        /// <summary>
        /// Reselecting the current tab does nothing. Switching tabs clears the chosen target.
        /// </summary>
        public void OnFriendTabSelect()
        {
            if (mCurrentTab == RelocationController.TARGET_FRIENDS)
            {
                return;
            }
            mCurrentTab = RelocationController.TARGET_FRIENDS;
            SetTabState(true);
        }

        public void OnAllianceTabSelect()
        {
            if (mCurrentTab == RelocationController.TARGET_ALLIANCE)
            {
                return;
            }
            mCurrentTab = RelocationController.TARGET_ALLIANCE;
            SetTabState(true);
        }

        public void OnRandomTabSelect()
        {
            if (mCurrentTab == RelocationController.TARGET_RANDOM)
            {
                return;
            }
            mCurrentTab = RelocationController.TARGET_RANDOM;
            SetTabState(true);
        }

        /// <summary>
        /// Clears the target in both the field and the context. The shown name becomes a fixed
        /// prompt.
        /// </summary>
        private void ResetTargetPlayer()
        {
            mTargetPlayerId = TARGET_NOT_DETERMINED;
            mContext["target.id"] = TARGET_NOT_DETERMINED;
            mContext["target.name"] = "Select Friend";
            mContext["target.location"] = string.Empty;
            mContext["target.level"] = string.Empty;
        }

        /// <summary>
        /// Underscores in the name show as spaces, so "a_b" is shown as "a b".
        /// </summary>
        private void SetTargetPlayer(PlayerRelocateQuieryInstace playerReloc)
        {
            mTargetPlayerId = playerReloc.id;
            mContext["target.id"] = playerReloc.id;
            mContext["target.name"] = playerReloc.name.Replace("_", " ");
            mContext["target.location"] = playerReloc.location;
            mContext["target.level"] = playerReloc.level;
        }

        // Used to set default target based on queryRelocation results. Will simulate the behavior of 
        // clicking on the friend tab based on this random player, or reset the player if no one is available
        public void Init(PlayerRelocateQuieryInstace playerReloc, string tab = TARGET_ALLIANCE)
        {
            mContext = Context.Root.Get(CONTEXT_STR);

            if (playerReloc == null)
            {
                ResetTargetPlayer();
            }
            else
            {
                SetTargetPlayer(playerReloc);
            }

            playerReloc = null;
            UpdateContext();

            mCurrentTab = tab;
            // The target is not reset here, so a queried default player survives the tab setup.
            SetTabState(false);
        }

        // The standard init for a dialog.
        public void Init()
        {
            // Unlike the other overload, this always starts on the alliance tab with no target.
            mContext = Context.Root.Get(CONTEXT_STR);

            ResetTargetPlayer();
            UpdateContext();
            mCurrentTab = TARGET_ALLIANCE;
            SetTabState();
        }

        /// <summary>
        /// Refreshes the buttons each time the dialog shows, since the cooldowns or the target may
        /// have changed while it was hidden.
        /// </summary>
        protected override void OnShow()
        {
            UpdateContext();
            base.OnShow();
        }

        public void UpdateContext()
        {
            int freeTimeRemaining = -1;
            int instTimeRemaining = -1;
            // The -1 defaults mean "not ready" unless the context supplies a value.
            mContext.TryGetValue("freeTimeRemaining.rem", out freeTimeRemaining);
            mContext.TryGetValue("instTimeRemaining.rem", out instTimeRemaining);

            // Picks up a target chosen in the friend selector, which only writes to the context.
            mContext.TryGetValue("target.id", out mTargetPlayerId);
            // The random tab never needs a target, while the friends and alliance tabs need an id
            // other than "-1". For example, on the alliance tab with id "-1", the buttons stay
            // disabled.
            bool isTargetSelected = (mCurrentTab != TARGET_FRIENDS && mCurrentTab != TARGET_ALLIANCE) || mTargetPlayerId != TARGET_NOT_DETERMINED;

            // Only one button can be enabled at a time. Free wins when its cooldown is 0, instant
            // is enabled only when free is on cooldown and instant is at 0, and otherwise both are
            // off.
            if (freeTimeRemaining == 0)
            {
                mBtnRelocateFree.ButtonEnabled = isTargetSelected;
                mBtnRelocateInst.ButtonEnabled = false;
            }
            else
            {
                mBtnRelocateFree.ButtonEnabled = false;
                if (instTimeRemaining == 0)
                {
                    mBtnRelocateInst.ButtonEnabled = isTargetSelected;
                }
                else
                {
                    mBtnRelocateInst.ButtonEnabled = false;
                }
            }
        }

        private void SetTabState(bool resetTarget = true)
        {
            // Both Init overloads set mContext first. Without that, tab handlers only log a
            // warning.
            if (mContext == null)
            {
                log.Warn("Attempting to set tab state on relocation dialog but mContext is null");
                return;
            }

            // The friend selector reads "mode" to choose its alliance wording.
            mContext["mode"] = mCurrentTab;

            mMessageFriend.gameObject.SetActive(mCurrentTab == TARGET_FRIENDS);
            mMessageAlliance.gameObject.SetActive(mCurrentTab == TARGET_ALLIANCE);
            mMessageRandom.gameObject.SetActive(mCurrentTab == TARGET_RANDOM);

            if (mCurrentTab == RelocationController.TARGET_FRIENDS)
            {
                mFriendTab.SetState(RelocationController.TAB_STATE_SELECTED);
                mAllianceTab.SetState(RelocationController.TAB_STATE_UNSELECTED);
                mRandomTab.SetState(RelocationController.TAB_STATE_UNSELECTED);
            }
            else if (mCurrentTab == RelocationController.TARGET_ALLIANCE)
            {
                mFriendTab.SetState(RelocationController.TAB_STATE_UNSELECTED);
                mAllianceTab.SetState(RelocationController.TAB_STATE_SELECTED);
                mRandomTab.SetState(RelocationController.TAB_STATE_UNSELECTED);
            }
            else
            {
                mFriendTab.SetState(RelocationController.TAB_STATE_UNSELECTED);
                mAllianceTab.SetState(RelocationController.TAB_STATE_UNSELECTED);
                mRandomTab.SetState(RelocationController.TAB_STATE_SELECTED);
            }

            if (resetTarget)
            {
                ResetTargetPlayer();
            }

            UpdateContext();
            // Only the friends and alliance tabs offer the player selector.
            mBtnFriendSelector.gameObject.SetActive(mCurrentTab == TARGET_FRIENDS || mCurrentTab == TARGET_ALLIANCE);
        }

        /// <summary>
        /// The random tab hides the selector button, so this else branch covers the alliance tab.
        /// </summary>
        public void OnFriendSelectorClick()
        {
            // Depending on which tab we want to pop up either a friend or alliance selector.
            if (mCurrentTab == RelocationController.TARGET_FRIENDS)
            {
                Singleton<GameEventManager>.Inst.SpawnRelocFriendSelector();
            }
            else
            {
                Singleton<GameEventManager>.Inst.SpawnRelocAllianceMemberSelector();
            }
        }

        /// <summary>
        /// The relocate request takes the target type from the context, so "target.type" must be
        /// set before PurchaseRelocate.
        /// </summary>
        public void OnRelocateFreeClick()
        {
            if (mContext != null && !string.IsNullOrEmpty(mCurrentTab))
            {
                mContext["target.type"] = mCurrentTab;
                Singleton<GameEventManager>.Inst.PurchaseRelocate();
            }
            else
            {
                log.Warn("Attempting to set tab state on relocation dialog but mContext is null");
            }
        }

        /// <summary>
        /// Behaves the same as the free click. Which relocation is used is not chosen here.
        /// </summary>
        public void OnRelocateInstClick()
        {
            if (mContext != null && !string.IsNullOrEmpty(mCurrentTab))
            {
                mContext["target.type"] = mCurrentTab;
                Singleton<GameEventManager>.Inst.PurchaseRelocate();
            }
            else
            {
                log.Warn("Attempting to set tab state on relocation dialog but mContext is null");
            }
        }

        public void OnTargetPlayerButtonClick()
        {

        }

        /// <summary>
        /// Destroys the dialog's game object before the base teardown.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (this.gameObject != null)
            {
                NGUITools.Destroy(this.gameObject);
            }
            base.OnTaldevexDestroy();
        }
    }
}
