/*
 * Scheduled object that waits for a quiet moment and then runs its constructor callback once.
 * OnUpdate returns false in any of these cases: a script is running or ended under 5 seconds ago;
 * a fleet is in combat or combat ended under 30 seconds ago; no base control is present or the
 * combat view is current; or the loading screen closed under 5 seconds ago. Otherwise it fires the
 * callback, clears it and returns true. Disposing clears the callback, so later updates return
 * true without firing.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using Lib.Engine.Script;
using Lib.Core;
using Game.Entity;
using Game.Controllers.Managers;
using Game.Controllers.Base;
using Game.Script;
using Game.Event;

namespace Game.UIControllers.AccountLinking
{
	/// <summary>
	/// This process is used to delay the spawning of the guest upgrade process to some time after the player is finished playing
	/// </summary>
	public class GuestUpgradeSpawnerProcess : Disposable, Lib.Engine.Event.ISchedule
	{
		private const float POST_BATTLE_DELAY				= 30f;
		private const float POST_LOADING_SCREEN_DELAY		= 5f;
		private const float POST_SCRIPT_DELAY				= 5f;

		private Call mOnComplete;		
		
		public GuestUpgradeSpawnerProcess(Call onComplete)
		{
			log.Info("GuestUpgradeSpawnerProcess Constructor");

			DebugUtils.Assert(onComplete != null, "Guest Upgrade Process Callback is null");

			mOnComplete = onComplete;
		}
		
		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(GuestUpgradeSpawnerProcess));
		
		public override void Dispose()
		{
			log.Info("Dispose");

			mOnComplete = null;
			base.Dispose();
		}
		
		public bool OnUpdate(float dt)
		{
			if(IsDisposed)
			{
				return true;
			}
			
			if (Singleton<Lib.Engine.Script.ScriptManager>.Inst.HasRunningScript || Singleton<Lib.Engine.Script.ScriptManager>.Inst.TimeSinceLastScript < POST_SCRIPT_DELAY)
			{
				return false;
			}
			
			if(Singleton<FleetManager>.Inst.AnyFleetsInCombat || Singleton<FleetManager>.Inst.TimeSinceLastCombat < POST_BATTLE_DELAY
				|| Singleton<RootView>.Inst.BaseControl == null || Singleton<RootView>.Inst.CurrentView is CombatView) 
			{
				return false;
			}
			
			if(Game.Inst.LoadingScreen.TimeSinceLoadingScreenDisabled < POST_LOADING_SCREEN_DELAY)
			{
				return false;
			}
			
			log.Info("Loading rate game dialog");
			// The callback is cleared after it runs, so further OnUpdate calls cannot fire it
			// twice.
			if(mOnComplete != null)
			{
				mOnComplete.Process();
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
