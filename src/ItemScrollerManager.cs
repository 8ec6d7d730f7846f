/*
 * Fills a UIGrid with Item objects built from controllers or context path strings and tracks them
 * in mItems. Clicking an item moves a research or blueprint button under it and starts watching
 * that item's blueprint controller. Research labs entering the research state, completed
 * blueprints and grid repositions all trigger OnItemRefresh, which refreshes every item and the
 * buttons for the selected one. Awake subscribes to static, grid, lab and blueprint events, and
 * OnTaldevexDestroy removes those subscriptions. SetCenteredObject keeps one SelectableMonoObject
 * selected at a time.
 */
using System.Collections.Generic;
using System;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.ShipFactory.Components;

public class ItemScrollerManager : TaldevexBehaviour
{   
    /// <summary>
    /// Parent of every spawned item; each reposition of this grid calls OnItemRefresh.
    /// </summary>
    public UIGrid mLayoutGrid;
    
    [SerializeField]
    private Game.UIControllers.Common.ScrollToPosition mScollToPos;
    public GameObject mItemScrollToObject;
    public UIScrollView mScroller;
    public Lib.Engine.UIManagement.DialogController mDialogManager;

    [SerializeField]
    private MultiStateButton mResearchButton;
    
    [SerializeField]
    private MultiStateButton mBlueprintButton;

    /// <summary>
    /// Raised with true whenever a tracked item disposes itself.
    /// </summary>
    public event Action<bool> OnListChanged;
    public event Action<SelectableMonoObject> OnItemSelected;

    public float CentredOnObjectY
    {
        get
        {
            if (mScollToPos != null)
            {
                return mScollToPos.CentreOnObjectTransform.position.y;
            }
            
            // Without a scroll helper the centre height is reported as 0.
            return 0;
        }
    }
    
    public int NumItems
    {
        // Valid only after SpawnItemList has created mItems; before that mItems is null.
        get { return mItems.Count; }
    }

    public string CurrentCategory
    {
        get {return mCurrentCategory;}
    }
    
    /// <summary>
    /// Null until the first SpawnItemList; CreateItem adds to it only when it exists.
    /// </summary>
    protected List<Item> mItems;
    /// <summary>
    /// Zero means not yet computed; SpawnItemList fills it once from the dialog or the grid and
    /// then keeps it.
    /// </summary>
    private int mItemDepth = 0;
    protected SelectableMonoObject mCurrentSelectedItem;

    /// <summary>
    /// Research modules found in Awake, kept so OnTaldevexDestroy can unsubscribe from each one.
    /// </summary>
    private List<ModuleController> mResLabs = null;

    private ContextPathComponent mResearchButtonPath;
    private ContextLabelComponent mResearchButtonLabel;
    
    private ContextPathComponent mBlueprintButtonPath;
    private ContextLabelComponent mBlueprintButtonLabel;
    
    private BlueprintController mCurBlueprintController;
    
    private string mCurrentCategory = string.Empty;

    /// <summary>
    /// Subscribes to static and grid events that OnTaldevexDestroy must remove, or destroyed managers
    /// keep receiving clicks and repositions.
    /// </summary>
    protected virtual void Awake()
    {
        Item.OnItemClicked += HandleOnItemClicked;
        mLayoutGrid.onReposition += OnItemRefresh;
        
        if (mResearchButton != null)
        {
            NGUITools.SetActive(mResearchButton.gameObject, false);
            mResearchButtonPath = mResearchButton.GetComponent<ContextPathComponent>();
            // Takes the first label under the button, inactive children included, so the button
            // needs at least one ContextLabelComponent.
            mResearchButtonLabel = mResearchButton.GetComponentsInChildren<ContextLabelComponent>(true)[0];
        }
        
        if (mBlueprintButton != null)
        {
            NGUITools.SetActive(mBlueprintButton.gameObject, false);
            mBlueprintButtonPath = mBlueprintButton.GetComponent<ContextPathComponent>();
            mBlueprintButtonLabel = mBlueprintButton.GetComponentsInChildren<ContextLabelComponent>(true)[0];
        }

        if (mScollToPos != null && mItemScrollToObject != null)
        {
            mScollToPos.CentreOnObjectTransform = mItemScrollToObject.transform;
        }

        // Only modules whose type.category is "research" and that are not EditModuleController
        // instances are watched.
        if (mResLabs == null)
        {
            mResLabs = new List<ModuleController>();
            ModuleController[] modules = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<ModuleController>();
            foreach (ModuleController moduleController in modules)
            {
                var moduleModel = Lib.Engine.GameData.Context.Root.Get(moduleController.FullContextStr);
                string category;
                if (moduleModel.TryGetValue("type.category", out category) &&
                    !string.IsNullOrEmpty(category) &&
                    category == "research" &&
                    !(moduleController is EditModuleController) )
                {
                    mResLabs.Add(moduleController);
                    moduleController.OnActivityStateChange += OnResearchLabActivityStateChange;
                }
            }
        }
    }
    
