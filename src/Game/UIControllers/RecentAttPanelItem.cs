/*
 * One entry in a recent-attackers list. Init binds it to a RecentAttackerData and a list index,
 * sets its context path from the battle id, and shows one to five nemesis skulls according to the
 * attack count. Hover events play three colour tweens forward and back. The two click handlers
 * either request battle-log details or locate the attacker's base, and both do nothing while
 * FunctionsLocked is set.
 */
using Game.Entity;
using Game.UIControllers.Bookmarks;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers
{
    public class RecentAttPanelItem : TaldevexBehaviour
    {
        /// <summary>
        /// Stays -1 until Init assigns the item's position.
        /// </summary>
        int mIndex = -1;
        private RecentAttackerData mData;

        public UILabel mAttackerNameLabel;
        public UILabel mAttackTimesLabel;
        public UISprite mAttackerAvatar;

        private Color mNormalColor;
        public TweenColor mTitleTween;
        public TweenColor mCoordsTween;
        public TweenColor mBackgroundTween;

        public UIAnchor mLockSlideAnchor;
        /// <summary>
        /// Set by OnLocateAttackerClick or from outside through FunctionsLocked; while it is true,
        /// both click handlers return at once.
        /// </summary>
        private bool mFunctionsLocked = false;

        // nemesis
        public UISprite mSkull1;
        public UISprite mSkull2;
        public UISprite mSkull3;
        public UISprite mSkull4;
        public UISprite mSkull5;

        public string BattleId
        {
            // Reads mData, so BattleId and PlayerId are valid only after Init.
            get { return mData.battleId; }
        }

        public string PlayerId
        {
            get { return mData.playerId; }
        }

        public void Init(RecentAttackerData data, int index)
        {
            // For example, battle id "b42" gives the context "instances.base.b42".
            gameObject.SetContext("instances.base." + data.battleId);
            mIndex = index;
            // Assumes a ContextPathComponent on the same object.
            ContextPathComponent cpath = GetComponent<ContextPathComponent>();
            cpath.Path = data.battleId;

            mData = data;

            UpdateNemesisSkulls();
        }

        public int Index
        {
            get { return mIndex; }
        }

        #region NGUI EVENT
        public void OnHoverStart()
        {
            mTitleTween.PlayForward();
            mCoordsTween.PlayForward();
            mBackgroundTween.PlayForward();
        }

        public void OnHoverEnd()
        {
            mTitleTween.PlayReverse();
            mCoordsTween.PlayReverse();
            mBackgroundTween.PlayReverse();
        }

        public void OnOpenBattleLogClick()
        {
            if (mFunctionsLocked) return;
            // Locks every recent-attacker item through RootView, not only this one, before the
            // request is sent.
            Singleton<RootView>.Inst.LockAllRecentAttackers(true);
            Singleton<RootView>.Inst.BaseComms.RequestBattleLogDetails(mData.battleId);
        }

        public void OnLocateAttackerClick()
        {
            // Unlike the battle-log click, this locks only this item, hides it, asks for the base
            // location and closes the bookmarks panel.
            if (mFunctionsLocked) return;

            // lock the button
            mFunctionsLocked = true;

            // close the ui
            NGUITools.SetActive(gameObject, false);

            Singleton<RootView>.Inst.BaseComms.LocatePlayerBaseById(mData.playerId);
            Singleton<RootView>.Inst.CloseBookmarksPanel();
            
        }

        private void UpdateNemesisSkulls()
        {
            // Skulls step every five attacks from one; for example, timesAttacked 12 shows skulls
            // 1 to 3, and 21 or more shows all five.
            mSkull1.enabled = true;
            mSkull2.enabled = mData.timesAttacked >= 6;
            mSkull3.enabled = mData.timesAttacked >= 11;
            mSkull4.enabled = mData.timesAttacked >= 16;
            mSkull5.enabled = mData.timesAttacked >= 21;
        }

        #endregion

        public bool FunctionsLocked
        {
            get { return mFunctionsLocked; }
            set { mFunctionsLocked = value; }
        }
    }
}
