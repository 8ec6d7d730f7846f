/*
 * Turns a dictionary of launch parameters into one in-game action: the value under the launch key
 * picks the action and the other keys supply its argument. Processing is skipped when the
 * dictionary is null, or when this is not the first load and a tutorial state other than Inactive
 * is set. Each action logs a trace and hands off to a game singleton such as RootView,
 * GameEventManager or UIManager, and an unknown command is reported through a remote log. The coin
 * store path waits a fixed delay before opening when the Android store is not ready.
 */
using System.Collections.Generic;
using Game.Entity;
using Game.Comms.Platform.Implementation;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Utils;
using Lib.Core.Logging;
using Lib.Core.Components;
using Lib.Engine.Analytics;
using Lib.Engine.Event;
using Game.Controllers.Base;
using Lib.Engine.UIManagement;
using Game.UIControllers.ItemMarket.InitData;
using Lib.Core;
using UnityEngine;

public class LaunchParamHandler : Lib.Core.SyviTia 
{
	// Handled key and values in incoming graphic/btn urls
	public const string KEY_LAUNCH = "launch";
	/// <summary>
	/// Argument keys read alongside the launch command; a missing optional argument becomes an
	/// empty string.
	/// </summary>
	public const string KEY_FLEET_ID = "fleetid";
	public const string KEY_TAB = "tab";
	public const string KEY_WEB_URL = "url";
	public const string KEY_REPLAY_ID = "replay";
    /// <summary>
    /// Read by both the coin store and the item market commands.
    /// </summary>
    public const string KEY_OFFER_ID = "offer";
    public const string KEY_MARKET_CAT_ID = "category";

	/// <summary>
	/// Values recognised under KEY_LAUNCH; each maps to one case of the switch in Process.
	/// </summary>
	public const string VALUE_FLEET_MANAGER = "fleetmanager";
	public const string VALUE_ALLIANCES = "alliances";
	public const string VALUE_BATTLE_REPLAY = "battlereplay";
	public const string VALUE_BROWSER = "browser";
	public const string VALUE_COIN_STORE = "coinstore";
	public const string VALUE_ITEM_MARKET = "itemmarket";

