using System;
using System.Collections.Generic;
using Game.UIControllers.TBar.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Interfaces;
using Lib.Engine.ClientSettings;
using UnityEngine;
using Game.Controllers.Base.ModuleStates;

namespace Game.Controllers.Base {
	/// <summary>
	/// Base module controller class.
	/// </summary>
	public class ModuleController : BaseGridPositionableController, IModuleController {

		#region Constants
		public const string STATIC_PROCESS_PATH = "static.moduleState";
		public const string STATIC_PROCESS_PATH_REDIRECT = ">!/"+STATIC_PROCESS_PATH;
		/// <summary>
		/// Context tag for the currently running state tag
		/// </summary>
		public const string CONTEXT_STATE_TAG = "stateTag";
		#endregion

		#region Static Instance
		private static readonly Logger log = Log.GetLoggerForClass(typeof(ModuleController));
		#endregion

		#region Events
		public event Action<EquipedComponent> OnEquip;
		public event Action<EquipedComponent, EquipedComponent> OnEquipmentChange;
		public event Action OnUpgraded;
		public event Action<bool> OnIsPoweredChanged;
		public event Action<ModuleController> OnRefundExpired;
		public event Action OnEdit;
		public event Action<string> OnResearchComplete;
		public event Action<string> OnConstructionComplete;
		public event Action<bool> OnProgressState;
		public event Action<string> OnActivityStart;
		public event Action<string> OnActivityStateChange;
		public event Action<string, bool> OnActivityRemoved;
		public event Action<string> OnEquipDenied;
		public event Action<string> OnStateChanged;
		public event Action<ModuleController, string> OnQueuedModuleChange;
		#endregion

		#region External Properties
		public List<EquipedComponent> EquipedComponents {
			get { return mEquipedComponents; }
		}
		/// <summary>
		/// True when there is no "upgradesTo" entry, or when the upgrade needs a higher
		/// module_version than the game features report. Example: moduleVersion 5 against current 4
		/// counts as max level. A missing moduleVersion reads as -1, which never blocks an upgrade.
		/// </summary>
		public bool IsMaxLevel {
			get {
				// A module without a context, or one already disposed, is never reported as max
				// level.
				if (CurrentContext == null || IsDisposed) {
					return false;
				}

				//If this module has no upgradesTo field, then it's max level
				var newTypeLookup = CurrentContext.Exists("type.upgradesTo") as Context;
				if (newTypeLookup == null) {
					return true;
				}

				var sectorController = Controller;

				if (Disposable.IsNullOrDisposed(sectorController)) {
					return false;
				}

				GameFeatureController gameFeatures = sectorController.GameFeatures;

				if (Disposable.IsNullOrDisposed(gameFeatures)) {
					return false;
				}

				int moduleVersion = newTypeLookup.GetValueOrElse<int>("moduleVersion", -1);
				int currentVersion = gameFeatures.GetVersion("module_version");
				return moduleVersion > currentVersion;
			}
		}

		public bool IsPowered {
			get { return mIsPowered; }
		}

		public bool IsMineFieldNode {
			get { return mIsMineFieldNode; }
		}
		public string ActivityName {
			get {
				return mStateManager.CurrentState.Tag ;
			}
		}
		public string ActivityType {
			get { return ActivityName; }
		}
		public string ProgressFullContextStr {
			get { return mStateManager.ProgressFullContextStr; }
		}
		public Process CurrentProcess {
			get { return mStateManager.CurrentProcess; }
		}
		public bool IsShield {
			get { return false; }
		}
		public bool IsHangar {
			get { return false; }
		}
		public bool DoIdleAnimation {
			get { return false; }
		}
		/// <summary>
		/// Defaults to full health (1) when no context or health value exists.
		/// </summary>
		public float Health {
			get {
				float value;
				if (CurrentContext != null && CurrentContext.TryGetValue("health", out value)) {
					return value;
				}
				return 1f;
			}
		}
		#endregion

		#region Member Variables
		protected List<EquipedComponent> mEquipedComponents = new List<EquipedComponent>();
		protected Context mSlotContext;
		protected ModuleStateManager mStateManager;
		protected bool mIsMineFieldNode;
		protected Process mRefundProcess;
		protected bool mIsPowered = true;
		protected string mPreviousStateTag;
		#endregion

