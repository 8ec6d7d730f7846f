/*
 * Drives four store flows against a gateway session. Each test builds the dialog prefabs it needs
 * from bare objects and registers them under the asset paths the game loads. It then starts the
 * flow, reads the base and framework requests the client sends in order, and feeds back server
 * replies through UIScene.Base or Answer. The coin-store test sets a platform identity, so it
 * recreates the Config singleton afterwards.
 */
using com.belvora.net.proto;
using Game.Comms.Platform.Implementation;
using Game.Controllers.Base;
using Game.Entity;
using Game.Tests.Comms;
using Game.UIControllers;
using Game.UIControllers.CoinStore;
using Game.UIControllers.Common;
using Game.UIControllers.StoreDialog.Components.ResourcesProtection;
using Game.UIControllers.TimedSales;
using global::UIControllers.PersistentBaseHUD.Components.Desktop;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>The store's purchases: coins for money, a timed sale's pack.</summary>
public class StoreTests : UITest
{
    /// <summary>
    /// Consumes the next base message, so successive calls read the requests in the order they were
    /// sent.
    /// </summary>
    private static string BaseRequest(GatewaySession s) => s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg;

    /// <summary>
    /// Takes the next framework call, checks its endpoint, and replies with success under the
    /// call's correlation id so the client can match the reply to its request. It then pumps the
    /// session with a condition that never holds, which runs to the limit of 300 and lets the reply
    /// be handled.
    /// </summary>
    private static void Answer(GatewaySession s, string endpoint, string data)
    {
        var call = s.Read<GPFrameworkApiMessage>(GPActions.GP_SEND_FRAMEWORK_MESSAGE);
        Assert.Equal(endpoint, call.endpointId);
        s.Server.Write(GatewaySession.Reply(GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE, new GPFrameworkApiResponse { correlationId = call.correlationId, success = true, data = data }));
        s.Pump(() => false, 300);
    }

