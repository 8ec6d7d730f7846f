/*
 * Drives the combat HUD: timer setters turn millisecond values into whole-second labels and
 * rewrite a label only when its second changes, replay button clicks are raised as events and then
 * the speed label is refreshed, and command button clicks go to the current CombatView. Combat
 * notifications are queued and shown one at a time. Update shows the queue head whenever the
 * notification label is hidden and fades it in. The tween finish handler attached in Start holds
 * the message for 3 s, fades it out and hides it, which lets the next one through. Start also
 * subscribes to the replay controller's finish event, and OnTaldevexDestroy removes both hookups.
 */
using Game.Controllers;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Graphics;
using System;
using System.Collections.Generic;
using com.belvora.net.proto;
using Lib.Engine.GameData;
using UnityEngine;
using Action = System.Action;

namespace Game.UIControllers.CombatHUD
{
    public sealed class CombatHUDController : TaldevexBehaviour
    {

        /// <summary>
        /// Sets the default length of mAllyHealthBars; an array serialized in the scene replaces
        /// this one.
        /// </summary>
        private const int COOP_ALLY_LIMIT = 1;

        /// <summary>
        /// AllyJoined is the only value, and it is the only case AddCombatNotification turns into
        /// text.
        /// </summary>
        public enum CombatNotificationTypes
        {
            AllyJoined
        }

        [SerializeField]
        private CombatModifiersHolder mCombatModifiersHolder = null;

        [SerializeField]
        private MultiStateButton mCombatAIButton = null;

        [SerializeField]
        private MultiStateButton mShareReplayButton = null;

        /* Health bar displays for other players combat instance */
        [SerializeField]
        private ContextPathComponent[] mAllyHealthBars = new ContextPathComponent[COOP_ALLY_LIMIT];

        [SerializeField]
        private ContextLabelComponent mCombatNotification = null;

        [SerializeField]
        private ContextLabelComponent mCombatWarning = null;

        public UILabel mRemTimer;
        /* Combat Timer */
        public GameObject mCombatCountdownTimer;
        /* Combat Timer Remaining Label */
        public UILabel mCountdownTimerLabel;
        /* Time remaining before combat starts */
        public UILabel mReplayTimerLabel;
        /* Elapsed time of Replay */
        public UILabel mSpeedLabel;
        /* Replay Speed */
        public UIWidget mSpeedWidget;
        public ContextPathComponent mCurPlayer;
        public ContextPathComponent mOpponent;
        public SpectatorContainer mSpectatorContainer;
        public CombatStarsGroup mCombatStarsGroup;
        public GameObject mCommandButtons;

        private CombatReplayController mReplayController;
        private TweenAlpha mCombatNotifTweenAlpha;
        /// <summary>
        /// The -1 start values differ from any second a non-negative remaining time produces, so
        /// the first timer call always writes its label.
        /// </summary>
        private int mCountdownTimerSeconds = -1;
        private int mTimerSeconds = -1;
        private int mReplayTimerSeconds = -1;
        /// <summary>
        /// FIFO of processed notification strings; Update takes from index 0 and
        /// AddCombatNotification appends.
        /// </summary>
        private List<string> mCombatNotifQueue = new List<string>();

        public event Action OnReplayPlayPauseRepeat;
        public event Action OnReplayQuit;
        public event Action OnReplayFastFoward;
        public event Action OnReplayRestart;

        void Awake()
        {
            // Command buttons stay hidden until a caller runs TurnOnPlayerControlButtons with
            // true.
            TurnOnPlayerControlButtons( false );
        }

