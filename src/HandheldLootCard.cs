/*
 * Drives one scrolling loot card on handheld screens, bound to an item through the context path
 * set by the base Init. Init shows the discovered view. OnInstantButtonPressed offers coin
 * completion of blueprints through a spend confirmation, and OnInfoButtonPressed picks a detail
 * popup by the item's tag. Unlike the loot table entry, keys are read directly under the card's
 * path, and the popup callbacks receive that path unchanged, with no ".type" suffix.
 */
using UnityEngine;

using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common.BlueprintPopupDialog.Handheld;
using Game.UIControllers.Common.Crafting;
using Game.UIControllers.Common.ResearchPopupDialog.Handheld;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.ManageModuleDialog;
using Game.UIControllers.SpendConfirmation.InitData;

public class HandheldLootCard : ScrollingCardController
{
	[SerializeField] private GameObject m_UndiscoveredContainer;
	[SerializeField] private GameObject m_DiscoveredContainer;
	
	#region Init
	
	/// <summary>
	/// base.Init must run first because it stores the context path every handler reads; the card
	/// then always shows the discovered container.
	/// </summary>
	public override void Init (int index, string contextPath)
	{
		base.Init (index, contextPath);
		m_UndiscoveredContainer.SetActive(false);
		m_DiscoveredContainer.SetActive(true);
	}
	
	#endregion
	
	#region Button Handlers
	
	/// <summary>
	/// Complete immediately.
	/// </summary>
	public void OnInstantButtonPressed ()
	{
		var data = Context.Root.Get(mContextPath);
		
		// Only blueprints can be completed instantly; for any other tag, the press does nothing.
		if (data.GetValueOrElse("tag", string.Empty) == "Blueprint")
		{
			// A missing cost reads as 0, and the confirmation is still queued with that amount.
			var cost = data.GetValueOrElse("instance.completeCost.Coins.cost", 0);
		    // The confirmation holds a callback bound to the context captured now, so the
		    // blueprint completed is the one on this card at press time.
		    Singleton<UIManager>.Inst.QueueDialog(
				new SpendConfirmInitData(cost, 
		                                 Call.Make<Context>(OnConfirmInstantCompleteBlueprint, data),
		                                 gameObject,
		                                 "blueprint_complete"));

		}
	}

	/// <summary>
	/// Runs only after the player confirms the spend, and passes the item's type value to BaseComms
	/// to finish the blueprint.
	/// </summary>
	private void OnConfirmInstantCompleteBlueprint(Context c)
	{
		Singleton<RootView>.Inst.BaseComms.CompleteBlueprint(c.GetValueOrElse("type", string.Empty));
	}


	/// <summary>
	/// Show item info.
	/// </summary>
	public void OnInfoButtonPressed ()
	{
		var data = Context.Root.Get(mContextPath);
		// A missing tag reads as empty and falls through to the plain stats popup at the end.
		string tag = data.GetValueOrElse("tag", string.Empty);	
		
		if (tag == "Blueprint")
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
			Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(data.GetValueOrElse("type", string.Empty),
		                                                        string.Empty,
		                                                        RootView.LAYER_PRIMARY_SUB_DIALOGS,
		                                                        0);
			return;
    	}
		else if(tag == "Consumable")
		{
			// Only Upgrade and Pattern consumables use the crafting inventory popup; other
			// consumables continue to the stats popup.
			if(data.GetValueOrElse("invCategory", string.Empty) == "Upgrade"|| 
			   data.GetValueOrElse("invCategory", string.Empty) == "Pattern")
			{
				Singleton<UIManager>.Inst.QueueDialog("StatsPopup",
			                                          "UIAssets/Prefabs/Platforms/HandheldDevice/Crafting/Handheld-CraftingInventoryItemPopup.prefab",
			                                          Call<GameObject>.Make(OnTokensPopupLoaded),
			                                          RootView.LAYER_PRIMARY_SUB_DIALOGS,
			                                          0);
			return;
    		}
	    }

		// Every other item, with no category excluded, opens the general stats popup.
		Singleton<UIManager>.Inst.QueueDialog("StatsPopup",
	                                          "UIAssets/Prefabs/Platforms/HandheldDevice/Common/Handheld-StatsPopupDialog.prefab",
	                                          Call<GameObject>.Make(OnStatsPopupLoaded),
	                                          RootView.LAYER_PRIMARY_SUB_DIALOGS,
	                                          0);
		
	}

	#region Loaded Callbacks

	private void OnBlueprintPopupDialogLoaded(GameObject obj)
	{
		var component = obj.GetComponent<HandheldBlueprintPopupDialog>();
		if(component != null)
		{
			component.Init(mContextPath);
		}
	}

	private void OnBlueprintStatsPopupLoaded(GameObject obj)
	{
		var component = obj.GetComponent<HandheldStatsPopupDialog>();
		if(component != null)
		{
			component.SetContentPath("completedItem");
			component.Init(mContextPath);
		}
	}

	private void OnStatsPopupLoaded(GameObject obj)
	{
		var component = obj.GetComponent<HandheldStatsPopupDialog>();
		if(component != null)
		{
			component.Init(mContextPath);
		}
	}

	private void OnTokensPopupLoaded(GameObject obj)
	{
		var component = obj.GetComponent<CraftingInventoryItemPopupDialog>();
		if(component != null)
		{
			// The popup is pointed at the card's own path, where the item's keys sit directly.
			component.Init(mContextPath, true);
		}
	}

	#endregion
	#endregion

}
