/*
 * Draws a module's weapon range as two capped arcs: one in the given viewport and a second in the
 * "radarships" viewport. Init picks enemy resources when the view is a CombatView and the module's
 * combat controller is not on the friendly side. For 2x2, 2x1 and 1x2 grids it uses a
 * ModuleCappedArc; any other grid gets a 70-quad CappedArc. OnUpdate places both arcs at the
 * module position plus a grid-size iso offset, with the ranges stored by SetRanges. Until
 * SetRanges is called, both ranges stay 0.
 */
#region using

using System;
using Game.Controllers.Combat;
using Game.Controllers.Interfaces;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.Graphics.Components;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Graphics.Fx;
using UnityEngine;
using Matrix4x4 = UnityEngine.Matrix4x4;
using Lib.Core.Utils;
using Game.Entity.Base;

#endregion

namespace Game.Entity.Combat.CombatUI {
	public class ModuleComponentUI : Disposable, IDisposable, IModuleCombatUI {

		const float CIRC_MAX_RANGE_ARC_WIDTH = 1.0f;
		
		private Module mTargetModule;
		private GameView mGameView;

		private float mRangeMin = 0;
		private float mRangeMax = 0;

		private ICappedArc mCappedArc = null;
		private ICappedArc mCappedArcRadar = null;

		public ModuleComponentUI() {
		}

		public bool Visible {
			set {
				if (mCappedArc != null) {
					mCappedArc.SetVisible(value);
				}

				if (mCappedArcRadar != null) {
					mCappedArcRadar.SetVisible(value);
				}
			}
		}

		public float Alpha {
			set {
				if (mCappedArc != null) {
					mCappedArc.Alpha = value;
				}

				if (mCappedArcRadar != null) {
					mCappedArcRadar.Alpha = value;
				}
			}
		}

		public void Init(Module targetModule, GameView gameView, string viewport) {
			mGameView = gameView;
			mTargetModule = targetModule;

			string resFolder = "modulecombatui/";

			bool isEnemyShip = false;
			// A module counts as enemy only inside a CombatView whose controller is a
			// CombatModuleController not on the friendly side. This adds the "enemy_" prefix to
			// the resource folder.
			if (mGameView is CombatView && targetModule.Controller is CombatModuleController && !((targetModule.Controller as CombatModuleController).IsFriendlySide())) {
				resFolder += "enemy_";
				isEnemyShip = true;
			}

			int moduleSize = GetModuleSize();

			// A non-negative size code means one of the three grid sizes listed in GetModuleSize.
			if (moduleSize >= 0) {
				string design = isEnemyShip ? "module_enemy" : "module";

				ModuleCappedArc arc = new ModuleCappedArc();
				mCappedArc = arc;
				arc.Init(mGameView, design, viewport, false);
			} else {
				//Build the arc
				CappedArc arc = new CappedArc();
				mCappedArc = arc;
				// This arc redraws itself through OnUpdate when loading finishes. The radar arc
				// below has no such hook and changes only on later OnUpdate calls.
				arc.OnLoadComplete += OnUpdate;
				arc.init(mGameView,resFolder,"circle","arccap",viewport);
				arc.NumQuads = 70;
			}

			//Build the following cannon radar arc.
			CappedArc ra = new CappedArc();
			mCappedArcRadar = ra;
			ra.NumQuads = 70;
			ra.init(mGameView, resFolder, "circle", "arccap", "radarships");

		}

		public override void Dispose() {
			base.Dispose();
			Disposable.SafeDispose(ref mCappedArc);
			Disposable.SafeDispose(ref mCappedArcRadar);
		}

		/// <summary>
		/// Maps a grid size to a Size2D code: 2x2 gives Large, 2x1 gives WideAhead and 1x2 gives
		/// WideAside. Any other size, such as 1x1 or 3x3, gives -1.
		/// </summary>
		int GetModuleSize() {
			int wSize;
			if (mTargetModule.GridSize.x == 2 && mTargetModule.GridSize.y == 2) {
				wSize = (int)Size2D.Large;
			}else if (mTargetModule.GridSize.x == 2 && mTargetModule.GridSize.y == 1) {
				wSize = (int)Size2D.WideAhead;
			} else if (mTargetModule.GridSize.x == 1 && mTargetModule.GridSize.y == 2) {
				wSize = (int)Size2D.WideAside;
			} else {
				wSize = -1;
			}
			return wSize;
		}

		public void SetRanges(float min, float max) {
			mRangeMin = min;
			mRangeMax = max;
			// An inverted pair collapses to zero on both ends. For example, min 500 and max 200
			// become 0 and 0.
			if (mRangeMin > mRangeMax) {
				mRangeMin = 0.0f;
				mRangeMax = 0.0f;
			}
		}

		public void OnUpdate() {

			if (mTargetModule != null) {

				// The offset from the grid size moves both arcs from the module's stored position
				// to the point passed as their centre.
				Vector2 moudleOffset = mGameView.Iso.getIsoOffsetFromSize(mTargetModule.GridSize);
				if (mCappedArc != null) {
					mCappedArc.ArcUpdate(mTargetModule.Pos.x + moudleOffset.x, mTargetModule.Pos.y + moudleOffset.y, mRangeMin, mRangeMax, GetModuleSize());
				}

				if (mCappedArcRadar != null) {
					mCappedArcRadar.ArcUpdate(mTargetModule.Pos.x + moudleOffset.x, mTargetModule.Pos.y + moudleOffset.y, mRangeMin, mRangeMax, GetModuleSize());
				}

			}
		}

	}
}
