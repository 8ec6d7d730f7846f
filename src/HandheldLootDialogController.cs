/*
 * Builds the handheld loot dialog: Init stores the loot table ids, and PopulateTable expands them
 * through LootHelper into item strings that become the dialog's cards.
 */
using System.Collections.Generic;

using Lib.Core.Logging;
using Lib.Core.Utils;

using Game.Entity;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.Utils;

public class HandheldLootDialogController : ScrollingCardDialogController 
{
	private List<string> mCurrentLootTables;
	private List<string> mLootTableItems;
	
	#region Init
	
	public void Init (List<string> lootTables)
	{
		// Calling Init again replaces both lists and rebuilds the cards from the new tables.
		mCurrentLootTables = lootTables;
		PopulateTable();
	}

	#endregion

	#region Populate
	
	private void PopulateTable ()
	{
		mLootTableItems = new List<string>();
		
		//logic order
		mLootTableItems = LootHelper.GetLootItems(mCurrentLootTables);
		
		//now spin through and discovered
		InitialiseCardsFromStrings(mLootTableItems);
	}
		
	#endregion
}