    protected override void OnTaldevexDestroy()
    {
        Item.OnItemClicked -= HandleOnItemClicked;
        mLayoutGrid.onReposition -= OnItemRefresh;
        
        // Drops the handler on the blueprint controller watched for the last clicked item.
        DeregisterBlueprintControllerEvent();

        if (mResLabs != null)
        {
            foreach (ModuleController moduleController in mResLabs)
            {
                moduleController.OnActivityStateChange -= OnResearchLabActivityStateChange;
            }
            mResLabs = null;
        }
        base.OnTaldevexDestroy();
    }
    
    private void RegisterBlueprintControllerEvent(string context)
    {
        // Only one blueprint controller is watched at a time; a null lookup leaves nothing
        // watched.
        mCurBlueprintController = Singleton<RootView>.Inst.BaseControl.GetBlueprint(context);
        if (mCurBlueprintController != null)
        {
            mCurBlueprintController.OnBlueprintComplete += OnBlueprintCompleted;
        }
    }
    
    private void DeregisterBlueprintControllerEvent()
    {
        if (mCurBlueprintController != null)
        {
            mCurBlueprintController.OnBlueprintComplete -= OnBlueprintCompleted;
        }
    }
    
    private void OnBlueprintCompleted(string type)
    {
        OnItemRefresh();
    }

    protected virtual void HandleOnItemClicked(Item item, ItemSlot slot)
    {
        // Only check for empty slot - no need to refresh highlight button when swapping slots,
        // as the slot-ed item may not have research buff 
        if (slot == null)
        {
            RefreshResearchButton(item);
            RefreshBlueprintButton(item);
        }
        
        // Path example: "objects.laser_1" becomes "BLU_laser_1", the key used to look up that
        // item's blueprint controller.
        DeregisterBlueprintControllerEvent();
        string context = item.mContextPath.FullContextPath;
        context = context.Replace("objects.", "BLU_");
        RegisterBlueprintControllerEvent(context);
    }

    private void OnResearchLabActivityStateChange(string value)
    {
        // Other activity states are ignored.
        if (value == "research")
        {
            OnItemRefresh();
        }
    }

    private void RefreshResearchButton(Item listItem)
    {
        if (mResearchButton == null)
        {
            return;
        }
        
        ItemSlotTypeByContext itemSlotTypeByContext = listItem as ItemSlotTypeByContext;
        // Items that are not ItemSlotTypeByContext leave the button as it was.
        if (itemSlotTypeByContext != null)
        {
            mResearchButtonPath.Path = itemSlotTypeByContext.ResearchContext;
            mResearchButtonLabel.SetText(itemSlotTypeByContext.ResearchButtonText);
            
            // Shown for researchable items that are not blueprints; RefreshBlueprintButton covers
            // researchable blueprints, so at most one of the two is shown for an item. With a
            // cellHeight of 100 the button sits 5 right of and 60 below the item's local position.
            if (itemSlotTypeByContext.ItemResearchState != ItemSlotTypeByContext.ResearchState.NotResearchable && !itemSlotTypeByContext.IsBlueprint)
            {
                NGUITools.SetActive(mResearchButton.gameObject, true);
                
                var researchButtonPos = itemSlotTypeByContext.transform.localPosition;
                researchButtonPos.x += 5;
                researchButtonPos.y -= ((mLayoutGrid.cellHeight) / 2) + 10; // Arbitrary offset
                
                mResearchButton.transform.localPosition = researchButtonPos;
            }
            else
            {
                NGUITools.SetActive(mResearchButton.gameObject, false);
            }
        }
    }
    
    private void RefreshBlueprintButton(Item listItem)
    {
        if (mBlueprintButton == null)
        {
            return;
        }
        
        ItemSlotTypeByContext itemSlotTypeByContext = listItem as ItemSlotTypeByContext;
        if (itemSlotTypeByContext != null)
        {
            mBlueprintButtonPath.Path = itemSlotTypeByContext.ResearchContext;
            // Always shows the same purchase label text; the path still points at the item's
            // research context.
            mBlueprintButtonLabel.SetText("[/s.purchase:U]");
            
            if (itemSlotTypeByContext.ItemResearchState != ItemSlotTypeByContext.ResearchState.NotResearchable && itemSlotTypeByContext.IsBlueprint)
            {
                NGUITools.SetActive(mBlueprintButton.gameObject, true);
                
                var blueprintButtonPos = itemSlotTypeByContext.transform.localPosition;
                blueprintButtonPos.x += 5;
                blueprintButtonPos.y -= ((mLayoutGrid.cellHeight) / 2) + 10; // Arbitrary offset
                
                mBlueprintButton.transform.localPosition = blueprintButtonPos;
            }
            else
            {
                NGUITools.SetActive(mBlueprintButton.gameObject, false);
            }
        }
    }

