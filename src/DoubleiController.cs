/*
 * Drives an equipment-fitting screen that lists equipable items by category and tab, shows a slot
 * group prefab for the chosen ship or module, and routes clicks and drags between the item list,
 * category scroller, slots and details panel. Awake subscribes to static Category, Item, ItemSlot
 * and ScrollToPosition events, and OnTaldevexDestroy removes them; Init creates the category
 * dictionary and hooks the slot group manager's events. LoadSlotGroup loads a prefab through
 * DataManager and OnSlotGroupLoaded passes it to SetSlotGroup; HandleOnSlotGroupSet, hooked in
 * Init, then adds the group's starting items. CreateItems sorts and filters equipment ids into
 * categories only once, guarded by mItemsLoaded. The handlers share the selected item, the
 * selected slot and the mSelectDefault flag.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers.TBar.Components;

using Lib.Core.Components;
using Game.UIControllers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.Tab;
using Game.Utils;
using Game.Entity;
using Game.Controllers.Base;
using Game.UIControllers.Common.TBar;

public class DoubleiController : TaldevexBehaviour {
	/// <summary>
	/// When assigned, this prefab replaces mItemPrefab for category item lists; mItemPrefab is
	/// still used by the slot group manager and for instant equipping.
	/// </summary>
	[SerializeField] private GameObject m_RootItemPrefab;
	[SerializeField] private GameObject mItemPrefab;
	[SerializeField] private GameObject mCategoryPrefab;
	[SerializeField] private CategoryScrollerManager mCategoryScroller;
	[SerializeField] private ItemScrollerManager mItemScroller;
	/// <summary>
	/// The slot group prefab is instantiated under this object, and its UIWidget depth, if it has
	/// one, offsets the instance's widget depths.
	/// </summary>
	[SerializeField] private GameObject mSlotGroupContainer;
	[SerializeField] private GameObject mCentrePoint;
	
	[SerializeField] private DetailsPanel mDetailsPanelContext;
	[SerializeField] private TabGroupManager mDetailsPanelTabManager;
	[SerializeField] private ModifiableStatsList mStatsList;
	[SerializeField] private ContextPathComponent mStatsListPath;
	
	[SerializeField] private GameObject mTabPrefab;
	[SerializeField] private TabManager mTabManager;
	[SerializeField] private SimpleSlotGroupManager mSlotGroupManager;
	[SerializeField] private UILabel mTabCategoryLabel;
	[SerializeField] private UISprite mTabCategoryIcon;
	
	[SerializeField] private TabControllerComponent mStatsTab;
	
	/// <summary>
	/// Keyed by the equipment category that AddItemToCategoryList derives from the item id; Init
	/// creates it, and AddCategory and the AddItemContextToCategory overloads read it without a
	/// null check.
	/// </summary>
	private Dictionary<string, GenericCategory> mCategories;
	/// <summary>
	/// Item highlighted in the scroller; HighlightNextValidSlot uses its mAcceptableDropSlots to
	/// choose a slot.
	/// </summary>
	private Item mCurrentSelectedItem;
	private ItemSlot mCurrentSelectedItemSlot;
	
	private GameObject mSlotGroupObject;
	/// <summary>
	/// Cleared while an occupied slot's item is being selected so category lists spawned then skip
	/// their default selection; SelectItem sets it back to true.
	/// </summary>
	private bool mSelectDefault = true;
	/// <summary>
	/// Set only at the end of CreateItems; from then on Init and CreateItems return early and
	/// AddItemsFromGroup also reselects the default tab.
	/// </summary>
	private bool mItemsLoaded;
	/// <summary>
	/// Kept so the overweight sound handler can be detached when another controller is loaded or
	/// this object is destroyed.
	/// </summary>
	private BaseShipController mShipController;
	private EditModuleController mEditModuleController;
	
	#region properties
	/// <summary>
	/// The setter clears Selected on the old slot and sets it on the new one, so this controller
	/// keeps at most one slot marked; assigning null only deselects, and reassigning the same slot
	/// leaves it selected.
	/// </summary>
	public ItemSlot CurrentSelectedItemSlot {
		get { return mCurrentSelectedItemSlot; }
		set {
			if (mCurrentSelectedItemSlot != null) {
				mCurrentSelectedItemSlot.Selected = false;
			}
			mCurrentSelectedItemSlot = value;
			if (mCurrentSelectedItemSlot != null) {
				mCurrentSelectedItemSlot.Selected = true;
			}
		}
	}
	#endregion
	
	#region start/cleanup
	/// <summary>
	/// Static events keep a reference to this instance until OnTaldevexDestroy removes each
	/// handler; the drag tween event and the scroller's OnCategorySelected both route to
	/// CategoryDragFinished.
	/// </summary>
	protected virtual void Awake() {
		Category.OnCategoryClickedContextStrings += OnCategoryButtonClickedStrings;
		Category.OnCategoryClicked += OnCategoryButtonClicked;
		ScrollToPosition.onDragTweenFinished += CategoryDragFinished;
		Item.OnItemClicked += OnItemClicked;
		Item.OnItemDoubleClicked += HandleOnItemDoubleClicked;
		Item.OnInstantEquipItem += HandleOnInstantEquipItem;
		Item.OnItemStartDrag += OnItemStartDrag;
		ItemSlot.OnItemSlotClicked += OnItemSlotClicked;
		mCategoryScroller.OnCategorySelected += CategoryDragFinished;
	}

	protected virtual void Start() {
	}

	protected override void OnTaldevexDestroy() {
		base.OnTaldevexDestroy();
		
		Category.OnCategoryClickedContextStrings -= OnCategoryButtonClickedStrings;
		Category.OnCategoryClicked -= OnCategoryButtonClicked;
		ScrollToPosition.onDragTweenFinished -= CategoryDragFinished;
		Item.OnItemClicked -= OnItemClicked;
		Item.OnItemDoubleClicked -= HandleOnItemDoubleClicked;
		Item.OnInstantEquipItem -= HandleOnInstantEquipItem;
		Item.OnItemStartDrag -= OnItemStartDrag;
		ItemSlot.OnItemSlotClicked -= OnItemSlotClicked;
		
		mSlotGroupManager.OnSlotGroupSet -= HandleOnSlotGroupSet;
		mSlotGroupManager.OnLayoutViewChanged -= HandleOnSlotLayoutChanged;
		mCategoryScroller.OnCategorySelected -= CategoryDragFinished;
		
		if (mShipController != null) {
			mShipController.OnOverweight -= PlayShipOverweightSound;
		}
		if (mEditModuleController != null) {
			mEditModuleController.OnOverweight -= PlayModuleOverweightSound;
		}
	}
	
	/// <summary>
	/// Removing before adding means a second Init call before items load does not attach the slot
	/// group handlers twice.
	/// </summary>
	public void Init() {
		if (mItemsLoaded) {
			return;
		}
		
		if (mCategories == null) {
			mCategories = new Dictionary<string, GenericCategory>();
		}
		
		mSlotGroupManager.OnSlotGroupSet -= HandleOnSlotGroupSet;
		mSlotGroupManager.OnLayoutViewChanged -= HandleOnSlotLayoutChanged;
		mSlotGroupManager.OnSlotGroupSet += HandleOnSlotGroupSet;
		mSlotGroupManager.OnLayoutViewChanged += HandleOnSlotLayoutChanged;
	}
	#endregion
	
	#region slot groups
	public void LoadSlotGroup(string path, BaseObjectController controller) {
		if (controller != null) {
			// The equip category comes from the controller's context and is empty when the key is
			// missing.
			mCategoryScroller.EquipCategory = controller.CurrentContext.GetValueOrElse("type.equipCategory", string.Empty);
			mCategoryScroller.InstanceController = controller;
			
			// Both handlers are detached before attaching the new one so switching controllers
			// does not play the overweight sound twice.
			if (mShipController != null) {
				mShipController.OnOverweight -= PlayShipOverweightSound;
			}
			if (mEditModuleController != null) {
				mEditModuleController.OnOverweight -= PlayModuleOverweightSound;
			}
			
			// Only ship and edit-module controllers get an overweight sound; any other controller
			// type leaves both handlers detached.
			if (controller is BaseShipController) {
				mShipController = controller as BaseShipController;
				if (mShipController != null) {
					mShipController.OnOverweight += PlayShipOverweightSound;
				}
			} else if (controller is EditModuleController) {
				mEditModuleController = controller as EditModuleController;
				if (mEditModuleController != null) {
					mEditModuleController.OnOverweight += PlayModuleOverweightSound;
				}
			}
		}
		
		// The callback receives the loaded object along with the same controller, which may be
		// null.
		Singleton<DataManager>.Inst.Load (path, new Delegate<object, BaseObjectController>(OnSlotGroupLoaded), controller);
		
		if (mStatsTab != null) {
			mStatsTab.SetTab(0);
		}
	}
	
	private void OnSlotGroupLoaded(object obj, BaseObjectController controller) {
		// go is null if the loaded object is not a GameObject.
		GameObject go = obj as GameObject;
		DebugUtils.Assert(obj != null, "OnSlotGroupLoaded: obj is null");
		
		SetSlotGroup(controller, go, false);
	}
	
	public void SetSlotGroup(BaseObjectController slotGroupController, GameObject prefab, bool preloadSlotData) {
		// Any previous slot group instance is destroyed so only one exists under the container.
		if (mSlotGroupObject != null) {
			NGUITools.Destroy(mSlotGroupObject);
		}
		
		// AddChild parents the instance under the container; AdjustDepth adds the container's
		// depth to the instance's widget depths so it draws relative to the container.
		mSlotGroupObject = NGUITools.AddChild(mSlotGroupContainer, prefab);
		UIWidget widget = mSlotGroupContainer.GetComponent<UIWidget>();
		if (widget != null) {
			NGUITools.AdjustDepth(mSlotGroupObject, widget.depth);
		}
		
		mSlotGroupManager.SetSlotGroup(mSlotGroupObject.GetComponent<DynamicSlotGroup>(), slotGroupController, mItemScroller, mItemPrefab);
		if (mStatsList != null) {
			mStatsList.SetController(slotGroupController);
		}
		
		// A null controller leaves the stats path pointing at the previous controller.
		if (slotGroupController != null) {
			mStatsListPath.Path = slotGroupController.FullContextStr;
		}
	}
	
	/// <summary>
	/// Keeps the current slot group instance and swaps only its controller; unlike SetSlotGroup
	/// this reads FullContextStr unconditionally, so the controller must not be null.
	/// </summary>
	public void UpdateSlotGroupController(BaseObjectController slotGroupController) {
		mSlotGroupManager.SetSlotGroup(mSlotGroupManager.SlotGroup, slotGroupController, mItemScroller, mItemPrefab);
		if (mStatsList != null) {
			mStatsList.SetController(slotGroupController);
		}
		
		mStatsListPath.Path = slotGroupController.FullContextStr;
	}
	
	/// <summary>
	/// Order matters: the slot selection is cleared first so HighlightNextValidSlot can choose a
	/// slot only for a selected item, then the current tab is reselected without a default category
	/// and forced, and the details panel returns to the ship view.
	/// </summary>
	private void HandleOnSlotGroupSet() {
		CurrentSelectedItemSlot = null;
		AddItemsFromGroup();
		HighlightNextValidSlot(false);
		mTabManager.SelectTab(mTabManager.CurrentCategory, false, true);
		mDetailsPanelTabManager.SelectTabByString("ship");
	}
	
	private void HandleOnSlotLayoutChanged(bool hasActiveSlots) {
		CurrentSelectedItemSlot = null;
		// The first available slot, internal or not per the manager's state, becomes selected and
		// the tab jumps to that slot's group.
		CurrentSelectedItemSlot = mSlotGroupManager.SlotGroup.ReturnFirstAvailableSlot(mSlotGroupManager.IsInternalActive());
		SelectTab(TBarHelper.TabGroupFromSlotType(CurrentSelectedItemSlot.mType), true, true, true);
	}
	
	/// <summary>
	/// Starting items go through AddItemToCategoryList without the tech, ownership and blueprint
	/// checks that CreateItems applies.
	/// </summary>
	private void AddItemsFromGroup() {
		List<string> startingInternalItems = mSlotGroupManager.GetStartingItems();
		if (startingInternalItems != null) {
			for (int x = 0; x < startingInternalItems.Count; x++) {
				AddItemToCategoryList(startingInternalItems[x]);
			}
		}
		
		// An empty list skips the refresh, while a null list still refreshes; the default tab is
		// only chosen once CreateItems has run.
		if (startingInternalItems == null || startingInternalItems.Count > 0) {
			UpdateAllCategoryContextPaths();
			if (mItemsLoaded) {
				SelectDefaultTab();
			}
		}
	}
	#endregion
	
	#region item list generation
	/// <summary>
	/// After the first call only the default tab is selected again, so later calls with different
	/// equipment do not change the lists.
	/// </summary>
	public void CreateItems(string[] Equipment, string equipCategory) {
		if (mItemsLoaded) {
			SelectDefaultTab();
			return;
		}
		
		// Sorts by sortOrder and breaks ties by objectorder, with missing keys counting as 0; for
		// example, a and b both with sortOrder 2 and objectorder 5 and 3 puts b first.
		Array.Sort(Equipment, ((string a, string b) => {
			int orderA = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("objects.").Append(a).Append(".sortOrder").ToString(), 0);
			int orderB = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("objects.").Append(b).Append(".sortOrder").ToString(), 0);
			if (orderA == orderB) {
				orderA = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("objects.").Append(a).Append(".objectorder").ToString(), 0);
				orderB = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("objects.").Append(b).Append(".objectorder").ToString(), 0);
				return orderA.CompareTo(orderB);
			}
			return orderA.CompareTo(orderB);
		}));

		Context objectContext = Context.Root.Get("objects");
		// A missing tech level is -1, which excludes every item whose techVersion is 0 or more.
		int currentTech = Context.Root.GetValueOrElse("instances.base.GameFeatures.tech", -1);
		for (int x = 0; x < Equipment.Length; x++) {
			Context equipmentContext = objectContext.Get(Equipment[x]);
			Context resContext = objectContext.Get(StringUtil.EmptyStringBuilder.Append("RES_").Append(Equipment[x]).ToString());
			int techVersion = resContext.GetValueOrElse("techVersion", -1);
			// Items without a techVersion (-1) are never excluded here; techVersion 2 with current
			// tech 1 is skipped.
			if (techVersion >= 0 && currentTech < techVersion) {
				continue;
			}
			// Persistent components are listed only if the player owns them; other items without a
			// token whose type is a blueprint or made by one need a base controller and a
			// blueprint with at least one piece.
			if (PersistentComponentController.IsPersistentComponent(equipmentContext)) {
				if (!PersistentComponentController.PlayerHasComponent(equipmentContext)) {
					continue;
				}
			} else {
				bool hasToken = ConsumableController.HasToken(equipmentContext);
				
				string modelType;
				if (!hasToken && equipmentContext.TryGetValue("type", out modelType) && !String.IsNullOrEmpty(modelType)) {
					if (BlueprintHelper.IsBlueprintOrCreatedByBlueprint(modelType)) {
						if (Singleton<RootView>.Inst.BaseControl == null) {
							continue;
						}
						BlueprintController blueprint = Singleton<RootView>.Inst.BaseControl.GetBlueprint(
							StringUtil.EmptyStringBuilder.Append("BLU_").Append(modelType).ToString());
						if (blueprint == null || blueprint.NumberOfPieces < 1) {
							continue;
						}
					}
				}
			}
			
			AddItemToCategoryList(Equipment[x], equipmentContext);
		}
				
		// Icons and the default tab are refreshed once after the whole list, then the flag stops
		// later rebuilds.
		UpdateAllCategoryContextPaths();
		SelectDefaultTab();
		
		mItemsLoaded = true;
	}
	
	private void AddItemToCategoryList(string equipment, Context c = null) {
		// The category is the id minus its last three characters, for example Cannon002 gives
		// Cannon; an id shorter than three characters makes Substring throw.
		string equipCategory = equipment.Substring(0, equipment.Length - 3);
		
		if (c == null) {
			c = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("objects.").Append(equipment).ToString());
		}
		
		int level;
		c.TryGetValue("level", out level);
		
		// Items whose dependsOn contains Unobtainium are never listed.
		if (!c.GetValueOrElse("dependsOn", string.Empty).Contains("Unobtainium")) {
			if (HasCategory(equipCategory)) {
				AddItemContextToCategory(equipCategory, StringUtil.EmptyStringBuilder.Append("objects.").Append(equipment).ToString(), level);
			} else {
				// The first item of a new category decides its tab group, and a tab for that group
				// is added only if none exists, counting inactive tabs.
				GenericCategory categoryObj = new GenericCategory();
				categoryObj.Init(equipCategory);
				TBarHelper.CATEGORY_FILTERS newTab = TBarHelper.DetermineTabGroup(c);
				categoryObj.TabGroup = newTab;
				AddCategory(equipCategory, categoryObj);
				AddItemContextToCategory(equipCategory, StringUtil.EmptyStringBuilder.Append("objects.").Append(equipment).ToString(), level);
				
				if (!TabExists(newTab, true)) {
					AddTab(newTab);
				}
			}
		}
	}
	#endregion
	
	#region categories
	public bool HasCategory(string value) {
		if (mCategories != null) {
			return mCategories.ContainsKey(value);
		}
		return false;
	}
	
	/// <summary>
	/// Duplicate keys are ignored so the scroller never gets a second button for the same category.
	/// </summary>
	public void AddCategory(string s, GenericCategory c) {
		if (mCategories.ContainsKey(s)) {//just to make sure
			return;
		}
		mCategories.Add(s, c);
		mCategoryScroller.AddCategory(mCategoryPrefab, c);
	}
	
	/// <summary>
	/// Like the other overloads, this drops the item silently when the category has not been added.
	/// </summary>
	public void AddItemContextToCategory(string s, string context, int level) {
		if (!mCategories.ContainsKey(s)) {
			return;
		}
		
		mCategories[s].AddItemContextString(context, level);
	}
	
	public void AddItemContextToCategory(string s, BaseObjectController baseObject) {
		if (!mCategories.ContainsKey(s)) {
			return;
		}
		
		mCategories[s].AddItemContext(baseObject);
	}
	
	public void AddItemContextToCategory(string s, string context) {
		if (!mCategories.ContainsKey(s)) {
			return;
		}
		
		mCategories[s].AddItemContextString(context);
	}
	#endregion
	
	#region tabs/filters
	public bool TabExists(TBarHelper.CATEGORY_FILTERS tab) {
		if (mTabManager != null) {
			return mTabManager.TabExists(tab);
		}
		return false;
	}
	
	public bool TabExists(TBarHelper.CATEGORY_FILTERS tab, bool includeInactive) {
		if (mTabManager != null) {
			return mTabManager.TabExists(tab, includeInactive);
		}
		return false;
	}
	
	public void AddTab(TBarHelper.CATEGORY_FILTERS cat, int indexModifier = 0) {
		if (mTabManager != null && mTabPrefab != null) {
			mTabManager.AddTab(cat, mTabPrefab, indexModifier);
		}
	}
	#endregion
	
	public void UpdateAllCategoryContextPaths() {
		mCategoryScroller.UpdateCategoryIconContexts();
	}
	
	/// <summary>
	/// The popup shows only when the requested tab is Resistance, no such tab exists, and the call
	/// is not from a layout change.
	/// </summary>
	public void SelectTab(TBarHelper.CATEGORY_FILTERS cat, bool selectDefaultCategory = true, bool layoutChanged = false, bool forced = false) {
		if (mTabManager != null && mTabManager.HasTabs()) {
			mTabManager.SelectTab(cat, selectDefaultCategory, forced);
		}
		if (!mTabManager.TabExists(cat) && cat == TBarHelper.CATEGORY_FILTERS.Resistance && !layoutChanged) {
			Singleton<GameEventManager>.Inst.AddPopupDialog("srrp", 
			                                                "/dialog.messagebox.srrp", 
			                                                Call<GameObject>.Make (new Delegate<GameObject> (OnCloseNoResDialog)));
		}
	}
	
	private void OnCloseNoResDialog(GameObject obj) {
		
	}
	
	public void SelectDefaultTab() {
		if (mTabManager != null && mTabManager.HasTabs()) {
			mTabManager.SelectDefaultTab();
		}
	}
	
	/// <summary>
	/// After filtering, an empty filter array selects nothing; with selectDefault false the current
	/// tab is kept unless the filter removed it.
	/// </summary>
	public void FilterTabs(TBarHelper.CATEGORY_FILTERS[] filters, bool selectDefault = true) {
		if (mTabManager != null) {
			mTabManager.FilterTabs(filters);
			if (filters.Length == 0) {
				return;
			}
			
			if (selectDefault) {
				mTabManager.SelectDefaultTab();
			} else {
				if (!mTabManager.TabExists(mTabManager.CurrentCategory)) {
					mTabManager.SelectDefaultTab();
				}
			}
		}
	}

	/// <summary>
	/// With a slot selected, the selection moves to the next slot accepting the selected item only
	/// when the slot's tab group differs from the current tab or forceFindEmpty is set; with no
	/// slot, one is chosen if an item is selected; with no item nothing changes.
	/// </summary>
	private void HighlightNextValidSlot(bool forceFindEmpty) {
		if (mSlotGroupManager == null || mSlotGroupManager.SlotGroup == null) {
			return;
		}

		if (CurrentSelectedItemSlot != null) {
			if (mCurrentSelectedItem != null && (TBarHelper.TabGroupFromSlotType(CurrentSelectedItemSlot.Type) != mTabManager.CurrentCategory || forceFindEmpty)) {
				CurrentSelectedItemSlot = mSlotGroupManager.SlotGroup.GetNextAvailableSlot(mCurrentSelectedItem.mAcceptableDropSlots);
			}
		} else if (mCurrentSelectedItem != null) {
			CurrentSelectedItemSlot = mSlotGroupManager.SlotGroup.GetNextAvailableSlot(mCurrentSelectedItem.mAcceptableDropSlots);
		}
	}
		
	#region events
	private void OnItemSlotClicked(ItemSlot it) {
		CurrentSelectedItemSlot = it;
		// Switches to the slot's tab group with its default category.
		SelectTab(TBarHelper.TabGroupFromSlotType(it.mType));
	}
	
	private void OnItemStartDrag(Item item, Item owner) {
		mDetailsPanelTabManager.SelectTabByString("ship");
	}
	
	/// <summary>
	/// A list item (no slot) fills the details panel, becomes the highlighted item and is scrolled
	/// to if it sits above the scroller's centre; a slotted item goes through the occupied-slot
	/// path; the select sound plays in every case.
	/// </summary>
	public void OnItemClicked(Item item, ItemSlot slot) {
		mDetailsPanelTabManager.SelectTabByString("item");
		
		if (mDetailsPanelContext != null && slot == null) {//if clicked item is not part of a slot
			if (item.Controller != null) {
				mDetailsPanelContext.SetContext(item.Controller);
				mDetailsPanelContext.CurrentItem = item;
			} else {
				mDetailsPanelContext.SetContext(item.mContextPath.Path);
				mDetailsPanelContext.CurrentItem = item;
			}
			OnNewItemSelected(item);
			
			float ObjYpos = item.transform.position.y;
			float CentrePointY = mItemScroller.CentredOnObjectY;
			
			if (ObjYpos > CentrePointY) {
				mItemScroller.ItemScrollToPos(item.gameObject);
			}
		} else if (slot != null) {
			// Cleared before the tab and category change so the resulting list spawn skips default
			// selection; SelectItem restores it.
			mSelectDefault = false;
			OnOccupiedSlotClicked(item, slot);
			CurrentSelectedItemSlot = slot;
		}
		
		Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselect"));
	}
	
	private void HandleOnItemDoubleClicked(Item item, ItemSlot slot) {
		// Double-clicking an item in the list, with no slot, does nothing here.
		if (slot != null) {
			mDetailsPanelTabManager.SelectTabByString("item");
			mSelectDefault = false;
			OnOccupiedSlotClicked(item, slot);
			CurrentSelectedItemSlot = slot;
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselect"));
		}
	}
	
	/// <summary>
	/// Tab, then category, both without default selection, then the item, so defaults do not
	/// replace the clicked item.
	/// </summary>
	private void OnOccupiedSlotClicked(Item item, ItemSlot slot) {
		SelectTab(TBarHelper.TabGroupFromSlotType(slot.mType), selectDefaultCategory: false);
		SelectCategory(item.CurrentCategory, false);
		SelectItem(item, slot);
	}
	
	/// <summary>
	/// Reads the item the caller just put in the details panel; returns early if it is already
	/// highlighted.
	/// </summary>
	private void OnNewItemSelected(Item item) {
		if (mCurrentSelectedItem != null) {
			if (mCurrentSelectedItem == mDetailsPanelContext.CurrentItem) {
				return;
			}
			mCurrentSelectedItem.Select (false);		
		}
		
		mCurrentSelectedItem = mDetailsPanelContext.CurrentItem;
		mDetailsPanelContext.CurrentItem.Select(true);
		
		mDetailsPanelTabManager.SelectTabByString("item");
	}

	private void HandleOnInstantEquipItem(Item item) {
		AddItemToSlot(item);
	}
	
	/// <summary>
	/// Needs a selected slot that accepts the item; a new Item is spawned in the scroller at the
	/// original's local position, placed in the slot, and the selection moves on to the next empty
	/// acceptable slot.
	/// </summary>
	private void AddItemToSlot(Item item) {
		if (CurrentSelectedItemSlot != null && item.SlotCheck(CurrentSelectedItemSlot)) {
			Vector3 itemPosition = item.transform.localPosition;
			Item newItem;
			if (item.Controller != null) {
				newItem = mItemScroller.AddItemAndReturn(item.Controller, mItemPrefab, itemPosition);
			} else {
				newItem = mItemScroller.AddItemAndReturn(item.mContextPath.Path, mItemPrefab, itemPosition);
			}
			
			CurrentSelectedItemSlot.PlaceItemInSlot(newItem);
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiitemplace"));
			HighlightNextValidSlot(true);
		}
	}
	
	/// <summary>
	/// Controllers take precedence over context strings when the category has both.
	/// </summary>
	public void SelectCategory(string category, bool selectDefault = true) {
		Category clickedCat = mCategoryScroller.SelectCategoryAndReturn(category, selectDefault);
		mCategoryScroller.SetCenteredObject(clickedCat.gameObject);
		
		if (clickedCat.ItemControllers != null) {
			SpawnCategoryItemList(clickedCat.ItemControllers, clickedCat, selectDefault);
		} else if (clickedCat.ItemContexts != null) {
			SpawnCategoryItemList(clickedCat.ItemContexts, clickedCat, selectDefault);
		}
	}
	
	/// <summary>
	/// Only updates the selected category, centring and slot highlight; this handler does not spawn
	/// the item list.
	/// </summary>
	private void OnCategoryButtonClickedStrings(string[] s, GameObject butt, Category cat, bool selectDefault) {
		mCategoryScroller.SelectedCategory = cat.GenericCategory.Category;
		mCategoryScroller.SetCenteredObject(butt);
		HighlightNextValidSlot(false);
	}

	private void OnCategoryButtonClicked(BaseObjectController[] s, GameObject butt, Category cat, bool selectDefault) {
		mCategoryScroller.SelectedCategory = cat.GenericCategory.Category;
		mCategoryScroller.SetCenteredObject(butt);
		SpawnCategoryItemList(s, cat, selectDefault);
	}

	/// <summary>
	/// Skipped when the scroller already shows this category unless forced; the label is the tab
	/// group name lowercased with underscores as spaces, so Heavy_Guns processes [/s.heavy guns].
	/// </summary>
	private void SpawnCategoryItemList(BaseObjectController[] s, Category cat, bool selectDefault, bool forced = false) {
		if (mItemScroller != null) {//if scroller exists, spawn item prefabs in scroller
			if (forced || mItemScroller.CurrentCategory != cat.GenericCategory.Category) {//don't do this if category has already been spawned
				mItemScroller.SpawnItemList(s, m_RootItemPrefab != null ? m_RootItemPrefab : mItemPrefab, cat.GenericCategory.Category, selectDefault);
				
				mTabCategoryLabel.text = Context.Root.Process (StringUtil.EmptyStringBuilder
					                                      .Append("[/s.")
					                                      .Append(cat.GenericCategory.TabGroup.ToString().Replace('_', ' ').ToLower())
					                                      .Append("]").ToString());
				SetTabCategoryIcon(mTabCategoryLabel.text);
			}
		}
	}
	
	private void SpawnCategoryItemList(string[] s, Category cat, bool selectDefault, bool forced = false) {
		if (mItemScroller != null) {//if scroller exists, spawn item prefabs in scroller
			if (forced || mItemScroller.CurrentCategory != cat.GenericCategory.Category) {//don't do this if category has already been spawned
				mItemScroller.SpawnItemList(s, m_RootItemPrefab != null ? m_RootItemPrefab : mItemPrefab, cat.GenericCategory.Category, selectDefault);
				
				mTabCategoryLabel.text = Context.Root.Process(StringUtil.EmptyStringBuilder
					                                       .Append("[/s.")
					                                       .Append(cat.GenericCategory.TabGroup.ToString().Replace('_', ' ').ToLower())
					                                       .Append("]").ToString());
				SetTabCategoryIcon(mTabCategoryLabel.text);
			}
		}
	}
	
	/// <summary>
	/// The icon is chosen from the processed label text; anything other than these three exact
	/// strings gets the special icon.
	/// </summary>
	private void SetTabCategoryIcon(string label) {
		if (mTabCategoryIcon == null) {
			return;
		}
		
		if (label == "Weapons") {
			mTabCategoryIcon.spriteName = "ui_icons_slot_weapon";
		} else if (label == "Shields") {
			mTabCategoryIcon.spriteName = "ui_icons_slot_shield";
		} else if (label == "Armor") {
			mTabCategoryIcon.spriteName = "ui_icons_slot_armor";
		} else {
			mTabCategoryIcon.spriteName = "ui_icons_slot_special";
		}
	}
	
	/// <summary>
	/// Objects that are not a Category are ignored; spawning uses mSelectDefault, which is false
	/// during an occupied-slot selection.
	/// </summary>
	public void CategoryDragFinished(SelectableMonoObject g) {
		if (g == null) {
			return;
		}
		
		if (g is Category) {
			Category c = g as Category;
			if (c.ItemControllers != null) {
				SpawnCategoryItemList(c.ItemControllers, c, mSelectDefault);
			} else if (c.ItemContexts != null) {
				SpawnCategoryItemList(c.ItemContexts, c, mSelectDefault);
			}
		}
	}
	
	/// <summary>
	/// The highlight goes to the list entry with the same context path, not to the passed item,
	/// which may sit in a slot; if no entry matches, the highlight and scroll stay as they were.
	/// </summary>
	public void SelectItem(Item item, ItemSlot slot) {
		if (item.Controller != null) {
			mDetailsPanelContext.SetContext(item.Controller);
			mDetailsPanelContext.CurrentItem = item;
		} else {
			mDetailsPanelContext.SetContext(item.mContextPath.Path);
			mDetailsPanelContext.CurrentItem = item;
		}
		
		if (mItemScroller != null) {
			Item scrollerItem = mItemScroller.FindItemInScroller(item.mContextPath.Path);
			if (scrollerItem != null) {
				float ObjYpos = scrollerItem.CachedTrans.position.y;
				float CentrePointY = mItemScroller.CentredOnObjectY;
				if (ObjYpos > CentrePointY) {
					mItemScroller.ItemScrollToPos(scrollerItem.gameObject);
				}
				
				//highlight selected item
				if (mCurrentSelectedItem != null) {
					mCurrentSelectedItem.Select(false);
				}
				mCurrentSelectedItem = scrollerItem;
				scrollerItem.Select(true);
			}
		}
		mSelectDefault = true;
	}
	#endregion
	
	#region sounds
	/// <summary>
	/// Attached to the current ship controller's OnOverweight in LoadSlotGroup.
	/// </summary>
	private void PlayShipOverweightSound() {
		Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uishipheavy"));
	}
	
	/// <summary>
	/// Attached to the current edit-module controller's OnOverweight in LoadSlotGroup.
	/// </summary>
	private void PlayModuleOverweightSound() {
		Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uimoduleheavy"));
	}
	#endregion
}
