/*
 * Drives the fleet tab of the fleet manager dialog for one fleet at a time. SetFleet is the entry
 * point: it drops the previous controller's event handlers and slot items, subscribes to the new
 * controller, fills the ship slots with item prefabs, and writes summed ship stats and XP values
 * into the shared "dialog.fleetmanager.fleet" context. Stacking bonus entries then scale or add to
 * those stats. Later equip, state, overweight and ship-health events from the controllers trigger
 * partial refreshes of single slots, stats or interaction. Once destruction starts, mDisposing
 * makes the slot-rebuilding methods return early.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.Common.Tab;
using Game.Utils;
using System;
using System.Text;
using UnityEngine;
using System.Collections.Generic;
using UIControllers.FleetManagerDialogV2.Components.StackingBonuses;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    public class FleetDetails : TabContent
    {
        private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(FleetDetails));

        /// <summary>
        /// Context path prefix for the per-level XP thresholds; SetupXP builds keys such as
        /// "/fleetlevels.3.xp" from it.
        /// </summary>
        private static string FLEET_LEVEL = "/fleetlevels.";

        /// <summary>
        /// Slots are matched to fleet ship keys through FleetSlotV2.SlotId in GetSlotById, not by
        /// array index.
        /// </summary>
        public FleetSlotV2[] mSlots;
        public TabGroupManager mSlotsManager;
        public GameObject mItemPrefab;
        public UIInput mFleetNameInput;
        public GameObject mLaunchedFleetBar;
        public TabGroupManager mDetailsTabs;
        public FleetDetailsPanelV2 mFleetStatus;
        public ShipDetailsPanel mShipStatus;
        public ContextBindDispatchComponent mBindComponent;

        [SerializeField] private ContextLabelComponent mFleetIndexLabel;
        [SerializeField] private ContextLabelComponent mMassBarLabel;
        [SerializeField] private ContextLabelComponent mLevelLabel;

        public UILabel mCurrXP;
        public UISprite mBar;

        /// <summary>
        /// Dialog context that SetupXP writes the stat, XP and "Highlight" values into, so bound
        /// labels can show them.
        /// </summary>
        public static readonly string FLEET_MANAGER_DIALOG = "dialog.fleetmanager.fleet";

        private BaseFleetController mFleetController;
        private string mRepairYardId;
        /// <summary>
        /// Id of a ship that SetSlotContent and SetSlotsContent skip, so no item is created for it
        /// in its slot.
        /// </summary>
        private string mEditingHullOnOpen;
        /// <summary>
        /// The flag and counter behind DelayedSlotUpdate; Update counts frames with mWaitCount
        /// before running UpdateSlotStates.
        /// </summary>
        private bool mDelayedUpdate;
        private int mWaitCount;
        /// <summary>
        /// Set first thing in OnTaldevexDestroy so event-driven slot rebuilding stops during
        /// teardown.
        /// </summary>
        private bool mDisposing;
        /// <summary>
        /// DeregisterControllerEvent clears this, so SetFleet re-registers after each switch of
        /// controller.
        /// </summary>
        protected bool mRegistered;

        private StackingBonusesController mStackingBonusesController;

        public string EditingHullOnOpen
        {
            set { mEditingHullOnOpen = value; }
        }

        public BaseFleetController FleetController
        {
            get { return mFleetController; }
        }

        /// <summary>
        /// Setting true starts a fresh wait: the counter goes to 0, Update raises it to 1 and then
        /// 2 over the next two frames, and UpdateSlotStates runs on the third Update call.
        /// </summary>
        public bool DelayedSlotUpdate
        {
            set
            {
                mWaitCount = 0;
                mDelayedUpdate = value;
            }
        }

        private void Awake()
        {
            // The repair yard id is looked up once here and reused by RepairFleet and
            // BuyResourcesForRepair.
            mRepairYardId = RootView.Inst.BaseControl.GetMainBaseObject("RepairYard").Id;
            mFleetNameInput.onValidate += FleetNameValidate;

            mStackingBonusesController = new StackingBonusesController();
            mStackingBonusesController.Init();

            // The context labels stay disabled until SetFleet has set the context path, and
            // SetFleet turns them back on.
            if (mFleetIndexLabel != null)
            {
                mFleetIndexLabel.enabled = false;
            }

            if (mMassBarLabel != null)
            {
                mMassBarLabel.enabled = false;
            }

            if (mLevelLabel != null)
            {
                mLevelLabel.enabled = false;
            }
        }

        private void Update()
        {
            if (mDelayedUpdate)
            {
                if (mWaitCount >= 2)
                {
                    mDelayedUpdate = false;
                    UpdateSlotStates();
                }
                else
                {
                    mWaitCount++;
                }
            }
        }

        protected override void OnTaldevexDestroy()
        {
            // Set before the unsubscribes so any handler that still fires during teardown bails
            // out of slot work.
            mDisposing = true;
            mFleetNameInput.onValidate -= FleetNameValidate;
            if (mFleetController != null)
            {
                mFleetController.OnBaseProperty -= OnBaseProperty;
                mFleetController.OnEquip -= OnEquipedComponent;
                mFleetController.OnEquipmentChange -= OnEquipChanged;
                mFleetController.OnOverweight -= PlayOverweightSound;
            }

            if (RootView.Inst.BaseControl != null)
            {
                RootView.Inst.BaseControl.OnShipHealthChanged -= UpdateStackingBonusValues;
            }

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Set while a next-frame stacking refresh is queued, so repeated health events in one
        /// frame cause a single refresh.
        /// </summary>
        private bool mTriggeredUpdate;

        /// <summary>
        /// Handles ship-health changes from the base controller and is also called directly by
        /// SetFleet and OnEquipChanged. Events for other fleets are ignored by comparing against
        /// the parsed fleet id. The actual work runs next frame on the main thread: it clears the
        /// pending flag, checks the Unity object still exists, then pushes the fleet to the
        /// stacking controller and recomputes stats and XP.
        /// </summary>
        private void UpdateStackingBonusValues(int fleetId)
        {
            if (int.Parse(mFleetController.Id) == fleetId && !mTriggeredUpdate)
            {
                mTriggeredUpdate = true;
                ThreadManager.Inst.RunInMainThreadOnNextFrame(() =>
                {
                    mTriggeredUpdate = false;
                    if ((bool) this && mStackingBonusesController != null && mStackingBonusesController != null)
                    {
                        mStackingBonusesController.SetFleet(mFleetController);
                        SetupXP(mFleetController);
                    }

                });
            }
        }

        /// <summary>
        /// Reacts only to "state" changes. Repairing and deployed fleets lock the slots, a docking
        /// fleet gets a full SetFleet rebuild so its ships are redrawn, and any other state unlocks
        /// the slots.
        /// </summary>
        private void OnBaseProperty(string name, object value)
        {
            if (name == "state")
            {
                if ((string)value == BaseFleetController.STATE_REPAIRING || (string)value == BaseFleetController.STATE_DEPLOYED)
                {
                    EnableInteraction(false);
                }
                else if ((string)value == BaseFleetController.STATE_DOCKING)
                {
                    if (mFleetController != null)
                    {
                        SetFleet(mFleetController);
                    }
                }
                else
                {
                    EnableInteraction(true);
                }
            }
        }

        /// <summary>
        /// Sets the details to the specified fleet
        /// </summary>
        public void SetFleet(BaseFleetController fleet)
        {
            // At this point mFleetController is still the old fleet, so handlers come off the
            // previous controller. ControllerChange then removes them again, which has no effect,
            // and destroys the old slot items.
            DeregisterControllerEvent();
            if (mFleetController != null)
            {
                ControllerChange();
            }
            mFleetController = fleet;
            if (!mRegistered)
            {
                RegisterControllerEvents();
            }

            // Rebinds this tab's context path to the new fleet before the labels are re-enabled
            // below.
            mContextPath.Path = fleet.FullContextStr;

            if (mFleetIndexLabel != null && !mFleetIndexLabel.enabled)
            {
                mFleetIndexLabel.enabled = true;
            }

            if (mMassBarLabel != null && !mMassBarLabel.enabled)
            {
                mMassBarLabel.enabled = true;
            }

            if (mLevelLabel != null && !mLevelLabel.enabled)
            {
                mLevelLabel.enabled = true;
            }

            if (mStackingBonusesController != null)
            {
                // This refresh is deferred to the next frame, while SetupXP below fills the stats
                // at once, so the stats are computed twice.
                UpdateStackingBonusValues(int.Parse(fleet.Id));
            }

            // Populate the slots
            SetSlotsContent(mItemPrefab);
            // Hands the new controller to every slot before asking each slot to update its state.
            UpdateSlotStatesAndController(fleet);
            SetupXP(fleet);

            mFleetStatus.SetContext(fleet);

            // The fleet name comes from processing the "[name]" template against the fleet context
            // and is used as both the value and the placeholder text.
            mFleetNameInput.value = mFleetController.CurrentContext.Process("[name]");
            mFleetNameInput.defaultText = mFleetController.CurrentContext.Process("[name]");

            string State = mFleetController.GetState();


            // Deployed fleets cannot be renamed; the name field is hidden and the launched bar is
            // shown in its place.
            if (State == BaseFleetController.STATE_DEPLOYED)
            {
                mFleetNameInput.gameObject.SetActive(false);

                if (mLaunchedFleetBar != null)
                {
                    mLaunchedFleetBar.SetActive(true);
                }
            }
            else
            {
                mFleetNameInput.gameObject.SetActive(true);

                if (mLaunchedFleetBar != null)
                {
                    mLaunchedFleetBar.SetActive(false);
                }
            }

            if (mDetailsTabs != null)
            {
                mDetailsTabs.SelectTabByString("fleet");

                // We should not be able to view ship details in the fleet view
                mDetailsTabs.EnableTab("ship", false);
            }
        }

        /// <summary>
        /// Computes the dialog stats and the XP bar. The level and ship stats come from
        /// mFleetController, and only the fleet XP comes from the argument. For level 3 the
        /// thresholds are read from "/fleetlevels.3.xp" (current) and "/fleetlevels.4.xp" (next).
        /// </summary>
        private void SetupXP(BaseFleetController fleet)
        {
            int level;
            mFleetController.CurrentContext.TryGetValue("level", out level);
            int currentLevelXP;
            Context.Root.TryGetValue(StringUtil.EmptyStringBuilder.Append(FLEET_LEVEL).Append(level).Append(".xp").ToString(), out currentLevelXP);
            level++;
            int nextLevelXP;
            Context.Root.TryGetValue(StringUtil.EmptyStringBuilder.Append(FLEET_LEVEL).Append(level).Append(".xp").ToString(), out nextLevelXP);
            float percent = 0f;

            // Ship stats are summed across the fleet. Health is hull "type.health" plus
            // "armor_health", and a ship missing a key adds nothing for that stat.
            Dictionary<int, BaseShipController> ships = mFleetController.getFleetShips();
            int dps = 0;
            int repairTime = 0;
            int health = 0;
            int shield = 0;
            foreach (var ship in ships)
            {
                int hullHealth;
                if (ship.Value.CurrentContext.TryGetValue("type.health", out hullHealth))
                {
                    health += hullHealth;
                }

                int armorHealth;
                if (ship.Value.CurrentContext.TryGetValue("armor_health", out armorHealth))
                {
                    health += armorHealth;
                }

                int shipDps;
                if (ship.Value.CurrentContext.TryGetValue("dps", out shipDps))
                {
                    dps += shipDps;
                }

                int shipRepairTime;
                if (ship.Value.CurrentContext.TryGetValue("repair_time", out shipRepairTime))
                {
                    repairTime += shipRepairTime;
                }

                int shieldHealth;
                if (ship.Value.CurrentContext.TryGetValue("shield_health", out shieldHealth))
                {
                    shield += shieldHealth;
                }
            }

            Context context = Context.Root.Get(FLEET_MANAGER_DIALOG);

            // Each base value is written with its Highlight reset to 0, so highlights from an
            // earlier call are cleared before the bonuses are reapplied.
            Action<string, object> save = (key, value) =>
            {
                context[key] = value;
                context[key + "Highlight"] = 0;
            };

            save("dps", dps);
            save("repair", repairTime);
            save("health", health);
            save("shield", shield);

            int fleetXP = fleet.CalculateFleetXP();
            save("fleetxp", fleetXP);
            save("xp", currentLevelXP);
            save("xpMax", nextLevelXP);
            mCurrXP.text = context.Process("[/s.xp_of_total]");

            // Look in the dialog context for any bonus multipliers and additions that need to be applied to the shown stats
            // Will be something like this :
            // "{modifierId}" : {
            //      "redirect" : { "fleetStatMultiply" : "{contextIdToMultiply}", "fleetStatAdd" : "{contextIdToAdd}" },
            //      "value" : "10.0"
            // }
            if (mStackingBonusesController != null)
            {
                // A missing list, or a value that is not a ContextList, leaves both bonus maps
                // empty, so the loops below change nothing.
                ContextList stackingBonuses = Context.Root.Exists("/dialog.StackingBonuses") as ContextList;
                Dictionary<string, float> multipliedStats = new Dictionary<string, float>();
                Dictionary<string, float> addedStats = new Dictionary<string, float>();
                if (stackingBonuses != null)
                {
                    foreach (object obj in stackingBonuses.GetValueIterator())
                    {
                        Context item = obj as Context;
                        string fleetStatMultiplyContextId = item.GetValueOrElse("redirect.fleetStatMultiply", string.Empty);
                        string fleetStatAddContextId = item.GetValueOrElse("redirect.fleetStatAdd", string.Empty);
                        // A bonus without "value" counts as -1. Values for the same target key are
                        // summed, so two dps multipliers of 0.5 and 0.25 become 0.75.
                        float value = item.GetValueOrElse("value", -1f);

                        if (!string.IsNullOrEmpty(fleetStatMultiplyContextId))
                        {
                            // Multiply stat redirect                                
                            if (multipliedStats.ContainsKey(fleetStatMultiplyContextId))
                            {
                                multipliedStats[fleetStatMultiplyContextId] += value;
                            }
                            else
                            {
                                multipliedStats.Add(fleetStatMultiplyContextId, value);
                            }
                        }

                        if (!string.IsNullOrEmpty(fleetStatAddContextId))
                        {
                            // Add stat redirect
                            if (addedStats.ContainsKey(fleetStatAddContextId))
                            {
                                addedStats[fleetStatAddContextId] += value;
                            }
                            else
                            {
                                addedStats.Add(fleetStatAddContextId, value);
                            }
                        }
                    }
                }

                // Apply the multipliers
                foreach (string contextId in multipliedStats.Keys)
                {
                    float currentValue = context.GetValueOrElse(contextId, 0f);
                    context[contextId] = (int)((1 + multipliedStats[contextId]) * currentValue);
                    context[contextId + "Highlight"] = multipliedStats[contextId] > 0 ? 1 : 0;
                }

                // Apply the additions
                foreach (string contextId in addedStats.Keys)
                {
                    float currentValue = context.GetValueOrElse(contextId, 0f);
                    context[contextId] = (int)(currentValue + addedStats[contextId]);
                    context[contextId + "Highlight"] = addedStats[contextId] > 0 ? 1 : 0;
                }
            }

            // The bar shows progress within the current level. With thresholds 1000 and 2000 and
            // fleet XP 1500, the fill is 500 / 1000 = 0.5. The fill stays 0 if the next threshold
            // or the fleet XP is 0.
            if (nextLevelXP > 0 && fleetXP > 0)
            {
                var maxLevel = nextLevelXP - currentLevelXP;
                var currLevel = fleetXP - currentLevelXP;
                percent = (float)currLevel / (float)maxLevel;
            }
            mBar.fillAmount = percent;
        }

        /// <summary>
        /// A ship has been equipped to the fleet
        /// </summary>
        private void OnEquipedComponent(EquipedComponent obj)
        {
            if (mDisposing)
            {
                return;
            }

            if (mFleetController != null)
            {
                SetupXP(mFleetController);
            }

            if (mDetailsTabs != null)
            {
                Tab selectedTab = mDetailsTabs.GetSelectedTab();
                if (selectedTab != null && selectedTab.mTabId != "fleet")
                {
                    // Not on fleet tab, select it
                    mDetailsTabs.SelectTabByString("fleet");
                }

                // Ship tab must be disabled after each equip
                mDetailsTabs.EnableTab("ship", false);
            }

            ReloadSlot(int.Parse(obj.SlotId));
        }

        /// <summary>
        /// Destroys only the item in the given slot; an unknown id or an empty slot does nothing.
        /// </summary>
        private void ClearSlot(int slotId)
        {
            if (mDisposing)
            {
                return;
            }

            FleetSlotV2 slot = GetSlotById(slotId);
            ShipItemV2 occupied = slot != null ? slot.Occupied : null;
            if (occupied != null)
            {
                slot.Occupied = null;
                NGUITools.Destroy(occupied.gameObject);
            }
        }

        /// <summary>
        /// Selected slots are deselected before their items are destroyed, so no selection points
        /// at a destroyed item.
        /// </summary>
        private void ClearSlots()
        {
            for (int i = 0; i < mSlots.Length; ++i)
            {
                if (mDisposing)
                {
                    return;
                }

                if (mSlots[i].mSelected.Selected)
                {
                    mSlots[i].SelectTab(false);
                }

                ShipItemV2 occupied = mSlots[i].Occupied;
                if (occupied != null)
                {
                    mSlots[i].Occupied = null;
                    NGUITools.Destroy(occupied.gameObject);
                }
            }
        }

        /// <summary>
        /// Unhooks the outgoing controller and empties every slot, so the next fleet starts from a
        /// blank layout.
        /// </summary>
        private void ControllerChange()
        {
            mFleetController.OnBaseProperty -= OnBaseProperty;
            mFleetController.OnEquip -= OnEquipedComponent;
            mFleetController.OnEquipmentChange -= OnEquipChanged;
            mFleetController.OnOverweight -= PlayOverweightSound;
            ClearSlots();
        }

        /// <summary>
        /// Refreshes the stacking bonuses and stats on any equipment change. Unlike
        /// OnEquipedComponent, this only switches tabs and disables the ship tab when a tab other
        /// than "fleet" is selected.
        /// </summary>
        private void OnEquipChanged(EquipedComponent oldEquipment,
            EquipedComponent newEquipment)
        {
            if (mStackingBonusesController != null)
            {
                UpdateStackingBonusValues(int.Parse(mFleetController.Id));
                SetupXP(mFleetController);
            }

            // A ship has probably been destroyed, no ship is selected
            if (mDetailsTabs != null)
            {
                Tab selectedTab = mDetailsTabs.GetSelectedTab();
                if (selectedTab != null && selectedTab.mTabId != "fleet")
                {
                    // Not on fleet tab, select it
                    mDetailsTabs.SelectTabByString("fleet");

                    // Ship tab must be disabled after it is destroyed
                    mDetailsTabs.EnableTab("ship", false);
                }
            }
        }

        /// <summary>
        /// The order is needed: ClearSlot empties the slot first, because InitSlotContent only
        /// fills a slot whose Occupied is null.
        /// </summary>
        private void ReloadSlot(int slotId)
        {
            if (mDisposing)
            {
                return;
            }

            ClearSlot(slotId);
            SetSlotContent(slotId, mItemPrefab);
            UpdateSlotStates();
        }

        private void ReloadSlots()
        {
            if (mDisposing)
            {
                return;
            }

            ClearSlots();
            SetSlotsContent(mItemPrefab);
            UpdateSlotStates();
        }


        /// <summary>
        /// The slot id must be a key of getFleetShips(), or the dictionary indexer throws
        /// KeyNotFoundException. Interaction is re-applied afterwards from the fleet state, so a
        /// new item in a repairing or deployed fleet starts disabled.
        /// </summary>
        public void SetSlotContent(int slotId, GameObject itemPrefab)
        {
            if (mDisposing)
            {
                return;
            }

            mItemPrefab = itemPrefab;
            Dictionary<int, BaseShipController> ships = mFleetController.getFleetShips();
            BaseShipController ship = ships[slotId];

            if (string.IsNullOrEmpty(mEditingHullOnOpen) || ship.Id != mEditingHullOnOpen)
            {
                InitSlotContent(slotId, ship, itemPrefab);
            }

            if (mFleetController.GetState() == BaseFleetController.STATE_REPAIRING ||
                mFleetController.GetState() == BaseFleetController.STATE_DEPLOYED)
            {
                EnableInteraction(false);
            }
            else
            {
                EnableInteraction(true);
            }
        }

        /// <summary>
        /// Fills every slot the fleet has a ship for, except the ship matching mEditingHullOnOpen,
        /// then locks or unlocks interaction from the fleet state as SetSlotContent does.
        /// </summary>
        public void SetSlotsContent(GameObject itemPrefab)
        {
            if (mDisposing)
            {
                return;
            }

            mItemPrefab = itemPrefab;
            Dictionary<int, BaseShipController> ships = mFleetController.getFleetShips();
            foreach (KeyValuePair<int, BaseShipController> pair in ships)
            {
                if (string.IsNullOrEmpty(mEditingHullOnOpen) || pair.Value.Id != mEditingHullOnOpen)
                {
                    InitSlotContent(pair.Key, pair.Value, itemPrefab);
                }
            }

            if (mFleetController.GetState() == BaseFleetController.STATE_REPAIRING ||
                mFleetController.GetState() == BaseFleetController.STATE_DEPLOYED)
            {
                EnableInteraction(false);
            }
            else
            {
                EnableInteraction(true);
            }
        }

        /// <summary>
        /// Does nothing for ships that are not available, for unknown slot ids, or for slots that
        /// already hold an item. The item is instantiated under the slot and drawn one depth above
        /// the slot's widget. If the slot has no widget, a warning is logged and NGUI picks the
        /// next free depth.
        /// </summary>
        private void InitSlotContent(int slot, BaseShipController ship, GameObject itemPrefab)
        {
            if (ship.IsAvailableShip)
            {
                FleetSlotV2 fleetSlot = GetSlotById(slot);
                if (fleetSlot != null && fleetSlot.Occupied == null)
                {
                    GameObject slotObj = NGUITools.AddChild(fleetSlot.gameObject, itemPrefab);
                    ShipItemV2 shipItem = slotObj.GetComponent<ShipItemV2>();
                    if (shipItem != null)
                    {
                        shipItem.Init(ship, fleetSlot);
                        int depth = -1;

                        UIWidget w = fleetSlot.GetComponent<UIWidget>();
                        if (w != null)
                        {
                            depth = w.depth + 1;
                        }
                        else
                        {
                            log.Warn("FleetDetails slot does not contain a widget : ", StringUtil.EmptyStringBuilder.AppendHierarchy(fleetSlot.gameObject, '/'));
                            depth = NGUITools.CalculateNextDepth(fleetSlot.gameObject);
                        }

                        NGUITools.AdjustDepth(slotObj, depth);
                        // Marking the slot occupied is what lets ClearSlot, ClearSlots and
                        // EnableInteraction find this item later.
                        fleetSlot.Occupied = shipItem;
                    }
                }
            }
        }

        /// <summary>
        /// Toggles both each slot component and the ship item inside it, so drag and click handling
        /// on both follow the fleet state.
        /// </summary>
        public void EnableInteraction(bool value)
        {
            for (int i = 0, n = mSlots.Length; i < n; ++i)
            {
                if (mSlots[i] != null)
                {
                    mSlots[i].enabled = value;
                    if (mSlots[i].Occupied != null)
                    {
                        mSlots[i].Occupied.SetEnabled(value);
                    }
                }
            }
        }

        public void UpdateSlotStatesAndController(BaseFleetController fleet)
        {
            for (int i = 0, n = mSlots.Length; i < n; ++i)
            {
                if (mSlots[i] != null)
                {
                    mSlots[i].FleetController = fleet;
                    mSlots[i].UpdateState();
                }
            }
        }

        public void UpdateSlotStates()
        {
            for (int i = 0, n = mSlots.Length; i < n; ++i)
            {
                if (mDisposing)
                {
                    return;
                }

                if (mSlots[i] != null)
                {
                    mSlots[i].UpdateState();
                }
            }
        }

        /// <summary>
        /// Linear search comparing each slot's SlotId cast to int; returns null when no slot
        /// matches.
        /// </summary>
        public FleetSlotV2 GetSlotById(int id)
        {
            for (int i = 0; i < mSlots.Length; ++i)
            {
                if ((int)mSlots[i].SlotId == id)
                {
                    return mSlots[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Expects a slot with that id that holds an item. The ship is moved to NO_FLEET, its item
        /// is destroyed, and then the slot state and fleet stats are refreshed.
        /// </summary>
        public void RemoveShipFromSlot(int slotnum)
        {
            FleetSlotV2 slot = GetSlotById(slotnum);
            ShipItemV2 occupied = slot.Occupied;
            slot.Occupied = null;

            BaseShipController shipControl = occupied.Controller;
            shipControl.SetInFleet(BaseShipController.NO_FLEET);
            NGUITools.Destroy(occupied.gameObject);
            slot.UpdateState();

            if (mFleetController != null)
            {
                SetupXP(mFleetController);
            }
        }

        /// <summary>
        /// InitSlotContent does nothing for an unavailable ship or an occupied slot, yet the stats
        /// and slot state are refreshed either way. GetSlotById must find the slot, or the final
        /// call dereferences null.
        /// </summary>
        public void AddShipToSlot(int slot, BaseShipController ship, GameObject itemPrefab)
        {
            InitSlotContent(slot, ship, itemPrefab);

            if (mFleetController != null)
            {
                SetupXP(mFleetController);
            }
            GetSlotById(slot).UpdateState();
        }

        /// <summary>
        /// Prevents the player from entering various characters into the fleet name field.
        /// </summary>
        private char FleetNameValidate(StringBuilder text, int charIndex, char addedChar)
        {
            return ProfanityFilter.Inst.ValidateFleetNameCharacter(text, charIndex, addedChar);
        }

        /// <summary>
        /// Used by the mFleetNameInput.
        /// </summary>
        public void ChangeFleetName()
        {
            // Filtered words are replaced with spaces and written back to the field before the
            // name is sent as the fleet's "name" property.
            string fleetname = ProfanityFilter.Inst.FilterMessage(mFleetNameInput.value, ' ');
            mFleetNameInput.value = fleetname;

            RootView.Inst.BaseComms.Property(mFleetController.Id, "name", mFleetNameInput.value);
        }

        public void LaunchFleet()
        {
            // After the launch request, the fleet manager selects this fleet.
            mFleetController.LaunchFleet(mFleetController.Id);
            FleetManager.Inst.SelectFleet(mFleetController.Id);
        }

        /// <summary>
        /// The instant flag is passed through unchanged with the repair yard id cached in Awake.
        /// </summary>
        public void RepairFleet(int instant)
        {
            mFleetController.RepairFleet(mRepairYardId, mFleetController.Id, instant);
        }

        public void RecallFleet()
        {
            mFleetController.RecallFleet(mFleetController.Id);
        }

        /// <summary>
        /// Uses the base controller passed in, not RootView, to request repair resources for this
        /// fleet at the cached repair yard.
        /// </summary>
        public void BuyResourcesForRepair(BaseController baseControl)
        {
            baseControl.BaseComms.PurchaseRepairResources(mRepairYardId, mFleetController.Id);
        }

        /// <summary>
        /// Subscribes to the current fleet's events and to base-wide ship-health changes.
        /// Subclasses may override it and must keep mRegistered accurate, because SetFleet relies
        /// on it.
        /// </summary>
        protected virtual void RegisterControllerEvents()
        {
            if (mFleetController != null)
            {
                mFleetController.OnBaseProperty += OnBaseProperty;
                mFleetController.OnEquip += OnEquipedComponent;
                mFleetController.OnEquipmentChange += OnEquipChanged;
                mFleetController.OnOverweight += PlayOverweightSound;
            }

            if (RootView.Inst.BaseControl != null)
            {
                RootView.Inst.BaseControl.OnShipHealthChanged += UpdateStackingBonusValues;
            }

            mRegistered = true;
        }

        /// <summary>
        /// Mirrors RegisterControllerEvents. Removing a handler that was never added has no effect,
        /// so repeated calls are harmless.
        /// </summary>
        protected virtual void DeregisterControllerEvent()
        {
            if (mFleetController != null)
            {
                mFleetController.OnBaseProperty -= OnBaseProperty;
                mFleetController.OnEquip -= OnEquipedComponent;
                mFleetController.OnEquipmentChange -= OnEquipChanged;
                mFleetController.OnOverweight -= PlayOverweightSound;
            }

            if (RootView.Inst.BaseControl != null)
            {
                RootView.Inst.BaseControl.OnShipHealthChanged -= UpdateStackingBonusValues;
            }

            mRegistered = false;

        }

        private void PlayOverweightSound()
        {
            // Raised by the fleet controller's OnOverweight event; plays the "uifleetheavy" sound
            // from the audio engine.
            AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uifleetheavy", null));
        }

        public void OpenFleetBonusesDialog()
        {
            // The stacking bonuses controller is created in Awake, so this only does nothing if it
            // is called before Awake has run.
            if (mStackingBonusesController != null)
            {
                mStackingBonusesController.OpenFleetBonusesDialog();
            }
        }
    }
}