    /// <summary>
    /// Clears any previous items, creates one item per controller, then selects the first if
    /// selectdefault is set. An empty array leaves the list empty and selects nothing.
    /// </summary>
    public virtual void SpawnItemList(BaseObjectController[] items, GameObject prefab, string currentCategory, bool selectdefault)
    {
        mCurrentCategory = currentCategory;
        if (mItems == null)
        {
            mItems = new List<Item>();
        }
        else
        {
            RemoveAllItems();
        }

        // The depth is taken from the dialog when one is set, otherwise from the grid.
        if (mItemDepth == 0)
        {
            // Set the dialog depth and just add at the bottom
            if (mDialogManager != null)
            {
                mItemDepth = NGUITools.CalculateNextDepth(mDialogManager.gameObject);
            }
            else
            {
                mItemDepth = NGUITools.CalculateNextDepth(mLayoutGrid.gameObject);
            }
        }
        
        for (int i = 0; i < items.Length; i++)
        {
            AddItem(items[i], prefab);
        }
        
        if (mItems.Count > 0 && selectdefault)
        {
            SelectItem(0);
        }
    }
    
    /// <summary>
    /// Same as the controller overload but builds items from context path strings.
    /// </summary>
    public virtual void SpawnItemList(string[] items, GameObject prefab, string currentCategory, bool selectdefault)
    {
        mCurrentCategory = currentCategory;
        if (mItems == null)
        {
            mItems = new List<Item>();
        }
        else
        {
            RemoveAllItems();
        }

        if (mItemDepth == 0)
        {
            // Set the dialog depth and just add at the bottom
            if (mDialogManager != null)
            {
                mItemDepth = NGUITools.CalculateNextDepth(mDialogManager.gameObject);
            }
            else
            {
                mItemDepth = NGUITools.CalculateNextDepth(mLayoutGrid.gameObject);
            }
        }
        
        for (int i = 0; i < items.Length; i++)
        {
            AddItem(items[i], prefab);
        }
        
        if (mItems.Count > 0 && selectdefault)
        {
            SelectItem(0);
        }
    }
    
    /// <summary>
    /// Only the item whose path equals resItem's path gets true; a null resItem sets every item to
    /// false.
    /// </summary>
    public void UpdateItemListStates(Item resItem = null)
    {
        if (mItems != null)
        {
            for (int i = 0; i < mItems.Count; i++)
            {
                if (resItem != null && resItem.mContextPath.Path == mItems[i].mContextPath.Path)
                {
                    mItems[i].UpdateState(true);
                }
                else
                {
                    mItems[i].UpdateState(false);
                }
            }
        }
    }

    public void RemoveAllItems()
    {
        if (mItems != null)
        {
            // Runs backwards because each pass removes the current entry from mItems.
            for (int i = mItems.Count - 1; i >= 0; i--)
            {
                Item itemToDispose = mItems[i];
                itemToDispose.OnDisposing -= OnItemDisposing;
                itemToDispose.OnRefresh -= OnItemRefresh;
                mItems.Remove(itemToDispose);
                NGUITools.Destroy(itemToDispose.gameObject);
            }
        }
    }

    public void AddItem(BaseObjectController s, GameObject prefab)
    {
        Item item = CreateItem(prefab);
        if (item != null)
        {
            item.Init(s, this, true);
            item.OnRefresh += OnItemRefresh;
        }
        // Asks the grid to reposition on its next update, which in turn triggers OnItemRefresh.
        mLayoutGrid.repositionNow = true;
    }
    
    public void AddItem(string s, GameObject prefab)
    {
        Item item = CreateItem(prefab);
        if (item != null)
        {
            item.Init(s, this, true);
            item.OnRefresh += OnItemRefresh;
        }
        mLayoutGrid.repositionNow = true;
    }

    /// <summary>
    /// Unlike AddItem, places the item at an explicit local position, defaults baseItem to false
    /// and does not request a grid reposition.
    /// </summary>
    public Item AddItemAndReturn(BaseObjectController s, GameObject prefab, Vector3 pos, bool baseItem = false)
    {
        Item item = CreateItem(prefab);
        if (item != null)
        {
            item.Init(s, this, baseItem);
            item.OnRefresh += OnItemRefresh;
            item.transform.localPosition = pos;
            return item;
        }
        return null;
    }

