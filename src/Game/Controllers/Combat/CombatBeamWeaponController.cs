/*
 * Tracks the server-reported state of one beam weapon and exposes it to views through change
 * events. InitBattleState binds the beam to the ship or module carrying it and records its slot,
 * range and beam type. ProcessState then runs per state update, deriving Active, Finishing, fire
 * position and target from the optional fields of a BeamState. Active and Target raise
 * OnActiveStateChanged and OnTargetChanged only on an actual change, and Active is assigned before
 * Target, so listeners see the activation change first.
 */
using System;

using Lib.Core;
using Lib.Core.SoundLookup;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;

using UnityEngine;

namespace Game.Controllers.Combat
{
	public class CombatBeamWeaponController : CombatObjectController
	{
		private static readonly Logger log = Log.GetLoggerForClass(typeof(CombatBeamWeaponController));
		
		private uint mBattleStateId;
		private uint mSlotId;
		private string mBeamType = string.Empty;
		private float mMaxRange;
		private CombatObjectController mAttachedTo;

		private bool mActive;
		private bool mFinishing;
		
		private CombatObjectController mTarget;
		private bool mTargetIsShip;
		private bool mTargetShielded;
		/// <summary>
		/// True when the state says the beam aims at a point at maximum range; reset to false
		/// whenever an active update omits it.
		/// </summary>
		private bool mMaxRangeTargetPos;
		
		private float mFirePosX;
		private float mFirePosY;

		public event Action<bool> OnActiveStateChanged;
		public event Action<CombatObjectController> OnTargetChanged;

		public uint BattleStateID { get { return mBattleStateId; } }
		public uint SlotId { get { return mSlotId; } }
		public float MaxRange { get { return mMaxRange; } }
		public string BeamType { get { return mBeamType; } }
		public CombatObjectController AttachedTo { get { return mAttachedTo; } }

		public CombatObjectController Target
		{
			get { return mTarget; }
			protected set
			{
                // Assigning the current target again raises no event.
                if (mTarget == value)
                {
                    return;
                }
				mTarget = value;
				if (OnTargetChanged != null)
				{
					OnTargetChanged(mTarget);
				}
			}
		}

		public bool IsAttachedToShip { get { return mAttachedTo is CombatShipController; } }
		public bool IsAttachedToModule { get { return mAttachedTo is CombatModuleController; } }
		
		public bool Active
		{
            get { return mActive; }
            protected set
            {
                if (mActive == value)
                {
                    return;
                }
                mActive = value;
                if (OnActiveStateChanged != null)
                {
                    OnActiveStateChanged(mActive);
                }
            }
        }

		public bool Finishing
		{
			get { return mFinishing; }
			set { mFinishing = value; }
		}

		public bool TargetIsShip { get { return mTargetIsShip; } }
		public bool TargetShielded { get { return mTargetShielded; } }
		public bool MaxRangeTargetPos { get { return mMaxRangeTargetPos; } }

		public float FirePosX { get { return mFirePosX; } }
		public float FirePosY { get { return mFirePosY; } }
		public Vector3 FirePos { get { return new Vector3(mFirePosX, mFirePosY); } }


		public void InitBattleState(game.combat.comms.BeamState beamState, uint battleStateId, CombatObjectController owner)
		{
			mBattleStateId = battleStateId;

			// Stored even when the owner is neither a ship nor a module; in that case only the
			// error below is logged and no owner list receives this beam.
			mAttachedTo = owner;
			
			// Add the beam weapon to the owner's collection of beam weapons
			if (owner is CombatShipController)
			{
                ((CombatShipController)owner).AddBeamWeapon(this);
			}
			else if (owner is CombatModuleController)
			{
                ((CombatModuleController)owner).AddBeamWeapon(this);
			}
			else
			{
				log.Error("Unable to find valid controller for beam weapon. BeamId=", battleStateId, ", Owner=", owner == null ? "null" : owner.GetType().Name);
			}

			// Unique component id for beam weapon
			mSlotId = beamState.slotId;
			
			// Max range
			mMaxRange = beamState.maxRange;
		
			// The beam type is read whether or not the assert passes.
			DebugUtils.Assert(beamState.beamtypeSpecified, "Beam state does not have a beam type specified");
			mBeamType = beamState.beamtype;
		}
			
		public void ProcessState(game.combat.comms.BeamState beamState)
		{
			var wasActive = Active;
			// Only an explicitly specified true counts as active; a missing flag means inactive.
			Active = beamState.activeSpecified && beamState.active;
		
			DebugUtils.Assert(!Active || (beamState.targetIdSpecified || beamState.firePosXSpecified), "Beam Weapon ProcessState is in an invalid state. !Active: ",
                !Active, ", beamState.targetIdSpecified: ", beamState.targetIdSpecified, ", beamState.firePosXSpecified: ", beamState.firePosXSpecified);
		
			// Starts from the current target so an inactive update leaves the target unchanged.
			var target = Target;
			if (Active)
			{
				// If it was not active at the last update, then
				// the beam weapon must have just started firing.
				if (!wasActive)
				{
					// Finishing marks the tail of a beam after it stops: a fresh start clears it,
					// and the inactive branch below sets it on the active-to-inactive transition.
					// Example: active true, true, false, false yields Finishing false, false,
					// true, true.
					Finishing = false;
				}
				
				// Set target info
				target = null;
					
				// Beam firepos - only takes in account when the 
				// beam is active
				if (beamState.firePosXSpecified)
				{
					// Without a fire position in the update, the previous one is kept.
					mFirePosX = beamState.firePosX;
					mFirePosY = beamState.firePosY;
				}
				
				mMaxRangeTargetPos = beamState.maxRangeTargetPosSpecified ? beamState.maxRangeTargetPos : false;
					
				// New target
				if (beamState.targetIdSpecified)
				{
					// Target ids are looked up by their string form; an active update without a
					// target id leaves Target null.
					target = Controller.FindObj<CombatObjectController>(beamState.targetId.ToString());
					// The ship and shielded flags keep their previous values if the update carries
					// a target but omits these fields.
					if (beamState.targetIsShipSpecified)
					{
						mTargetIsShip = beamState.targetIsShip;
					}
					if (beamState.targetShieldedSpecified)
					{
						mTargetShielded = beamState.targetShielded;
					}
				}
				else
				{
					mTargetIsShip = false;
					mTargetShielded = false;
				}
			}
			else if (wasActive)
			{
				Finishing = true;
			}
			
			// Assigned last, after Active, so OnTargetChanged follows any OnActiveStateChanged
			// raised by the same update.
			Target = target;
		}

		public override bool HasAudioProperty(string key, string value)
		{
			switch (key)
			{
				case SoundLookup.Category:
					string v;
					// Matches the sound category against the "type.soundLookup" context entry; a
					// null context never matches.
					return CurrentContext != null && CurrentContext.TryGetValue("type.soundLookup", out v) && v == value;
				default:
					return base.HasAudioProperty(key, value);
			}
		}

		public string SoundLookupCategory()
		{
			string category;
			CurrentContext.TryGetValue("type.soundLookup", out category);
			return category;
		}
	}
}
