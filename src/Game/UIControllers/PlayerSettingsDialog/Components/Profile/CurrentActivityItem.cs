/*
 * Two scene components for rows in the profile activity area. CurrentActivityItem only exposes
 * serialized references for the editor to wire up. EmptyQueueItemController binds its GameObject
 * to a context path, stores a click callback and a key, and forwards button clicks to that
 * callback.
 */
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Components;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Entity;

using Game.Controllers.Managers;
using Game.UIControllers.Common;

using Game.Leaderboard;
using Game.Utils;
using Lib.Engine.Audio;
using Lib.Engine.UIManagement;
using Game.UIControllers.PlayerSettingsDialog.Components.Profile;
using Game.Controllers.Base;
using Game.UIControllers.PersistentBaseHUD;
using Game.Accounts;
using Game.UIControllers.SpendConfirmation.InitData;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
    public class CurrentActivityItem : TaldevexBehaviour
    {
        public SimpleButton mButton;
        public ContextLabelComponent mProcessNameLabel;
        public ContextPathComponent mContextPath;
        public UIStretch mStretch;
        public ContextPathComponent mIconContext;
        public TweenPosition mTween;
        public ContextPathComponent mLabelPath;
    }

    public class EmptyQueueItemController : TaldevexBehaviour
    {
        public SimpleButton mButton;
        public ContextLabelComponent mProcessNameLabel;
        public ContextPathComponent mContextPath;
        public UIStretch mStretch;
        public ContextPathComponent mIconContext;
        public TweenPosition mTween;

        private string mKey;
        private Call mOnClick;

        /// <summary>
        /// Call this before any click. The button is enabled only when a callback is supplied, so a
        /// null onClick leaves it disabled instead of wired to a missing callback.
        /// </summary>
        public void Init(string contextPath, Call onClick, string key)
        {
            gameObject.SetContext(contextPath);
            mOnClick = onClick;
            mButton.SetEnabled(onClick != null);
            mKey = key;
        }

        public void OnButtonClick()
        {
            mOnClick.Process();
        }

        /// <summary>
        /// Identifier given to Init, which owners can use to tell rows apart; it is null until Init
        /// has run.
        /// </summary>
        public string Key
        {
            get
            {
                return mKey;
            }
        }

        /// <summary>
        /// Clears the stored callback before base cleanup, so the destroyed row no longer
        /// references the caller's delegate.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            mOnClick = null;
            base.OnTaldevexDestroy();
        }
    }
}
