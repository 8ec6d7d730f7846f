/*
 * Runs the item market through a gateway session, with market object 85 in the base and hand-built
 * dialog and confirmation prefabs registered under the paths the UI loads. Queuing the market
 * dialog sends the category request. Base messages then stand for the server's listing, and the
 * dialog's rows are checked against them. A purchase that would go past the hull limit opens the
 * confirmation popup, whose quantities come from the pack's contents and what the player may still
 * hold. Agreeing sends the purchase, and the server's completion message raises
 * OnPurchaseCompleted.
 */
using com.belvora.net.proto;
using Game.Entity;
using Game.Tests.Comms;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ItemMarket;
using Game.UIControllers.ItemMarket.InitData;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// The item market: opening a category asks for its listing and lists what the server sends; a
/// pack that would go past what the player may hold is confirmed with what will arrive, and the
/// server's answer completes the purchase.
/// </summary>
public class ItemMarketTests : UITest
{
    /// <summary>
    /// Covers the whole flow in order: list a category, confirm one pack past the limit, and
    /// complete the purchase.
    /// </summary>
    [Fact]
    public void MarketListsACategoryAndConfirmsAPackPastTheLimit()
    {
        // The session is disposed at the end of the test, so messages read from it belong to this
        // test only.
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        Context.Root["objects.Mkt.tag"] = "ItemMarket";
        Context.Root["objects.Ship.tag"] = "Hull";
        // The player holds 4 hulls out of 5, so a pack of 3 ships goes past the limit and only 5 −
        // 4 = 1 can arrive.
        Context.Root["objects.Ship.cur"] = 4;
        Context.Root["objects.Ship.max"] = 5;
        UIScene.Base("t,85,Mkt");

        GameObject row = UIScene.NewPrefab("Row");
        row.AddComponent<UIWidget>();
        row.AddComponent<ContextPathComponent>();
        row.AddComponent<ItemMarketDialogItemController>();
        GameObject market = UIScene.NewPrefab("ItemMarket");
        var dialog = market.AddComponent<ItemMarketDialogController>();
        // The row prefab built above is the template for the table's rows, so each listed pack
        // becomes one ItemMarketDialogItemController.
        UIScene.Set(dialog, "m_ItemTable", UIScene.Table(market, row));
        UIScene.Set(dialog, "m_LoadingElements", UIScene.Child(market, "Loading"));
        GameObject back = UIScene.Child(market, "Back");
        UIScene.Set(back.AddComponent<MultiStateButton>(), "StateObjects", new MultiStateButton.StateObject[0]);
        UIScene.Set(dialog, "m_BackButton", back.GetComponent<MultiStateButton>());
        // Registered under the path the market dialog loads from, so queuing the dialog
        // instantiates this object.
        UIScene.Register("GameAssets/UI/Prefabs/Desktop/ItemMarketV2/ItemMarket-Dialog.prefab", market);

        GameObject confirm = UIScene.NewPrefab("Confirm");
        UIScene.Set(confirm.AddComponent<ItemMarketConfirmationPopup>(), "m_Table", UIScene.Table(confirm, row));
        UIScene.Register("UIAssets/Prefabs/ItemMarket/ItemMarketPurchaseConfirmation.prefab", confirm);

        UIManager.Inst.QueueDialog(new ItemMarketInitData { MarketLink = "ships", ShowProprietor = false });
        // Three frames give the queued dialog time to load and open before its outgoing messages
        // are read.
        UIScene.Frames(3);
        Assert.Equal("isid", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg); // the store visit's analytics session
        // Read in send order after the analytics message, this is the listing request for the
        // "ships" category named by MarketLink.
        Assert.Equal("c 85 l,ships", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
        // These base messages stand for the server's reply: the category key, its first pack's id
        // P1, that pack's contents of 3 ships, and a closing message for the category.
        UIScene.Base("s,85,cat.ships.key,ships");
        UIScene.Base("s,85,cat.ships.itms.0.id,P1");
        UIScene.Base("v,85,ict,cat.ships.itms.0,Ship:3");
        UIScene.Base("v,85,eil,ships,1");
        UIScene.Frames(2);
        // The shown dialog is looked up by the tag "MarketItem", not by the prefab's name.
        var shown = (ItemMarketDialogController)UIManager.Inst.GetDialogPackageWithTag("MarketItem").Dialog;
        Assert.Equal(new[] { "P1" }, shown.GetComponentsInChildren<ItemMarketDialogItemController>().Select(r => r.ItemData.TargetId));

        GameEventManager.Inst.PurchaseItemFromMarket("ships", "0"); // the pack's trade button
        UIScene.Frames(3);
        var popup = (ItemMarketConfirmationPopup)UIManager.Inst.GetDialogPackageWithTag("ItemMarketConfirm").Dialog;
        // The popup shows 1 ship, the room left (5 − 4), rather than the pack's 3.
        Assert.Equal(1, Context.Root["dialog.itemMarketConfirmPopup.items.0.quantity"]);
        popup.OnAgreeClicked();
        // Agreeing sends the purchase of pack "0" with a quantity of 1.
        Assert.Equal("c 85 p,0,1", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);

        bool? bought = null;
        // The handler is attached before the server's completion message arrives, so that
        // message's result is what gets recorded.
        RootView.Inst.BaseControl.ItemMarket.OnPurchaseCompleted += (ok, pack, cat) => bought = ok;
        UIScene.Base("v,85,pps,0,ships,1");
        Assert.True(bought);
    }

    /// <summary>
    /// Buys two packs at once, so each content's quantity has to combine both packs and the limits.
    /// </summary>
    [Fact]
    public void ConfirmingTwoPacksListsEachContentOnceForBoth()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        Context.Root["objects.Mkt.tag"] = "ItemMarket";
        Context.Root["objects.Ship.type"] = "Ship";
        Context.Root["objects.Ship.cur"] = 4;
        Context.Root["objects.Ship.max"] = 5;
        Context.Root["objects.Gun.type"] = "Gun";
        Context.Root["objects.Gun.max"] = 100;
        UIScene.Base("t,85,Mkt");
        GameObject row = UIScene.NewPrefab("Row");
        row.AddComponent<UIWidget>();
        row.AddComponent<ContextPathComponent>();
        row.AddComponent<ItemMarketDialogItemController>();
        GameObject confirm = UIScene.NewPrefab("Confirm");
        UIScene.Set(confirm.AddComponent<ItemMarketConfirmationPopup>(), "m_Table", UIScene.Table(confirm, row));
        UIScene.Register("UIAssets/Prefabs/ItemMarket/ItemMarketPurchaseConfirmation.prefab", confirm);
        UIScene.Base("s,85,cat.ships.key,ships");
        UIScene.Base("s,85,cat.ships.itms.0.id,P1");
        UIScene.Base("v,85,ict,cat.ships.itms.0,Ship:3;Gun:5");
        UIScene.Base("v,85,eil,ships,1");

        // The third argument buys 2 packs of Ship:3;Gun:5.
        GameEventManager.Inst.PurchaseItemFromMarket("ships", "0", 2);
        UIScene.Frames(3);
        // Ships: 2 × 3 = 6, but only 5 − 4 = 1 fits, giving 1. Guns: 2 × 5 = 10, within the max of
        // 100, giving 10. Each content appears as one row.
        Assert.Equal((1, 10), ((int)Context.Root["dialog.itemMarketConfirmPopup.items.0.quantity"], (int)Context.Root["dialog.itemMarketConfirmPopup.items.1.quantity"]));
    }
}
