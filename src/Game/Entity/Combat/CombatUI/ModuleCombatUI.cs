/*
 * Keeps one fire-arc display for a module, sized to the combined range of the weapons in certain
 * slots. AddUIForComponent records each weapon whose slot id starts with DC, SC or HA and creates
 * a ModuleComponentUI once one is tracked. RemoveUIForComponent drops an entry and disposes the
 * display when none remain. OnUpdate folds every tracked weapon's range into one minimum and
 * maximum and pushes them to the display. Init must run before any component is added, because the
 * display is initialised with the module, view and viewport that Init stores.
 */
#region using

using System;
using System.Collections.Generic;
using Game.Controllers.Combat;
using Game.Controllers.Interfaces;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.Graphics.Components;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Graphics.Fx;
using Game.Entity.Base;

#endregion

namespace Game.Entity.Combat.CombatUI {
	
	public class ModuleCombatUI : Disposable  {

		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ModuleCombatUI));
		
		private Module mTargetModule;
		private GameView mGameView;
		private bool mVisible = false;
		private string mViewport = string.Empty;
		private IModuleCombatUI mFireArc = null;

		/// <summary>
		/// These two lists run in parallel: the slot id at index i names the weapon at index i, so
		/// entries are always added and removed in pairs.
		/// </summary>
		private List<string> mTurretVisTypes = new List<string>();
		private List<IWeaponComponentController> mTurretVis = new List<IWeaponComponentController>();
		
		public ModuleCombatUI() {
		}


		public bool Visible {
			get {
				return mVisible;
			}
			// Equal values return early. Turning visibility on runs OnUpdate at once so the arc
			// shows the current ranges.
			set {
				if (mVisible == value) {
					return;
				}

				mVisible = value;
				if (mFireArc != null) {
					mFireArc.Visible = mVisible;
				}

				if (mVisible) {
					OnUpdate(0.0f);
				}
			}
		}

		/// <summary>
		/// Write-only; the value goes straight to the display, and a visible arc is refreshed
		/// afterwards.
		/// </summary>
		public float Alpha {
			set {
				if (mFireArc != null) {
					mFireArc.Alpha = value;
				}

				if (Visible) {
					OnUpdate(0.0f);
				}
			}
		}


		public void Init(Module target, GameView gameView, string viewport) {
			mTargetModule = target;
			mGameView = gameView;
			mViewport = viewport;
			Visible = false;
		}

		/// <summary>
		/// Reads the "type.type" context value, falling back to an empty string if the module, its
		/// controller or its context is null.
		/// </summary>
		string GetModuleTypeName() {
			if (mTargetModule != null && mTargetModule.Controller != null && mTargetModule.Controller.CurrentContext != null) {
				return mTargetModule.Controller.CurrentContext.GetValueOrElse("type.type",string.Empty);
			}
			return string.Empty;
		}

		/// <summary>
		/// The lists are nulled here, so adding or removing components must not follow Dispose;
		/// OnUpdate guards itself with IsDisposed.
		/// </summary>
		public override void Dispose() {
			base.Dispose();
			Disposable.SafeDispose(ref mFireArc);
			mTurretVis = null;
			mTurretVisTypes = null;
		}

	
		public void AddUIForComponent(EquipedComponent equipData) {

			var slotId = equipData.SlotId;
			// A slot id already present is skipped, so each slot contributes at most one weapon.
			if (!mTurretVisTypes.Contains(slotId)) {

				if (slotId.StartsWith("DC") || slotId.StartsWith("SC") || slotId.StartsWith("HA")) {
					mTurretVis.Add(equipData.Component as IWeaponComponentController);
					mTurretVisTypes.Add(slotId);
				}
			}

			// The display is created lazily, once the first qualifying slot is tracked, and picks
			// up the current visibility.
			if (mFireArc == null && mTurretVisTypes.Count > 0) {
				mFireArc = new ModuleComponentUI();
				mFireArc.Init(mTargetModule, mGameView, mViewport);
				mFireArc.Visible = Visible;
			}
		}

		public void RemoveUIForComponent(string slotId) {
			// An unknown slot id gives -1, so nothing is removed, but the dispose check below
			// still runs.
			int idx = mTurretVisTypes.IndexOf(slotId);
			if (idx >= 0 && idx < mTurretVisTypes.Count) {
				mTurretVisTypes.RemoveAt(idx);
				mTurretVis.RemoveAt(idx);
			}

			if (mTurretVis.Count == 0 && mFireArc != null) {
				mFireArc.Dispose();
				mFireArc = null;
			}
		}
		
		public bool OnUpdate(float dt) {
			if (IsDisposed) {
				return true;
			}

			if (mTurretVis.Count > 0) {

				if (mFireArc == null) {
					mFireArc = new ModuleComponentUI();
					mFireArc.Init(mTargetModule, mGameView, mViewport);
					mFireArc.Visible = Visible;
				}

				// The minimum starts very high and the maximum at zero, so the first weapon
				// replaces both. For example, ranges (50, 300) and (100, 200) give min 50 and max
				// 300.
				float min = 10000000000;
				float max = 0;

				foreach (var value in mTurretVis) {
					if (min > value.RangeMin) {
						min = value.RangeMin;
					}
					if (max < value.RangeMax) {
						max = value.RangeMax;
					}
				}

				mFireArc.SetRanges(min, max);
				mFireArc.OnUpdate();
			}
			// Returns true only once disposed, and false while alive.
			return false;
		}

		public void OnDone() {
		}

	}
}
