/*
 * Runs the module-management dialog. Init takes the root base controller, loads the chosen
 * module's slot-layout prefab into the TBar, and fills the TBar with categories of equippable
 * components. The prefab path comes from the module's "type.slotLayout" value, or else from its
 * type name and a level band. Components are grouped into categories by name and into tabs by
 * their slot restriction, while SetTabs narrows the visible tabs to the module's slot types.
 * Clicking an empty or an occupied slot switches the TBar to the matching tab, and for an occupied
 * slot also to its category and item.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.ManageModuleDialog.Components;
using Game.UIControllers.TBar.Components;
using Game.Utils;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.ManageModuleDialog
{
	public class ManageModuleController : DialogController
	{
		public BaseController Controller
		{
			get{return mController;}
		}
		
		public TBarController TBarController;

        #region Module Item Layouts

        public ModuleSlotGroupScrollerManager ModuleScroller;

        #endregion

        /// <summary>
        /// Holds the root base controller set by Init. Module lookups and the cleanup on destroy go
        /// through it, so they need Init to have run.
        /// </summary>
        private BaseController mController;
		/// <summary>
		/// Holds the component type names from the root view; each name, with its suffix trimmed,
		/// becomes a TBar category.
		/// </summary>
		private string[] mModuleEquipmentList;
		/// <summary>
		/// Holds the module id that SelectDefaultModule scrolls to.
		/// </summary>
		private string mTargetID;

		protected override void OnTaldevexDestroy()
		{
			// Undoes the subscriptions made at the end of CreateItems.
			ItemSlot.OnItemSlotClicked -= OnItemSlotClicked;
			TBarController.OnOccupiedSlotClicked -= OnOccupiedSlotClicked;

            // cancel and dispose the first pending edit module
            var editModuleControllers = Controller.FindAllObjectsOf<EditModuleController>().ToList();
            foreach (var emc in editModuleControllers)
            {
                emc.Cancel();
                emc.Dispose();
                break;
            }
            base.OnTaldevexDestroy();
		}
		
		public void Init(ObjectController moduleController)
		{
			Init(moduleController.Id);
		}
		
		public void Init(string moduleID)
		{
			mController = Singleton<RootView>.Inst.BaseControl;
			mTargetID = moduleID;
			
			// Without a TBar, neither the layout nor the items are loaded, and no click handlers
			// are hooked.
			if(TBarController != null)
			{
				TBarController.Init(this);
				
				//Show the module information
				ShowIndividualModule(mTargetID);
				CreateItems();
			}
		}
		
		private void ShowAllModules()
		{
			// Each prefab load gets its own child call of this callback, which OnModuleLoaded
			// disposes. ContinueInit is the delegate handed to Create. A module with no prefab
			// path adds no child call.
			using(MultiStageCallback count = MultiStageCallback.Create("ShowAllModules",
			                                                           new Delegate(ContinueInit)))
            {
				foreach(ModuleController module in Controller.FindAllObjectsOf<ModuleController>())
				{
					string prefabStr = GetModulePrefab(module);
					if(!string.IsNullOrEmpty(prefabStr))
					{
						Singleton<DataManager>.Inst.Load(prefabStr,
						                                 Call<object>.Make<ModuleController, MultiStageCallback>(OnModuleLoaded, module, count.CreateChildCall(prefabStr)));
					}
				}
			}
		}
		
		private void ShowIndividualModule(string moduleID)
		{		
			ModuleController module = Controller.FindObj<ModuleController>(moduleID);
			if(module != null)
			{
				string prefabStr = GetModulePrefab(module);
				if(!string.IsNullOrEmpty(prefabStr))
				{
					// The load is asynchronous, and the layout appears in OnSingleModuleLoaded. A
					// module the base controller doesn't know, or one with no prefab path, shows
					// nothing.
					Singleton<DataManager>.Inst.Load(prefabStr,
					                                 Call<object>.Make<ModuleController>(OnSingleModuleLoaded, module));
				}
			}
		}
		
		private void OnSingleModuleLoaded(object obj, ModuleController module)
		{
			GameObject newPrefab = obj as GameObject;
			DebugUtils.Assert(obj != null, "OnSingleModuleLoaded: obj is null");
			
			// The layout becomes a slot group, the default group is selected, and the tabs are
			// narrowed to this module's slot types.
			TBarController.AddSlotGroup(module, newPrefab, true);
			TBarController.SelectDefaultSlotGroup();
			SetTabs(module);
		}
		
		private IEnumerator SelectDefaultModule()
		{
			yield return null; //wait a frame so the grouplist can auto initialize
			
			// Falls back to the default group when no target id is set or no group belongs to that
			// id.
			if(!string.IsNullOrEmpty(mTargetID))
			{
				SlotGroup targetSlotGroup = TBarController.GetSlotGroupByControllerId(mTargetID);
				if(targetSlotGroup != null)
				{
					TBarController.ScrollToSlotGroup(targetSlotGroup.transform);
				}
				else
				{
					TBarController.SelectDefaultSlotGroup();
				}
			}
			else
			{
				TBarController.SelectDefaultSlotGroup();
			}
		}
		
		private string GetModulePrefab(ModuleController selectedModule)
		{
			string layout;
			// A non-empty "type.slotLayout" names the prefab directly; for example, "Foo" gives
			// "GameAssets/UI/Prefabs/Shared/ModuleLayouts/Foo.prefab".
			if(selectedModule.CurrentContext.TryGetValue("type.slotLayout", out layout) && !string.IsNullOrEmpty(layout))
			{
				return StringUtil.EmptyStringBuilder.Append("GameAssets/UI/Prefabs/Shared/ModuleLayouts/").Append(layout).Append(".prefab").ToString();
			}
			else
			{
				string modType;
				int modLevel;
				// Both the type and the level are needed; otherwise the empty string tells callers
				// to skip loading.
				if(selectedModule.CurrentContext.TryGetValue("type.type", out modType) && selectedModule.CurrentContext.TryGetValue("type.level", out modLevel))
				{
					// The level bands work like this. An Outpost uses "0" plus its level, so level
					// 3 gives "03". A Minefield always uses "10". Any other module uses "01" below
					// level 4, "04" for levels 4 to 6, "07" for levels 7 to 9, and "10" from level
					// 10 up.
					string newLevel = "10";
					if(selectedModule.GetContextMenuTag() == "Outpost") {
						newLevel = "0" + modLevel;
					}
					else if(selectedModule.GetContextMenuTag() == "Minefield") {
						newLevel = "10";
					}
					else if(modLevel < 4)
					{
						newLevel = "01";
					}
					else if(modLevel >= 4 && modLevel < 7)
					{
						newLevel = "04";
					}
					else if(modLevel >= 7 && modLevel < 10)
					{
						newLevel = "07";
					}
					else
					{
						newLevel = "10";
					}
					
					// The last two characters of the type are replaced by the band. For example,
					// type "Base07" at level 5 becomes "Base04.prefab".
					modType = modType.Substring(0, modType.Length-2);
					StringBuilder strBuilder = StringUtil.EmptyStringBuilder;
					strBuilder.Length = 0;
					
					return strBuilder.Append("GameAssets/UI/Prefabs/Shared/ModuleLayouts/").Append(modType).Append(newLevel).Append(".prefab").ToString();
				}
			}
			return string.Empty;
		}
		
		/// <summary>
		/// Runs through a coroutine so that SelectDefaultModule can wait a frame.
		/// </summary>
		private void ContinueInit()
		{
			StartCoroutine(SelectDefaultModule());
		}
		
		private void OnModuleLoaded(object obj, ModuleController module, MultiStageCallback callback)
		{
			// The using block disposes the child call after the group is added, and also when
			// AddSlotGroup throws.
			using(callback)
			{
				GameObject prefab = obj as GameObject;
				DebugUtils.Assert(obj != null, "OnModuleLoaded: obj is null");
				
				TBarController.AddSlotGroup(module, prefab, true);
			}
		}
	
		private void CreateItems()
		{
			mModuleEquipmentList = Singleton<RootView>.Inst.ModuleComponentTypeList();
			for(int i = 0; i < mModuleEquipmentList.Length; ++i)
			{
				Context moduleContext = Context.Root.Get("objects."+mModuleEquipmentList[i]);
				string moduleType;
				// A component made from a blueprint is listed only when the root holds at least
				// one "objects.BLU_<type>.cur". Components not made from blueprints are listed
				// regardless.
				if(moduleContext.TryGetValue("type", out moduleType) 
				   && !string.IsNullOrEmpty(moduleType) 
				   && BlueprintHelper.IsBlueprintOrCreatedByBlueprint(moduleContext))
				{
					int ownedBlueprints;
					Context.Root.TryGetValue("objects.BLU_" + moduleType + ".cur", out ownedBlueprints);
					if(ownedBlueprints < 1)
					{
						continue;
					}
				}
				
				// The category name drops the last three characters, e.g. "Laser001" becomes
				// "Laser", so entries that share that prefix share one category.
				string name = mModuleEquipmentList[i].Substring(0,mModuleEquipmentList[i].Length-3);
				int compLevel;
				moduleContext.TryGetValue("level", out compLevel);
				
				if(TBarController.HasCategory(name))
				{
					// add the item to a previous category
					TBarController.AddItemContextToCategory(name, "objects."+mModuleEquipmentList[i], compLevel);
				}
				else
				{
					// The first entry of a category fixes its tab group; later entries only add
					// items to it.
					GenericCategory newCategory = new GenericCategory();
					newCategory.Init(name);
					TBarHelper.CATEGORY_FILTERS type = determineTabGroup(moduleContext);
					newCategory.TabGroup = type;
					TBarController.AddCategory(name, newCategory);
					TBarController.AddItemContextToCategory(name, "objects."+mModuleEquipmentList[i], compLevel);
					if(!TBarController.TabExists(type))
					{
						TBarController.AddTab(type);
					}
				}
			}
			// After the loop, the category paths are refreshed, the Weapons tab is opened, and the
			// slot-click handlers are hooked.
			TBarController.updateAllCategoryContextPaths();
			TBarController.SelectTab(TBarHelper.CATEGORY_FILTERS.Weapons, true, false);
			ItemSlot.OnItemSlotClicked += OnItemSlotClicked;
			TBarController.OnOccupiedSlotClicked += OnOccupiedSlotClicked;
		}	
		
		private TBarHelper.CATEGORY_FILTERS determineTabGroup(Context c)
		{
			string slotRestriction;
			c.TryGetValue("equipSlotRestriction", out slotRestriction);
			// The checks run in order, so a restriction containing both "AM" and "SP" goes to
			// Armor. Any other non-empty restriction maps to Weapons, and an empty or missing one
			// maps to None.
			if(slotRestriction != string.Empty && slotRestriction != null)
			{
				if(slotRestriction.Contains("AM"))
				{
					return TBarHelper.CATEGORY_FILTERS.Armor;
				}
				else if(slotRestriction.Contains("SP"))
				{
					return TBarHelper.CATEGORY_FILTERS.Special;
				}
				else if(slotRestriction.Contains("HI"))
				{
					return TBarHelper.CATEGORY_FILTERS.Shields;
				}
				else if(slotRestriction.Contains("HA"))
				{
					return TBarHelper.CATEGORY_FILTERS.Hanger;
				}
                else if (slotRestriction.Contains("EX"))
                {
                    return TBarHelper.CATEGORY_FILTERS.Resistance;
                }
				else
				{
					return TBarHelper.CATEGORY_FILTERS.Weapons;
				}		
			}
			return TBarHelper.CATEGORY_FILTERS.None;
		}
		
		private void OnItemSlotClicked(ItemSlot it)
		{
			// A click on an empty slot only switches the tab; a click on an occupied slot also
			// selects that item's category and the item itself.
			TBarController.SelectTab(TabGroupFromSlotType(it.mType), true, false);
		}
		
		private void OnOccupiedSlotClicked(Item item, ItemSlot slot)
		{
			TBarController.SelectTab(TabGroupFromSlotType(slot.mType), false, false);
			TBarController.SelectCategory(item.CurrentCategory, false);
			TBarController.SelectItem(item, slot);
		}
		
		public void SetTabs(ModuleController moduleController)
		{
			// FilterTabs gets one filter per slot type, duplicates included. The scroller manager
			// also calls this once an edit controller's type is ready.
			var type = moduleController.GetSlotTypes();
			var filters = new TBarHelper.CATEGORY_FILTERS[type.Count];
			for (int i = 0; i < type.Count; i++)
			{
				filters[i] = TabGroupFromSlotType(type[i]);
			}
			TBarController.FilterTabs(filters, false);
		}
		
		private TBarHelper.CATEGORY_FILTERS TabGroupFromSlotType(TBarHelper.SLOT_TYPE type)
		{
			// Only AM, HI and SP map to their own tabs; every other slot type maps to Weapons.
			switch(type)
			{
			case TBarHelper.SLOT_TYPE.AM:
				return TBarHelper.CATEGORY_FILTERS.Armor;
			case TBarHelper.SLOT_TYPE.HI:
				return TBarHelper.CATEGORY_FILTERS.Shields;
			case TBarHelper.SLOT_TYPE.SP:
				return TBarHelper.CATEGORY_FILTERS.Special;
			}
			return TBarHelper.CATEGORY_FILTERS.Weapons;
		}
		
		public void ClickCloseButton()
		{
			Close();
		}
	}
}
