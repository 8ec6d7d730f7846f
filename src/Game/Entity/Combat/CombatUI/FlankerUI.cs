/*
 * Draws a ship's single forward fire arc, once in the given viewport and once in the radarships
 * viewport, using friendly or enemy artwork chosen in Init. Init must run before OnUpdate or
 * Alpha, which use the arcs without null checks.
 */
using Game.Controllers.Combat;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.Graphics.Display;
using UnityEngine;

namespace Game.Entity.Combat.CombatUI
{
	public class FlankerUI : Disposable,IShipCombatUI
	{		
		private Ship mTargetShip;
		private GameView mGameView;
		private CappedArc mCappedArc;
		private CappedArc mCappedArcRadar;
		private float mArcRad;
		
		public bool Visible
		{
			set
			{
				if (mCappedArc != null)
					mCappedArc.SetVisible(value);
				if (mCappedArcRadar != null)
					mCappedArcRadar.SetVisible(value);
			}
		}
		
		public void Init(Ship target, GameView gameView, IContext context, string viewport)
		{
			mGameView = gameView;
			mTargetShip = target;
			mArcRad = (float)context["slotType.arc"] * Mathf.Deg2Rad;
			string prefixUI = ((CombatShipController)target.Controller).IsFriendlySide() ? "shipcombatui/" : "shipenemycombatui/";
			mCappedArc = new CappedArc();
			mCappedArc.init(mGameView, prefixUI, "circle", "arccap", viewport);

			mCappedArcRadar = new CappedArc();
			mCappedArcRadar.init(mGameView, prefixUI, "circle_radar", "arccap_radar", "radarships");
		}
		
		public override void Dispose()
		{
			
			base.Dispose();
			
			SafeDispose(ref mCappedArc);
			SafeDispose(ref mCappedArcRadar);
		}
		
		public void OnUpdate()
		{
			
			CombatShipController.WeaponRangeMinMax[] minMaxArr = mTargetShip.ShipController.MinMaxWeaponRange;
			// Only the first weapon-range entry is used, and its maximum is extended by
			// FireArcBaseRadius: Max 400 with radius 20 gives 420.
			float minRange = minMaxArr[0].Min;
			float maxRange = minMaxArr[0].Max + mTargetShip.FireArcBaseRadius;
			float zRot = mTargetShip.ShipController.Direction * Mathf.Deg2Rad;
			
			Vector2 arcPos = mTargetShip.FireArcPos;
			// A side offset of 0 centers the arc on the ship's heading.
			mCappedArc.Render(arcPos.x, arcPos.y, zRot, 0, mArcRad, minRange, maxRange);

			mCappedArcRadar.Render(arcPos.x, arcPos.y, zRot, 0, mArcRad, minRange, maxRange);
		}
		
		public float Alpha
		{
			set
			{
				mCappedArc.Alpha = value;
				mCappedArcRadar.Alpha = value;
			}
		}
	}
}
