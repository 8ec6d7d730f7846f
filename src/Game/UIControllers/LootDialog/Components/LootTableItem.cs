/*
 * Shows one loot-table entry whose data is a context path string. When the entry is selected, it
 * opens the detail popup that matches the item found at that path. OnCreate and OnReturn switch
 * the entry's display on and off around its use, and OnButtonClicked reports the path to the
 * owning table. OnItemSelected reads the item's tag and inventory category to choose a popup. Each
 * loaded callback then points the popup at the item's type node by appending ".type" to the stored
 * path.
 */
using UnityEngine;

using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

using Game.Entity;
using Game.UIControllers.Common.BlueprintPopupDialog;
using Game.UIControllers.Common.BlueprintPopupDialog.Handheld;
using Game.UIControllers.Common.Crafting;
using Game.UIControllers.Common.ResearchPopupDialog;
using Game.UIControllers.Common.ResearchPopupDialog.Handheld;
using Game.UIControllers.ManageModuleDialog;

namespace Game.UIControllers.LootDialog.Components
{
	public class LootTableItem : DynamicTaldevexTableItem 
	{
		/// <summary>
		/// Holds the context path taken from Data in OnCreate; every lookup and popup callback
		/// reads it from here.
		/// </summary>
		[SerializeField] private ContextPathComponent m_Path = null;
		[SerializeField] private GameObject m_DiscoveredContainer = null;	
		
		/// <summary>
		/// These objects are hidden on both create and return, so an entry that is returned and
		/// created again never starts with any of them showing.
		/// </summary>
		[SerializeField] private GameObject[] m_ResetObjects  = null;
		
		//state
		protected override void OnCreate()
		{
			for(int i=0; i<m_ResetObjects.Length; i++)
			{
				m_ResetObjects[i].SetActive(false);
			}
			
			base.OnCreate();
			
			// Data is expected to be the item's context path; the as-cast leaves Path null for
			// anything that is not a string.
			m_Path.Path = this.Data as string;
			m_DiscoveredContainer.SetActive(true);
		}
		
		protected override void OnReturn()
		{
			m_DiscoveredContainer.SetActive(false);
			for(int i=0; i<m_ResetObjects.Length; i++)
			{
				m_ResetObjects[i].SetActive(false);
			}
			
			base.OnReturn();
		}
				
		public void OnButtonClicked()
		{
			// The path is handed to the table twice, once as the untyped data object and once cast
			// to string.
			mTable.OnItemClicked(this.Data, (string)this.Data);	
		}
		
		// selection
		public void OnItemSelected()
		{
			//getContext
			Context context = Context.Root.Get(m_Path.Path);
			// Missing keys read as an empty string, so an item with no tag or category skips every
			// named branch below and reaches the final check, where it gets the stats popup.
			string tag = context.GetValueOrElse("type.tag", string.Empty);
			string invCategory = context.GetValueOrElse("type.invCategory", string.Empty);
			
			
			if(tag == "Blueprint")
			{
			    Singleton<UIManager>.Inst.QueueDialog("BlueprintPopup",
			                                          "UIAssets/Prefabs/UI/Popups/BlueprintPopupDialog.prefab",
			                                          Call<GameObject>.Make(OnBlueprintPopupDialogLoaded),
			                                          RootView.LAYER_PRIMARY_SUB_DIALOGS, 
			                                          0);
				return;
		    }
			else if(tag == "MysteryBox")
			{
				// Mystery boxes open through the event manager, keyed by the type.type value
				// rather than the path, so no loaded callback is involved.
				Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(context.GetValueOrElse("type.type", string.Empty),
						                                            string.Empty, 
			                                                        RootView.LAYER_PRIMARY_SUB_DIALOGS, 
			                                                        0);
				return;
			}
			else if(tag == "Consumable")
			{
				// Consumables in any other category drop out of this branch and fall through to
				// the general stats popup below.
				if(invCategory == "Upgrade" || invCategory == "Pattern")
				{
				    Singleton<UIManager>.Inst.QueueDialog("StatsPopup",
				                                          "UIAssets/Prefabs/Platforms/HandheldDevice/Crafting/Handheld-CraftingInventoryItemPopup.prefab",
				                                          Call<GameObject>.Make(OnTokensPopupLoaded),
				                                          RootView.LAYER_PRIMARY_SUB_DIALOGS,
				                                          0);
			        return;
				}
		    }

			// Everything not handled above gets the stats popup unless its category is Scrap; for
			// example, tag Consumable with category Scrap opens nothing.
			if(invCategory != "Scrap")
			{
			    Singleton<UIManager>.Inst.QueueDialog("StatsPopup",
			                                          "UIAssets/Prefabs/Platforms/HandheldDevice/Common/Handheld-StatsPopupDialog.prefab",
			                                          Call<GameObject>.Make(OnStatsPopupLoaded),
			                                          RootView.LAYER_PRIMARY_SUB_DIALOGS,
			                                          0);
			    return;
			}
		}
		
		#region Loaded Callbacks

		private void OnBlueprintPopupDialogLoaded(GameObject obj)
		{
			var component = obj.GetComponent<HandheldBlueprintPopupDialog>();
			// If the loaded object lacks the expected dialog component, Init is skipped and the
			// popup is left uninitialised.
			if(component != null)
			{
				// For a stored path P, the popup is given P.type, the node that holds the item's
				// type data.
				var contextPath = string.Format("{0}.type",m_Path.Path);
				component.Init(contextPath);
			}
		}

		private void OnBlueprintStatsPopupLoaded(GameObject obj)
		{
			var component = obj.GetComponent<HandheldStatsPopupDialog>();
			if(component != null)
			{
				component.SetContentPath("type.completedItem");
				var contextPath = string.Format("{0}.type",m_Path.Path);
				component.Init(contextPath);
			}
		}

		private void OnStatsPopupLoaded(GameObject obj)
		{
			var component = obj.GetComponent<HandheldStatsPopupDialog>();
			if(component != null)
			{
				var contextPath = string.Format("{0}.type", m_Path.Path);
				component.Init(contextPath);
			}
		}

		private void OnTokensPopupLoaded(GameObject obj)
		{
			var component = obj.GetComponent<CraftingInventoryItemPopupDialog>();
			if(component != null)
			{
				var contextPath = string.Format("{0}.type", m_Path.Path);
				component.Init(contextPath, true);
			}
		}

		#endregion
	}
}
