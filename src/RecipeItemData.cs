/*
 * Holds the table-row data for one recipe and compares and hashes it by RecipePath, so two
 * instances with the same path count as equal.
 */
using Lib.Core;
using Lib.Engine.Components.GUI;

public class RecipeItemData : SyviTia
{
	public string									RecipePath;
	public GenericUIPoolComponent					ItemPool;
	
	public override string							ToString()
	{
		return string.Format(RecipePath);
	}

	public override bool 							Equals(object obj)
	{
		var data = obj as RecipeItemData;

		if(data != null)
		{
			return data.RecipePath == RecipePath;
		}

		// Objects that aren't RecipeItemData fall back to base equality.
		return base.Equals(obj);
	}

	public override int 							GetHashCode()
	{
		if(!string.IsNullOrEmpty(RecipePath))
		{
			return RecipePath.GetHashCode();
		}
		
		return base.GetHashCode();
	}
}
