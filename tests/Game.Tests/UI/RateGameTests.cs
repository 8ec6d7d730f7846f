using com.belvora.net.proto;
using Game.Entity;
using Game.Tests.Comms;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Tests.UI;

/// <summary>
/// The server's rate-game event starts the flow; once the base has been calm for a while the
/// popup opens and the event is marked read, and "no thanks" completes the rate-game tracker.
/// </summary>
public class RateGameTests : UITest
{
    [Fact]
    public void RateGameEventOpensThePopupWhenCalmAndNoThanksCompletesIt()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        UIScene.Popups("UIAssets/Prefabs/UI/Popups/FeaturePicturePopupDialog.prefab");
        Context.Root["objects.RG.tag"] = "RateGameTracker";
        UIScene.Base("t,70,RG");
        UIScene.Base("v,70,rgp,0,R1");
        Game.Inst.LoadingScreen.Disable();

        Scheduler.Inst.Update(0.1f); // too soon after the loading screen and the last battle
        Assert.Empty(UIScene.Open());
        UIScene.Later(31f);
        Scheduler.Inst.Update(0.1f);
        Assert.Equal("c 70 r,R1", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);

        UIScene.Press(Assert.Single(UIScene.Open()), "nothanks");
        Assert.Equal("c 70 c", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
        Assert.Empty(UIScene.Open());
    }
}
