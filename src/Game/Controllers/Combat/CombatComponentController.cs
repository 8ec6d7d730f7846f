/*
 * Represents one equipped combat component, such as a weapon or shield, and turns server component
 * states into view updates. Init classifies the component from its "type" context. OnEquippedTo
 * links it to the ship or module carrying it and records its slot. ProcessState converts direction
 * into degrees and fire-status changes into WeaponWarmup, WeaponFire and WeaponAfter view
 * messages. Direction raises OnDirectionChanged only when its value changes.
 */
using System;

using game.combat.comms;

using Game.Controllers.Base;
using Game.Controllers.Interfaces;

using Lib.Core.SoundLookup;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;

using UnityEngine;

namespace Game.Controllers.Combat
{
	public class CombatComponentController : CombatObjectController, IComponentController
	{
		public event Action<float> OnDirectionChanged;

		private float mDirection;
		private bool mIsShield;
		private bool mIsHangar;
		private bool mIsComponent;
		private bool mIsEquipment;
		
		/// <summary>
		/// Last fire status seen, used by ProcessState to detect changes.
		/// </summary>
		protected ComponentState.FireStatus mCurrentState;
		
		/// <summary>
		/// Returned for the CombatConstants.FIRST audio property; this class only reads it.
		/// </summary>
		public bool FirstPlay;

        public virtual bool IsShield { get { return mIsShield; } }
        public virtual bool IsHangar { get { return mIsHangar; } }
        public virtual bool IsComponent { get { return mIsComponent; } }
        public virtual bool IsEquipment { get { return mIsEquipment; } }

        public virtual bool DoIdleAnimation
        {
            get
            {
                return false;
            }
        }

        public float Direction
        {
            get { return mDirection; }
            protected set
            {
                if (mDirection == value)
                {
                    return;
                }
                mDirection = value;
                if(OnDirectionChanged != null)
                {
                    OnDirectionChanged(mDirection);
                }
            }
        }

		public override void Init (CombatController controller, string context)
		{
			DebugUtils.Assert(controller != null, "Combat component controller has a null controller");
			DebugUtils.Assert(!string.IsNullOrEmpty(context), "Attempting to create a combat component controller with a null context.");
			base.Init(controller, context);
            DebugUtils.Assert(CurrentContext != null, "Current context is null: ", context);

			var typeContext = CurrentContext.Get("type");
			DebugUtils.Assert(typeContext != null, "Type context is null for combat component controller: ", context);

			string value, tag;
			if (typeContext != null && typeContext.TryGetValue("tag", out tag))
			{
				// A component counts as a shield when its tag is "Component" or a
				// persistent-component tag and its type id starts with "SHI_".
				if (tag == "Component" || PersistentComponentController.IsTagPersistentComponent(tag))
				{
					if (typeContext.TryGetValue("type", out value) && !string.IsNullOrEmpty(value) && value.StartsWith("SHI_"))
					{
						mIsShield = true;
					}
				}
			}

			if (typeContext.TryGetValue("tag", out tag) && tag == "Weapon" && typeContext.TryGetValue("type", out value))
			{
				// A weapon is a hangar when its type contains the hangar marker from
				// CombatConstants.
				mIsHangar = value.Contains(CombatConstants._WEAPON_HANGAR);
			}
		}

		public virtual void OnEquippedTo(IComponentController obj, string slotId)
		{
			if (obj is IModuleController)
			{
				// Stores a ">/"-prefixed reference to the carrier's full context path, under
				// "module" for module carriers and under "ship" for every other carrier.
				CurrentContext["module"] = ">/" + obj.FullContextStr;
			}
			else
			{
				CurrentContext["ship"] = ">/" + obj.FullContextStr;
			}

			// The first two characters of the slot id name the slot kind, e.g. "HA3" gives "HA"; a
			// slot id shorter than two characters makes Substring throw.
			var shortSlotId = slotId.Substring(0, 2);
			CurrentContext["slotId"] = shortSlotId;
			CurrentContext["fullSlotId"] = slotId;
			
			// A slot type already present in the context is kept; otherwise it points at the
			// objects entry for the slot kind, e.g. ">/objects.HA".
			if (CurrentContext.Exists("slotType") == null)
			{
				CurrentContext["slotType"] = ">/objects." + shortSlotId;
			}
		}

		public void OnUnequippedFrom(IComponentController obj, string slotId)
		{
		}

		public virtual void ProcessState(ComponentState state)
		{
			if (state.directionSpecified)
			{
				// Radians from the server become degrees in [0, 360) for inputs down to -2π: -π/2
				// gives -90 + 360 = 270.
				Direction = (state.direction * Mathf.Rad2Deg + 360f) % 360f;
			}
			
			if(state.fireSpecified)
			{
				// A repeated DISCHARGING still passes, so each discharge report raises another
				// WeaponFire even if the status did not change; other statuses raise messages only
				// on change.
				if (mCurrentState != state.fire || state.fire == ComponentState.FireStatus.DISCHARGING)
				{
					mCurrentState = state.fire;
					string slotId;
					if(!CurrentContext.TryGetValue("slotId", out slotId))
					{
						slotId = string.Empty;
					}
					// Components in slot kind "HA" still track their fire state but send no fire
					// messages to the view.
					if(slotId != "HA")
					{
						if(mCurrentState == ComponentState.FireStatus.DISCHARGING)
						{
							OnMessageForViewRecieved(MessageForView.WeaponFire, this);
						}
						else if(mCurrentState == ComponentState.FireStatus.CHARGING)
						{
							OnMessageForViewRecieved(MessageForView.WeaponWarmup, this);
						}
						else if(mCurrentState == ComponentState.FireStatus.COOLING)
						{
							OnMessageForViewRecieved(MessageForView.WeaponAfter, this);
						}
					}
				}
			}
        }

		public override bool HasAudioProperty(string key, string value)
		{
			switch (key)
			{
				case SoundLookup.Category:
					string v;
					return CurrentContext != null && CurrentContext.TryGetValue("type.soundLookup", out v) && v == value;
				
				// Answers the FIRST property from FirstPlay, whatever value is asked about.
				case CombatConstants.FIRST:
					return FirstPlay;

				default:
					return base.HasAudioProperty(key, value);
			}
		}

		public string SoundLookupCategory()
		{
			// Returns an empty string when no sound category is set.
			var category = CurrentContext.GetValueOrElse("type.soundLookup", string.Empty);
			return category;
		}
	}
}