        void Start()
        {
            SetReplaySpeedLabel();

            // The cast gives null when the current combat controller is not a
            // CombatReplayController, and then no finish handler is attached.
            mReplayController = Singleton<RootView>.Inst.CombatControl as CombatReplayController;
            if ( mReplayController != null )
            {
                mReplayController.OnFinish += OnReplayFinished;
            }

            // mCombatNotification must be assigned in the scene, and Update relies on the tween
            // found here.
            mCombatNotifTweenAlpha = mCombatNotification.GetComponent<TweenAlpha>();
            if ( mCombatNotifTweenAlpha != null ) {
                // Clearing first leaves HandleOnCombatNotifFadedIn as the only handler; it fires
                // at the end of both the fade-in and the fade-out.
                mCombatNotifTweenAlpha.onFinished.Clear();
                mCombatNotifTweenAlpha.onFinished.Add( new EventDelegate( HandleOnCombatNotifFadedIn ) );
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if ( mReplayController != null )
            {
                // Matches the subscription in Start so the replay controller stops calling into
                // this destroyed HUD.
                mReplayController.OnFinish -= OnReplayFinished;
            }
            if ( mCombatNotifTweenAlpha != null ) {
                mCombatNotifTweenAlpha.onFinished.Clear();
            }
            base.OnTaldevexDestroy();
        }

        public void OnReplayFinished()
        {
            mSpeedWidget.gameObject.SetActive( false );
        }

        public void SetCombatModifiers( List<game.combat.comms.CombatModifier> modifiers )
        {
            if ( modifiers == null )
            {
                return;
            }

            for ( int i=0; i<modifiers.Count; ++i )
            {
                // The cast binds to time before the integer division, so milliseconds are
                // truncated to whole seconds, e.g. 2500 becomes 2.
                mCombatModifiersHolder.AddModifier(modifiers[i].type, (int)modifiers[i].time / 1000);
            }
        }

        public void StartCombatModifiers()
        {
            mCombatModifiersHolder.StartModifiers();
        }

        public void ShowCountdownTimer( bool value )
        {
            NGUITools.SetActive( mCombatCountdownTimer, value );
        }

        public void SetCountdownTimer( float remaining )
        {
            // remaining is in milliseconds, e.g. 4999.5 gives 4; the cache is updated only when
            // the label is written, so while the label is inactive the next call after it
            // activates still redraws it.
            int seconds = UnityEngine.Mathf.FloorToInt( remaining / 1000f );
            if ( seconds != mCountdownTimerSeconds && mCountdownTimerLabel != null && mCountdownTimerLabel.gameObject.activeInHierarchy)
            {
                mCountdownTimerSeconds = seconds;
                mCountdownTimerLabel.text = FormatTime( seconds );
            }

            // Any remaining from 0 up to just under 1000 ms floors to 0, so several calls in that
            // last second each call StartModifiers, whatever happened to the label.
            if ( seconds == 0  ) {
                mCombatModifiersHolder.StartModifiers();
            }
        }

        public void SetTimer( float remaining )
        {
            int seconds = UnityEngine.Mathf.FloorToInt( remaining / 1000f );

            if ( seconds != mTimerSeconds && mRemTimer != null && mRemTimer.gameObject.activeInHierarchy)
            {
                mTimerSeconds = seconds;
                mRemTimer.text = FormatTime( seconds );
            }
        }

        public void SetReplayTimer( float remaining )
        {
            int seconds = UnityEngine.Mathf.FloorToInt( remaining / 1000f );
            if ( seconds != mReplayTimerSeconds && mReplayTimerLabel != null && mReplayTimerLabel.gameObject.activeInHierarchy )
            {
                mReplayTimerSeconds = seconds;
                // Replay time uses its own formatter rather than FormatTime.
                mReplayTimerLabel.text = StringUtil.FormatCombatReplayTimer( seconds, StringUtil.EmptyStringBuilder );
            }
        }

        public void SetReplaySpeedLabel()
        {
            if(mSpeedLabel != null)
             mSpeedLabel.text = StringUtil.EmptyStringBuilder.Append("x").Append(TimeManager.TimeScale.ToString() ).ToString();
            if(mSpeedWidget != null)
                {
                // The widget shows only above normal speed: TimeScale 1 or below hides it, 2 shows
                // it.
                if ( TimeManager.TimeScale <= 1 )
                    mSpeedWidget.gameObject.SetActive(false);
                else
                    mSpeedWidget.gameObject.SetActive(true);
            }
        }

        private string FormatTime( int time )
        {
            return StringUtil.FormatCombatTimer( time, StringUtil.EmptyStringBuilder );
        }
        public void OnReplayFastForwardButtonClick()
        {
            // Handlers run before SetReplaySpeedLabel, so the label reflects any TimeScale change
            // they make; the restart and play/pause handlers follow the same order.
            if ( OnReplayFastFoward != null )
            {
                OnReplayFastFoward();
            }
            SetReplaySpeedLabel();
        }

        public void OnReplayRestartButtonClick()
        {
            if ( OnReplayRestart != null )
            {
                OnReplayRestart();
            }
            SetReplaySpeedLabel();
        }

        public void OnReplayPlayPauseButtonClick()
        {
            if ( OnReplayPlayPauseRepeat != null )
            {
                OnReplayPlayPauseRepeat();
            }
            SetReplaySpeedLabel();
        }

        /// <summary>
        /// Quitting raises its event without refreshing the speed label.
        /// </summary>
        public void OnReplayQuitButtonClick()
        {
            if ( OnReplayQuit != null )
            {
                OnReplayQuit();
            }
        }

        public void OnShareReplayButtonClick()
        {
            var instanceContextPath = "instances.combat.participants.1.name";
            // Takes the name of participant index 1 from the root context, with "x" when the value
            // is absent.
            string opponentName = Context.Root.GetValueOrElse(instanceContextPath, "x");
            var replayController = Singleton<RootView>.Inst.CombatControl as CombatReplayController;
            if ( replayController != null ) {
                // Only runs during a replay, because the replay ID comes from the
                // CombatReplayController; the share button is passed along with it.
                Singleton<RootView>.Inst.ChatController.SendBattleReplay(opponentName, replayController.ReplayId, mShareReplayButton);
            }
        }

        public void AddSpectator(int id, string name)
        {
            if ( mSpectatorContainer != null )
            {
                // Underscores in the name are shown as spaces.
                mSpectatorContainer.AddSpectator( id, name.Replace('_', ' ') );
            }
        }

        public void RemoveSpectator( int id )
        {
            if ( mSpectatorContainer != null )
            {
                mSpectatorContainer.RemoveSpectator( id );
            }
        }

        public void OnToggleAllSelectionClicked()
        {
            // Each command click below does nothing unless a CombatView is the current view.
            var view = Singleton<RootView>.Inst.CurrentView as CombatView;
            if ( view != null )
            {
                view.ToggleSelectAll();
            }
        }

        public void OnStopClicked()
        {
            var view = Singleton<RootView>.Inst.CurrentView as CombatView;
            if ( view != null )
            {
                view.CancelActionsOnSelectedShips();
            }
        }

        public void OnToggleAIClicked()
        {
            var view = Singleton<RootView>.Inst.CurrentView as CombatView;
            if ( view != null )
            {
                view.ToggleAIMode();
            }
        }

        public void SetAIButtonState( bool value )
        {
            if ( mCombatAIButton != null )
            {
                mCombatAIButton.Selected = value;
            }
        }

        public void TurnOnPlayerControlButtons( bool enabled = true )
        {
            if ( mCommandButtons != null )
            {
                mCommandButtons.SetActive( enabled );
            }
        }

        public void AddAllyHealthBar( int index )
        {
            // Every non-null bar that is currently inactive is bound to the path given by index
            // and shown, while bars that are already active are skipped and keep their path.
            foreach (var h in mAllyHealthBars) {
                if ( h == null ||
                     h.gameObject == null ||
                     h.gameObject.activeSelf )
                    continue;

                h.Path = index.ToString();
                h.gameObject.SetActive( true );
            }
        }

        public void AddCombatNotification( string infoString, CombatNotificationTypes notifType )
        {
            string notifString = string.Empty;
            switch ( notifType ) {
                case CombatNotificationTypes.AllyJoined : {
                    // infoString goes into scratch slot "s0" before the template is processed, so
                    // the processed text can draw on it.
                    Context.Scratch["s0"] = infoString;
                    notifString = Context.Scratch.Process ( "[/s.combat_ally_joined]" );
                    break;
                }
            }

            // Only non-empty text is queued, so a type with no case adds nothing.
            if ( !string.IsNullOrEmpty ( notifString ) ) {
                mCombatNotifQueue.Add ( notifString );
            }
        }

        void HandleOnCombatNotifFadedIn()
        {
            // At the end of the fade-in, the 3 s delay keeps the message on screen before the
            // reverse play fades it out; at the end of the fade-out, hiding the label lets Update
            // show the next queued message.
            if ( mCombatNotifTweenAlpha.direction == AnimationOrTween.Direction.Forward ) {
                mCombatNotifTweenAlpha.delay = 3f;
                mCombatNotifTweenAlpha.PlayReverse();
            } else if ( mCombatNotifTweenAlpha.direction == AnimationOrTween.Direction.Reverse ) {
                mCombatNotification.gameObject.SetActive( false );
            }
        }

        public void SetCombatWarningActive( bool isActive, string warning = "" )
        {
            // Nothing changes when the warning is already in the requested state, so new text for
            // a visible warning needs a call with false first.
            if ( isActive == mCombatWarning.gameObject.activeSelf ) {
                return;
            }

            var position = mCombatNotification.gameObject.transform.position;
            position.Set( 0, isActive ? 30 : 0, 0 );
            mCombatWarning.SetText( warning );
            mCombatWarning.gameObject.SetActive( isActive );
        }

        void Update()
        {
            // At most one message starts per frame, and only while the label is hidden; delay is
            // reset to 0 because the fade-out left it at 3.
            if ( mCombatNotifQueue.Count > 0 && !mCombatNotification.gameObject.activeSelf ) {
                mCombatNotification.SetText( mCombatNotifQueue[0] );
                mCombatNotification.gameObject.SetActive( true );
                mCombatNotifTweenAlpha.delay = 0;
                mCombatNotifTweenAlpha.PlayForward();
                mCombatNotifQueue.RemoveAt( 0 );
            }
        }
    }
}