		#region Base Class Overrides

		/// <summary>
		/// Init the specified controller and context.
		/// </summary>
		public override void Init(BaseController controller, string context, bool isPlacement) {
			// The base class sets up CurrentContext, so it must run before any of the context keys
			// below are read or written.
			base.Init(controller, context, isPlacement);

			// The "type.category" value is read with a direct string cast, so the type data must
			// already be in the context when Init runs.
			mIsMineFieldNode = (string)CurrentContext["type.category"] == "minefield";
			mSlotContext = CurrentContext.Get("slots");

			// These defaults give the interface a known value for every key it binds to before the
			// server sends real data.
			CurrentContext["charging"] = -1;
			CurrentContext["health"] =  1f;
			CurrentContext["shieldHealth"] = 1f;
			CurrentContext["visstate"] = "idle";
			CurrentContext["powered"] = 1;
			CurrentContext["hasBonusNode"] = 1;
			CurrentContext["minestate"] = 0;
			CurrentContext["powered"] = 0;
			CurrentContext["dps"] = 0;
			CurrentContext["armor_health"] = 0;
			CurrentContext["shield_health"] = 0;
			CurrentContext["cargo_capacity"] = 0;
			CurrentContext["mass"] = 0;
			CurrentContext["totalHealth"] = 0;
			CurrentContext["maxFleetMass"] = 0;
			CurrentContext["rangeMax"] = 0.0f;
			CurrentContext["labAvailable"] = 0;
			// A redirect path rather than a value, so the "activeProcess" key resolves to the
			// shared static module state process.
			CurrentContext["activeProcess"] = STATIC_PROCESS_PATH_REDIRECT;
			CurrentContext[CONTEXT_STATE_TAG] = string.Empty;
			// The state manager is created only after the context defaults exist, and it always
			// starts with an idle state at zero duration and progress, so CurrentState has a value
			// from the start.
			mStateManager = new ModuleStateManager(this);
			mStateManager.AddActivityState(new IdleState(mStateManager), 0f, 0f, false);
		}   
		
		/// <summary>
		/// Dispose this instance.
		/// </summary>
		public override void Dispose() {
			// Components are told they are unequipped while this controller is still intact. The
			// base dispose then runs before the state manager and refund process are released.
			UnequipAllComponenta();
			base.Dispose();
			Disposable.SafeDispose(ref mStateManager);
			Disposable.SafeDispose(ref mRefundProcess);
		}

