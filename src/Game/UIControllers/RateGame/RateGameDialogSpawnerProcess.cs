/*
 * A scheduled process that holds back the rate-game popup until play is quiet. Each OnUpdate
 * returns false, so the process keeps running, while any of these holds: a script is running or
 * ended under 5 seconds ago; a fleet is in combat or combat ended under 30 seconds ago; there is
 * no base; combat view is showing; the loading screen closed under 5 seconds ago; or no
 * RateGameController exists. Once every check passes, it marks the response code's event read,
 * invokes the callback once and returns true.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.Script;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Data;
using Game.Entity;
using Game.Platform;

namespace Game.UIControllers.RateGame
{
    public sealed class RateGameDialogSpawnerProcess : Disposable, ISchedule
    {
        private const float POST_BATTLE_DELAY = 30; // seconds after the battle
        private const float POST_LOADING_SCREEN_DELAY = 5; // seconds after the loading screen is over
        private const float POST_SCRIPT_DELAY = 5; // seconds after the last script ends
        private static Logger log = Log.GetLoggerForClass(typeof(RateGameDialogSpawnerProcess));


        private string mResponseCode;
        /// <summary>
        /// Cleared after its single use and on Dispose, so the callback cannot fire twice.
        /// </summary>
        private Call<RateGameDialogSpawnerProcess> mOnComplete;


        public RateGameDialogSpawnerProcess(string responseCode, Call<RateGameDialogSpawnerProcess> onComplete)
        {
            DebugUtils.Assert(!string.IsNullOrEmpty(responseCode), "RateGame Response code is null");
            DebugUtils.Assert(onComplete != null, "RateGame Callback is null");
            mResponseCode = responseCode;
            mOnComplete = onComplete;
        }

        public override void Dispose()
        {
            mOnComplete = null;
            base.Dispose();
        }

        public bool OnUpdate(float dt)
        {
            // A disposed process ends immediately without calling back.
            if (IsDisposed)
                return true;

            // The checks run in order and the first one that fails ends this frame's attempt; for
            // example, a fleet leaving combat 12 seconds ago still blocks the popup until 30
            // seconds have passed.
            if (Singleton<ScriptManager>.Inst.HasRunningScript
                || Singleton<ScriptManager>.Inst.TimeSinceLastScript < POST_SCRIPT_DELAY)
                return false;

            if (Singleton<FleetManager>.Inst.AnyFleetsInCombat
                || Singleton<FleetManager>.Inst.TimeSinceLastCombat < POST_BATTLE_DELAY
                || Singleton<RootView>.Inst.BaseControl == null // wait till we are in a base
                || Singleton<RootView>.Inst.CurrentView is CombatView)
                return false;

            if (Game.Inst.LoadingScreen.TimeSinceLoadingScreenDisabled < POST_LOADING_SCREEN_DELAY)
                return false;

            RateGameController controller = Singleton<RootView>.Inst.RateGameControl;
            if (controller == null)
            {
                log.Warn("Rate game controller is null, attempting to load rate game dialog next frame");
                return false;
            }

            log.Info("Loading rate game dialog");

            // The event is marked read only alongside a live callback, so a process whose callback
            // was already used does not mark it again.
            if (mOnComplete != null)
            {
                controller.MarkEventRead(mResponseCode);
                mOnComplete.Process(this);
                mOnComplete = null;
            }
            else
            {
                log.Warn("Callback was null");
            }
            return true;
        }

        public void OnDone()
        {
        }
    }
}