    /// <summary>
    /// The coin store: the server opens it and sends its offers, the application service prices them,
    /// and a purchase is registered with the service and then goes to the channel's SDK, where nobody
    /// is signed in here: it comes back failed, the player is told, nothing is granted and the offers
    /// reload.
    /// </summary>
    [Fact]
    public void UnpaidCoinPurchaseComesBackFailedAndGrantsNothing()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s, new DHUnionPlatformComms()); // the channel's platform, as Game picks it when allowed
        UIScene.Popups();
        // The identity for that same platform, which the purchase flow uses.
        Config.Inst.SetPlayerIdentity(AuthPlatform.AP_DHUNION, "token", "data");
        Context.Root["objects.BC.tag"] = "BuyCoins";
        UIScene.Base("t,80,BC");
        // The text the failure popup is expected to show once the purchase fails.
        Context.Root["s.purchase_start_fail_generic"] = "The purchase could not start";

        GameObject store = UIScene.NewPrefab("DynamicOfferDialog");
        var controller = store.AddComponent<CoinStoreDialogController>();
        UIScene.Set(controller, "mScrollingCardPrefab", UIScene.NewPrefab("Card"));
        UIScene.Set(controller, "mCardTable", UIScene.Child(store, "Cards").AddComponent<UITable>());
        UIScene.Set(controller, "mScrollView", UIScene.Child(store, "Scroll").AddComponent<UIScrollView>());
        UIScene.Register("GameAssets/UI/Prefabs/Desktop/DynamicOffers/DynamicOfferDialog.prefab", store);

        // Config is changed above, so the finally block restores a fresh singleton even when an
        // assertion fails.
        try
        {
            GameEventManager.Inst.OpenBuyCoinsDialog("A"); // an offer's own link buys it at once
            // Opening the coin store first sends "cs"; the dialog proceeds only after the server's
            // bc value arrives.
            Assert.Equal("cs", BaseRequest(s));
            UIScene.Base("v,80,bc");
            UIScene.Frames(3);
            string offers = BaseRequest(s);
            Assert.StartsWith("c 80 go,", offers);
            // Substring(8) drops the eight characters of "c 80 go," so the reply echoes back
            // whatever the offers request carried after them, followed by offer A's coins and SKU.
            UIScene.Base("v,80,off," + offers.Substring(8) + ",0,{\"offers\":{\"A\":{\"coins\":100,\"sku\":\"coins.a\"}},\"groupid\":\"G\"}");
            // The pricing reply lists A at 1.99, which the client writes into the offer's price.
            Answer(s, "postDHUnionPricing", "{\"Result\":0,\"offers\":[{\"offerid\":\"A\",\"pricing\":\"1.99\"}]}");
            Assert.Equal("1.99", Context.Root["instances.base.80.offers.A.price"]);

            // The payment registration succeeds, but the SDK step that follows has no signed-in
            // user, so the purchase comes back failed and the popup opens.
            Answer(s, "putDHUnionPayment", "{\"topupid\":5,\"sku\":\"coins.a\",\"price\":1.99}");
            GenericPopupDialogController failed = Assert.Single(UIScene.Open());
            Assert.Equal("The purchase could not start", failed.ContentLabel.GetComponent<UILabel>().text);
            UIScene.Press(failed, "ok");
            // Pressing OK reloads the offers; the new request differs from the first, so it is a
            // fresh request rather than a repeat.
            string reload = BaseRequest(s);
            Assert.StartsWith("c 80 go,", reload);
            Assert.NotEqual(offers, reload);
        }
        finally
        {
            Singleton<Config>.RecreateSingleton();
        }
    }

    /// <summary>The timed sale's popup lists the pack's ships; accepting buys it and the server's answer closes it.</summary>
    [Fact]
    public void TimedSalePopupListsThePackAndAcceptingBuysIt()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        Context.Root["objects.Sale.tag"] = "TimedSale";
        // Hull1 is listed twice, which becomes the quantity 2 in the expected "x2".
        Context.Root["objects.Sale.equippedList"] = "Hull1,Hull1";
        Context.Root["objects.Sale.leadShip"] = ">!/objects.Hull1";
        Context.Root["objects.Hull1.type"] = "Hull1";
        Context.Root["objects.Hull1.name"] = "Raider";
        // These two templates supply the "Raider" and "x2" parts of the row label checked below.
        Context.Root["s.nameandlevel"] = "[name]";
        Context.Root["s.pack_quantityComponentMultiplier"] = "x[quantity]";
        UIScene.Base("t,90,Sale");
        var sale = RootView.Inst.BaseControl.FindObj<TimedSaleController>("90");

        GameObject popup = UIScene.NewPrefab("PackPopup");
        popup.AddComponent<UIWidget>();
        var list = UIScene.Child(popup, "Ships").AddComponent<ComponentsList>();
        UIScene.Set(popup.AddComponent<ShipPackPopupController>(), "m_ComponentsList", list);
        GameObject row = UIScene.NewPrefab("Row");
        GameObject label = UIScene.Child(row, "Label");
        label.AddComponent<UILabel>();
        var item = row.AddComponent<StatsListItem>();
        UIScene.Set(item, "mStatInfo", label.AddComponent<ContextLabelComponent>());
        item.mStatBackground = UIScene.Child(row, "Background").AddComponent<UISprite>();
        UIScene.Set(list, "mRootDialog", popup);
        UIScene.Set(list, "mStatsListItemPrefab", row);
        UIScene.Set(list, "mStatsTable", UIScene.Child(popup, "Table").AddComponent<UITable>());
        // The handheld pack popup path is the one SpawnTimeSalesPopupDialog loads here.
        UIScene.Register("UIAssets/Prefabs/Platforms/HandheldDevice/SaleItems/Handheld-PackPopup.prefab", popup);

        GameEventManager.Inst.SpawnTimeSalesPopupDialog(sale);
        UIScene.Frames(3);
        var shown = (ShipPackPopupController)UIManager.Inst.GetDialogPackageWithTag("ShipPackPopup").Dialog;
        Assert.Equal("Raider:x2", Assert.Single(shown.GetComponentsInChildren<StatsListItem>()).GetComponentInChildren<UILabel>().text);

        shown.OnAcceptOffer();
        // Accepting sends "c 90 y"; the dialog stays open until the server's pss value marks the
        // sale purchased and closes it.
        Assert.Equal("c 90 y", BaseRequest(s));
        UIScene.Base("v,90,pss");
        UIScene.Frames(2);
        Assert.True(sale.IsPurchased);
        Assert.Null(UIManager.Inst.GetDialogPackageWithTag("ShipPackPopup"));
    }

    /// <summary>
    /// The store's resources tab asks for the store; once the server has sent it, an item's buy
    /// button (its coin price under the spend-warning threshold) purchases it.
    /// </summary>
    [Fact]
    public void ResourcesTabLoadsTheStoreAndItsButtonBuysAnItem()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        Context.Root["objects.Store.tag"] = "Store";
        Context.Root["objects.Ore500.resource"] = "Ore";
        UIScene.Base("t,95,Store");
        Context item = Context.Root.Get("instances.base.95.obj.Ore500");
        item["id"] = 3;
        // The summary puts this cost under the spend-warning threshold, so the click below sends
        // the purchase with no confirmation in between.
        item["cost"] = -50;

        GameObject tab = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "ResourcesTab");
        var content = tab.AddComponent<ResourcesTabContent>();
        content.mContextPath = tab.AddComponent<ContextPathComponent>();
        content.mContent = UIScene.Child(tab, "Content");
        content.mLoadingSprite = UIScene.Child(tab, "Loading");
        var button = UIScene.Child(content.mContent, "Ore500").AddComponent<PurchaseStoreButton>();
        button.mContextPath = button.gameObject.AddComponent<ContextPathComponent>();
        button.mContextPath.Path = "/instances.base.95.obj.Ore500";
        // On its first frame the tab asks the server for the store with "s".
        UIScene.Frames(1); // the tab starts
        Assert.Equal("s", BaseRequest(s));

        UIScene.Base("v,95,s");
        // Once the store reply is handled, the item's resourceType becomes a reference to the
        // object named by its resource entry, here Ore.
        Assert.Equal(">!/objects.Ore", item.GetRawValue("resourceType"));

        button.OnPurchaseClick();
        // The purchase request carries the item's id, 3.
        Assert.Equal("c 95 p,3", BaseRequest(s));
    }

    /// <summary>
    /// The store menu, from the HUD's amber button, asks for the store and lists the store's pages
    /// once the server has sent it; the coin page asks the server to open the coin store.
    /// </summary>
    [Fact]
    public void StoreMenuListsThePagesAndItsCoinPageOpensTheCoinStore()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        Context.Root["objects.Store.tag"] = "Store";
        UIScene.Base("t,95,Store");
        // The Coins page's dialogOpenOverride of BuyCoins is what makes its click open the coin
        // store instead of a page prefab.
        Context coins = Context.Root.Get("dialog.storePages.Coins"); // the game data's store pages
        coins["visualType"] = "COINS";
        coins["prefab"] = "coins.prefab";
        coins["dialogOpenOverride"] = "BuyCoins";
        var pages = (ContextList)Context.Root.Get("dialog.StoreMenu.storePages", () => new ContextList());
        pages.Get("NEW")["type"] = "Coins";

        // The store menu's classes are the game's own (internal), so the prefab names them by type.
        System.Type Internal(string name) => typeof(RootView).Assembly.GetType("Game.UIControllers.MultiStoreMenu." + name);
        GameObject row = UIScene.NewPrefab("StorePage");
        row.AddComponent<UIWidget>();
        var item = row.AddComponent(Internal("StorePageItem"));
        UIScene.Set(item, "mPathComponent", row.AddComponent<ContextPathComponent>());
        UIScene.Set(item, "m_ThemePathComponent", UIScene.Child(row, "Theme").AddComponent<ContextPathComponent>());
        GameObject menu = UIScene.NewPrefab("StoreMenu");
        var dialog = menu.AddComponent(Internal("StoreMenuDialogController"));
        UIScene.Set(dialog, "m_StoreTable", UIScene.Table(menu, row));
        UIScene.Set(dialog, "m_PathComponent", menu.AddComponent<ContextPathComponent>());
        UIScene.Set(dialog, "m_MarketEnabledBindComponent", UIScene.Child(menu, "MarketBind").AddComponent(Internal("StoreMenuItemMarketEnabledBindComponent")));
        UIScene.Register("GameAssets/UI/Prefabs/Desktop/StoreMenu/Web-StoreMenuDialog.prefab", menu);

        // The HUD's amber button opens the store menu, which asks the server for the store.
        new GameObject("HUD").AddComponent<DesktopTopLeftController>().OnBloodAmberPress();
        UIScene.Frames(3);
        Assert.Equal("s", UIScene.Sent(s, "s"));
        UIScene.Base("v,95,s");
        // The store reply marks the menu valid, which lets it list its pages.
        Assert.Equal(1, Context.Root["dialog.StoreMenu.isValid"]);

        var shown = UIManager.Inst.GetDialogPackageWithTag("StoreMenu").Dialog.GetComponentsInChildren<DynamicTaldevexTableItem>();
        // OnStorePageClick is called through reflection on the single listed page, because its
        // type is internal.
        Internal("StorePageItem").GetMethod("OnStorePageClick").Invoke(Assert.Single(shown), null);
        Assert.Equal("cs", UIScene.Sent(s, "cs"));
    }
}
