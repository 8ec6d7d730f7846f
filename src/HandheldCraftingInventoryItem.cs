/*
 * Opens details when a handheld inventory row is pressed. An item tagged MysteryBox whose Id
 * matches a mystery-box controller in the base shows the mystery-box info dialog. Any other item
 * queues the stats popup, which is initialised with this row's DataPath once its prefab loads.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common.Crafting;
using Game.UIControllers.Crafting.Common;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

public class HandheldCraftingInventoryItem : CraftingInventoryTableItem 
{
	public override void 								OnInventoryItemPressed()
	{
		var ctx = Context.Root.Exists(DataPath) as Context;

		if(ctx != null && ctx.GetValueOrElse("type.tag", string.Empty) == "MysteryBox")
		{
			// When the tag matches but no controller with that Id exists, the press falls through
			// to the stats popup.
			var mb = Singleton<RootView>.Inst.BaseControl.FindObj<MysteryBoxController>(ctx.GetValueOrElse("Id", string.Empty));

			if(mb != null)
			{
				Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(mb, string.Empty, RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
				return;
			}
		}

		Singleton<UIManager>.Inst.QueueDialog("StatsPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/Crafting/Handheld-CraftingInventoryItemPopup.prefab", 
			Call<GameObject>.Make(OnStatsPopupLoaded), RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
	}

	/// <summary>
	/// DataPath is read when the prefab finishes loading, not when the press happened.
	/// </summary>
	private void 										OnStatsPopupLoaded(GameObject obj)
	{
		var popup = obj.GetComponent<CraftingInventoryItemPopupDialog>();
		
		if(popup != null)
		{
			popup.Init(DataPath, false);
		}
	}
}
