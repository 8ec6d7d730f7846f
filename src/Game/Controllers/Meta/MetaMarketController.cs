/*
 * Drives a black-market object on the meta map. It extends the shared meta object controller with
 * a countdown timer, a spawn event and tracking of one docked fleet owned by the local player.
 * Init prepares the timer context and announces the market to the fleet manager. A "bm" server
 * message then supplies position, speed and remaining time. AttachPlayerFleet and
 * DetachPlayerFleet switch the docked state, which the context menu and the docked-fleet context
 * flag reflect. A docked fleet is detached when it is disposed or when the market itself is
 * disposed.
 */
using UnityEngine;
using System;

using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Lib.Engine.ClientSettings;

using Game.Utils;
using Game.Entity;
using Lib.Engine.Audio;
using Game.Comms;
using Game.Controllers.Managers;
using Game.Controllers.Alliance;
using Game.Controllers.Fleet;
using Lib.Engine.Event;

namespace Game.Controllers.Meta {
	public class MetaMarketController : MetaObjectController {
		// context label constants  ---------------------------------------------
		public const string CONTEXT_HAS_DOCKED_PLAYER_FLEET = "hasDockedPlayerFleet";
		// activity constants  --------------------------------------------------
		public const string ACTIVITY_PLAYER_DOCKED = "docked";
		
		// member variables  ----------------------------------------------------
		protected int mSpeed = 0;
		/// <summary>
		/// Holds at most one fleet, and only one owned by the local player; null means nothing is
		/// docked.
		/// </summary>
		protected MetaFleetController mAttachedPlayerFleet;
		// static variables  ----------------------------------------------------
		// log  -----------------------------------------------------------------
		private static Logger log = Log.GetLoggerForClass(typeof(MetaMarketController));

		/// <summary>
		/// Raised only from the black-market message, and only when no time has yet elapsed on the
		/// market's timer.
		/// </summary>
		public event Action OnBlackMarketSpawn;
		private string mType = string.Empty;
		public MetaFleetController AttachedPlayerFleet { get { return mAttachedPlayerFleet; } }
		
		// public static methods  -----------------------------------------------
		// constructor  ---------------------------------------------------------
		// member methods  ------------------------------------------------------
		public override void Init(MetaController controller, string contextStr) {
			base.Init(controller, contextStr);
			Context timerContext = CurrentContext.Get("timer");
			// Writes default timer data before any timer exists, so the timer context already has
			// values before the first black-market message arrives.
			ProgressProcess.WriteDefaultData(timerContext);
			CurrentContext[CONTEXT_HAS_DOCKED_PLAYER_FLEET] = 0;
			Singleton<FleetManager>.Inst.OnNewBlackMarket(this);
		}

		public override string GetCurrentContextMenuState() {
			// A docked fleet overrides whatever menu state the base class would report.
			if (mAttachedPlayerFleet != null)
				return ACTIVITY_PLAYER_DOCKED;
			return base.GetCurrentContextMenuState();
		}
		
		// ObjectController overrides  ------------------------------------------
		public override void Dispose() {
			base.Dispose();
			UnregisterFromPlayerfleet();
		}
		// dispatching methods  -------------------------------------------------
		public override bool Dispatch(string[] tokens) {
			// check for black market messages
			switch (tokens[0]) {
			case "bm": // black market, p message type
				// Fields start at tokens[2]: x, y, speed, remaining time, start time. Both times
				// are parsed with the invariant culture so a decimal point is read the same way in
				// every locale.
				OnBlackMarketInit(int.Parse(tokens[2]), int.Parse(tokens[3]), int.Parse(tokens[4]), float.Parse(tokens[5], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[6], System.Globalization.CultureInfo.InvariantCulture));
				return true;
			}

			// pass back to super
			return base.Dispatch(tokens);
		}

		private void OnBlackMarketInit(int xPos, int yPos, int speed, float remainingTime, float startTime) {
			// set info
			Pos = new Vector2(xPos, yPos);
			mSpeed = speed;
			// set timer
			SetTimer(remainingTime * 0.001f);

			// Remaining time is scaled by 0.001 before SetTimer, so 90000 becomes 90. Remaining
			// time still equal to start time means the market has only just appeared, so only then
			// is the spawn event raised.
			if (startTime == remainingTime && OnBlackMarketSpawn != null)
				OnBlackMarketSpawn();
		
			ConstVarsLoaded = true;
		}

		private void RegisterToAttachedPlayerFleet(MetaFleetController controller = null) {
			// Ignores null and fleets not owned by the local player. Any previous fleet is
			// detached first, so its OnDisposed handler is removed before the new fleet's is
			// added.
			if (controller == null || !controller.IsOwnedByLocalPlayer) return;

			UnregisterFromPlayerfleet();
			mAttachedPlayerFleet = controller;
			if(mAttachedPlayerFleet != null) {
				log.Info("Attaching player fleet: ", mAttachedPlayerFleet.Id);
				if (CurrentContext != null) CurrentContext[CONTEXT_HAS_DOCKED_PLAYER_FLEET] = 1;
				// Subscribing here lets a disposed fleet detach itself through
				// OnAttachedPlayerFleetDisposed.
				mAttachedPlayerFleet.OnDisposed += OnAttachedPlayerFleetDisposed;
				ActivityState = ACTIVITY_PLAYER_DOCKED;
			}
		}
		private void UnregisterFromPlayerfleet() {
			if (mAttachedPlayerFleet == null) return;
			log.Info("Detaching player fleet: ", mAttachedPlayerFleet.Id);
			mAttachedPlayerFleet.OnDisposed -= OnAttachedPlayerFleetDisposed;
			if (CurrentContext != null) CurrentContext[CONTEXT_HAS_DOCKED_PLAYER_FLEET] = 0;
			mAttachedPlayerFleet = null;
			ActivityState = ACTIVITY_IDLE;
		}
		private void OnAttachedPlayerFleetDisposed() { UnregisterFromPlayerfleet(); }
		
		public void AttachPlayerFleet(MetaFleetController controller) { RegisterToAttachedPlayerFleet(controller); }
		public void DetachPlayerFleet(MetaFleetController controller) {
			// Only the fleet currently attached can be detached this way; a call with any other
			// controller is ignored.
			if (mAttachedPlayerFleet == controller) UnregisterFromPlayerfleet();
		}
		public override string GetContextMenuTag()  {
			// Reads the type from context lazily and caches it. If the lookup finds nothing, the
			// field stays empty and the lookup runs again on the next call.
			if(string.IsNullOrEmpty(mType)) {
				CurrentContext.TryGetValue("type.type", out mType);			
			}
			return mType;
		}
	}
}
