/*
 * Shows a mini-event notification in the player feed. SetContextPath binds the notification to an
 * event context, then starts a scheduled countdown that runs from now until the context's end time
 * and calls Dismiss when it finishes. It also hooks a bind dispatch on the end time so the bound
 * widgets stay updated. The countdown is unregistered and disposed whenever a new one starts and
 * when the object is destroyed.
 */
namespace Game.UIControllers.StoreDialog.Components.Events
{
    #region Using Statements
    using global::Game.Controllers;
    using Lib.Core.Utils;
    using UnityEngine;
    using Lib.Engine.Components;
    using global::Game.Entity;
    using Lib.Engine.Event;
    using Lib.Core.Process;
    using Lib.Engine.GameData;
    using global::Game.UIControllers.PlayerFeed;
    using global::Game.UIControllers.Common;
    using Lib.Engine.Components.GUI;
    using global::Game.UIControllers.Common.MultiStateButton;
    #endregion

    /// <summary>
    /// Handles the mini event notification in the player feed
    /// </summary>
    public class MiniEventNotification : NotificationItem
    {
        #region Attributes
        [SerializeField]
        private ContextPathComponent mContextPathComponent;

        /// <summary>
        /// Handles the context bind for the end time of the mini-event.
        /// </summary>
        [SerializeField]
        private ContextBindDispatchComponent mDispatch;

        /// <summary>
        /// The countdown registered with the scheduler; replaced on each SetContextPath call.
        /// </summary>
        ProgressProcess mTimer;
        #endregion

        #region Public methods
        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex)
        {
            base.Init(item, dismissalTime, currentIndex);
            // Only sets the path; the countdown starts when SetContextPath is called.
            mContextPathComponent.Path = item.ContextPath;
        }
        protected override void Dismiss()
        {
            base.Dismiss();
        }

        public void SetContextPath(string contextPath)
        {
            mContextPathComponent.Path = contextPath;
            // SetTimer reads the end time using the path that is current at this point, so it sees
            // the new contextPath.
            SetTimer();
            if(mDispatch != null)
            {
                // Removing before adding keeps a single subscription across repeated
                // SetContextPath calls.
                mDispatch.OnBindUpdate -= OnDispatch_OnBindUpdate;
                mDispatch.OnBindUpdate += OnDispatch_OnBindUpdate;
                //MUST HAPPEN AFTER SUBSCRIBING  
                mDispatch.SetBindString("[endTime]");
            }
        }

        private void OnDispatch_OnBindUpdate(Context obj)
        {
            //just to update the binds, nothing needed to be done here.
        }

        private void SetTimer()
        {
            // The previous countdown is unregistered and disposed before a new one is built.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mTimer); 
            Context parentContext = Context.Root.Get(mContextPathComponent.FullContextPath);
            int endTime;
            // A missing end time counts as 0, which makes the computed duration negative.
            if (!parentContext.TryGetValue(Manifest.KEY_CONTEXT_ENDTIME, out endTime))
            {
                endTime = 0;
            }
            long curTime = OSTime.GetUTCTime();
            // For example, an end time of 1000 and a current time of 940 give a duration of 60.
            int duration = (int)(endTime - curTime);

            Context feedTimerContext = parentContext.Get(Manifest.OBJ_CONTEXT_TIMER);
            ProgressProcess progressProcess = new ProgressProcess();
            // Dismiss is the callback when the countdown finishes, and the timer writes its
            // progress into the context's timer node.
            progressProcess.Init(Call.Make(Dismiss), duration, 0.0f, feedTimerContext);
            mTimer = progressProcess;
            Singleton<Scheduler>.Inst.Register(mTimer);            
        }

        protected override void OnTaldevexDestroy()
        {                        
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mTimer);
            base.OnTaldevexDestroy();
        }
        #endregion             
        
        /// <summary>
        /// Empty override, so the state string passed by the base class is ignored here.
        /// </summary>
        protected override void SetContext(string state)
        {
        }
    }
}