    static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(LaunchParamHandler));

    /// <summary>
    /// Delay before the coin store dialog opens; the delayed call opens it without checking
    /// readiness again.
    /// </summary>
    private float STORE_NOT_READY_WAIT_SECONDS = 3.0f;

	public void Process(Dictionary<string, string> data)
    {
        log.Trace("Process");
        if (data == null)
        {
            log.Warn("No Launch Params to process. Returning");
            return;
        }
        // On the first load launch params run even if a tutorial state is set; later loads drop
        // them while a tutorial is in progress.
        if(Game.Game.Inst.IsFirstLoad == false  &&  Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Inactive)
        {
            log.Info("Ignoring launch params as tutorial is active");
            return;
        }

		string launchCommand;
		// Data without a launch key does nothing, not even a warning.
		if(data.TryGetValue(KEY_LAUNCH, out launchCommand))
        {
            log.Info("Process Launch Command: ", launchCommand);

            switch(launchCommand)
			{
			case VALUE_FLEET_MANAGER:
			    string fleetid;
			    if(!data.TryGetValue(KEY_FLEET_ID, out fleetid))
			        fleetid = string.Empty;
			    OpenFleetManager(fleetid);	
			    break;
			case VALUE_ALLIANCES:
			    string tab;
			    if(!data.TryGetValue(KEY_TAB, out tab))
			        tab = string.Empty;
			    OpenAlliances(tab);	
				break;
			case VALUE_COIN_STORE:
                string offer = data.GetValueOrElse(KEY_OFFER_ID, string.Empty);
                OpenCoinStore(offer);
                break;
			case VALUE_BATTLE_REPLAY:
                string replayId;
                // A replay needs its id; without it the command only logs a warning.
                if (data.TryGetValue(KEY_REPLAY_ID, out replayId))
                    PlayBattleReplay(replayId);
                else
					log.Warn("Could not get replay from data");
				break;
			case VALUE_BROWSER:
                string url;
                // Web links parsed by LaunchParams arrive here with the full link under
                // KEY_WEB_URL.
                if (data.TryGetValue(KEY_WEB_URL, out url))
                    Singleton<Lib.Core.Utils.Services>.Inst.WebService.SpawnExternalUrl(url);
                else
					log.Warn("Could not get url from data");
				break;
            case VALUE_ITEM_MARKET:
                string directPurchaseItemId = data.GetValueOrElse(KEY_OFFER_ID, string.Empty);
                // A direct-purchase offer takes precedence over a category:
                // "launch=itemmarket&offer=A&category=B" starts a purchase of A and ignores B.
                // With neither key, the market opens with an empty category.
                if(!string.IsNullOrEmpty(directPurchaseItemId))
                    PurchaseFromItemMarket(directPurchaseItemId);
                else
                {
                    string categoryId = data.GetValueOrElse(KEY_MARKET_CAT_ID, string.Empty);
                    OpenItemMarket(categoryId);
                }
                break;
			default:
                log.Remote("Error.LaunchParamHandler.Process invalid launch command", "launch command not handled: ", launchCommand);
				break;
			}
		}
	}

    private void OpenFleetManager(string fleetid)
    {
        log.Trace("OpenFleetManager fleetid: ", fleetid);
        Singleton<RootView>.Inst.SpawnRepairYardAtFleetRoot(fleetid);
    }

    private void OpenAlliances(string tab)
    {
        log.Trace("OpenAlliances tab: ", tab);
        Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnAllianceDialog(tab);
    }
		
	private void OpenCoinStore(string offer)
	{
		log.Trace("OpenCoinStore");
        // The direct cast yields null only when PlatformComms is null; the check below treats null
        // the same as a store that is not ready.
        var androidPlatformComms = (AndroidPlatformComms)Game.Game.Inst.PlatformComms;

        if (androidPlatformComms == null || !androidPlatformComms.StoreReady())
        {
            if (androidPlatformComms == null)
                log.Warn("(AndroidPlatformComms)Game.Game.Inst.PlatformComms is null");
            else
                log.Warn("Store is not ready");
            log.Info("OpenCoinStore trigger dialog open delayed by ", STORE_NOT_READY_WAIT_SECONDS, " seconds");
            // The offer is captured in the lambda and the dialog opens after
            // STORE_NOT_READY_WAIT_SECONDS, 3 seconds by default.
            Game.Game.Inst.StartDelayedCallback(() => { Singleton<Game.UIControllers.GameEventManager>.Inst.OpenBuyCoinsDialog(offer, false); }, STORE_NOT_READY_WAIT_SECONDS);
            
            return;
        }

        log.Info("OpenCoinStore trigger dialog open immediately");
        Singleton<Game.UIControllers.GameEventManager>.Inst.OpenBuyCoinsDialog(offer, false);

    }

    private void PurchaseFromItemMarket(string itemId)
    {
        log.Trace("PurchaseFromItemMarket: ", itemId);
        
        ItemMarketController itemMarket = Singleton<RootView>.Inst.BaseControl.ItemMarket;
        // Purchases need a live market controller; the funnel start is logged only when the
        // request is actually made.
        if(Disposable.IsAlive(itemMarket))
        {
            Singleton<AnalyticsService>.Inst.LogFunnel("item_market_direct", "start", "start_direct_purchase", itemId);
            itemMarket.RequestDirectPurchase(itemId);
        }
        else
            log.Remote("ERROR.LaunchParamHandler.PurchaseFromItemMarket", "Unable to start direct purchase as ItemMarket is null.");
    }

    private void OpenItemMarket(string categoryId)
    {
        log.Trace("OpenItemMarket: ", categoryId);

        ItemMarketController itemMarket = Singleton<RootView>.Inst.BaseControl.ItemMarket;
        // The dialog is queued with the category as its market link and the proprietor hidden; the
        // controller check only decides whether it is queued.
        if (Disposable.IsAlive(itemMarket))
            Singleton<UIManager>.Inst.QueueDialog(new ItemMarketInitData{ MarketLink = categoryId, ShowProprietor = false });
        else
            log.Remote("ERROR.LaunchParamHandler.OpenItemMarket", "Unable to open item market as ItemMarket is null.");
    }

	private void PlayBattleReplay(string url)
	{
        log.Trace("PlayBattleReplay url: ", url);
        // The replay value from the launch data is passed on unchanged.
        Singleton<RootView>.Inst.RequestCombatReplayView(url, true);
	}
}
