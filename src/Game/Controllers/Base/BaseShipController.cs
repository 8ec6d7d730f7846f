using System;
using System.Collections.Generic;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	/// <summary>
	/// A ship (or hull) of the base. It keeps the components fitted to its slots, the fleet it
	/// belongs to, whether it is still being built, and whether it is only a hull template for
	/// the ship factory. Equipping goes to the server; the equipment arrives back through "e"
	/// messages.
	/// </summary>
	public class BaseShipController : BaseObjectController, IComponentController
	{
		public enum HULL_CATEGORIES
		{
			Other,
			EmptyHull,
		}

		public const int NO_FLEET = -1;
		public const string EMPTY_HULL_COMPONENT = "EmptyHullComponent";
		public const string EMPTY_HULL_TYPE = "EmptyHull";
		public const string PROPERTY_UPGRADED_FROM = "upgradedFrom";

		private static readonly Logger log = Log.GetLoggerForClass(typeof(BaseShipController));

		protected List<EquipedComponent> mEquipedComponents = new List<EquipedComponent>();
		protected Context mSlotContext;

		private int mFleet = NO_FLEET;
		private bool mIsConstructing;
		private bool mIsHull;
		private bool mIsOverweight;
		private bool mDamaged;
		private bool mComponentTallyDirty = true;
		private Dictionary<string, int> mComponentTally;

		/// <summary>
		/// Raised with whether the ship is free (not in a fleet) after its fleet changes.
		/// </summary>
		public event Action<bool> OnSetInFleet;
		public event Action OnOverweight;
		public event Action OnRepaired;
		/// <summary>
		/// Raised on the replaced ship with the id of the ship that replaces it.
		/// </summary>
		public event Action<string> OnShipUpgraded;
		public event Action<EquipedComponent> OnNewComponentEquiped;
		public event Action<string> OnEquipDenied;

		public bool IsShield { get { return false; } }
		public bool IsHangar { get { return false; } }
		public bool DoIdleAnimation { get { return false; } }

		public List<EquipedComponent> Equipment
		{
			get { return mEquipedComponents; }
		}

		public string ShipType
		{
			get { return CurrentContext == null ? string.Empty : CurrentContext.GetValueOrElse("type.type", string.Empty); }
		}

		public int Fleet
		{
			get { return mFleet; }
		}

		public bool IsInFleet
		{
			get { return mFleet != NO_FLEET; }
		}

		public bool IsConstructing
		{
			get { return mIsConstructing; }
			set
			{
				if (mIsConstructing != value)
				{
					mIsConstructing = value;
					if (CurrentContext != null)
					{
						CurrentContext["constructing"] = value ? 1 : 0;
					}
					Controller.RequestShipCount();
				}
			}
		}

		/// <summary>
		/// A finished ship that can be used: built, and not a hull template.
		/// </summary>
		public bool IsAvailableShip
		{
			get { return !mIsHull && !mIsConstructing && !IsDisposed; }
		}

		/// <summary>
		/// Whether the fitted mass is known and within the hull's maximum.
		/// </summary>
		public bool IsMassOk
		{
			get
			{
				if (CurrentContext == null)
				{
					return false;
				}
				int mass = CurrentContext.GetValueOrElse("mass", -1);
				int maxMass = CurrentContext.GetValueOrElse("type.maxMass", -1);
				if (mass <= maxMass)
				{
					mIsOverweight = false;
				}
				return mass >= 0 && maxMass >= 0 && mass <= maxMass;
			}
		}

		public HULL_CATEGORIES HullCategory
		{
			get { return CurrentContext == null ? HULL_CATEGORIES.Other : GetHullCategory(CurrentContext.Get("type")); }
		}

		public bool HasPersistentComponent
		{
			get
			{
				for (int i = 0; i < mEquipedComponents.Count; ++i)
				{
					if (Disposable.IsAlive(mEquipedComponents[i].Component as PersistentComponentController))
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// The category of a hull type context: its "hullCategory" by name, EmptyHull for the
		/// empty hull type, Other otherwise.
		/// </summary>
		public static HULL_CATEGORIES GetHullCategory(Context typeContext)
		{
			if (typeContext == null)
			{
				return HULL_CATEGORIES.Other;
			}
			string category;
			HULL_CATEGORIES result;
			if (typeContext.TryGetValue("hullCategory", out category) && Enum.TryParse(category, true, out result))
			{
				return result;
			}
			string type;
			if (typeContext.TryGetValue("type", out type) && type == EMPTY_HULL_TYPE)
			{
				return HULL_CATEGORIES.EmptyHull;
			}
			return HULL_CATEGORIES.Other;
		}

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			mSlotContext = CurrentContext.Get("slots");
			CurrentContext["constructing"] = 0;
			mDamaged = CurrentContext.GetValueOrElse("health", 1f) < 1f;
		}

		public override void Dispose()
		{
			for (int i = 0; i < mEquipedComponents.Count; ++i)
			{
				IComponentController component = mEquipedComponents[i].Component;
				if (component != null)
				{
					component.OnUnequippedFrom(this, mEquipedComponents[i].SlotId);
				}
			}
			mEquipedComponents.Clear();
			base.Dispose();
		}

		public override bool Dispatch(string[] tokens)
		{
			switch (tokens[0])
			{
				case "e":
					ResponseOnEquip(tokens[2], tokens[3]);
					return true;
				case "v":
					if (tokens.Length > 4 && tokens[2] == "ad" && tokens[3].Contains("stk"))
					{
						if (OnEquipDenied != null)
						{
							OnEquipDenied(tokens[4]);
						}
						return true;
					}
					return base.Dispatch(tokens);
				default:
					return base.Dispatch(tokens);
			}
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);
			switch (name)
			{
				case "mass":
					if (!IsMassOk && !mIsOverweight)
					{
						mIsOverweight = true;
						if (OnOverweight != null)
						{
							OnOverweight();
						}
					}
					break;
				case "health":
					bool damaged = CurrentContext.GetValueOrElse("health", 1f) < 1f;
					if (mDamaged && !damaged && OnRepaired != null)
					{
						OnRepaired();
					}
					mDamaged = damaged;
					break;
				case PROPERTY_UPGRADED_FROM:
					ResponseOnUpgradedFrom(value == null ? null : value.ToString());
					break;
			}
		}

		/// <summary>
		/// Moves the ship into the fleet with the id, or out of its fleet with NO_FLEET. This is
		/// the client's record; the fleet change itself is sent by the fleet.
		/// </summary>
		public void SetInFleet(int fleetId)
		{
			mFleet = fleetId;
			if (CurrentContext != null)
			{
				if (fleetId == NO_FLEET)
				{
					CurrentContext.ClearData("Fleet");
				}
				else
				{
					CurrentContext["Fleet"] = ">/" + BaseController.INSTANCE_CONTEXT_PATH + "." + fleetId;
				}
			}
			if (OnSetInFleet != null)
			{
				OnSetInFleet(!IsInFleet);
			}
		}

		/// <summary>
		/// Marks the ship as a hull template: it leaves the ship list for the hull list.
		/// </summary>
		public void SetAsHull()
		{
			if (mIsHull)
			{
				return;
			}
			mIsHull = true;
			if (IsInFleet)
			{
				SetInFleet(NO_FLEET);
			}
			Controller.OnShipSetAsHull(this);
		}

		/// <summary>
		/// Asks the ship factory to refit this ship; over its mass limit the refit has to lighten it.
		/// </summary>
		public void RefitHull(string factoryId, string shipId)
		{
			if (IsMassOk)
			{
				Comms.RefitInst(factoryId, shipId);
			}
			else
			{
				Comms.RefitOverMassInst(factoryId, shipId);
			}
		}

		/// <summary>
		/// Asks the server to fit the equipment into the slot of the edited hull; false when the
		/// item cannot be fitted.
		/// </summary>
		public bool EquipToHull(string hullId, string slotId, string equipmentId)
		{
			if (!CanEquipItem(equipmentId))
			{
				return false;
			}
			Comms.Equip(hullId, slotId, equipmentId);
			return true;
		}

		/// <summary>
		/// Whether the item may go on this hull: its hull category and hull type restrictions, when
		/// it has them, must name this ship's.
		/// </summary>
		public bool CheckEquipRestrictions(Context itemContext)
		{
			if (itemContext == null)
			{
				return false;
			}
			string restriction;
			if (itemContext.TryGetValue("equipHullCategoryRestriction", out restriction) && !string.IsNullOrEmpty(restriction))
			{
				string category = CurrentContext.GetValueOrElse("type.hullCategory", HullCategory.ToString());
				if (!ListContains(restriction, category))
				{
					return false;
				}
			}
			if (itemContext.TryGetValue("equipHullTypeRestriction", out restriction) && !string.IsNullOrEmpty(restriction))
			{
				if (!ListContains(restriction, ShipType))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The slot kinds this hull has at least one of, in the order weapon, armor, shield,
		/// utility, hangar.
		/// </summary>
		public List<TBarHelper.SLOT_TYPE> GetSlotTypes()
		{
			List<TBarHelper.SLOT_TYPE> types = new List<TBarHelper.SLOT_TYPE>();
			if (GetNumSlotType("turretslots") > 0)
			{
				types.Add(TBarHelper.SLOT_TYPE.DC);
			}
			if (GetNumSlotType("armorslots") > 0)
			{
				types.Add(TBarHelper.SLOT_TYPE.AM);
			}
			if (GetNumSlotType("shieldslots") > 0)
			{
				types.Add(TBarHelper.SLOT_TYPE.HI);
			}
			if (GetNumSlotType("specialslots") > 0)
			{
				types.Add(TBarHelper.SLOT_TYPE.SP);
			}
			if (GetNumSlotType("hangarslots") > 0)
			{
				types.Add(TBarHelper.SLOT_TYPE.HA);
			}
			return types;
		}

		/// <summary>
		/// Component type name to fitted count; the empty hull placeholder is not counted. The
		/// dictionary is shared and rebuilt after each equip.
		/// </summary>
		public Dictionary<string, int> CreateEquipmentTally()
		{
			if (!mComponentTallyDirty && mComponentTally != null)
			{
				return mComponentTally;
			}
			if (mComponentTally == null)
			{
				mComponentTally = new Dictionary<string, int>();
			}
			else
			{
				mComponentTally.Clear();
			}
			for (int i = 0; i < mEquipedComponents.Count; ++i)
			{
				IComponentController component = mEquipedComponents[i].Component;
				string typeName;
				if (component == null || component.CurrentContext == null
				    || !component.CurrentContext.TryGetValue("type.type", out typeName)
				    || string.IsNullOrEmpty(typeName) || typeName == EMPTY_HULL_COMPONENT)
				{
					continue;
				}
				int count;
				mComponentTally.TryGetValue(typeName, out count);
				mComponentTally[typeName] = count + 1;
			}
			mComponentTallyDirty = false;
			return mComponentTally;
		}

		/// <summary>
		/// Fits the component into the slot, replacing what was there.
		/// </summary>
		public void EquipComponent(string slotId, IComponentController component)
		{
			EquipedComponent equipped = new EquipedComponent(slotId, component);
			component.OnEquippedTo(this, slotId);

			int index = mEquipedComponents.FindIndex(e => e.SlotId == slotId);
			if (index >= 0)
			{
				EquipedComponent old = mEquipedComponents[index];
				if (old.Component != null && old.Component != component)
				{
					old.Component.OnUnequippedFrom(this, slotId);
				}
				mEquipedComponents[index] = equipped;
			}
			else
			{
				mEquipedComponents.Add(equipped);
			}
			mComponentTallyDirty = true;
			mSlotContext[slotId] = ">/" + component.FullContextStr;

			OnComponentEquipped(equipped);
			if (OnNewComponentEquiped != null)
			{
				OnNewComponentEquiped(equipped);
			}
		}

		public virtual void OnEquippedTo(IComponentController obj, string slotId)
		{
		}

		public virtual void OnUnequippedFrom(IComponentController obj, string slotId)
		{
		}

		protected virtual void OnComponentEquipped(EquipedComponent component)
		{
		}

		/// <summary>
		/// Emptying a slot is always allowed; another item must be known, and either be charged
		/// per use, be a consumable with copies left, or have free copies.
		/// </summary>
		protected virtual bool CanEquipItem(string equipmentId)
		{
			if (equipmentId == EMPTY_HULL_COMPONENT)
			{
				return true;
			}
			Context equipmentContext = Context.Root.Exists("objects." + equipmentId) as Context;
			if (equipmentContext == null || !CheckEquipRestrictions(equipmentContext))
			{
				return false;
			}
			if (PersistentComponentController.IsPersistentComponent(equipmentContext))
			{
				return PersistentComponentController.HasUnusedComponent(equipmentContext);
			}
			bool chargeConsumable = equipmentContext.GetValueOrElse("cb", 0) == 1;
			bool isConsumable = equipmentContext.GetValueOrElse("consumableContext.displayCount", 0) > 0;
			bool hasFree = equipmentContext.GetValueOrElse("numFree", 0) > 0;
			return chargeConsumable || isConsumable || hasFree;
		}

		private void ResponseOnEquip(string slotId, string instanceId)
		{
			IComponentController component = Controller.FindObj(instanceId) as IComponentController;
			if (component == null)
			{
				log.Error(Id, ": unable to find component '", instanceId, "' for slot ", slotId);
				return;
			}
			EquipComponent(slotId, component);
		}

		/// <summary>
		/// This ship replaces an upgraded one: the old ship is told, removed, and the base reports
		/// the upgrade.
		/// </summary>
		private void ResponseOnUpgradedFrom(string oldId)
		{
			if (string.IsNullOrEmpty(oldId) || oldId == Id)
			{
				return;
			}
			BaseShipController oldShip = Controller.FindObj<BaseShipController>(oldId);
			if (oldShip != null)
			{
				if (oldShip.OnShipUpgraded != null)
				{
					oldShip.OnShipUpgraded(Id);
				}
				if (oldShip.IsInFleet && !IsInFleet)
				{
					SetInFleet(oldShip.Fleet);
				}
				oldShip.Dispose();
			}
			Controller.TriggerShipUpgrade(this, oldId);
		}

		private int GetNumSlotType(string type)
		{
			return CurrentContext.GetValueOrElse("type." + type, 0);
		}

		private static bool ListContains(string list, string value)
		{
			string[] entries = list.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < entries.Length; ++i)
			{
				if (entries[i].Trim() == value)
				{
					return true;
				}
			}
			return false;
		}
	}
}
