/*
 * Runs the first-launch choice between playing now and logging in. Each button hides the panel,
 * records which action was chosen and enables the component. Update then waits a few frames before
 * it invokes the matching callback from Init and closes the dialog. While a choice is pending,
 * further presses are ignored.
 */
using Lib.Core.Logging;
using Lib.Engine.UIManagement;
using System;
using UnityEngine;

namespace Game.UIControllers.AccountLinking
{
    public class PlayNowDialogController : DialogController
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(PlayNowDialogController));
        private Action mPlayNowCallback = null;
        private Action mLoginCallback = null;

        [SerializeField]
        TableRepositionComponent LoginIconTableRepositionComponent = null;

        [SerializeField]
        GameObject FacebookLoginIcon = null;

        [SerializeField]
        GameObject BelvoraLoginIcon = null;

        [SerializeField]
        GameObject GoogleLoginIcon = null;

        [SerializeField]
        UIPanel PlayNowPanel = null;

        private int mFrame = 0;
        private bool mWait = false;
        /// <summary>
        /// Chooses which Init callback Update invokes once the wait ends.
        /// </summary>
        private int mCallback;   // 0 = play now, 1 = login

        protected override void Awake()
        {
            // Disabled at start, so Update does nothing until one of the buttons enables it.
            enabled = false;
        }

        public override void BackButtonClose()
        {
            // The back button quits the game instead of closing the dialog.
            Game.Inst.DelayedGameQuit();
        }

        public void Init(Action playNowCallback, Action loginCallback)
        {
            mPlayNowCallback = playNowCallback;
            mLoginCallback = loginCallback;
        }

        public void OnPlayNowPressed()
        {
            // Drops repeat presses until Update has finished handling the first one.
            if (mWait)
            {
                return;
            }

            if (PlayNowPanel != null)
            {
                // The panel is hidden at once, while the callback runs only after the wait.
                PlayNowPanel.alpha = 0f;
            }

            mCallback = 0;
            mFrame = 0;
            mWait = true;
            enabled = true;
        }

        public void OnLoginPress()
        {
            if (mWait)
            {
                return;
            }

            if (PlayNowPanel != null)
            {
                PlayNowPanel.alpha = 0f;
            }

            mCallback = 1;
            mFrame = 0;
            mWait = true;
            enabled = true;
        }

        private void Update()
        {
            if (mWait)
            {
                // mFrame starts at 0 and goes up once per Update, so the callback fires on the
                // fifth Update after the press, when mFrame reaches 4.
                if (mFrame > 3)
                {
                    mWait = false;

                    if (mCallback == 0)
                    {
                        if (mPlayNowCallback != null)
                        {
                            mPlayNowCallback();
                        }
                        else
                        {
                            // A missing callback is reported remotely, and the dialog still
                            // closes.
                            log.Remote("PlayNowDialogController Callbacks not setup", "mPlayNowCallback is null");
                        }

                        Close();
                    }
                    else if (mCallback == 1)
                    {
                        if (mLoginCallback != null)
                        {
                            mLoginCallback();
                        }
                        else
                        {
                            log.Remote("PlayNowDialogController Callbacks not setup", "mLoginCallback is null");
                        }

                        Close();
                    }

                    // Disabling the component stops Update until the next press turns it back on.
                    enabled = false;
                }
                else
                {
                    mFrame++;
                }
            }
        }
    }
}
