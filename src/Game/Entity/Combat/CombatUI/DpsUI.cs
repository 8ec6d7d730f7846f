/*
 * Draws a ship's broadside fire arcs: two arcs a quarter turn to either side of its heading, each
 * drawn twice, once in the given viewport and once in the radarships viewport. Init builds the
 * four CappedArc objects with friendly or enemy artwork. It must run before OnUpdate or Alpha,
 * which use the arcs without null checks. OnUpdate recomputes the ranges and pose from the ship on
 * every call.
 */
using Game.Controllers.Combat;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.Graphics.Display;
using System;
using UnityEngine;

namespace Game.Entity.Combat.CombatUI
{
	public class DpsUI : Disposable,IShipCombatUI
	{
		const float LEFT_ARC_DIR = -(float)Math.PI / 2;
		const float RIGHT_ARC_DIR = (float)Math.PI / 2;
		
		private Ship mTargetShip;
		private GameView mGameView;
		private CappedArc mCappedArcLeft;
		private CappedArc mCappedArcRight;
		private CappedArc mCappedArcLeftRadar;
		private CappedArc mCappedArcRightRadar;
		private float mArcRad;
		
		public bool Visible
		{
			set
			{
				if (mCappedArcLeft != null)
					mCappedArcLeft.SetVisible(value);
				if (mCappedArcRight != null)
					mCappedArcRight.SetVisible(value);
				if (mCappedArcLeftRadar != null)
					mCappedArcLeftRadar.SetVisible(value);
				if (mCappedArcRightRadar != null)
					mCappedArcRightRadar.SetVisible(value);
				
			}
		}
		
		public void Init(Ship target, GameView gameView, IContext context, string viewport)
		{
			mGameView = gameView;
			mTargetShip = target;
			// The slot's arc is read in degrees and stored in radians: 60 becomes about 1.047.
			mArcRad = (float)context["slotType.arc"] * Mathf.Deg2Rad;
			string prefixUI = ((CombatShipController)target.Controller).IsFriendlySide() ? "shipcombatui/" : "shipenemycombatui/";
			mCappedArcLeft = new CappedArc();
			mCappedArcLeft.init(mGameView, prefixUI, "circle", "arccap", viewport);
			mCappedArcRight = new CappedArc();
			mCappedArcRight.init(mGameView, prefixUI, "circle", "arccap", viewport);
			mCappedArcLeftRadar = new CappedArc();
			mCappedArcLeftRadar.init(mGameView, prefixUI, "circle_radar", "arccap_radar", "radarships");
			mCappedArcRightRadar = new CappedArc();
			mCappedArcRightRadar.init(mGameView, prefixUI, "circle_radar", "arccap_radar", "radarships");
		}
		
		public override void Dispose()
		{
			
			base.Dispose();
			
			SafeDispose(ref mCappedArcLeft);
			SafeDispose(ref mCappedArcRight);
			
			SafeDispose(ref mCappedArcLeftRadar);
			SafeDispose(ref mCappedArcRightRadar);
			
		}
		
		public void OnUpdate()
		{
			
			// Only the first weapon-range entry is used. Example: Min 50, Max 400 and
			// FireArcBaseRadius 20 give ranges 50 to 420, and a ship Direction of 90 degrees
			// becomes a zRot of about 1.571.
			CombatShipController.WeaponRangeMinMax[] minMaxArr = mTargetShip.ShipController.MinMaxWeaponRange;
			float minRange = minMaxArr[0].Min;
			float maxRange = minMaxArr[0].Max + mTargetShip.FireArcBaseRadius;
			float zRot = mTargetShip.ShipController.Direction * Mathf.Deg2Rad;
			
			Vector2 arcPos = mTargetShip.FireArcPos;
			// The same pose and ranges go to both sides; only the side offset differs.
			mCappedArcLeft.Render(arcPos.x, arcPos.y, zRot, LEFT_ARC_DIR, mArcRad, minRange, maxRange);
			mCappedArcRight.Render(arcPos.x, arcPos.y, zRot, RIGHT_ARC_DIR, mArcRad, minRange, maxRange);
			
			
			mCappedArcLeftRadar.Render(arcPos.x, arcPos.y, zRot, LEFT_ARC_DIR, mArcRad, minRange, maxRange);
			mCappedArcRightRadar.Render(arcPos.x, arcPos.y, zRot, RIGHT_ARC_DIR, mArcRad, minRange, maxRange);
		}
		
		public float Alpha
		{
			set
			{
				mCappedArcLeft.Alpha = value;
				mCappedArcRight.Alpha = value;
				
				mCappedArcLeftRadar.Alpha = value;
				mCappedArcRightRadar.Alpha = value;
			}
		}
	}
}
