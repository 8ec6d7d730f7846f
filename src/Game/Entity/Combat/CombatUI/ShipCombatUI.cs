/*
 * Holds at most one combat overlay per slot id for a ship and forwards visibility, alpha, updates
 * and disposal to every overlay. AddUIForComponent reads the slot id from the component's context.
 * DP gets a DpsUI; AR, FL, RU, BW, DC, SC and LB get a FlankerUI; HA gets a RingArcUI; other ids
 * are ignored. Init must run first, because each overlay is initialised with the ship, view and
 * viewport it stores.
 */
#region using

using System;
using System.Collections.Generic;
using Game.Controllers.Combat;
using Game.Entity.Combat.CombatUI;
using Lib.Core.Process;
using Lib.Engine.GameData;

#endregion

namespace Game.Entity.Combat.CombatUI {
	
	public class ShipCombatUI : Disposable {
		
		private Ship mTargetShip;
		private GameView mGameView;
		private bool mVisible = false;
		private string mViewport;

		static Dictionary<string, int> ry;

		private List<string> mTurretVisTypes = new List<string>();
		private List<IShipCombatUI> mTurretVis = new List<IShipCombatUI>();

		public ShipCombatUI() { }

		public bool Visible {
			get {
				return mVisible;
			}
			// Equal values return early; otherwise every current overlay receives the new
			// visibility.
			set {
				if (mVisible == value) {
					return;
				}

				mVisible = value;
				for (int i = 0, num = mTurretVis.Count; i < num; ++i) {
					mTurretVis[i].Visible = mVisible;
				}
			}
		}

		public void Init(Ship target, GameView gameView, string viewport) {
			mTargetShip = target;
			mGameView = gameView;
			mViewport = viewport;
		}
	
		/// <summary>
		/// Each overlay is disposed before the lists are nulled.
		/// </summary>
		public override void Dispose() {
			base.Dispose();
			if (mTurretVis != null) {
				for (int i = 0, num = mTurretVis.Count; i < num; ++i) {
					mTurretVis[i].Dispose();
				}
				mTurretVis = null;
				mTurretVisTypes = null;
			}
		}

		public void AddUIForComponent(CombatComponentController component) {
			// The context's "slotId" entry must hold a string, or this cast throws.
			var slotId = (string)component.CurrentContext["slotId"];
			if (!mTurretVisTypes.Contains(slotId)) {
				IShipCombatUI fac = null;
				switch (slotId) {
					case "DP": fac = new DpsUI(); break;
					case "AR":
					case "FL":
					case "RU":
					case "BW":
					case "DC":
					case "SC":
					case "LB": fac = new FlankerUI(); break;
					case "HA": fac = new RingArcUI(); break;
				}
				// Only known slot ids reach this point. An overlay is initialised before it is
				// stored, and its slot id is recorded so the same slot is not added twice.
				if (fac != null) {
					fac.Init(mTargetShip, mGameView, component.CurrentContext, mViewport);
					mTurretVis.Add(fac);
					mTurretVisTypes.Add(slotId);
				}
			}
		}

		public void OnUpdate() {
			for (int i = 0, num = mTurretVis.Count; i < num; ++i) {
				mTurretVis[i].OnUpdate();
			}
		}

		public float Alpha {
			set {
				for (int i = 0, num = mTurretVis.Count; i < num; ++i) {
					mTurretVis[i].Alpha = value;
				}
			}
		}
	}
}
