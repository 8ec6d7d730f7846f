using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Attributes;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.ItemMarket.Components
{
  /// <summary>
  /// Component for controlling the state of an item in the Item Market. The reason this needs its own component is that
  /// 1. it needs to had multiple bindings, which is not supported by the base context widget class
  /// 2. it needs to execute complex logic on the bindings
  /// </summary>
  [RequireComponent(typeof(ContextBindDispatchComponent))]
  public sealed class ItemMarketClaimableCheckComponent : ContextBindComponent
  {
    //Normally these two strings would come from the widget but we are overriding, so saves performance to just have it once.
    private const string BIND_STRING = "[resCost][consCost][contents]";
    //We need to bind all of the resources and consumables we can get to monitor the claim availability.
    //NOTE: We have to bind the costs because the inventory data itself can be loaded after this is created on screen. We can get away with this on resources
    //because they are global and should never go away. Consumables change on a crate by crate basis.
    private const string ADDITIONAL_BINDS = "[invData.active][available][purchasequantity]";


    [SerializeField]
    private ContextBindDispatchComponent m_BindDispatch = null;

    [SerializeField]
    private GameObjectEnableTargets[] m_GameObjectTargets = null;

    [SerializeField]
    private TextSetTargets[] m_LabelTargets = null;

    [SerializeField]
    private SpriteSetTarget[] m_SpriteTargets = null;

    [SerializeField]
    private ColourSetTarget[] m_ColourTargets = null;


    /// <summary>
    /// Displays the currently selected state of the component; relevant during debug testing.
    /// </summary>
    [Header("Debugging only")]
    [SerializeField, BitMask(typeof(EnableCondition)), Tooltip("Displays the current state of the component at runtime")]
    private EnableCondition m_CurrentCondition = EnableCondition.None;

    //Utility flag for making testing easier.
    private bool mLogSelectedConditions = false;

    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ItemMarketClaimableCheckComponent));

    /// <summary>
    /// Unregisters after the base teardown so the dispatch component stops calling back into a
    /// destroyed component.
    /// </summary>
    protected override void OnTaldevexDestroy()
    {
      base.OnTaldevexDestroy();
      UnregisterFromBindDispatch();
    }

    #region Setting up bind dispatch

    private void SetupBindDispatch(string bindString)
    {
      // Removing the handler first keeps repeated rebinds from stacking duplicate subscriptions,
      // since UpdateValue runs this on every context change.
      UnregisterFromBindDispatch();
      if (m_BindDispatch != null)
      {
        // The handler is attached before the bind string is set, so an update raised while
        // applying the new string is not missed.
        m_BindDispatch.OnBindUpdate += OnBindDispatchContextChanged;
        m_BindDispatch.SetBindString(bindString);
      }
      else
      {
        log.Error("Bind dispatch component not set.");
      }
    }

    private void UnregisterFromBindDispatch()
    {
      if (m_BindDispatch != null)
      {
        m_BindDispatch.OnBindUpdate -= OnBindDispatchContextChanged;
      }
    }

    #endregion

    /// <summary>
    /// The base widget binds only these three lists; a change to any of them rebuilds the wider
    /// bind string held by the dispatch component.
    /// </summary>
    public override string GetBindString()
    {
      return BIND_STRING;
    }


    #region Setting up binding string

    /// <summary>
    /// Adds one current-amount bind per resource cost. An entry with no type name still appends a
    /// path, one with an empty type segment.
    /// </summary>
    private void GenerateResourceCostBinds(Context context, StringBuilder bindStringBuilder)
    {
      IContextList costList = context.Exists("resCost") as IContextList;
      if (costList != null && costList.ListCount > 0)
      {
        costList.ForEachListValue((key, value) =>
        {
          Context typeContext = value as Context;
          if (typeContext != null)
          {
            string typeName = typeContext.GetValueOrElse("type.type", string.Empty);
            bindStringBuilder.Append("[/objects.").Append(typeName).Append(".instance.cur]");
          }
        });
      }
    }

    /// <summary>
    /// Adds one count bind per consumable cost. This is not called by
    /// GenerateBindStringForDispatchComponent, which reads the combined "allCost" list instead.
    /// </summary>
    private void GenerateConsumableCostBinds(Context context, StringBuilder bindStringBuilder)
    {
      IContextList costList = context.Exists("consCost") as IContextList;
      if (costList != null && costList.ListCount > 0)
      {
        costList.ForEachListValue((key, value) =>
        {
          Context typeContext = value as Context;
          if (typeContext != null)
          {
            string typeName = typeContext.GetValueOrElse("type.type", string.Empty);
            bindStringBuilder.Append("[/objects.").Append(typeName).Append(".consumableInstance.count]");
          }
        });
      }
    }

    /// <summary>
    /// Each cost entry binds its consumable count when tagged "Consumable" and its resource current
    /// amount otherwise, so any other tag is treated as a resource.
    /// </summary>
    private void GenerateConsumableOrResourceCostBinds(Context context, StringBuilder bindStringBuilder)
    {
      IContextList costList = context.Exists("allCost") as IContextList;
      if (costList != null && costList.ListCount > 0)
      {
        costList.ForEachListValue((key, value) =>
        {
          Context typeContext = value as Context;
          if (typeContext != null)
          {
            string typeName = typeContext.GetValueOrElse("type.type", string.Empty);
            string tag = typeContext.GetValueOrElse("type.tag", string.Empty);
            if (tag == "Consumable")
            {
              bindStringBuilder.Append("[/objects.").Append(typeName).Append(".consumableInstance.count]");
            }
            else
            {
              bindStringBuilder.Append("[/objects.").Append(typeName).Append(".instance.cur]");
            }
          }
        });
      }
    }

    /// <summary>
    /// Binds the paths that decide how far each content type is from its max, so the at-max state
    /// refreshes when storage changes.
    /// </summary>
    private void GenerateContentsBinds(Context context, StringBuilder bindStringBuilder)
    {
      IContextList contentsList = context.Exists("contents") as IContextList;
      if (contentsList != null && contentsList.ListCount > 0)
      {
        //Grab the root context objects reference so we don't have to keep grabbing it from the root object.
        Context rootObjContext = Context.Root.Get("objects");

        contentsList.ForEachListValue((key, value) =>
        {
          Context itemContext = value as Context;
          if (itemContext != null)
          {
            //Grab the type context and type name too.
            string typeName = itemContext.GetValueOrElse("type.type", string.Empty);
            if (!string.IsNullOrEmpty(typeName))
            {
              // Types not found under the root objects context are skipped and get no binds.
              Context typeContext = rootObjContext.Exists(typeName) as Context;
              if (typeContext != null)
              {
                //Grab how many elements remain. If greater than 0, we don't necessary have to keep bindings. If it has no more remaining
                //space, it may have been turned into something else.
                string[] bindPaths = global::Game.Utils.GameContextUtils.GetRemainingTillMaxBindPaths(typeContext);
                if (bindPaths != null && bindPaths.Length > 0)
                {
                  // The shared builder holds the common "[/objects.<type>." prefix. AppendAndReset
                  // trims it back to that prefix after each path, so each bind is
                  // "[/objects.<type>.<path>]".
                  StringBuilder strBuilder = Lib.Core.Utils.StringUtil.EmptyStringBuilder;
                  strBuilder.Append("[/objects.").Append(typeName).Append('.');

                  int bindPathStartIndex = strBuilder.Length;
                  foreach (string path in bindPaths)
                  {
                    bindStringBuilder.Append( strBuilder.Append(path).AppendAndReset(']', bindPathStartIndex));
                  }
                }             
              }
            }
          }
        });
      }
    }

    /// <summary>
    /// The rebuilt string always starts with the fixed active, available and quantity binds,
    /// followed by the cost binds and then the content binds.
    /// </summary>
    private void GenerateBindStringForDispatchComponent(Context context)
    {
      StringBuilder strBuilder = new StringBuilder(512);
      strBuilder.Append(ADDITIONAL_BINDS);

      GenerateConsumableOrResourceCostBinds(context, strBuilder);

      GenerateContentsBinds(context, strBuilder);

      SetupBindDispatch(strBuilder.ToString());
    }

    #endregion

    protected override void UpdateValue(Context context)
    {
      GenerateBindStringForDispatchComponent(context);
    }

    #region Changing item state

    /// <summary>
    /// An empty include mask matches every state, and an empty exclude mask excludes nothing. For
    /// example, include NotEnoughResources|NotEnoughConsumables with exclude Claimable matches
    /// state 4 but not state 4|1.
    /// </summary>
    private bool TestCondition(EnableCondition state, EnableCondition enableConditions, EnableCondition excludedConditions)
    {
      bool matchesCondition = (enableConditions & state) != 0;
      bool excludedByCondition = (excludedConditions & state) != 0;
      // Matching any one include bit is enough; any one exclude bit rejects the target.
      return (enableConditions == 0 || matchesCondition) && (excludedConditions == 0 || !excludedByCondition);
    }

    private void SetActiveStateGameObjects(EnableCondition state)
    {
      if (m_GameObjectTargets != null && m_GameObjectTargets.Length > 0)
      {
        foreach (GameObjectEnableTargets condition in m_GameObjectTargets)
        {
          if (TestCondition(state, condition.m_Conditions, condition.m_NotConditions))
          {
            if (mLogSelectedConditions)
            {
              log.Trace(FullContextPath + ": GameObject State Selected. Conditions: ", condition.m_Conditions,
                ", Not: ", condition.m_NotConditions, ", Name: ", condition.m_Name);
            }
            // Several entries can match the same state. They are applied in array order, so a
            // later entry's enable or disable wins over an earlier one on a shared object.
            EnableUnityEngineObjects(condition.m_EnableTargets, true); EnableUnityEngineObjects(condition.m_DisableTargets, false);
          }
        }
      }
    }

    private void SetActiveStateLabels(EnableCondition state)
    {
      if (m_LabelTargets != null && m_LabelTargets.Length > 0)
      {
        foreach (TextSetTargets condition in m_LabelTargets)
        {
          if (TestCondition(state, condition.m_Conditions, condition.m_NotConditions) && condition.m_Targets != null && condition.m_Targets.Length > 0)
          {
            if (mLogSelectedConditions)
            {
              log.Trace(FullContextPath + ": Label State Selected. Conditions: ", condition.m_Conditions,
                ", Not: ", condition.m_NotConditions, ", Name: ", condition.m_Name);
            }
            foreach (ContextLabelComponent target in condition.m_Targets)
            {
              if (target != null)
              {
                // When several label entries match, the last matching entry's text is the one that
                // stays.
                target.SetText(condition.m_Text);
              }
            }
          }
        }
      }
    }

    private void SetActiveStateSprites(EnableCondition state)
    {
      if (m_SpriteTargets != null && m_SpriteTargets.Length > 0)
      {
        foreach (SpriteSetTarget condition in m_SpriteTargets)
        {
          if (TestCondition(state, condition.m_Conditions, condition.m_NotConditions) && condition.m_Targets != null && condition.m_Targets.Length > 0)
          {
            if (mLogSelectedConditions)
            {
              log.Trace(FullContextPath + ": Sprite State Selected. Conditions: ", condition.m_Conditions,
                ", Not: ", condition.m_NotConditions, ", Name: ", condition.m_Name);
            }
            foreach (UISprite target in condition.m_Targets)
            {
              if (target != null)
              {
                target.spriteName = condition.m_SpriteName;
              }
            }
          }
        }
      }
    }

    private void SetActiveColourStates(EnableCondition state)
    {
      if (m_ColourTargets != null && m_ColourTargets.Length > 0)
      {
        foreach (ColourSetTarget condition in m_ColourTargets)
        {
          if (TestCondition(state, condition.m_Conditions, condition.m_NotConditions) && condition.m_Targets != null && condition.m_Targets.Length > 0)
          {
            if (mLogSelectedConditions)
            {
              log.Trace(FullContextPath + ": Color State Selected. Conditions: ", condition.m_Conditions,
                ", Not: ", condition.m_NotConditions, ", Name: ", condition.m_Name);
            }
            foreach (UIWidget target in condition.m_Targets)
            {
              if (target != null)
              {
                target.color = condition.m_Colour;
              }
            }
          }
        }
      }
    }

    private void SetActiveState(EnableCondition state)
    {
      // Stored so the debug context menu can replay the last state without a rebind.
      m_CurrentCondition = state;
      SetActiveStateGameObjects(state);
      SetActiveStateLabels(state);
      SetActiveStateSprites(state);
      SetActiveColourStates(state);
    }

    #endregion

    #region Testing if an item is claimable

    /// <summary>
    /// Returns an at-max flag for the contents. It only clears claimable when no content type has
    /// room left; it never sets claimable to true.
    /// </summary>
    private EnableCondition GetContentState(Context context, ref bool claimable)
    {
      IContextList contentList = context.Exists("contents") as IContextList;
      if (contentList != null && contentList.ListCount > 0)
      {
        //Test the contents to determine what conditions are showing.
        bool anyNotAtMax = false, allAtMax = true;
        Context singularTypeContext = null;
        foreach (var contentValue in contentList.GetValueIterator())
        {
          Context item = contentValue as Context;
          if (item != null)
          {
            Context typeContext = item.Exists("type") as Context;
            if (typeContext != null)
            {
              bool atMax;
              // The atMax output is not read; only remaining decides. A remaining of 0 or less
              // counts the item as full.
              int remaining = global::Game.Utils.GameContextUtils.GetRemainingTillMax(typeContext, out atMax);
              if (remaining > 0)
              {
                anyNotAtMax = true;
              }
              else
              {
                singularTypeContext = typeContext;
                allAtMax = false;
              }
            }
            else
            {
              // An item with no type context is counted as full here, and typeContext is null at
              // this point, so it sets singularTypeContext to null.
              singularTypeContext = typeContext;
              allAtMax = false;
            }            
          }
        }

        //If no item is at max, no at-max state applies.
        if (allAtMax)
        {
          return EnableCondition.None;
        }

        //If all aren't at max we are claimable.
        claimable = anyNotAtMax && claimable;

        //Otherwise if there is a singular context left, have a special state for it.
        if (singularTypeContext != null && contentList.ListCount == 1)
        {
          string type = singularTypeContext.GetValueOrElse("tag", string.Empty);
          switch (type)
          {
            case "Consumable":
              return EnableCondition.AtMaxConsumableOnly;
            case "Resource":
              return EnableCondition.AtMaxResourceOnly;
            case "Blueprint":
              return EnableCondition.AtMaxBlueprintOnly;
          }
        }

        //Default case to make sure we have a state. There was no singular item in the category or more than one so return the generic state.
        return EnableCondition.AtMaxGeneric;

      }
      return EnableCondition.None;
    }

    /// <summary>
    /// Walks the combined cost list. A short consumable or an "Amber" shortfall returns at once;
    /// resource shortfalls keep scanning so the no-space state can win.
    /// </summary>
    private EnableCondition GetConsumableOrResourceState(Context context, ref bool claimable)
    {  
      IContextList costList = context.Exists("allCost") as IContextList;

      //The window should clear this data if they have no valid selection yet so if we hit this default case we just want to not claim and enable no states.
      EnableCondition result = EnableCondition.None;

      //Grab the quantity of elements the player wants to purchase 
      int purchaseQuantity = Context.Root.GetValueOrElse("dialog.itemmarket.purchasequantity", 1);
      if (costList != null && costList.ListCount > 0)
      {
        foreach (var costValue in costList.GetValueIterator())
        {    
          Context currentItem = costValue as Context;
          if (currentItem != null)
          {
            string tag = currentItem.GetValueOrElse("type.tag", string.Empty);
            if (tag == "Resource")
            {
              int resourceQuantity = currentItem.GetValueOrElse("quantity", 0) * purchaseQuantity;
              Context typeContext = currentItem.Exists("type") as Context;
              if (typeContext != null)
              {
                int currentElement = typeContext.GetValueOrElse("instance.cur", 0);
                if (resourceQuantity > currentElement)
                {
                  string type = typeContext.GetValueOrElse("type", string.Empty);
                  // An "Amber" shortfall returns straight away with claimable cleared. Other
                  // resource shortfalls leave claimable untouched and only set a display state.
                  if (type == "Amber")
                  {
                    claimable = false;
                    return EnableCondition.NotEnoughResourcesNonPurchaseable;
                  }

                  int maxResource = typeContext.GetValueOrElse("instance.max", 0);
                  // The cost exceeds storage capacity, so it cannot be met by gathering more. This
                  // state overrides a plain NotEnoughResources found earlier.
                  if (resourceQuantity > maxResource)
                  {
                    result = EnableCondition.NotEnoughResourcesNoSpace;
                  }
                  else if (result == EnableCondition.None)
                  {
                    result = EnableCondition.NotEnoughResources;
                  }
                }
              }
            }
            
            if (tag == "Consumable")
            {
              EnableCondition state = GetConsState(currentItem, purchaseQuantity, ref claimable);
              if (state != EnableCondition.None)
              {
                return state;
              }
            }
          }
        }
        
      }

      return result;
    }

    /// <summary>
    /// Consumables have no storage cap, so the only check is owned count against quantity times
    /// purchase count.
    /// </summary>
    private EnableCondition GetConsState(Context currentItem, int purchaseQuantity, ref bool claimable)
    {
      //NOTE: we don't track consumable space, they have unlimited.
      int cost = currentItem.GetValueOrElse("quantity", 0) * purchaseQuantity;
      int currentConsumableCount = currentItem.GetValueOrElse("type.consumableInstance.count", 0);
      if (cost > currentConsumableCount)
      {
        claimable = false;
        return EnableCondition.NotEnoughConsumables;
      }

      return EnableCondition.None;
    }

    /// <summary>
    /// Not called by OnBindDispatchContextChanged, which uses the combined-list path instead.
    /// </summary>
    private EnableCondition GetConsumableState(Context context, ref bool claimable)
    {
      IContextList costList = context.Exists("consCost") as IContextList;

      //Grab the quantity of elements the player wants to purchase 
      int purchaseQuantity = Context.Root.GetValueOrElse("dialog.itemmarket.purchasequantity", 1);
      if (costList != null && costList.ListCount > 0)
      {
        foreach (var costValue in costList.GetValueIterator())
        {
          Context currentItem = costValue as Context;
          if (currentItem != null)
          {
            int cost = currentItem.GetValueOrElse("quantity", 0) * purchaseQuantity;

            //NOTE: we don't track consumable space, they have unlimited.
            int currentConsumableCount = currentItem.GetValueOrElse("type.consumableInstance.count", 0);
            if (cost > currentConsumableCount)
            {
              claimable = false;
              return EnableCondition.NotEnoughConsumables;
            }
          }
        }
      }

      return EnableCondition.None;
    }

    /// <summary>
    /// The same resource rules as the combined check, minus the consumable branch. It is not called
    /// by OnBindDispatchContextChanged.
    /// </summary>
    private EnableCondition GetResourceState(Context context, ref bool claimable)
    {
      //The window should clear this data if they have no valid selection yet so if we hit this default case we just want to not claim and enable no states.
      EnableCondition result = EnableCondition.None;

      //Grab the quantity of elements the player wants to purchase 
      int purchaseQuantity = Context.Root.GetValueOrElse("dialog.itemmarket.purchasequantity", 1);

      IContextList costList = context.Exists("allCost") as IContextList;
      if (costList != null && costList.ListCount > 0)
      {
        foreach (var costValue in costList.GetValueIterator())
        {          
          Context currentItem = costValue as Context;
          if (currentItem != null)
          {
            string tag = currentItem.GetValueOrElse("type.tag", string.Empty);
            if (tag == "Resource")
            {
              int resourceQuantity = currentItem.GetValueOrElse("quantity", 0) * purchaseQuantity;
              Context typeContext = currentItem.Exists("type") as Context;
              if (typeContext != null)
              {
                int currentElement = typeContext.GetValueOrElse("instance.cur", 0);
                if (resourceQuantity > currentElement)
                {
                  string type = typeContext.GetValueOrElse("type", string.Empty);
                  if(type == "Amber")
                  {
                    claimable = false;
                    return EnableCondition.NotEnoughResourcesNonPurchaseable;
                  }

                  int maxResource = typeContext.GetValueOrElse("instance.max", 0);
                  if (resourceQuantity > maxResource)
                  {
                    result = EnableCondition.NotEnoughResourcesNoSpace;
                  }
                  else if(result == EnableCondition.None)
                  {
                    result = EnableCondition.NotEnoughResources;
                  }
                }
              }
            }
          }
        }
      }

      return result;
    }

    #endregion

    /// <summary>
    /// The checks run in priority order: no stock, then inventory inactive, then contents and
    /// costs. The first two give one exclusive state and never set Claimable.
    /// </summary>
    private void OnBindDispatchContextChanged(Context context)
    {
      //First grab relevant root data.
      EnableCondition itemState = EnableCondition.None;

      int active = context.GetValueOrElse("invData.active", 0);
      // A missing value defaults to -1, so only an explicit 0 counts as out of stock.
      int available = context.GetValueOrElse("available", -1);

      if (available == 0)
      {
        itemState = EnableCondition.StockLimitReached;
      }
      else if (active != 1)
      {
        itemState = EnableCondition.InventoryDisabled;
      }
      else
      {     
        //Default claimable to true, we'll have each function affect it. We need to also consider the specific reasons as well.
        bool isClaimable = true;

        //Check the items within the bundle, the player may already be at full capacity for the type
        //they are trying to purchase.
        itemState |= GetContentState(context, ref isClaimable);

        // Results are OR'd together, so an at-max flag and a cost flag can show at the same time
        // alongside or without Claimable.
        itemState |= GetConsumableOrResourceState(context, ref isClaimable);

        //We didn't find any reason we couldn't purchase the item. Set the claimable state.
        if (isClaimable)
        {
          itemState |= EnableCondition.Claimable;
        }
      }

      //Get the state from the context below, then set the active state flags.
      SetActiveState(itemState);
    }

    #region Debugging functions

    /// <summary>
    /// This function helps unity by triggering a log print of all the conditions. Run after full rebind to update.
    /// </summary>
    [ContextMenu("Log Selected Conditions")]
    public void LogSelectedConditions()
    {
      // Logging is on only for this synchronous reapply of the stored state.
      mLogSelectedConditions = true;
      SetActiveState(m_CurrentCondition);
      mLogSelectedConditions = false;
    }

    [ContextMenu("Rebind And Log Selected Conditions")]
    public void LogAndRebindSelectedConditions()
    {
      mLogSelectedConditions = true;
      // The flag is cleared as soon as the call returns, so the rebind's updates are logged only
      // if they are delivered during that call.
      m_BindDispatch.ForceFullRebind();
      mLogSelectedConditions = false;
    }

    #endregion

    #region Container items

    /// <summary>
    /// The values are distinct bits, so the states combine as a mask, and target masks in the
    /// inspector can select any combination.
    /// </summary>
    [Flags]
    public enum EnableCondition
    {
      None = 0,
      Claimable = 1 << 0,
      NotEnoughConsumables = 1 << 1,
      NotEnoughResources = 1 << 2,
      NotEnoughResourcesNoSpace = 1 << 3,
      NotEnoughResourcesNonPurchaseable = 1 << 4,

      //If all elements of the item at max, or the item only have one element and it is at max, we use one of the custom singular states. If
      //it is a bundle of different types all of them are at max we use the generic state.
      AtMaxGeneric = 1 << 5,
      AtMaxConsumableOnly = 1 << 6,
      AtMaxResourceOnly = 1 << 7,
      AtMaxBlueprintOnly = 1 << 8,

      StockLimitReached = 1 << 9,
      InventoryDisabled = 1 << 10
    }

    [Serializable]
    public struct GameObjectEnableTargets
    {
      public string m_Name;
      [BitMask(typeof(EnableCondition))]
      public EnableCondition m_Conditions;
      [BitMask(typeof(EnableCondition))]
      public EnableCondition m_NotConditions;
      public GameObject[] m_EnableTargets;
      public GameObject[] m_DisableTargets;
    }

    [Serializable]
    public struct TextSetTargets
    {
      public string m_Name;
      [BitMask(typeof(EnableCondition))]
      public EnableCondition m_Conditions;
      [BitMask(typeof(EnableCondition))]
      public EnableCondition m_NotConditions;
      public string m_Text;
      public ContextLabelComponent[] m_Targets;
    }

    [Serializable]
    public struct SpriteSetTarget
    {
      public string m_Name;
      [BitMask(typeof(EnableCondition))]
      public EnableCondition m_Conditions;
      [BitMask(typeof(EnableCondition))]
      public EnableCondition m_NotConditions;
      public string m_SpriteName;
      public UISprite[] m_Targets;
    }

    [Serializable]
    public struct ColourSetTarget
    {
      public string m_Name;
      [BitMask(typeof(EnableCondition))]
      public EnableCondition m_Conditions;
      [BitMask(typeof(EnableCondition))]
      public EnableCondition m_NotConditions;
      public Color m_Colour;
      public UIWidget[] m_Targets;
    }

    #endregion
  }
}