		/// <summary>
		/// Called when a method is sent from the server and needs translation to controller manipulation. Method processing ends loop when called
		/// against an object.
		/// Dispatch is different than DispatchEvent because DispatchEvent is typically triggered on the server and handled on the client.
		/// </summary>
		/// <returns>Returns true if this method was handled and processing should stop.</returns>
		/// <param name="tokens">Tokens to process.</param>
		public override bool Dispatch(String[] tokens) {
			switch (tokens[0])
			{
				// Token layout for "a" is: name at index 2, completed at index 3, duration at
				// index 4, and paused ("1") at index 5. The parse order here swaps indexes 3 and 4
				// to match the parameter order.
				case "a": ResponseOnInstanceActivity(tokens[2], float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), tokens[5] == "1"); return true;
				case "ac": ResponseOnInstanceActivityCancelled(tokens[2]); return true;
				case "aa": ResponseOnInstanceActivityAccelerated(tokens[2]); return true;
				case "h": ResponseOnInstanceActivityHelp(tokens[2], int.Parse(tokens[3]), int.Parse(tokens[4])); return true;
				case "e": ResponseOnInstancePropertyEquip(tokens[2], tokens[3]); return true;
				// For "rf", index 2 is the duration and index 3 is the completed amount.
				case "rf": ResponseOnInstanceRefund(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture)); return true;
				// Every case returns true to end processing. Unknown codes fall through to the
				// base class.
				case "v": ResponseOnEvent(tokens); return true;
				default: return base.Dispatch(tokens);
			}
		}

		private void ResponseOnEvent(String[] tokens) {
			// Reacts only to an "ad" event whose detail token contains "stk". Index 4 carries the
			// component id.
			if (string.Compare(tokens[2], "ad") == 0 && tokens[3].Contains("stk")) {
				// send up the component id because the context is no longer existing
				if (OnEquipDenied != null) {
					OnEquipDenied(tokens[4]);
				}
			}
		}

		protected virtual void ResponseOnEdit() {
			if (OnEdit != null) {
				OnEdit();
			}
		}

		private void ResponseOnResearchComplete(string id) {
			if (OnResearchComplete != null) {
				OnResearchComplete(id);
			}
			if (OnActivityStateChange != null) {
				OnActivityStateChange("research");
			}
		}

		protected virtual void ResponseOnConstructionComplete(string id) {
			Singleton<ClientSettingsManager>.Inst.AddHull(id);
			if(OnConstructionComplete != null) {
				OnConstructionComplete(id);
			}
		}

		/// <summary>
		/// Dispatch message handler.
		/// Dispatch methods are specifically formated method calls used to trigger events from the
		/// server. This is what is used when the back end needs to communicate
		/// to the front end. The format is used to register the message to the instance
		/// that should respond to it. Typically, that instance is this controller.
		/// </summary>
		/// <param name="tokens">Tokens being called to dispatch.</param>
		public override bool DispatchEvent(String[] tokens) {
			// Event codes sit at index 2 here, not at index 0 as in Dispatch. The argument is at
			// index 3.
			switch (tokens[2])
			{
				case "uc": ResponseOnUpgradeComplete(tokens[3]); return true;
				case "e": ResponseOnEdit(); return true;
				case "rc": ResponseOnResearchComplete(tokens[3]); return true;
				case "cc": ResponseOnConstructionComplete(tokens[3]); return true;
				default: return base.DispatchEvent(tokens);
			}
		}

		/// <summary>
		/// Handles changes of the powered and repairing properties
		/// </summary>
		public override void OnBasePropertySet(string name, object value) {
			if(name == "powered") {
				// The value arrives boxed as an int, where 1 means powered. Any other type makes
				// this cast throw.
				bool powerdState = (int)value == 1;
				// State and listeners are refreshed only on an actual change, so repeated
				// identical values raise nothing.
				if(mIsPowered != powerdState) {
					mIsPowered = powerdState;
					StateChanged();
					if(OnIsPoweredChanged != null) {
						OnIsPoweredChanged(mIsPowered);
					}
				}
			}
			else if(name == "repairing" && !string.IsNullOrEmpty((string)value)) {
				RepairWasCanceled = false;
			}

			// The base handler always runs, after the local bookkeeping, for every property name.
			base.OnBasePropertySet(name, value);
		}

		#endregion

		#region Response Methods
		protected virtual void ResponseOnUpgradeComplete(string currentType) {
			Context typeContext = CurrentContext.Get("type");

			string oldType;
			// The completion is ignored unless it names the type the module has now, so a stale or
			// repeated "uc" message will not upgrade the module twice.
			if (!typeContext.TryGetValue("type", out oldType)) {
				log.Error("Unable to compare current type");
				return;
			}
			
			if (oldType != currentType) {
				return;
			}

			string newType = (string)typeContext.GetRawValue("upgradesTo");

			if (!string.IsNullOrEmpty(newType)) {
				// Replacing "type" with the upgrade's name moves the module to the next type's
				// data.
				CurrentContext["type"] = newType;

				if (OnUpgraded != null) {
					OnUpgraded();
				}

				// The context menu is refreshed only while it still targets this module.
				if(Singleton<RootView>.Inst.ContextMenu != null && Singleton<RootView>.Inst.ContextMenu.IsCurrentContextTarget(this)) {
					//refresh the contextMenu if this module is still selected
					Singleton<RootView>.Inst.ContextMenu.Refresh();
				}
			}
			else {
				log.Error("Received upgrade complete but nothing to upgrade to: ", currentType);
			}
		}

		/// <summary>
		/// Method called when the equip instance updates come in from the server.
		/// Called each time a thing is equipped or re-equipped.
		/// </summary>
		/// <param name="slot">Slot being equipped.</param>
		/// <param name="inst">Instance Id of what is being equipped.</param>
		private void ResponseOnInstancePropertyEquip(String slot, String inst) {
			ObjectController newInst = Controller.FindObj(inst);
			ComponentController cont = newInst as ComponentController;
			// The id may resolve to nothing or to a non-component object. Both cases are logged
			// and the equip is dropped.
			if (cont == null) {
				log.Error(Id, ": Unable to find component '", inst, "', for equipping to slot: ", slot, ", Instance Type: ", newInst == null ? "null" : newInst.GetType().Name);
				log.Remote("CRITICAL.ModuleController.ResponseOnInstancePropertyEquip", "Unable to find component when equipping to a module controller. (See log for more info)");
				return;
			}
			EquipComponent(slot, cont);
		}

		/// <summary>
		/// Method called when an instance activity is started.
		/// </summary>
		/// <param name="name">Name of the activity.</param>
		/// <param name="duration">Total duration.</param>
		/// <param name="completed">Amount completed already.</param>
		protected void ResponseOnInstanceActivity(String name, float duration, float completed, bool paused) {
			// The start sound plays only for a fresh, unpaused activity. Resumed or paused
			// activities that arrive with progress stay silent.
			if(completed == 0f && !paused && Singleton<RootView>.Inst.CurrentView != null) {
				Singleton<RootView>.Inst.CurrentView.PlayProcessStartSound(name);	
			}
			mStateManager.AddActivity(name, duration, completed, paused);
			if (OnActivityStart != null) {
				OnActivityStart(name);
			}
			if(OnActivityStateChange != null) {
				OnActivityStateChange(name);
			}
		}

		/// <summary>
		/// Method called to cancel a named activity. This will remove
		/// the activity from the progress queue. This could also be
		/// for tiers, crafting, extracting, healing, etc.
		/// </summary>
		/// <param name="name">Name of the activity being cancelled.</param>
		protected virtual void ResponseOnInstanceActivityCancelled(String name) {
			mStateManager.RemoveActivity(name, false);
			if (OnActivityStateChange != null) {
				OnActivityStateChange(name);
			}
		}

		/// <summary>
		/// Response method from activity being accelerated.
		/// </summary>
		/// <param name="name">Name of the activity being accelerated.</param>
		private void ResponseOnInstanceActivityAccelerated(String name) {
			mStateManager.AccelerateActivity(name);
			if (OnActivityStateChange != null) {
				OnActivityStateChange(name);
			}
		}

		/// <summary>
		/// Response for help to active process. Sends number of helpers and total time to updated progress engine.
		/// </summary>
		/// <param name="name">Name of the activity (craft, auto, build, refine, heal, transport).</param>
		/// <param name="helped">Number of helpers.</param>
		/// <param name="time">Time reduced.</param>
		private void ResponseOnInstanceActivityHelp(String name, int helped, int time) {
			mStateManager.HelpActivity(name, helped, time);
		}

		/// <summary>
		/// Response method called when this instance refunds its cost.
		/// </summary>
		/// <param name="duration">Duration.</param>
		/// <param name="completed">Completed.</param>
		private void ResponseOnInstanceRefund(float duration, float completed) {
			CreateRefundProcess(duration, completed);
		}

		#endregion

		#region Component Boundaries (begin, end)
		/// <summary>
		/// Gets the slot types (weapon, armor, shield, utility, hangar) this module has at least one slot of.
		/// </summary>
		public List<TBarHelper.SLOT_TYPE> GetSlotTypes() {
			 // The order of the result is always weapon, armor, shield, utility, hangar. Types
			 // with zero slots are left out.
			 List<TBarHelper.SLOT_TYPE> tally = new List<TBarHelper.SLOT_TYPE>();
			int num_weapon_slots = GetNumSlotType("turretslots");
			int num_armor_slots = GetNumSlotType("armorslots");
			int num_shield_slots =	GetNumSlotType("shieldslots");
			int num_utility_slots = GetNumSlotType("specialslots");
			int num_hangar_slots =	GetNumSlotType("hangarslots");

			if (num_weapon_slots > 0) {
				tally.Add(TBarHelper.SLOT_TYPE.DC);
			}
			if (num_armor_slots > 0 ) {
				tally.Add(TBarHelper.SLOT_TYPE.AM);
			}
			if (num_shield_slots >  0) {
				tally.Add (TBarHelper.SLOT_TYPE.HI);
			}
			if (num_utility_slots > 0) {
				tally.Add(TBarHelper.SLOT_TYPE.SP);
			}
			if (num_hangar_slots > 0) {
				tally.Add(TBarHelper.SLOT_TYPE.HA);
			}
			return tally;
		}

		private int GetNumSlotType(string type) {
			int count;
			// Looks up "type.<slotname>" and returns 0 when the key is absent.
			if (CurrentContext.TryGetValue((StringUtil.EmptyStringBuilder).Append("type.").Append(type).ToString(), out count)) {
				return count;
			}
			return 0;
		}
		#region Execution and Caching
		private bool mComponentDictionaryDirty = true;
		private Dictionary<string, int> mCachedComponentDictionary;
		/// <summary>
		/// Returns a cached dictionary that maps component type name to equipped count. Callers
		/// share this same instance, and it is cleared when it is rebuilt.
		/// </summary>
		public Dictionary<string, int> CreateEquipmentTally() {
			if (!mComponentDictionaryDirty && mCachedComponentDictionary != null) {
				return mCachedComponentDictionary;
			}
			if (mCachedComponentDictionary == null) {
				mCachedComponentDictionary = new Dictionary<string, int>();
			}
			else {
				mCachedComponentDictionary.Clear();
			}
			
			var componentCount = mEquipedComponents.Count;
			for(var i = 0; i < componentCount; ++i){
				var component = mEquipedComponents[i];
				//store component by actual type name, not category
				Context typeContext = component.Component.CurrentContext.Get("type");
				string typeName;
				if(typeContext == null || !typeContext.TryGetValue("type", out typeName)) {
					continue;
				}
				
				// Empty hull placeholders and blank type names do not count as equipped.
				if(string.IsNullOrEmpty(typeName) || typeName == "EmptyHullComponent") {
					//no component equipped
					continue;
				}
				if (!mCachedComponentDictionary.ContainsKey(typeName)) {
					mCachedComponentDictionary.Add(typeName, 0);
				}
				mCachedComponentDictionary[typeName]++;
			}
			mComponentDictionaryDirty = false;
			return mCachedComponentDictionary;
		}
		#endregion

		/// <summary>
		/// Gets the a dictionary of equiped components keyed with the slot id
		/// </summary>
		/// <returns>The module equipment.</returns>
		public Dictionary<string, IComponentController> GetModuleEquipment() {
			Dictionary<string, IComponentController> components = new Dictionary<string, IComponentController>();
			for(int i = 0, count = mEquipedComponents.Count; i < count; ++i) {
				EquipedComponent component = mEquipedComponents[i];
				// Dictionary.Add throws if two entries share a slot id. EquipComponent keeps at
				// most one entry per slot.
				components.Add(component.SlotId, component.Component);
			}
			return components;
		}

		protected virtual void OnComponentEquipped(IComponentController component) {

		}

		protected virtual void OnComponentUnEquipped(IComponentController component) {

		}

		private void UnequipAllComponenta() {
			for(int i = 0, count = mEquipedComponents.Count; i < count; ++i) {
				EquipedComponent component = mEquipedComponents[i];
				component.Component.OnUnequippedFrom(this, component.SlotId);
			}
		}

		/// <summary>
		/// Equip a component to this module in the given slotId
		/// </summary>
		/// <param name="slotId">The id of the slot that the component should be equipped in</param>
		/// <param name="component">The component to equip</param>
		public void EquipComponent(string slotId, IComponentController component) {
			// At most one entry per slot: an existing entry for the slot is replaced in place, so
			// its list position is kept.
			var newEquipedComponent = new EquipedComponent(slotId, component);
			var equipedComponentCount = mEquipedComponents.Count;
			var oldComponentIndex = -1;

			//find out if a component is already equipped in this slot
			for(var i = 0; i < equipedComponentCount; i++) {
				if(mEquipedComponents[i].SlotId == slotId) {
					oldComponentIndex = i;
					break;
				}
			}

			// The new component is notified before the old one is unequipped. OnEquipmentChange
			// listeners see both the old and new entries before the old one is released.
			newEquipedComponent.Component.OnEquippedTo(this, slotId);

			//if there was already a component in the target slot, replace it
			if(oldComponentIndex != -1) {
				var oldEquipedComponent = mEquipedComponents[oldComponentIndex];

				//Calls out component had been replaced
				if(OnEquipmentChange != null) {
					OnEquipmentChange(oldEquipedComponent, newEquipedComponent);
				}

				OnComponentUnEquipped(oldEquipedComponent.Component);
				oldEquipedComponent.Component.OnUnequippedFrom(this, slotId);
				mEquipedComponents[oldComponentIndex] = newEquipedComponent;
			}
			else {
				//otherwise just add it to the current component list
				mEquipedComponents.Add(newEquipedComponent);
			}

			mComponentDictionaryDirty = true;

			//Update Inventory Id
			mSlotContext[slotId] = ">/" + component.FullContextStr;

			// Range is recomputed from scratch after every equip, because boosters affect all
			// weapons.
			UpdateWeaponBoosters();
			OnComponentEquipped(newEquipedComponent.Component);

			if (OnEquip != null) {
				OnEquip(newEquipedComponent);
			}
		}

		private void UpdateWeaponBoosters() {
			// Resetting to 0 lets CalculateRange keep only the largest range reported by the
			// weapon components that follow.
			CurrentContext["rangeMax"] = 0f;
			mCurrentRange = 0f;
			foreach(var component in mEquipedComponents){
				if(component.Component is IWeaponComponentController){
					(component.Component as IWeaponComponentController).UpdateWeaponBoosters(this);
				}
			}
		}


		/// <summary>
		/// Used to calculate the weapon range boosts for the particular module being analysed
		/// </summary>
		/// <param name="boostCategory">Boost category.</param>
		/// <param name="rangeMin">Range minimum.</param>
		/// <param name="rangeMax">Range max.</param>
		public void CalculateRange(string boostCategory, ref float rangeMin, ref float rangeMax) {
			var rangeMinAdd = 0f;
			var rangeMaxAdd = 0f;
			var rangeMinMulti = 1f;
			var rangeMaxMulti = 1f;
			foreach(var component in mEquipedComponents){
				Context typeContext = component.Component.CurrentContext.Exists("type") as Context;
				if(typeContext == null) {
					continue;
				}
				string category;
				if(!typeContext.TryGetValue("category", out category)){
                    continue;
                }
                if(category != "weaponbooster") {
                    continue;
                }
                string targetCategory;
                if(typeContext.TryGetValue("boostCategory", out targetCategory) && targetCategory == boostCategory) {
                    // A key that is missing leaves temp at 0, which adds nothing and multiplies by
                    // 1.
                    float temp; //temp is to safely read from the dictionary
                    typeContext.TryGetValue("weaponBoost_rangeMin", out temp);
                    rangeMinAdd += temp;
                    typeContext.TryGetValue("weaponBoost_rangeMax", out temp);
                    rangeMaxAdd += temp;
                    typeContext.TryGetValue("weaponBoost_rangeMinPercent", out temp);
                    rangeMinMulti *= 1f - temp; // worst to do this way but a: this really shouldn't happen a lot (there will generally be like 1-3 boosters on a fleet) and b: this allows the percents to behave correctly and add up to 20% if all bonuses ended up on a ship with 20% on weapon range
					typeContext.TryGetValue("weaponBoost_rangeMaxPercent", out temp);
                    rangeMaxMulti *= 1f - temp;
                }
			}
			rangeMin = rangeMin * (2 - rangeMinMulti) + rangeMinAdd;
			rangeMax = rangeMax * (2 - rangeMaxMulti) + rangeMaxAdd;
			// Only the largest rangeMax seen since the last reset is stored in the context.
			if (rangeMax > mCurrentRange) {
				CurrentContext["rangeMax"] = rangeMax;
				mCurrentRange = rangeMax;
			}
		}

		/// <summary>
		/// Gets the equiped component in the given slot
		/// </summary>
		/// <returns>The component.</returns>
		/// <param name="slotId">Slot identifier id.</param>
		public IComponentController GetComponentInSlot(string slotId) {
			for (int i = mEquipedComponents.Count, j = 0; j < i; ++j) {
				if(mEquipedComponents[j].SlotId == slotId) {
					return mEquipedComponents[j].Component;
				}
			}
			return null;
		}

		#endregion

		#region Equipment Interface
		/// <summary>
		/// Method for Equipment to notify this OnEquippedTo module
		/// </summary>
		public void OnEquippedTo(IComponentController obj, string slotId) {

			CurrentContext["module"] = ">/" + obj.FullContextStr;
			// Throws if slotId has fewer than two characters. The first two characters select the
			// slot type object.
			string slotIdFirstTwoChars = slotId.Substring(0, 2);

			CurrentContext["slotId"] = slotIdFirstTwoChars;
			CurrentContext["fullSlotId"] = slotId;

			// An existing slotType is kept. Only a missing one is defaulted from the slot prefix.
			if(CurrentContext.Exists("slotType") == null) {
				CurrentContext["slotType"] = ">!/objects." + slotIdFirstTwoChars;
			}
		}

		/// <summary>
		/// Method for Equipment to notify this when unequipping from this module
		/// </summary>
		public void OnUnequippedFrom(IComponentController obj, string slotId) {

		}
		#endregion

		#region Refund Duration
		/// <summary>
		/// Creates and registers a the refund process.
		/// </summary>
		/// <param name="duration">Duration.</param>
		/// <param name="completed">Completed.</param>
		public void CreateRefundProcess(float duration, float completed) {
			// An existing timer is reset rather than replaced. A new timer is created only when
			// the refund is not already complete (completed below 1).
			if(mRefundProcess != null) {
				mRefundProcess.Reset(duration, completed, true);
			}
			else {
				if (completed < 1f) {
					Context refund = CurrentContext.Get("refundTimer");
					ProgressProcess process = new ProgressProcess();
					process.Init(Call.Make(OnRefundProcessExpired), duration, completed, refund);
					mRefundProcess = process;
					Singleton<Scheduler>.Inst.Register(mRefundProcess);
				}
			}
		}

		/// <summary>
		/// Callback when the refund process timer has expired.
		/// </summary>
		private void OnRefundProcessExpired() {
			// The reference is cleared before listeners run, so GetRefundRemainingTime reports 0
			// and a later refund creates a new process.
			mRefundProcess = null;
			if (OnRefundExpired != null) {
				OnRefundExpired(this);
			}
		}

		#endregion

		#region Refund Accessors
		/// <summary>
		/// Retreives the remaining time for a reund.
		/// </summary>
		/// <returns>The refund remaining time.</returns>
		public float GetRefundRemainingTime() {
			if(mRefundProcess != null) {
				return mRefundProcess.Remaining;
			}
			return 0f;
		}
		#endregion

		#region Progress
		/// <summary>
		/// Resets state it back to idle and sets the overall progress to 0 and no longer displays any progress bars.
		/// </summary>
		public void ResetStateManager() {
			// The old manager is disposed before the replacement is created. The new manager
			// starts in idle, like Init.
			Disposable.SafeDispose(ref mStateManager);
			mStateManager = new ModuleStateManager(this);
			mStateManager.AddActivityState(new IdleState(mStateManager), 0f, 0f, false);
		}

		/// <summary>
		/// Reevaluates available and highest prioritized module states for the StateManager.
		/// </summary>
		public void StateChanged() {
			TriggerContextMenuStateChange();
			string stateTag = GetCurrentStateTag();
			// The context tag and OnStateChanged update only when the tag differs from the last
			// value seen. The first call after Init still fires, because the previous tag starts
			// as null.
			if(mPreviousStateTag != stateTag) {
				CurrentContext[CONTEXT_STATE_TAG] = stateTag;
				mPreviousStateTag = stateTag;
				if(OnStateChanged != null) {
					OnStateChanged(stateTag);
				}
			}
		}

		public override void TriggerContextMenuStateChange() {
			TriggerQueuedModuleChange();
			base.TriggerContextMenuStateChange();
		}

		private string mQueueRecommendation = string.Empty;
		public string QueueRecommendation
		{
			get { return mQueueRecommendation; }
			set { mQueueRecommendation = value; }
		}

		public virtual void TriggerQueuedModuleChange() {
			// The recommendation is cleared before listeners run, so they can set a new one.
			mQueueRecommendation = string.Empty;
			if(OnQueuedModuleChange != null) {
				OnQueuedModuleChange.Invoke(this, GetCurrentStateTag());
			}
		}

		public void TriggerOnActivityRemoved(string tag, bool completed) {
			if (OnActivityRemoved != null) {
				OnActivityRemoved(tag, completed);
			}
		}

		public override string GetCurrentContextMenuState() {
			return mStateManager.CurrentState.GetCurrentContextMenuState();
		}
		#endregion

		#region Fields

		public bool RepairWasCanceled;

		private float mCurrentRange = 0f;
		#endregion
		public string GetCurrentStateTag() {
			// Returns an empty string rather than throwing after dispose or before a state exists.
			if (mStateManager == null || mStateManager.CurrentState == null) {
				return string.Empty;
			}
			return mStateManager.CurrentState.Tag;
		}

		public void DisableProgressCompleteAndReset(bool disabled = true) {
			mStateManager.DisableProgressCompleteAndReset(disabled);
		}
		
		public void OnStartConstruction(ProgressState state, string queue) {
			Controller.OnStartConstruction(this, state, queue);
		}
		
		public void OnStopConstruction(string queue) {
			Controller.OnStopConstruction(this, queue);
		}

		public virtual IEnumerable<BaseGridPositionableController> GetPreferredAdjacentPlacementTargets() {
			return null;
		}

		#region Actions
		/// <summary>
		/// Tells the server to open the window that allows you to edit the module
		/// </summary>
		public void EditModule() {
			Singleton<RootView>.Inst.BaseComms.Edit(Id);
		}

		/// <summary>
		/// Attempts to equip the specified equipment (by server uID or local id) to the specified slot and module
		/// </summary>
		/// <returns><c>true</c>, if request was predicted to change equipment (for promotion or equipping) <c>false</c> otherwise.</returns>
		/// <param name="moduleId">Module identifier.</param>
		/// <param name="slotId">Slot identifier.</param>
		/// <param name="equipmentId">Equipment identifier.</param>
		public bool EquipToModule(string moduleId, string slotId, string equipmentId) {
			if (CanEquipItem(equipmentId)  ) {
				Singleton<RootView>.Inst.BaseComms.Equip(moduleId, slotId, equipmentId);
				return true;
			}
			return false;
		}

		protected virtual bool CanEquipItem(string equipmentId) {
			// Emptying a slot is always allowed. Other items must exist under "objects." and be a
			// charge consumable, a consumable with a display count, or have free copies.
			var emptyEquipment = equipmentId == "EmptyModuleComponent";
			if (emptyEquipment) {
				return true;
			}
			Context equipmentContext = Context.Root.Get("objects."+equipmentId);
			if(equipmentContext == null) {
				return false;
			}
			int chargeConsumable = equipmentContext.GetValueOrElse("cb", 0);
			bool isConsumable = equipmentContext.GetValueOrElse("consumableContext.displayCount", 0) > 0;
			var isFull = equipmentContext.GetValueOrElse("cur", 0) >= equipmentContext.GetValueOrElse("max", 0);
			isFull = false;
			bool hasFree = equipmentContext.GetValueOrElse("numFree", 0) > 0;
			return chargeConsumable == 1 || (isConsumable && !isFull) || hasFree;
		}
		
		/// <summary>
		/// Tells the server to start an action that changes this GameObject from one type into another type
		/// </summary>
		/// <param name="instant">Whether to instantly refit the module or not</param>
		public void RefitModule(bool instant) {
			Singleton<RootView>.Inst.BaseComms.Accept(Id, instant);
		}
		#endregion

		#region Events
		public void ProgressFocus(bool focusSet) {
			if(OnProgressState != null) {
				OnProgressState(focusSet);
			}
		}

		public bool QueuedModuleStateChangeIsNull() {
			return OnQueuedModuleChange == null;
		}
		#endregion

		///<inheritDoc />
		bool IModuleController.IsPlacement  { get { return IsPlacement; } }
	}
}
