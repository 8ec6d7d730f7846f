/*
 * Opens a handheld stats popup when a pooled ingredient is pressed. It reads type.type at the
 * pressed path and queues the popup for "/objects." plus that value. Once the prefab loads, that
 * path is handed to the popup's Init.
 */
using Game.UIControllers.Crafting.Web;
using Game.UIControllers.Common.Crafting;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Crafting.Handheld
{
	public class HandheldCraftingDialog : CraftingDialog
	{
		protected override void 								HandleOnPoolItemPressed(string path)
		{
			// A missing type reads as empty, which still yields "/objects." and opens the popup.
			var dataPath = Context.Root.Get(path).GetValueOrElse("type.type", string.Empty);
			var fullPath = "/objects." + dataPath;

			Singleton<UIManager>.Inst.QueueDialog("StatsPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/Crafting/Handheld-CraftingInventoryItemPopup.prefab", 
			Call<GameObject>.Make<string>(OnStatsPopupLoaded, fullPath), RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
		}

		/// <summary>
		/// Receives the path bound through Call.Make; a prefab without the popup component is left
		/// uninitialised.
		/// </summary>
		private void 											OnStatsPopupLoaded(GameObject obj, string dataPath)
		{
			var popup = obj.GetComponent<CraftingInventoryItemPopupDialog>();
			
			if(popup != null)
			{
				popup.Init(dataPath, false);
			}
		}
	}
}
