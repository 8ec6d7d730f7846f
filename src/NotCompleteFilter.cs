/*
 * Crafting table filter that keeps items the player cannot make right now. Filter returns true
 * when the single cost exceeds the owned currency or any part is short, and false otherwise. The
 * recipe the workshop is currently crafting is left out even if unaffordable, because that check
 * runs first.
 */
using System;
using Lib.Engine.GameData;

public class NotCompleteFilter : ITableFilter
{
	public const string NOTCOMPLETE_FILTER_IDENTIFIER = "CUncraftable";
	
	private bool mSelected;

	/// <summary>
	/// Looked up from Context.Root on the first Filter call if still null, then reused on later
	/// calls.
	/// </summary>
	public Context mWorkshopContext = null;

	public NotCompleteFilter ()
	{
	}
	
	public string Identifier
	{
		get { return NOTCOMPLETE_FILTER_IDENTIFIER; }
	}
	
    public string DisplayName
    {
        get { return "[/s.filter_uncraftable]"; }
    }
	
	public string FilterImage
	{
		get { return "ui_icons_context_crafting"; }
	}
	
	public bool DefaultSelectedState
	{
		get { return false; }
	}
	
	public bool ShowCustomFilter
	{
		get { return false; }		
	}
	
	public bool Selected
	{
		get { return mSelected; }
		set 
		{  
			mSelected = value;
		}
	}
	
	public bool CustomCheck
	{
		get { return false; }
	}
	
	public bool Filter(Context itemContext)
	{
		if(mWorkshopContext == null)
		{
			mWorkshopContext = Context.Root.Get("instances.base.Workshop");
		}

		if(mWorkshopContext.GetValueOrElse("stateTag", string.Empty) == "craft")
		{
			// workshop can't have 2 same items in crafting, clear them out
			if(mWorkshopContext.GetValueOrElse("craftingRecipe", string.Empty) == itemContext.GetValueOrElse("type", string.Empty))
			{
				return false;
			}
		}
		
		// For example, a cost of 500 against 300 owned returns true without looking at parts.
		var cost = itemContext.ProcessOrElse("[singleCostAmount]", 0);
		if(cost > itemContext.GetValueOrElse("singleCostType.instance.cur", 0))
		{
			return true;
		}

		var partsCtxt = itemContext.Get("parts");
		if(partsCtxt != null)
		{
			int count = partsCtxt.GetValueOrElse("count", 0);
			for(int i = 0; i < count; i++)
			{
				int cur;
				// Persistent part types are counted from type.cur and others from the consumable's
				// display count. For example, a part needing 3 with 2 owned returns true at that
				// part.
				if(partsCtxt.GetValueOrElse(i + ".type.tag", string.Empty).Contains("Persistent"))
				{
					cur = partsCtxt.GetValueOrElse(i + ".type.cur", 0);
				}
				else
				{
					cur = partsCtxt.GetValueOrElse(i + ".type.consumableInstance.displayCount", 0);
				}
				
				int quantity = partsCtxt.GetValueOrElse(i + ".quantity", 0);
				if(cur < quantity)
				{
					return true;
				}
			}
		}
		
		return false;
	}
}
