/*
 * Draws a ring around a ship showing its maximum weapon range, using a shape loaded asynchronously
 * as either the friendly or the enemy variant. Until the shape arrives, Visible, Alpha and
 * OnUpdate do nothing. Once loaded, OnUpdate moves the ring to the ship's fire-arc position and
 * resizes it from the ship's weapon range.
 */
#region using

using System;
using Game.Controllers.Combat;
using Game.Controllers.Interfaces;
using Game.Entity.Combat.CombatUI;
using Lib.Core.Process;
using Lib.Engine.Graphics.Display;
using UnityEngine;

#endregion

namespace Game.Entity.Combat.CombatUI {
	public class RingArcUI : Disposable, IShipCombatUI {

		private Ship mTargetShip;
		
		private GfxShape mShape = null;
		private uint mOriginalAlpha = 255;
		
		public RingArcUI() {
		}
		
		public bool Visible {
			set {
				if (mShape != null) {
					mShape.Visible = value;
				}
			}
		}

		public void Init(Ship target, GameView gameView, Lib.Engine.GameData.IContext context, string viewport) {
			mTargetShip = target;
			string shapeRes = target.ShipController.IsFriendlySide() ? "CarrierRangeFriend" : "CarrierRangeEnemy";
			// The shape arrives later through OnShapeLoad; mShape stays null until then.
			Lib.Core.Utils.Singleton<GameFactory>.Inst.CreateShape(shapeRes, viewport, Call<GfxShape>.Make(OnShapeLoad), 0);
		}


		/// <summary>
		/// Converts the range and the shape's descriptor width into iso lengths on each axis. With
		/// a non-negative width, max minus width is passed first and max second. For example, iso
		/// max 100 with width 10 gives (90, 100). A negative width passes max first and max minus
		/// its absolute value second.
		/// </summary>
		void SetShapeRadiuses(float maxRange) {
			
			//Figure out the size of the quad in iso space.
			float xMaxRange = Lib.Engine.Graphics.Fx.FxManager.mIso.serverToIsoLength(1, 0, maxRange);
			float yMaxRange = Lib.Engine.Graphics.Fx.FxManager.mIso.serverToIsoLength(0, 1, maxRange);

			//We use the width of the texture as expanding from the properties ranges:
			float texWidth = Lib.Engine.Graphics.Fx.FxManager.mIso.serverToIsoLength(1, 0, Math.Abs(mShape.Descr.Width));
			float texHeight = Lib.Engine.Graphics.Fx.FxManager.mIso.serverToIsoLength(0, 1, Math.Abs(mShape.Descr.Width));

			if (mShape.Descr.Width >= 0) {
				mShape.SetArcRadiuses((xMaxRange - texWidth), (yMaxRange - texHeight), xMaxRange, yMaxRange);
			} else {
				mShape.SetArcRadiuses(xMaxRange, yMaxRange, (xMaxRange - texWidth), (yMaxRange - texHeight));
			}
		}

		public void OnShapeLoad(GfxShape shape) {
			// Disposes any earlier shape, so a repeated load does not leave the old one alive.
			Disposable.SafeDispose(ref mShape);
			
			mShape = shape;
			// The radius is the Max of the second MinMaxWeaponRange entry plus the ship's
			// FireArcBaseRadius.
			SetShapeRadiuses(mTargetShip.ShipController.MinMaxWeaponRange[1].Max + mTargetShip.FireArcBaseRadius);
			mShape.NumQuads = 128;
			// The loaded colour's alpha is kept so Alpha can scale it later. The ring starts
			// hidden until Visible is set.
			mOriginalAlpha = mShape.Color.a;
			mShape.Visible = false;
		}
		
		public override void Dispose() {
			base.Dispose();
			Disposable.SafeDispose(ref mShape);
		}

		public void OnUpdate() {
			if (mShape == null) {
				return;
			}

			var ranges = mTargetShip.ShipController.MinMaxWeaponRange;
			float maxRange = ranges[1].Max + mTargetShip.FireArcBaseRadius;

			Vector2 fireArcPos = mTargetShip.FireArcPos;
			mShape.SetArcPosition(fireArcPos.x,fireArcPos.y);

			SetShapeRadiuses(maxRange);
		}

		public float Alpha {
			set {
				if (mShape != null) {
					// The value is treated as a fraction of the loaded alpha. For example, 0.5
					// with an original alpha of 200 gives 100.
					mShape.SetAlpha((byte)(value * mOriginalAlpha));
				}
			}
		}
	}
}