    public Item AddItemAndReturn(string s, GameObject prefab, Vector3 pos, bool baseItem = false)
    {
        Item item = CreateItem(prefab);
        if (item != null)
        {
            item.Init(s, this, baseItem);
            item.OnRefresh += OnItemRefresh;
            item.transform.localPosition = pos;
            return item;
        }

        return null;
    }

    private Item CreateItem(GameObject prefab)
    {
        // The item is created under the grid, and its depth is raised from this manager's own
        // widget when there is one.
        GameObject itemObject = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
        UIWidget widget = GetComponent<UIWidget>();
        if (widget != null)
        {
            NGUITools.AdjustDepth(itemObject, widget.depth);
        }
        Item item = itemObject.GetComponent<Item>();
        if (item != null)
        {
            if (mItems != null)
            {
                mItems.Add(item);
            }
            item.OnDisposing += OnItemDisposing;
            item.OnRefresh += OnItemRefresh;
            return item;
        }

        return null;
    }

    /// <summary>
    /// Called by an item as it disposes; unsubscribes it, drops it from the list and re-lays out
    /// the grid.
    /// </summary>
    private void OnItemDisposing(Item itemToDispose)
    {
        itemToDispose.OnDisposing -= OnItemDisposing;
        itemToDispose.OnRefresh -= OnItemRefresh;
        
        if (mItems != null)
        {
            mItems.Remove(itemToDispose);
        }
        
        mLayoutGrid.repositionNow = true;

      	// An inactive grid keeps only the repositionNow flag and lays itself out once it becomes
      	// active.
      	if( mLayoutGrid.gameObject.activeInHierarchy == true )
            mLayoutGrid.Reposition();
        
        if (OnListChanged != null)
        {
            OnListChanged(true);
        }
    }

    /// <summary>
    /// Refreshes every tracked item and moves the research and blueprint buttons to whichever items
    /// report Selected.
    /// </summary>
    protected virtual void OnItemRefresh()
    {
        if (mItems != null)
        {
            for (int i = 0; i < mItems.Count; i++)
            {
                mItems[i].RefreshItemState();
                if (mItems[i].Selected)
                {
                    RefreshResearchButton(mItems[i]);
                    RefreshBlueprintButton(mItems[i]);
                }
            }
        }
    }

    /// <summary>
    /// Used when an item is moved into a slot, so the list stops managing it.
    /// </summary>
    public void RemoveItemFromItemList(Item it)
    {
        if (mItems != null)
        {
            mItems.Remove(it);
        }
    }

    public void SelectItem(int index)
    {
        // Out-of-range indices, or a list not yet created, are ignored.
        if (mItems != null && index < mItems.Count && index >= 0)
        {
            mItems[index].OnSelectItemSelected();
        }
    }

    public Item FindItemInScroller(string contextPath)
    {
        if (mItems != null)
        {
            // Leading slashes are trimmed on both sides, so "/a/b" matches an item at "a/b".
            string findPath = contextPath.TrimStart('/');

            for (int i = 0; i < mItems.Count; i++)
            {
                string currentstring = mItems[i].mContextPath.Path.TrimStart('/');
                if (mItems[i] != null && currentstring == findPath)
                {
                    return mItems[i];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The item must be non-null.
    /// </summary>
    public virtual void SelectItem(Item item)
    {
        item.OnSelectItemSelected();
    }

    public void ItemScrollToPos(GameObject item)
    {
        // Needs both a scroll helper and an object; in this code it only changes the selection
        // through SetCenteredObject.
        if (mScollToPos != null && item != null)
        {
            SetCenteredObject(item);
        }
    }
    public void SetCenteredObject(GameObject obj)
    {
        // The previous selection is always cleared first, so a null obj just deselects it.
        if (mCurrentSelectedItem != null)
        {
            mCurrentSelectedItem.Select(false);
        }

        if (obj == null)
        {
            return;
        }

        // Objects without a SelectableMonoObject leave nothing selected and raise no event.
        mCurrentSelectedItem = obj.GetComponent<SelectableMonoObject>();

        if (mCurrentSelectedItem != null)
        {
            mCurrentSelectedItem.Select(true);
            if (OnItemSelected != null)
            {
                OnItemSelected(mCurrentSelectedItem);
            }
        }
    }

    public void ClearCurrentCategory()
    {
        // Resets the category to empty, the same value the field starts with.
        mCurrentCategory = string.Empty;
    }
}
