using com.belvora.net.proto;
using Game.Comms.Platform.Implementation;
using Game.Entity;
using Game.Tests.Comms;
using Game.UIControllers;
using Game.UIControllers.CoinStore;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// The coin store: the server opens it and sends its offers, the application service prices them,
/// and a purchase is registered with the service and then goes to the channel's SDK, where nobody is
/// signed in here: it comes back failed, the player is told, nothing is granted and the offers reload.
/// </summary>
public class CoinStoreTests : UITest
{
    private static string BaseRequest(GatewaySession s) => s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg;

    private static void Answer(GatewaySession s, string endpoint, string data)
    {
        var call = s.Read<GPFrameworkApiMessage>(GPActions.GP_SEND_FRAMEWORK_MESSAGE);
        Assert.Equal(endpoint, call.endpointId);
        s.Server.Write(GatewaySession.Reply(GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE, new GPFrameworkApiResponse { correlationId = call.correlationId, success = true, data = data }));
        s.Pump(() => false, 300);
    }

    [Fact]
    public void UnpaidPurchaseComesBackFailedAndGrantsNothing()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s, new DHUnionPlatformComms()); // the channel's platform, as Game picks it when allowed
        UIScene.Popups();
        Config.Inst.SetPlayerIdentity(AuthPlatform.AP_DHUNION, "token", "data");
        Context.Root["objects.BC.tag"] = "BuyCoins";
        UIScene.Base("t,80,BC");
        Context.Root["s.purchase_start_fail_generic"] = "The purchase could not start";

        GameObject store = UIScene.NewPrefab("DynamicOfferDialog");
        var controller = store.AddComponent<CoinStoreDialogController>();
        UIScene.Set(controller, "mScrollingCardPrefab", UIScene.NewPrefab("Card"));
        UIScene.Set(controller, "mCardTable", UIScene.Child(store, "Cards").AddComponent<UITable>());
        UIScene.Set(controller, "mScrollView", UIScene.Child(store, "Scroll").AddComponent<UIScrollView>());
        UIScene.Register("GameAssets/UI/Prefabs/Desktop/DynamicOffers/DynamicOfferDialog.prefab", store);

        try
        {
            GameEventManager.Inst.OpenBuyCoinsDialog("A"); // an offer's own link buys it at once
            Assert.Equal("cs", BaseRequest(s));
            UIScene.Base("v,80,bc");
            UIScene.Frames(3);
            string offers = BaseRequest(s);
            Assert.StartsWith("c 80 go,", offers);
            UIScene.Base("v,80,off," + offers.Substring(8) + ",0,{\"offers\":{\"A\":{\"coins\":100,\"sku\":\"coins.a\"}},\"groupid\":\"G\"}");
            Answer(s, "postDHUnionPricing", "{\"Result\":0,\"offers\":[{\"offerid\":\"A\",\"pricing\":\"1.99\"}]}");
            Assert.Equal("1.99", Context.Root["instances.base.80.offers.A.price"]);

            Answer(s, "putDHUnionPayment", "{\"topupid\":5,\"sku\":\"coins.a\",\"price\":1.99}");
            GenericPopupDialogController failed = Assert.Single(UIScene.Open());
            Assert.Equal("The purchase could not start", failed.ContentLabel.GetComponent<UILabel>().text);
            UIScene.Press(failed, "ok");
            string reload = BaseRequest(s);
            Assert.StartsWith("c 80 go,", reload);
            Assert.NotEqual(offers, reload);
        }
        finally
        {
            Singleton<Config>.RecreateSingleton();
        }
    }
}
