/*
 * Models a fleet in the player's base: the components equipped in its slots, its state, overweight
 * checks, repair costs, XP, and commands passed on to the server or the fleet manager. Server
 * property updates arrive through OnBasePropertySet, and equip tokens arrive through Dispatch.
 * Equipping writes a slot redirect into the context, moves ships in and out of this fleet, and
 * raises the change events in a fixed order. Repair time and coin costs live in the context and
 * are recomputed through the CostModifier singleton in two cases: when the server sends them, and
 * when its time modifiers for repairfleet change. Init subscribes to that singleton and Dispose
 * unsubscribes, so each Init needs a matching Dispose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.Comms;
using Game.Comms.Base;
using Game.Controllers.Interfaces;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Utils;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Base
{
    public class BaseFleetController : BaseObjectController, IComponentController
    {
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BaseFleetController));
        public static string STATE_DEPLOYED = "deployed";
        public static string STATE_DOCKING = "docking";
        public static string STATE_READY = "ready";
        public static string STATE_DAMAGED = "damaged";
        public static string STATE_REPAIRING = "repairing";
        /// <summary>
        /// Slot count that CalculateFleetXP assumes when it scales the strongest ship's XP up to a
        /// full fleet.
        /// </summary>
        public static int MAX_SHIPS = 6;
        /// <summary>
        /// Holds at most one entry per slot id. EquipComponent replaces an existing entry for a
        /// slot instead of adding a second one.
        /// </summary>
        protected List<EquipedComponent> mEquipedComponents = new List<EquipedComponent>();
        /// <summary>
        /// The slots child of this fleet's context. Each key is a slot id whose value redirects to
        /// the equipped component's context.
        /// </summary>
        protected Context mSlotContext;
        private int mLevel;
        private int mMetaId;
        private string mMetaInstanceId = string.Empty;
        /// <summary>
        /// Set when OnOverweight fires, so the event is raised once per crossing. IsOverweight
        /// clears it once the mass is back within capacity.
        /// </summary>
        private bool mIsOverweight;

        public BaseFleetController()
        {
        }


        /// <summary>
        /// Static, so each subscriber hears about equips on every fleet. It is raised with the
        /// equipped instance id after an e token is handled.
        /// </summary>
        public static event FleetConfigurationChanged OnFleetConfigurationChanged;


        public event Action<EquipedComponent> OnEquip;


        public event Action<EquipedComponent, EquipedComponent> OnEquipmentChange;


        public event Action<int> OnMetaId;


        public event Action<string, string> OnMetaInstanceId;


        public event Action<int, BaseShipController> OnShipChangedInFleet;


        public event Action OnOverweight;


        public event Action<string> OnModifiersRecieved;


        public int Level
        {
            get { return mLevel; }
        }


        public int MetaId
        {
            get { return mMetaId; }
            private set
            {
                if (mMetaId == value)
                {
                    return;
                }

                mMetaId = value;
                if (OnMetaId != null)
                {
                    OnMetaId(mMetaId);
                }
            }
        }


        public string MetaInstanceId
        {
            get { return mMetaInstanceId; }
            private set
            {
                if (mMetaInstanceId == value)
                {
                    return;
                }

                string oldVal = mMetaInstanceId;
                mMetaInstanceId = value;
                if (OnMetaInstanceId != null)
                {
                    // Handlers receive the new value first and the previous value second.
                    OnMetaInstanceId(mMetaInstanceId, oldVal);
                }
            }
        }


        public bool DoIdleAnimation
        {
            get { return false; }
        }


        public bool IsShield
        {
            get { return false; }
        }


        public bool IsHangar
        {
            get { return false; }
        }


        /// <summary>
        /// Slot ids are parsed with Convert.ToInt32, so they must be numeric here. Slots whose
        /// component is not a live BaseShipController are left out of the result.
        /// </summary>
        public Dictionary<int, BaseShipController> getFleetShips()
        {
            Dictionary<int, BaseShipController> fleetShipDictionay =
                new Dictionary<int, BaseShipController>(mEquipedComponents.Count);
            foreach (EquipedComponent equipedComponent in mEquipedComponents)
            {
                BaseShipController ship = equipedComponent.Component as BaseShipController;
                if (Disposable.IsAlive(ship))
                {
                    fleetShipDictionay.Add(Convert.ToInt32(equipedComponent.SlotId), ship);
                }
            }

            return fleetShipDictionay;
        }


        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
            mSlotContext = CurrentContext.Get("slots");
            CurrentContext["index"] = 0;
            CurrentContext["hasFlagship"] = 0;
            CurrentContext["hasAllianceFlagship"] = 0;
            // Starts on the empty-hull redirect. OnBasePropertySet swaps it when a flagshipType
            // value arrives.
            CurrentContext["flagshipTypeRedirect"] = ">/objects.EmptyHull";

            StringBuilder resourceKey = StringUtil.EmptyStringBuilder;
            Lib.Engine.GameData.Context repairCostContext = CurrentContext.Get("repair.cost");

            // For each resource type, creates repair.cost.<type> with a zero cost and a resource
            // redirect to the base's stock of that type; a type named Coins, for example, gets
            // >/instances.base.Coins. The shared builder is emptied on each pass so the keys do
            // not run together.
            foreach (string resourceType in BaseController.RESOURCE_TYPES_ALL)
            {
                resourceKey.Length = 0;
                Lib.Engine.GameData.Context repairResourceContext = repairCostContext.Get(resourceType);
                repairResourceContext["cost"] = 0;
                repairResourceContext["resource"] =
                    resourceKey.Append(">/instances.base.").Append(resourceType).ToString();
            }

            Singleton<CostModifier>.Inst.OnModifierUpdated += HandleOnModifiersUpdated;
        }


        public override void Dispose()
        {
            Singleton<CostModifier>.Inst.OnModifierUpdated -= HandleOnModifiersUpdated;
            base.Dispose();
        }


        /// <summary>
        /// Acts only on time modifiers for repairfleet. It recomputes only when a positive repair
        /// time is already stored, passing -1 in place of a new value, the same call the
        /// repair.cost.Coins.cost case makes.
        /// </summary>
        private void HandleOnModifiersUpdated(string category, string subCategory, string currency)
        {
            if (currency != "time")
            {
                return;
            }

            if (category == "repairfleet")
            {
                log.Info("COSTMOD : BaseFleetController ModifiersUpdated : ", category, ":", subCategory);
                if (CurrentContext.GetValueOrElse("repair.cost.Time.cost", -1) > 0)
                {
                    log.Info("COSTMOD : BaseFleetController ModifiersUpdated : Valid, Updating");
                    AdjustRepairTime(-1);
                }
            }
        }


        public override void OnBasePropertySet(string name, object value)
        {
            // For languages other than en_US, the fleet name is rewritten by FleetManager and
            // stored back before the base class raises OnBaseProperty, so listeners receive the
            // processed name.
            if (Singleton<Config>.Inst.DEFAULT_LANGUAGE != "en_US" && name == "name")
            {
                value = Singleton<FleetManager>.Inst.ProcessFleetName((string)value);
                CurrentContext["name"] = value;
            }

            base.OnBasePropertySet(name, value);
            switch (name)
            {
                case "meta":
                    MetaId = (int)value;
                    break;
                case "miid":
                    MetaInstanceId = (string)value;
                    break;
                case "level":
                    mLevel = (int)value;
                    break;
                case "mass":
                    // Fires only on the change into overweight, and mIsOverweight stays true until
                    // IsOverweight finds the mass within capacity again. With no subscriber, the
                    // whole check is skipped.
                    if (OnOverweight != null && !mIsOverweight && IsOverweight())
                    {
                        mIsOverweight = true;
                        OnOverweight();
                    }

                    break;
                // A new repair time from the server goes through the cost modifiers, and the
                // instant coin cost is derived from it.
                case "repair.cost.Time.cost":
                    AdjustRepairTime((int)value);
                    break;
                case "repair.cost.Coins.cost":
                    AdjustRepairTime(-1);
                    break;
                case "flagshipType":
                    if (string.IsNullOrEmpty(value.ToString()))
                    {
                        CurrentContext["flagshipTypeRedirect"] = ">/objects.EmptyHull";
                        CurrentContext["hasAllianceFlagship"] = 0;
                    }
                    else
                    {
                        CurrentContext["flagshipTypeRedirect"] = ">/objects." + value.ToString();
                        // Read through the redirect written just above, so it takes the
                        // isAllianceFlagship value of that objects entry, or 0 when it has none.
                        CurrentContext["hasAllianceFlagship"] =
                            CurrentContext.GetValueOrElse("flagshipTypeRedirect.isAllianceFlagship", 0);
                    }

                    break;
                case "flagshipComponent":
                    // The literal None selects the static fleet ability context; any other value
                    // redirects to the object with that name.
                    if (value.ToString() == "None")
                    {
                        CurrentContext["abilityCompRedirect"] = ">!/static.fleetAbilityComp";
                    }
                    else
                    {
                        CurrentContext["abilityCompRedirect"] = ">!/objects." + value.ToString();
                    }

                    break;
            }
        }


        /// <summary>
        /// Chains two modifications. The time cost is modified against repair.cost.Time.cost,
        /// converted by RootView into an instant coin price, and that price is then modified
        /// against repair.cost.Coins.cost.
        /// </summary>
        private void AdjustRepairTime(int value)
        {
            int cost = Singleton<CostModifier>.Inst.ModifyCost(this, "time", "repairfleet", string.Empty,
                "repair.cost.Time.cost", value);
            int coin = Singleton<RootView>.Inst.CalculateInstantCost(cost, 0f);
            Singleton<CostModifier>.Inst.ModifyCost(this, "cost", "repairfleet", string.Empty,
                "repair.cost.Coins.cost", coin);
        }


        public string GetState()
        {
            if (CurrentContext == null)
            {
                log.Error("Current Context is Null for " + Id);
            }

            string state;
            CurrentContext.TryGetValue("state", out state);
            return state;
        }


        /// <summary>
        /// Any state other than deployed counts as docked, including docking, ready, damaged and
        /// repairing.
        /// </summary>
        public bool IsDocked()
        {
            return GetState() != BaseFleetController.STATE_DEPLOYED;
        }


        public bool IsEmpty()
        {
            return GetState() == "empty";
        }


        public bool IsReparing()
        {
            return GetState() == BaseFleetController.STATE_REPAIRING;
        }


        /// <summary>
        /// Reports overweight when either the fleet mass or the repair yard's maxFleetMass is
        /// missing. Otherwise it reports overweight only when mass exceeds capacity, so 120 against
        /// 100 is overweight and 100 against 100 is not. The latch is reset only on the
        /// not-overweight path.
        /// </summary>
        public bool IsOverweight()
        {
            float mass;
            float repairYardCapacity;
            if (CurrentContext.TryGetValue("mass", out mass) &&
                Context.Root.TryGetValue("instances.base.RepairYard.maxFleetMass", out repairYardCapacity))
            {
                if (mass > repairYardCapacity)
                {
                    return true;
                }
            }
            else
            {
                return true;
            }

            mIsOverweight = false;
            return false;
        }


        public bool CanLaunch()
        {
            // Only an explicit launch value of 1 allows a launch; a missing key reads as -1.
            return CurrentContext.GetValueOrElse("launch", -1) == 1;
        }


        public override bool Dispatch(string[] tokens)
        {
            // An e token carries the slot in tokens[2] and the component instance id in tokens[3].
            switch (tokens[0])
            {
                case "e":
                    ResponseOnInstancePropertyEquip(tokens[2], tokens[3]);
                    return true;
            }

            return base.Dispatch(tokens);
        }


        private void ResponseOnInstancePropertyEquip(string slot, string inst)
        {
            ObjectController component = Controller.FindObj(inst);
            IComponentController componentController = component as IComponentController;

            // When the id is unknown or the object is not a component, nothing is equipped and no
            // configuration event is raised. The log names the type that was actually found.
            if (componentController == null)
            {
                log.Error(Id, ": Unable to find component '", inst, "', for equipping to slot: ", slot,
                    ", Instance Type: ", component == null ? "null" : component.GetType().Name);
                log.Remote("CRITICAL.BaseFleetController.ResponseOnInstancePropertyEquip",
                    "Unable to find component to equip to a slot");
                return;
            }

            EquipComponent(slot, componentController);
            if (OnFleetConfigurationChanged != null)
            {
                OnFleetConfigurationChanged(inst);
            }
        }


        protected virtual void OnComponentEquipped(IComponentController component)
        {
        }


        protected virtual void OnComponentUnEquipped(IComponentController component)
        {
        }


        public void EquipComponent(string slotId, IComponentController component)
        {
            // Order matters here. The new component is told it is equipped before anything is
            // replaced, and OnEquipmentChange sees old and new while the old entry is still in the
            // list. The old ship leaves this fleet only if its Fleet still equals this Id, so a
            // ship already moved to another fleet is left alone.
            EquipedComponent equipedComponent = new EquipedComponent(slotId, component);
            // See if we already have something equiped in this slot
            int count = mEquipedComponents.Count;
            int idx = -1;
            for (int i = 0; i < count; i++)
            {
                if (mEquipedComponents[i].SlotId == slotId)
                {
                    idx = i;
                    break;
                }
            }

            equipedComponent.Component.OnEquippedTo(this, slotId);
            if (idx != -1)
            {
                EquipedComponent currentEquipedComponent = mEquipedComponents[idx];
                if (OnEquipmentChange != null)
                {
                    OnEquipmentChange(currentEquipedComponent, equipedComponent);
                }

                OnComponentUnEquipped(currentEquipedComponent.Component);
                mEquipedComponents[idx] = equipedComponent;

                BaseShipController ship = currentEquipedComponent.Component as BaseShipController;
                if (!Disposable.IsNullOrDisposed(ship))
                {
                    if (ship.Fleet.ToString() == Id)
                    {
                        ship.SetInFleet(BaseShipController.NO_FLEET);
                    }
                }
            }
            else
            {
                mEquipedComponents.Add(equipedComponent);
            }

            // The slot key now redirects to the new component's context, overwriting any previous
            // redirect.
            mSlotContext[slotId] = ">/" + component.FullContextStr;
            if (OnShipChangedInFleet != null)
            {
                // Raised only for slot ids that parse as non-negative integers.
                BaseShipController ship = (BaseShipController)equipedComponent.Component;
                int index = -1;
                if (int.TryParse(slotId, out index))
                {
                    if (index >= 0)
                    {
                        OnShipChangedInFleet(index, ship);
                    }
                }
            }

            setFleet(equipedComponent);
            OnComponentEquipped(equipedComponent.Component);
            if (OnEquip != null)
            {
                OnEquip(equipedComponent);
            }
        }


        public void OnEquippedTo(IComponentController obj, string slotId)
        {
        }


        public void OnUnequippedFrom(IComponentController obj, string slotId)
        {
        }


        /// <summary>
        /// Blends the actual XP with the best ship's XP scaled to a full fleet, weighted by
        /// global.vars.fleetXpWeight. For ships with 100 and 300 XP and a weight of 0.5, the total
        /// is 400 and the maximum possible is 6*300=1800, giving 400+(1800-400)*0.5=1100. A weight
        /// of 0, also the default when unset, returns the plain total, and the result is truncated
        /// to int.
        /// </summary>
        public int CalculateFleetXP()
        {
            int totalNonBonusXP = 0;
            int maxXP = 0;
            float maxXPPercentage = Context.Root.GetValueOrElse("global.vars.fleetXpWeight", 0.0f);
            foreach (EquipedComponent component in mEquipedComponents)
            {
                int xp;
                // Only live components with a positive xp value count toward the total and the
                // maximum.
                if (Disposable.IsAlive(component.Component as BaseObjectController) &&
                    component.Component.CurrentContext.TryGetValue("xp", out xp) && xp > 0)
                {
                    totalNonBonusXP += xp;
                    if (xp > maxXP)
                    {
                        maxXP = xp;
                    }
                }
            }

            int maxPossibleXP = MAX_SHIPS * maxXP;
            float fleetXP = totalNonBonusXP + (maxPossibleXP - totalNonBonusXP) * maxXPPercentage;
            return (int)fleetXP;
        }


        /// <summary>
        /// Only ships that report themselves available are assigned this fleet's Id, which must
        /// parse as an int.
        /// </summary>
        private void setFleet(EquipedComponent newEquipment)
        {
            BaseShipController ship = (BaseShipController)newEquipment.Component;
            if (ship != null && ship.IsAvailableShip)
            {
                ship.SetInFleet(Convert.ToInt32(Id));
            }
        }


        /// <summary>
        /// Only logs when this fleet is disposed. Otherwise the request goes to the server, and the
        /// local slots are not touched here.
        /// </summary>
        public void AddShipToFleet(string repairYardId, string fleetId, string slotIndex, string shipId)
        {
            if (IsDisposed)
            {
                log.Error("Requested to add a disposed ship to a fleet. RepairYardId: ", repairYardId,
                    ", fleetId: ", fleetId, ", slotIndex: ", slotIndex, ", shipId: ", shipId);
                log.Remote("ERROR.BaseFleetController.AddShipToFleet", "Requested to add a disposed ship to a fleet");
                return;
            }

            Comms.FleetEquip(repairYardId, fleetId, slotIndex, shipId);
        }


        /// <summary>
        /// Removal is an equip of an empty hull into the slot, sent through the same FleetEquip
        /// request.
        /// </summary>
        public void RemoveShipFromFleet(string repairYardId, string fleetId, string slotIndex, string emptyHullId)
        {
            if (IsDisposed)
            {
                log.Error("Requested to remove a disposed ship from a fleet. RepairYardId: ", repairYardId,
                    ", fleetId: ", fleetId, ", slotIndex: ", slotIndex, ", emptyHullId: ", emptyHullId);
                log.Remote("ERROR.BaseFleetController.RemoveShipFromFleet",
                    "Requested to remove a disposed ship from a fleet");
                return;
            }

            Comms.FleetEquip(repairYardId, fleetId, slotIndex, emptyHullId);
        }


        /// <summary>
        /// Launches through FleetManager only when it allows the launch; otherwise nothing happens
        /// and nothing is reported.
        /// </summary>
        public void LaunchFleet(string fleetId)
        {
            FleetManager fleetManager = Singleton<FleetManager>.Inst;
            if (fleetManager.CanLaunchFleet(fleetId))
            {
                fleetManager.LaunchFleet(fleetId);
            }
        }


        public void RepairFleet(string repairYardId, string fleetId, int instant)
        {
            Singleton<RootView>.Inst.BaseComms.Repair(repairYardId, fleetId, instant);
        }


        public void RecallFleet(string fleetId)
        {
            Singleton<RootView>.Inst.BaseComms.Recall(fleetId);
        }


        public delegate void FleetConfigurationChanged(string equipId);
    }
}
