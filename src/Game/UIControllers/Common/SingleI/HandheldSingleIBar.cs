/*
 * Drives a handheld equipment bar for a ship or a module: it shows one slot group, keeps one
 * selected slot and one selected item, and fills an item scroller with the choices for the
 * selected slot's category. Init builds the category table from the equipment list and hooks
 * controller and slot group events. LoadSlotGroup or SetSlotGroup then instantiates the slot group
 * prefab. The static item and slot events raised by clicks, drops and instant equips all flow into
 * the CurrentSelectedItemSlot setter, AddItemToSlot and UpdateAddButton. Equipping by name is
 * deferred to Update through UpdateItem, and research or blueprint items open popups instead of
 * staying selected.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.Utils;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.Common.ResearchPopupDialog.Handheld;
using Game.UIControllers.Common.BlueprintPopupDialog.Handheld;
using Game.UIControllers.ItemSelector.Components;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.Common.SingleI
{
	/// <summary>
	/// Editor-wired UI component. Init must run before any handler that reads mCategories, because
	/// the category table is only created there.
	/// </summary>
	public class HandheldSingleIBar : TaldevexBehaviour
	{
		/// <summary>
		/// Sprite names shown on the add/swap icon by UpdateAddButton: SWAP_ICON when the selected
		/// slot holds an item, ADD_ICON when it is empty.
		/// </summary>
		private const string SWAP_ICON = "ui_icons_status_refresh_mini";
		private const string ADD_ICON = "ui_icons_add_mono";
		#region Public Variables

		[SerializeField]
		private GameObject mRootItemPrefab;

		[SerializeField]
		private GameObject mItemPrefab;

		[SerializeField]
		private UISprite mSlotSelectionSprite;
		
		[SerializeField]
		private UISprite mEquippedSlotSelectionSprite;

		[SerializeField]
		private HandheldItemScrollerManager mItemScroller;

		[SerializeField]
		private MultiStateButton.MultiStateButton mAddRemoveButton;

		[SerializeField]
		private DialogController mParentDialog;

		[SerializeField]
		private GameObject mSlotGroupContainer;

		[SerializeField]
		private SimpleSlotGroupManager mSlotGroupManager;

		[SerializeField]
		private ModifiableStatsList mStatsList;

		[SerializeField]
		private ContextPathComponent mStatsListPath;

		/// <summary>
		/// Chooses which equipment list Init loads into the category table, and is passed on to the
		/// item selector dialog.
		/// </summary>
		[SerializeField]
		private IBarType mDialogType;

		[SerializeField]
		private UISprite mAddSwapIcon;

		[SerializeField]
		private MultiStateButton.MultiStateButton mInfoButton;

		[SerializeField]
		private TabControllerComponent mStatsTab;
		#endregion

		#region Private Variables
		/// <summary>
		/// Category table keyed by an equipment name with its last three characters dropped; each
		/// value lists "objects."-prefixed paths with no duplicates, in the order they were first
		/// added.
		/// </summary>
		private Dictionary<string, List<string>> mCategories;

		private HandheldItemSelectorDialog mItemSelectorDialog;

		// single item bar keeps track of it's own selected item
		private global::Game.UIControllers.TBar.Components.Item mPreviousSelectedItem;
		/// <summary>
		/// Updated by clicks, drops and equips; the click and equip handlers put the previous value
		/// back when the item turns out to be researchable, a blueprint or unavailable.
		/// </summary>
		private global::Game.UIControllers.TBar.Components.Item mCurrentSelectedItem;
		/// <summary>
		/// Only written through CurrentSelectedItemSlot, so that slot flags, the selection sprites
		/// and the scroller stay in step.
		/// </summary>
		private global::Game.UIControllers.TBar.Components.ItemSlot mCurrentSelectedItemSlot;

		/// <summary>
		/// Deferred-selection state: UpdateItem stores the item path and arms the flag, and Update
		/// counts frames until it is allowed to act on it.
		/// </summary>
		private string mItemToBeSelected;
		private int mFrameCounter = 0;

		private bool mUpdateItem = false;

		private HandheldStatsPopupDialog mResearchPopupDialog;
		private HandheldBlueprintPopupDialog mBlueprintPopupDialog;

		private TweenScale mSelectionScaleTween;
		private TweenScale mEquippedSelectionScaleTween;

		/// <summary>
		/// Set by a scroller click so that AddItemToSlot plays a placement or selection sound.
		/// Nothing in this class clears it.
		/// </summary>
		private bool mItemClicked = false;

		/// <summary>
		/// The slot group instance created from the prefab. SetSlotGroup destroys it before
		/// creating a replacement, so only one is live at a time.
		/// </summary>
		private GameObject mSlotGroupObject;

		/// <summary>
		/// The controller from the latest Init or LoadSlotGroup call. OnSlotGroupLoaded compares
		/// against it to drop loads that finish after a newer request.
		/// </summary>
		private BaseObjectController mController;
		/// <summary>
		/// Kept only so the overweight sound handler can be unhooked on the next Init or on
		/// destroy.
		/// </summary>
		private BaseShipController mShipController;
		private EditModuleController mEditModuleController;

		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(HandheldSingleIBar));

		#endregion

		#region Properites
		/// <summary>
		/// The setter does all the bookkeeping for a selection change: it flips Selected on the old
		/// and new slots, moves or hides the selection sprites, and refreshes the scroller's
		/// equipped highlight and info button.
		/// </summary>
		public global::Game.UIControllers.TBar.Components.ItemSlot CurrentSelectedItemSlot
		{
			get
			{
				return mCurrentSelectedItemSlot;
			}
			set
			{
				// The old slot is deselected before the field is overwritten, because afterwards
				// there is no reference left to it.
				if (mCurrentSelectedItemSlot != null)
				{
					mCurrentSelectedItemSlot.Selected = false;
				}

				mCurrentSelectedItemSlot = value;

				if (mCurrentSelectedItemSlot != null)
				{
					mCurrentSelectedItemSlot.Selected = true;
				}

				if (mSlotSelectionSprite != null && mEquippedSlotSelectionSprite != null)
				{
					if (mCurrentSelectedItemSlot != null)
					{
						// Removing the handler before adding it keeps a single subscription when
						// the same slot is selected again.
						mCurrentSelectedItemSlot.OnItemSlotOccupied -= HandleOnItemSlotOccupied;
						mCurrentSelectedItemSlot.OnItemSlotOccupied += HandleOnItemSlotOccupied;

						SetSelectionSprite();
						ResetSelectionTween();
					}
					else
					{
						// With no slot selected, both selection sprites are hidden. This is why
						// HandleOnSlotGroupSet's re-activation only lasts until a slot is chosen.
						NGUITools.SetActive(mSlotSelectionSprite.gameObject, false);
						NGUITools.SetActive(mEquippedSlotSelectionSprite.gameObject, false);
					}
				}

				UpdateHighlightedLevel();

				if (mCurrentSelectedItem != null)
				{
					mItemScroller.RefreshInfoButton(mCurrentSelectedItem);
				}
			}
		}

		protected global::Game.UIControllers.TBar.Components.Item CurrentSelectedItem
		{
			get
			{
				return mCurrentSelectedItem;
			}
			set
			{
				mCurrentSelectedItem = value;
			}
		}
		#endregion

		#region Events
		/// <summary>
		/// These are static events and outlive this instance, so each one added here must be
		/// removed in OnTaldevexDestroy.
		/// </summary>
		protected virtual void Awake()
		{
			global::Game.UIControllers.TBar.Components.ItemSlot.OnItemSlotChanged += HandleOnItemSlotChanged;
			global::Game.UIControllers.TBar.Components.ItemSlot.OnItemSlotClicked += OnItemSlotClicked;
			global::Game.UIControllers.TBar.Components.Item.OnItemClicked += OnItemClicked;
			global::Game.UIControllers.TBar.Components.Item.OnItemDoubleClicked += OnItemDoubleClicked;
			global::Game.UIControllers.TBar.Components.Item.OnInstantEquipItem += OnItemInstantEquipped;
			global::Game.UIControllers.TBar.Components.Item.OnItemDroppedOnSlot += HandleOnItemDroppedOnSlot;
			global::Game.UIControllers.TBar.Components.Item.OnItemDroppedInvalid += HandleOnItemDroppedInvalid;

			// Cache the scale tweens on the selection sprites so ResetSelectionTween can replay
			// the pulse without repeated lookups. A sprite without a TweenScale leaves its field
			// null, and that field is then skipped.
			if (mSlotSelectionSprite != null)
			{
				mSelectionScaleTween = mSlotSelectionSprite.GetComponent<TweenScale>();
			}

			if (mEquippedSlotSelectionSprite != null)
			{
				mEquippedSelectionScaleTween = mEquippedSlotSelectionSprite.GetComponent<TweenScale>();
			}
		}

		/// <summary>
		/// Runs only while armed by UpdateItem, which sets enabled to true. UpdateItem resets the
		/// counter to 0, the first Update raises it to 1, and the second Update does the work and
		/// disables the component again.
		/// </summary>
		protected virtual void Update()
		{
			// delay the update of the item by one frame to make sure that the slot group has refereshed to the relevant dependencies
			if (mUpdateItem)
			{
				if (mFrameCounter > 0)
				{
					// Look up the deferred item by its path. It is selected in the scroller only
					// when it is a context item whose research state is NotResearchable.
					var item = mItemScroller.FindItemInScroller(mItemToBeSelected);
					var typedItem = item as ItemSlotTypeByContext;

					mItemScroller.SetInfoButton(false);

					// if item does exist, and it is not researchable, select it
					if (typedItem != null && typedItem.ItemResearchState == ItemSlotTypeByContext.ResearchState.NotResearchable)
					{
						mItemScroller.SelectItem(item);
					}

					// An empty selected slot receives the found item straight away. An occupied
					// slot keeps its item, which only gets the scroller selection.
					if (mCurrentSelectedItemSlot != null && mCurrentSelectedItemSlot.Occupied == null)
					{
						AddItemToSlot(item);
					}

					UpdateAddButton();

					mUpdateItem = false;

					SetSelectionSprite();
					ResetSelectionTween();

					// Turning the component off stops further Update calls until the next
					// UpdateItem.
					enabled = false;
				}
				else
				{
					++mFrameCounter;
				}
			}
		}

		/// <summary>
		/// Undoes every subscription made in Awake and Init, then runs the dialog-closed handlers
		/// so that any open popup or selector drops its callback into this instance.
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();

			// callback cleanup
			mController = null;

			mSlotGroupManager.OnSlotGroupSet -= HandleOnSlotGroupSet;
			mSlotGroupManager.OnLayoutViewChanged -= HandleOnLayoutViewChanged;
			mSlotGroupManager.OnPreLayoutViewChange -= HandleOnLayoutViewChange;

			global::Game.UIControllers.TBar.Components.ItemSlot.OnItemSlotChanged -= HandleOnItemSlotChanged;
			global::Game.UIControllers.TBar.Components.ItemSlot.OnItemSlotClicked -= OnItemSlotClicked;
			global::Game.UIControllers.TBar.Components.Item.OnItemClicked -= OnItemClicked;
			global::Game.UIControllers.TBar.Components.Item.OnItemDoubleClicked -= OnItemDoubleClicked;
			global::Game.UIControllers.TBar.Components.Item.OnInstantEquipItem -= OnItemInstantEquipped;
			global::Game.UIControllers.TBar.Components.Item.OnItemDroppedOnSlot -= HandleOnItemDroppedOnSlot;
			global::Game.UIControllers.TBar.Components.Item.OnItemDroppedInvalid -= HandleOnItemDroppedInvalid;

			if (mCurrentSelectedItemSlot != null)
			{
				mCurrentSelectedItemSlot.OnItemSlotOccupied -= HandleOnItemSlotOccupied;
			}

			if (mShipController != null)
			{
				mShipController.OnOverweight -= PlayShipOverweightSound;
			}

			if (mEditModuleController != null)
			{
				mEditModuleController.OnOverweight -= PlayModuleOverweightSound;
			}

			HandleOnPopupDialogClosed();
			HandleOnItemSelectorDialogClosed();
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Safe to call more than once: slot group handlers are removed before they are added, the
		/// category table is rebuilt from scratch, and the old controller's overweight handler is
		/// unhooked before the new one is hooked.
		/// </summary>
		public void Init(BaseObjectController controller)
		{
			// subscribe to slot group events
			mSlotGroupManager.OnSlotGroupSet -= HandleOnSlotGroupSet;
			mSlotGroupManager.OnLayoutViewChanged -= HandleOnLayoutViewChanged;
			mSlotGroupManager.OnPreLayoutViewChange -= HandleOnLayoutViewChange;
			mSlotGroupManager.OnSlotGroupSet += HandleOnSlotGroupSet;
			mSlotGroupManager.OnLayoutViewChanged += HandleOnLayoutViewChanged;
			mSlotGroupManager.OnPreLayoutViewChange += HandleOnLayoutViewChange;

			mCategories = new Dictionary<string, List<string>>();

			string equipCategory;
			// A null controller or a context without "type.equipCategory" leaves the category
			// filter null.
			if (controller == null || !controller.CurrentContext.TryGetValue("type.equipCategory", out equipCategory))
			{
				equipCategory = null;
			}

			// Only Ship and Module load equipment. Any other mDialogType value leaves the category
			// table empty until AddItemsFromGroup fills it.
			if (mDialogType == IBarType.Ship)
			{
				CreateItems(RootView.Inst.ShipEquipmentTypeList(), equipCategory);
			}
			else if (mDialogType == IBarType.Module)
			{
				CreateItems(RootView.Inst.ModuleComponentTypeList(), equipCategory);
			}

			// donate our controller
			mController = controller;

			// subscribe to appropriate controller events
			if (mShipController != null)
			{
				mShipController.OnOverweight -= PlayShipOverweightSound;
			}

			if (mEditModuleController != null)
			{
				mEditModuleController.OnOverweight -= PlayModuleOverweightSound;
			}

			// Only the two controller types that expose OnOverweight are hooked. Other controllers
			// get no overweight sound.
			if (controller is BaseShipController)
			{
				mShipController = controller as BaseShipController;

				if (mShipController != null)
				{
					mShipController.OnOverweight += PlayShipOverweightSound;
				}
			}
			else if (controller is EditModuleController)
			{
				mEditModuleController = controller as EditModuleController;

				if (mEditModuleController != null)
				{
					mEditModuleController.OnOverweight += PlayModuleOverweightSound;
				}
			}
		}

		/// <summary>
		/// Clears the scroller, records the controller as current and starts an asynchronous prefab
		/// load. SetSlotGroup runs later in OnSlotGroupLoaded, and only if this controller is still
		/// current.
		/// </summary>
		public void LoadSlotGroup(string path, BaseObjectController controller)
		{
			if (mItemScroller != null)
			{
				mItemScroller.RemoveAllItems();
				mItemScroller.ClearCurrentCategory();
			}

			mController = controller;

			Singleton<DataManager>.Inst.Load<BaseObjectController>(path,
				OnSlotGroupLoaded,
				controller
				);

			if (mStatsTab != null)
			{
				mStatsTab.SetTab(0);
			}
		}

		/// <summary>
		/// Load callback. If LoadSlotGroup is called for controller A and then for controller B,
		/// A's callback arrives with A, which no longer matches mController (B), so it is ignored.
		/// A disposed controller is ignored as well.
		/// </summary>
		private void OnSlotGroupLoaded(object obj, BaseObjectController controller)
		{
			GameObject group = obj as GameObject;

			DebugUtils.Assert(obj != null, "OnSlotGroupLoaded: obj is null");

			// ignore expired loads
			if (mController != null && controller != null && mController == controller && !controller.IsDisposed)
			{
				SetSlotGroup(controller, group, false);
			}
		}

		/// <summary>
		/// Replaces the slot group instance, gives it this widget's depth, and hands it to the slot
		/// group manager together with the scroller and item prefab. It then points the stats list
		/// and its context path at the controller.
		/// </summary>
		public void SetSlotGroup(BaseObjectController slotGroupController, GameObject prefab, bool preloadSlotData)
		{
			if (mSlotGroupObject != null)
			{
				NGUITools.Destroy(mSlotGroupObject);
			}

			mSlotGroupObject = NGUITools.AddChild(mSlotGroupContainer, prefab);

			// set the depth of the slot group to the depth of slot group manager
			UIWidget widget = GetComponent<UIWidget>();
			if (widget != null)
			{
				NGUITools.AdjustDepth(mSlotGroupObject, widget.depth);
			}

			// The slot group manager gets the DynamicSlotGroup from the new instance. Its
			// OnSlotGroupSet event is what drives HandleOnSlotGroupSet.
			mSlotGroupManager.SetSlotGroup(mSlotGroupObject.GetComponent<DynamicSlotGroup>(), slotGroupController, mItemScroller, mItemPrefab);

			if (mStatsList != null)
			{
				mStatsList.SetController(slotGroupController);
			}

			mStatsListPath.Path = slotGroupController.FullContextStr;

			// need to make it not look like nothing is highlighted when first entering a ship group
			UpdateHighlightedLevel();
		}

		/// <summary>
		/// Rebinds the existing slot group instance to another controller without creating a new
		/// prefab instance, and retargets the stats list and context path.
		/// </summary>
		public void UpdateSlotGroupController(BaseObjectController slotGroupController)
		{
			mSlotGroupManager.SetSlotGroup(mSlotGroupManager.SlotGroup, slotGroupController, mItemScroller, mItemPrefab);

			if (mStatsList != null)
			{
				mStatsList.SetController(slotGroupController);
			}

			mStatsListPath.Path = slotGroupController.FullContextStr;
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Hides both selection sprites only for animated layout changes, so they do not sit over
		/// slots that are moving. HandleOnSlotGroupSet shows them again once the change completes.
		/// </summary>
		private void HandleOnLayoutViewChange(bool isAnimated)
		{
			if (isAnimated)
			{
				mSlotSelectionSprite.gameObject.SetActive(false);
				mEquippedSlotSelectionSprite.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// After a layout change the slot selection is rebuilt as if a new group had been set. The
		/// add/remove button is enabled only when the new layout has active slots.
		/// </summary>
		private void HandleOnLayoutViewChanged(bool HasActiveSlots)
		{
			// manually call slot group set to update various logic
			HandleOnSlotGroupSet();
			mAddRemoveButton.ButtonEnabled = HasActiveSlots;
		}

		/// <summary>
		/// Resets selection for a new or changed group: it re-activates the sprites, clears the
		/// slot (the setter hides the sprites again), merges the group's starting items into the
		/// category table, and picks the first available slot, whose setter shows the sprites once
		/// more.
		/// </summary>
		private void HandleOnSlotGroupSet()
		{
			mSlotSelectionSprite.gameObject.SetActive(true);
			mEquippedSlotSelectionSprite.gameObject.SetActive(true);
			CurrentSelectedItemSlot = null;

			AddItemsFromGroup();
			HighlightNextValidSlot(false);
			UpdateAddButton();
		}

		/// <summary>
		/// Makes sure items already equipped in the group have category entries, even if
		/// CreateItems filtered them out, so that later category lookups on occupied slots find a
		/// key.
		/// </summary>
		private void AddItemsFromGroup()
		{
			var staringItems = mSlotGroupManager.GetStartingItems();

			if (staringItems != null)
			{
				for (var i = 0; i < staringItems.Count; ++i)
				{
					AddItemToCategoryList(staringItems[i]);
				}
			}
		}

		/// <summary>
		/// A non-null slot means an item inside a slot was clicked: that slot becomes the selection
		/// and its category list is shown. A null slot means a scroller item was clicked: the item
		/// is placed into the selected slot, and research or blueprint items then open a popup.
		/// </summary>
		public void OnItemClicked(global::Game.UIControllers.TBar.Components.Item item, global::Game.UIControllers.TBar.Components.ItemSlot slot)
		{
			mPreviousSelectedItem = CurrentSelectedItem;
			CurrentSelectedItem = item;

			if (slot != null)
			{
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselect", null));

				CurrentSelectedItemSlot = slot;

				UpdateAddButton();
				// spawn the category list
				SpawnCategoryItemList(mCategories[item.CurrentCategory].ToArray(), item.CurrentCategory, false);
			}
			else
			{
				mItemClicked = true;
				// add item to slot
				AddItemToSlot(item);

				// play sound
				if (item != null && (item is ItemSlotTypeByContext))
				{
					ItemSlotTypeByContext contextItem = item as ItemSlotTypeByContext;

					if (contextItem != null && !contextItem.IsPersistentComponent())
					{
						// Blueprints and items still to be researched open a popup, and the item
						// is not kept as the current selection.
						if (contextItem.IsBlueprint || contextItem.ItemResearchState != ItemSlotTypeByContext.ResearchState.NotResearchable)
						{
							Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselect", null));
							SpawnPopup();
							CurrentSelectedItem = mPreviousSelectedItem;
						}

						// A research-unavailable item plays a warning sound and also gives the
						// previous item back the selection.
						if (contextItem.ResearchUnavailable())
						{
							Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiwarning", null));
							CurrentSelectedItem = mPreviousSelectedItem;
						}
					}
				}
			}

			UpdateHighlightedLevel();
		}

		/// <summary>
		/// Handles the same placement as a scroller click, but without sounds and without the
		/// blueprint check. Only the research state decides whether a popup opens.
		/// </summary>
		public void OnItemInstantEquipped(global::Game.UIControllers.TBar.Components.Item item)
		{
			mPreviousSelectedItem = CurrentSelectedItem;
			CurrentSelectedItem = item;

			// add item to slot
			AddItemToSlot(item);

			if (item != null && (item is ItemSlotTypeByContext))
			{
				ItemSlotTypeByContext contextItem = item as ItemSlotTypeByContext;

				if (contextItem != null)
				{
					if (contextItem.ItemResearchState != ItemSlotTypeByContext.ResearchState.NotResearchable)
					{
						SpawnPopup();
						CurrentSelectedItem = mPreviousSelectedItem;
					}

					if (contextItem.ResearchUnavailable())
					{
						CurrentSelectedItem = mPreviousSelectedItem;
					}
				}
			}

			UpdateHighlightedLevel();
		}

		/// <summary>
		/// Double clicking selects the slot and its category like a single slot click, but it never
		/// places an item or opens a popup. A researchable or unavailable item is simply not kept
		/// as the selection.
		/// </summary>
		public void OnItemDoubleClicked(global::Game.UIControllers.TBar.Components.Item item, global::Game.UIControllers.TBar.Components.ItemSlot slot)
		{
			mPreviousSelectedItem = CurrentSelectedItem;
			CurrentSelectedItem = item;

			if (slot != null)
			{
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselect", null));

				CurrentSelectedItemSlot = slot;

				UpdateAddButton();
				// spawn the category list
				SpawnCategoryItemList(mCategories[item.CurrentCategory].ToArray(), item.CurrentCategory, false);
			}

			if (item != null && (item is ItemSlotTypeByContext))
			{
				ItemSlotTypeByContext contextItem = item as ItemSlotTypeByContext;

				if (contextItem != null)
				{
					if (contextItem.ItemResearchState != ItemSlotTypeByContext.ResearchState.NotResearchable || contextItem.ResearchUnavailable())
					{
						CurrentSelectedItem = mPreviousSelectedItem;
					}
				}
			}
		}

		private void OnNewItemSelected(global::Game.UIControllers.TBar.Components.Item item)
		{
		}

		/// <summary>
		/// Selecting a slot empties the scroller and opens the item selector, which equips the
		/// chosen item when it closes on a selection (equipOnSelect is true).
		/// </summary>
		private void OnItemSlotClicked(global::Game.UIControllers.TBar.Components.ItemSlot it)
		{
			// keep track of the clicked slot
			CurrentSelectedItemSlot = it;

			mItemScroller.SetInfoButton(false);

			// remove all items from the item scroller to reset it
			if (mItemScroller != null)
			{
				mItemScroller.RemoveAllItems();
				mItemScroller.ClearCurrentCategory();
			}

			UpdateAddButton();

			// spawn the handheld inventory screen
			SpawnItemSelector(true);
		}

		/// <summary>
		/// Places an item only when a slot is selected and the item passes that slot's SlotCheck.
		/// Otherwise it does nothing, and CurrentSelectedItem is left unchanged.
		/// </summary>
		private void AddItemToSlot(global::Game.UIControllers.TBar.Components.Item item)
		{
			if (item == null)
			{
				return;
			}

			if (mCurrentSelectedItemSlot != null && item.SlotCheck(mCurrentSelectedItemSlot))
			{
				if (mItemClicked)
				{
					var clickedItem = item as ItemSlotTypeByContext;
					var occupiedItem = mCurrentSelectedItemSlot.Occupied as ItemSlotTypeByContext;

					// The sound depends on whether the slot changes. A clicked item whose Id
					// matches the slot's occupant plays the select sound; any other item, or an
					// empty slot, plays the placement sound.
					if (occupiedItem == null || clickedItem.Id != occupiedItem.Id)
					{
						Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiitemplace", null));
					}
					else
					{
						Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselect", null));
					}
				}

				// keep track for later replacement
				var localPos = item.transform.localPosition;

				// if we have an item scroller, we let it create the item and then place it in the slot
				if (mItemScroller != null)
				{
					global::Game.UIControllers.TBar.Components.Item newItem;
					if (item.Controller != null)
					{
						newItem = mItemScroller.AddItemAndReturn(item.Controller, mItemPrefab, localPos, false);
					}
					else
					{
						DebugUtils.Assert(item.mContextPath != null, "HandheldSingleIBar.AddItemToSlot Item context path is null");
						newItem = mItemScroller.AddItemAndReturn(item.mContextPath.Path, mItemPrefab, localPos, false);
					}
					mCurrentSelectedItemSlot.PlaceItemInSlot(newItem);
				}
				else
				{
					if (gameObject != null)
					{
						log.Error("mItemScroller is null. Path: ", StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/'));
					}
					else
					{
						log.Error("gameObject is null");
					}

					log.Remote("CRITICAL.HandheldSingleIBar.AddItemToSlot", "Failed to correctly create item as mItemScroller is null");
				}

				CurrentSelectedItem = item;
				UpdateHighlightedLevel();
			}
		}

		/// <summary>
		/// Places an item built from a context path string into the selected slot, positioned at
		/// the slot's own local position. There is no SlotCheck here, unlike the Item overload.
		/// </summary>
		private void AddItemToSlot(string context)
		{
			if (mCurrentSelectedItemSlot != null)
			{
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiitemplace", null));

				// keep track for later replacement
				var localPos = mCurrentSelectedItemSlot.transform.localPosition;

				global::Game.UIControllers.TBar.Components.Item item = mItemScroller.AddItemAndReturn(context, mItemPrefab, localPos, false);
				mCurrentSelectedItemSlot.PlaceItemInSlot(item);

				UpdateHighlightedLevel();
			}
		}

		/// <summary>
		/// Tells the scroller which item the selected slot holds so it can mark the equipped entry.
		/// With no slot, or an empty slot, the previous highlight is left alone.
		/// </summary>
		private void UpdateHighlightedLevel()
		{
			if (mCurrentSelectedItemSlot != null && mCurrentSelectedItemSlot.Occupied != null)
			{
				mItemScroller.SetEquippedItem(mCurrentSelectedItemSlot.Occupied);
			}
		}

		/// <summary>
		/// Scans the whole category list and keeps the last usable entry, so the entry added latest
		/// wins. Usable means a persistent component with an unused copy, or a "cb" value of
		/// exactly 1, or a non-zero "consumableContext.displayCount". If nothing qualifies, nothing
		/// is queued. An unknown category throws on the dictionary lookup.
		/// </summary>
		public void EquipHighestLevelItem(string category)
		{
			string item = string.Empty;

			for (int i = 0; i < mCategories[category].Count; i++)
			{
				Context ctx = Context.Root.Get(mCategories[category][i]);

				if (PersistentComponentController.IsPersistentComponent(ctx))
				{
					if (PersistentComponentController.HasUnusedComponent(ctx))
					{
						item = mCategories[category][i];
					}
				}
				else
				{
					int cb;
					bool usableCount = ctx.GetValueOrElse("consumableContext.displayCount", 0) != 0;

					if ((ctx.TryGetValue("cb", out cb) && cb == 1) || usableCount)
					{
						item = mCategories[category][i];
					}
				}
			}

			if (!string.IsNullOrEmpty(item))
			{
				UpdateItem(item);
			}

			mItemScroller.SetInfoButton(false);
		}

		/// <summary>
		/// Queues a named item for the deferred selection in Update. A null or empty name only
		/// hides the info button.
		/// </summary>
		public void EquipSpecificItem(string item)
		{
			if (!string.IsNullOrEmpty(item))
			{
				UpdateItem(item);
			}

			mItemScroller.SetInfoButton(false);
		}

		/// <summary>
		/// Queues the item selector dialog and binds equipOnSelect to its load callback. The slot
		/// click and add button pass true; the inventory button passes false.
		/// </summary>
		private void SpawnItemSelector(bool equipOnSelect)
		{
			Singleton<UIManager>.Inst.QueueDialog("ItemSelector", "UIAssets/Prefabs/Platforms/HandheldDevice/ItemSelector/Handheld-ItemSelectorDialog.prefab", Call<GameObject>.Make<bool>(OnItemSelectorDialogLoaded, equipOnSelect), RootView.LAYER_PRIMARY_DIALOGS, 5);
		}

		/// <summary>
		/// Wires the loaded selector: it hooks close cleanup, passes the slot type, the equip
		/// category and the controllers, and scrolls to the occupant's category when the slot is
		/// filled.
		/// </summary>
		private void OnItemSelectorDialogLoaded(GameObject obj, bool equipOnSelect)
		{
			mItemSelectorDialog = obj.GetComponent<HandheldItemSelectorDialog>();

			if (mItemSelectorDialog != null)
			{
				mItemSelectorDialog.OnDialogClosed += HandleOnItemSelectorDialogClosed;

				// attempt to get equipment category from parent dialog
				string equipCategory;
				if (mController == null || !mController.CurrentContext.TryGetValue("type.equipCategory", out equipCategory))
				{
					equipCategory = null;
				}

				mItemSelectorDialog.Init(mDialogType, mCurrentSelectedItemSlot != null ? mCurrentSelectedItemSlot.Type.ToString() : null, equipCategory, equipOnSelect, mController, mParentDialog);

				if (mCurrentSelectedItemSlot != null && mCurrentSelectedItemSlot.Occupied != null && mCurrentSelectedItemSlot.Occupied.mContextPath != null )
				{
					// Rebuilds the same key AddItemToCategoryList uses: it removes "objects." and
					// any "/", then drops the last three characters. For example, the path
					// "objects.abcdef" becomes the key "abc".
					string itemCategoryKey = mCurrentSelectedItemSlot.Occupied.mContextPath.Path.Replace("objects.", string.Empty);
					itemCategoryKey = itemCategoryKey.Replace("/", string.Empty);
					itemCategoryKey = itemCategoryKey.Substring(0, itemCategoryKey.Length - 3);
					mItemSelectorDialog.SnapToCategory(itemCategoryKey);
				}
			}
		}

		private void HandleOnItemSelectorDialogClosed()
		{
			if (mItemSelectorDialog != null)
			{
				mItemSelectorDialog.OnDialogClosed -= HandleOnItemSelectorDialogClosed;
				mItemSelectorDialog = null;
			}
		}

		/// <summary>
		/// Public entry that shows a category's items. It throws if the category has no entry in
		/// the table.
		/// </summary>
		public void SpawnItemList(string category)
		{
			SpawnCategoryItemList(mCategories[category].ToArray(), category, false);
		}

		/// <summary>
		/// Both overloads respawn the scroller only when the category differs from the one it
		/// shows, or when forced is set. This avoids rebuilding the same list on repeated clicks.
		/// </summary>
		private void SpawnCategoryItemList(BaseObjectController[] s, string cat, bool selectDefault, bool forced = false)
		{
			if (mItemScroller != null)
			{
				if (forced || mItemScroller.CurrentCategory != cat)
				{
					mItemScroller.SpawnItemList(s, mRootItemPrefab, cat, selectDefault);
				}
			}
		}

		private void SpawnCategoryItemList(string[] s, string cat, bool selectDefault, bool forced = false)
		{
			if (mItemScroller != null)
			{
				if (forced || mItemScroller.CurrentCategory != cat)
				{
					mItemScroller.SpawnItemList(s, mRootItemPrefab, cat, selectDefault);
				}
			}
		}
		#region Category Handling
		/// <summary>
		/// Adds each equipment name that passes availability checks. Persistent components need the
		/// player to own one. Items with a zero display count whose type is a blueprint, or created
		/// by one, need a base with a "BLU_"-prefixed blueprint that has at least one piece. Every
		/// other item is added as is.
		/// </summary>
		public void CreateItems(string[] Equipment, string equipCategory)
		{
			for (int i = 0; i < Equipment.Length; i++)
			{
				Context ctx = Context.Root.Get("objects." + Equipment[i]);

				if (PersistentComponentController.IsPersistentComponent(ctx))
				{
					if (!PersistentComponentController.PlayerHasComponent(ctx))
					{
						continue;
					}
				}
				else
				{
					bool usableCount = ctx.GetValueOrElse("consumableContext.displayCount", 0) != 0;

					// Ensure blueprints are actually available
					string itemtype;
					if (!usableCount && ctx.TryGetValue("type", out itemtype) && !string.IsNullOrEmpty(itemtype) && BlueprintHelper.IsBlueprintOrCreatedByBlueprint(itemtype))
					{
						// Check the blueprint
						if (RootView.Inst.BaseControl == null)
						{
							continue;
						}

						var blueprint = RootView.Inst.BaseControl.GetBlueprint(StringUtil.EmptyStringBuilder.Append("BLU_").Append(itemtype).ToString());

						// No blueprint or no blueprint pieces
						if (blueprint == null || blueprint.NumberOfPieces < 1)
						{
							continue;
						}
					}
				}

				AddItemToCategoryList(Equipment[i]);
			}
		}

		/// <summary>
		/// Keys on the name minus its last three characters, so "abcdef" and "abcxyz" share the key
		/// "abc". The path stored is "objects." plus the full name, and a repeated path is not
		/// added twice. A name shorter than three characters makes Substring throw.
		/// </summary>
		private void AddItemToCategoryList(string equipmentName)
		{
			if (mCategories.ContainsKey(equipmentName.Substring(0, equipmentName.Length - 3)))
			{
				string objectPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(equipmentName).ToString();
				if (!mCategories[equipmentName.Substring(0, equipmentName.Length - 3)].Contains(objectPath))
				{
					mCategories[equipmentName.Substring(0, equipmentName.Length - 3)].Add(objectPath);
				}
			}
			else
			{
				List<string> tempList = new List<string>();
				mCategories.Add(equipmentName.Substring(0, equipmentName.Length - 3), tempList);
				mCategories[equipmentName.Substring(0, equipmentName.Length - 3)].Add(StringUtil.EmptyStringBuilder.Append("objects.").Append(equipmentName).ToString());
			}
		}

		/// <summary>
		/// Arms the deferred selection that Update carries out two frames later, giving the slot
		/// group time to refresh first. Calling it again before then replaces the pending item and
		/// restarts the count.
		/// </summary>
		private void UpdateItem(string item)
		{
			mFrameCounter = 0;
			mItemToBeSelected = item;
			mUpdateItem = true;

			enabled = true;
		}
		#endregion

		#region Popup Handling
		/// <summary>
		/// Chooses a popup from the current item. Blueprint items open the blueprint popup when a
		/// matching controller exists, and otherwise open stats for the "objects.BLU_" path.
		/// Non-researchable items open the stats popup, and all others open the research popup.
		/// </summary>
		public void SpawnPopup()
		{
			if (mCurrentSelectedItem != null && (mCurrentSelectedItem is ItemSlotTypeByContext))
			{
				var itm = mCurrentSelectedItem as ItemSlotTypeByContext;

				// This is a BP or created by one (known from create.blueprint).
				if (BlueprintHelper.IsBlueprintOrCreatedByBlueprint(itm.mContextPath.FullContextPath))
				{
					// The blueprint id is the full context path with "objects." replaced by "BLU_"
					// and slashes removed.
					BlueprintController blueprint = FindBlueprintController(CurrentSelectedItem.mContextPath.FullContextPath.Replace("objects.", "BLU_").Replace("/", string.Empty));

					if (blueprint != null)
					{
						Singleton<UIManager>.Inst.QueueDialog("BlueprintPopup", "UIAssets/Prefabs/UI/Popups/BlueprintPopupDialog.prefab", Call<GameObject>.Make<BlueprintController>(OnBlueprintPopupDialogLoaded, blueprint), RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
					}
					else
					{
						Singleton<UIManager>.Inst.QueueDialog("StatsPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/Common/Handheld-StatsPopupDialog.prefab", Call<GameObject>.Make<string>(OnBPStatsPopupLoaded, CurrentSelectedItem.mContextPath.FullContextPath.Replace("objects.", "objects.BLU_")), RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
					}
				}
				else if (itm.ItemResearchState == ItemSlotTypeByContext.ResearchState.NotResearchable)
				{
					Singleton<UIManager>.Inst.QueueDialog("StatsPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/Common/Handheld-StatsPopupDialog.prefab", Call<GameObject>.Make<ItemSlotTypeByContext>(OnResearchPopupDialogLoaded, itm), RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
				}
				else
				{
					Singleton<UIManager>.Inst.QueueDialog("ResearchPopup", "GameAssets/UI/Prefabs/Handheld/Research/Handheld-ResearchPopupDialog.prefab", Call<GameObject>.Make<ItemSlotTypeByContext>(OnResearchPopupDialogLoaded, itm), RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
				}
			}
			else if (mCurrentSelectedItem == null)
			{
				log.Error("Attempted to spawn Popup using a mCurrentSelectedItem which is null.");
			}
			else
			{
				log.Error("Attempted to spawn Popup using a mCurrentSelectedItem which cannot be cast as ItemSlotTypeByContext: ", mCurrentSelectedItem.name);
			}
		}

		/// <summary>
		/// Shared by the stats and research popups. The research path is built by removing
		/// "objects." and slashes and prefixing "objects.RES_", and the parent dialog is passed
		/// only when it is a ManageModuleV2Controller.
		/// </summary>
		private void OnResearchPopupDialogLoaded(GameObject obj, global::Game.UIControllers.TBar.Components.Item item)
		{
			mResearchPopupDialog = obj.GetComponent<HandheldStatsPopupDialog>();

			if (mResearchPopupDialog != null)
			{
				mResearchPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;

				string researchItem = item.mContextPath.FullContextPath.Replace("objects.", string.Empty).Replace("/", string.Empty);
				researchItem = StringUtil.EmptyStringBuilder.Append("objects.RES_").Append(researchItem).ToString();

				mResearchPopupDialog.SetContentPath("researchItem");
				if (mParentDialog != null)
				{
					var manageModuleDialog = mParentDialog as ManageModuleDialog.ManageModuleV2Controller;
					if (manageModuleDialog != null)
					{
						mResearchPopupDialog.Init(researchItem, manageModuleDialog);
						return;
					}
				}

				mResearchPopupDialog.Init(researchItem, null);
			}
		}

		/// <summary>
		/// A null blueprint controller closes the freshly loaded popup at once. The close handler
		/// is hooked first, so the reference is still cleared.
		/// </summary>
		private void OnBlueprintPopupDialogLoaded(GameObject obj, BlueprintController bc)
		{
			mBlueprintPopupDialog = obj.GetComponent<HandheldBlueprintPopupDialog>();

			if (mBlueprintPopupDialog != null)
			{
				mBlueprintPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;

				if (bc == null)
				{
					mBlueprintPopupDialog.Close();
					return;
				}

				mBlueprintPopupDialog.Init(bc);
			}
		}

		/// <summary>
		/// Initialises the stats popup with the blueprint context path. This popup is not stored or
		/// hooked, so HandleOnPopupDialogClosed never sees it.
		/// </summary>
		private void OnBPStatsPopupLoaded(GameObject obj, string contextPath)
		{
			var statsPopup = obj.GetComponent<HandheldStatsPopupDialog>();

			if (statsPopup != null)
			{
				statsPopup.SetContentPath("completedItem");
				statsPopup.Init(contextPath, null);
			}
		}

		/// <summary>
		/// Unhooks and forgets whichever tracked popups are open. OnTaldevexDestroy also calls it
		/// so closed dialogs do not call back into a destroyed bar.
		/// </summary>
		private void HandleOnPopupDialogClosed()
		{
			if (mResearchPopupDialog != null)
			{
				mResearchPopupDialog.OnDialogClosed -= HandleOnPopupDialogClosed;
				mResearchPopupDialog = null;
			}

			if (mBlueprintPopupDialog != null)
			{
				mBlueprintPopupDialog.OnDialogClosed -= HandleOnPopupDialogClosed;
				mBlueprintPopupDialog = null;
			}
		}

		/// <summary>
		/// Linear search over every blueprint controller in the base; it returns the first one
		/// whose TypeId matches, or null when none match.
		/// </summary>
		private BlueprintController FindBlueprintController(string id)
		{
			var controllers = RootView.Inst.BaseControl.FindAllObjectsOf<BlueprintController>();

			foreach (BlueprintController bc in controllers)
			{
				if (bc.TypeId == id)
				{
					return bc;
				}
			}

			return null;
		}
		#endregion

		#region Interaction Events
		/// <summary>
		/// Refreshes the sprite when the selected slot gains an item, so the equipped-selection
		/// sprite replaces the empty-slot one.
		/// </summary>
		private void HandleOnItemSlotOccupied(global::Game.UIControllers.TBar.Components.ItemSlot slot)
		{
			SetSelectionSprite();
		}

		/// <summary>
		/// Reacts only to changes in the selected slot while it holds an item: it updates the
		/// button and the category list, the info button and the equipped highlight.
		/// </summary>
		private void HandleOnItemSlotChanged(global::Game.UIControllers.TBar.Components.ItemSlot slot)
		{
			if (mCurrentSelectedItemSlot == slot && mCurrentSelectedItemSlot.Occupied != null)
			{
				UpdateAddButton();
				SpawnCategoryItemList(mCategories[mCurrentSelectedItemSlot.Occupied.CurrentCategory].ToArray(), mCurrentSelectedItemSlot.Occupied.CurrentCategory, false);

				mItemScroller.RefreshInfoButton(mCurrentSelectedItemSlot.Occupied);
				UpdateHighlightedLevel();
			}
		}

		private void HandleOnItemDroppedOnSlot(global::Game.UIControllers.TBar.Components.Item item, global::Game.UIControllers.TBar.Components.ItemSlot slot)
		{
			CurrentSelectedItem = item;
			CurrentSelectedItemSlot = slot;
		}

		/// <summary>
		/// If the item dropped in the wrong place was the current selection, the selection moves to
		/// the scroller entry with the same path. That entry is null when the scroller does not
		/// show it.
		/// </summary>
		private void HandleOnItemDroppedInvalid(global::Game.UIControllers.TBar.Components.Item item)
		{
			if (mItemScroller != null && CurrentSelectedItem == item)
			{
				CurrentSelectedItem = mItemScroller.FindItemInScroller(item.mContextPath.FullContextPath);
			}
		}
		#endregion

		#region Selection Tween
		/// <summary>
		/// Shows the empty-slot sprite or the equipped sprite based on occupancy, moves both to the
		/// slot, and puts them one depth above the slot's widget so they draw on top. For example,
		/// a slot at depth 10 puts both sprites at 11.
		/// </summary>
		private void SetSelectionSprite()
		{
			if (mCurrentSelectedItemSlot == null)
			{
				return;
			}

			if (mSlotSelectionSprite != null && mEquippedSlotSelectionSprite != null)
			{
				NGUITools.SetActive(mSlotSelectionSprite.gameObject, mCurrentSelectedItemSlot.Occupied == null);
				NGUITools.SetActive(mEquippedSlotSelectionSprite.gameObject, mCurrentSelectedItemSlot.Occupied != null);

				mSlotSelectionSprite.transform.localPosition = mCurrentSelectedItemSlot.transform.localPosition;
				mEquippedSlotSelectionSprite.transform.localPosition = mCurrentSelectedItemSlot.transform.localPosition;

				UIWidget selectionWidget = mSlotSelectionSprite.GetComponent<UIWidget>();
				UIWidget equippedSelectionWidget = mEquippedSlotSelectionSprite.GetComponent<UIWidget>();
				UIWidget slotWidget = mCurrentSelectedItemSlot.GetComponent<UIWidget>();

				if (selectionWidget != null && equippedSelectionWidget != null && slotWidget != null)
				{
					selectionWidget.depth = slotWidget.depth + 1;
					equippedSelectionWidget.depth = slotWidget.depth + 1;
				}
			}
		}

		/// <summary>
		/// Restarts both scale tweens from their first frame so every new selection pulses again.
		/// </summary>
		private void ResetSelectionTween()
		{
			if (mSelectionScaleTween != null)
			{
				mSelectionScaleTween.ResetToBeginning();
				mSelectionScaleTween.PlayForward();
			}

			if (mEquippedSelectionScaleTween != null)
			{
				mEquippedSelectionScaleTween.ResetToBeginning();
				mEquippedSelectionScaleTween.PlayForward();
			}
		}
		#endregion

		#region Slot Management
		/// <summary>
		/// Acts only when no slot is selected. It selects the group's first available slot; when
		/// that slot is filled, its category is shown and its item queued for selection, and when
		/// it is empty the scroller is cleared.
		/// </summary>
		private void HighlightNextValidSlot(bool forceFindEmpty)
		{
			if (mSlotGroupManager == null || mSlotGroupManager.SlotGroup == null)
			{
				return;
			}

			if (mCurrentSelectedItemSlot == null)
			{
				// Get the next empty slot
				CurrentSelectedItemSlot = mSlotGroupManager.SlotGroup.ReturnFirstAvailableSlot(mSlotGroupManager.IsInternalActive());
				if (mCurrentSelectedItemSlot != null && CurrentSelectedItemSlot.Occupied != null)
				{
					SpawnCategoryItemList(mCategories[mCurrentSelectedItemSlot.Occupied.CurrentCategory].ToArray(), mCurrentSelectedItemSlot.Occupied.CurrentCategory, false);
					UpdateItem(CurrentSelectedItemSlot.Occupied.mContextPath.Path);
				}
				else
				{
					UpdateAddButton();
					mItemScroller.SetInfoButton(false);

					// remove all items from the item scroller to reset it
					if (mItemScroller != null)
					{
						mItemScroller.RemoveAllItems();
						mItemScroller.ClearCurrentCategory();
					}
				}

				UpdateHighlightedLevel();
			}
		}

		private void RemoveItemInSlot()
		{
			if (mCurrentSelectedItemSlot != null)
			{
				mCurrentSelectedItemSlot.RemoveItemFromSlot();
			}
		}

		/// <summary>
		/// The button opens the equipping selector only when a slot is selected. UpdateAddButton
		/// sets the state to "normal" exactly when none is.
		/// </summary>
		public void OnAddRemoveButtonPressed()
		{
			if (mAddRemoveButton != null && mAddRemoveButton.CurrentState != "normal")
			{
				SpawnItemSelector(true);
			}
		}

		/// <summary>
		/// Maps the selected slot's tab group to a button state. Categories missing from the switch
		/// keep the previous state. With no slot selected, the state becomes "normal", which
		/// disables the add action.
		/// </summary>
		private void UpdateAddButton()
		{
			// update add/remove button to match category of currently selected slot
			if (mCurrentSelectedItemSlot != null)
			{
				TBarHelper.CATEGORY_FILTERS category = TBarHelper.TabGroupFromSlotType(mCurrentSelectedItemSlot.Type);

				switch (category)
				{
					case TBarHelper.CATEGORY_FILTERS.Weapons:
					case TBarHelper.CATEGORY_FILTERS.Base_Weapon:
					case TBarHelper.CATEGORY_FILTERS.Ship_Weapon:
						mAddRemoveButton.SetState("Weapons");
						break;

					case TBarHelper.CATEGORY_FILTERS.Hanger:
						mAddRemoveButton.SetState("Hangars");
						break;

					case TBarHelper.CATEGORY_FILTERS.Armor:
					case TBarHelper.CATEGORY_FILTERS.Ship_Armor:
					case TBarHelper.CATEGORY_FILTERS.Base_Armor:
						mAddRemoveButton.SetState("Armor");
						break;

					case TBarHelper.CATEGORY_FILTERS.Shields:
					case TBarHelper.CATEGORY_FILTERS.Ship_Shield:
					case TBarHelper.CATEGORY_FILTERS.Base_Shield:
						mAddRemoveButton.SetState("Shields");
						break;

					case TBarHelper.CATEGORY_FILTERS.Special:
					case TBarHelper.CATEGORY_FILTERS.Ship_Special:
					case TBarHelper.CATEGORY_FILTERS.Base_Special:
						mAddRemoveButton.SetState("Specials");
						break;

					case TBarHelper.CATEGORY_FILTERS.Resistance:
						mAddRemoveButton.SetState("Resistance");
						break;

					case TBarHelper.CATEGORY_FILTERS.Mega:
						mAddRemoveButton.SetState("Mega");
						break;
				}

				if(mAddSwapIcon != null)
				{
					if (mCurrentSelectedItemSlot.Occupied != null)
					{
						mAddSwapIcon.spriteName = SWAP_ICON;
					}
					else
					{
						mAddSwapIcon.spriteName = ADD_ICON;
					}
				}
			}
			else
			{
				mAddRemoveButton.SetState("normal");
			}
		}

		/// <summary>
		/// Opens the selector for browsing only, without equipping the chosen item.
		/// </summary>
		public void OnInventoryButtonPressed()
		{
			SpawnItemSelector(false);
		}
		#endregion

		#region Overweight Sounds

		/// <summary>
		/// Hooked to OnOverweight of the ship or module controller given to Init.
		/// </summary>
		private void PlayShipOverweightSound()
		{
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uishipheavy", null));
		}

		private void PlayModuleOverweightSound()
		{
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uimoduleheavy", null));
		}

		#endregion
		#endregion

		#region Enums
		/// <summary>
		/// Selects which equipment list Init loads and is forwarded to the item selector dialog.
		/// </summary>
		public enum IBarType
		{
			Ship,
			Module
		}
		#endregion
	}
}
