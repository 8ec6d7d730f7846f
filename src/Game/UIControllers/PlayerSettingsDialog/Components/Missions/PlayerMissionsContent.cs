/*
 * Tab content that lists the player's missions. On Start it takes the dialog's start mission as
 * the default key, subscribes to the MissionsController's change event, loads the list and plays
 * the open sound. Each load collects mission context paths with a listable state and counts the
 * ones not complete. It plays a notify sound when that count rises, builds the list on the first
 * call and reloads it after that, then clears mission notifications. On destroy it unsubscribes.
 */
using Game.UIControllers.Common.Tab;
using Lib.Core;
using Lib.Core.Utils;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Engine.Audio;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Missions
{
    public sealed class PlayerMissionsContent : TabContent
    {
        #region properties...

        [SerializeField]
        private UIStretch mStretch;

        [SerializeField]
        private UIAnchor mAnchor;

        [SerializeField]
        private MissionsListManager mMissionsList;

        #endregion

        #region fields...

        private MissionsController mMissionController;

        private bool mInitialised;

        /// <summary>
        /// -1 means nothing has been counted yet, so the first load never plays the new-mission
        /// sound.
        /// </summary>
        private int mNumMissions = -1;

        #endregion

        #region public methods...

        public PlayerMissionsContent()
        {
        }

        // Use this for initialization
        void Start()
        {
            // Set before the list is built so SortList keeps it as default; ReloadList clears it,
            // so it only affects the first build.
            string defaultMission = (mDialogController as MissionsDialogController).StartMissionId;

            if(!string.IsNullOrEmpty(defaultMission))
            {
                mMissionsList.DefaultKey = defaultMission;
            }

            // Drops a handler left on an earlier controller so LoadMissionList is not subscribed
            // twice.
            if (null != mMissionController)
            {
                mMissionController.OnMissionsChanged -= LoadMissionList;
                mMissionController = null;
            }

            mMissionController = RootView.Inst.BaseControl.FindFirstObj<MissionsController>();

            mMissionController.OnMissionsChanged += LoadMissionList;

            LoadMissionList();

            Singleton<AudioEngine>.Inst.Play(
                Singleton<AudioEngine>.Inst.GetSoundFromBankName("uimissions", null));
        }


        #endregion

        #region private methods...

        private void LoadMissionList()
        {
            List<string> missions = new List<string>();
            var count = 0;

            foreach (var key in mMissionController.CurrentContext.Keys)
            {
                // Only keys containing "MIS_" or "SCRIPT_" are treated as missions.
                if(key.Contains("MIS_") || key.Contains("SCRIPT_"))
                {
                    var missionContext = mMissionController.CurrentContext.Get(key);
                    string state;

                    // Empty, "claim" and "hide" states are left out; "complete" missions are
                    // listed but not counted.
                    if(missionContext.TryGetValue("state", out state) && 
                        !string.IsNullOrEmpty(state) && 
                        state != "claim" &&
                        state != "hide")
                    {
                        missions.Add(mMissionController.FullContextStr + "." + key);
                        if(state != "complete")
                        {
                            count++;
                        }
                    }
                }
            }

            // Previous 3 and now 4 plays the sound; a drop to 2 plays nothing but still stores 2.
            if(mNumMissions >= 0 && count > mNumMissions)
            {
                // new mission, play the notify sound
                Singleton<AudioEngine>.Inst.Play(
                    Singleton<AudioEngine>.Inst.GetSoundFromBankName("uimissionnew", null));
            }
            mNumMissions = count;

            if (!mInitialised)
            {
                mMissionsList.InitListFromData(missions.ToArray());
                mInitialised = true;
            }
            else
            {
                mMissionsList.ReloadList(missions.ToArray());
            }

            //Clear Mission Notification(s) when the panel is opened
            Singleton<GameEventManager>.Inst.RemoveMissionsFromNotifications();
        }
        #endregion

        protected override void OnTaldevexDestroy()
        {
            // Unsubscribes so the controller cannot call into this destroyed component.
            if (null != mMissionController)
            {
                mMissionController.OnMissionsChanged -= LoadMissionList;
                mMissionController = null;
            }

            base.OnTaldevexDestroy();
        }
    }
}
