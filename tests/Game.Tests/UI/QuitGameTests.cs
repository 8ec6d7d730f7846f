using Game.Entity;
using Lib.Core.Process;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>The quit popup, one at a time: "cancel" keeps the game; "yes" quits it after a moment.</summary>
public class QuitGameTests : UITest
{
    private static void Answer(string button)
    {
        UIScene.Press(Assert.Single(UIScene.Open()), button);
        ThreadManager.Inst.UpdateMainThread(); // as Game.Update does once the start has begun
        UIScene.Frames(2, 0.3f);
    }

    [Fact]
    public void QuitPopupsYesQuitsTheGame()
    {
        UIScene.BuildRoot();
        UIScene.Popups();

        RootView.Inst.SpawnQuitGamePopup();
        RootView.Inst.SpawnQuitGamePopup();
        Answer("cancel");
        Assert.Empty(UIScene.Open());
        Assert.False(EngineLoop.QuitRequested);

        RootView.Inst.SpawnQuitGamePopup();
        Answer("yes");
        Assert.True(EngineLoop.QuitRequested);
    }
}
