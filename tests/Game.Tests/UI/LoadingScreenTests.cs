using Game.Entity;
using Game.UIControllers;

namespace Game.Tests.UI;

/// <summary>
/// The loading screen under a script's control: the game's requests meanwhile are only kept, and
/// when the script lets go, the screen takes the state the game last asked for.
/// </summary>
public class LoadingScreenTests : UITest
{
    [Fact]
    public void ScriptsReleaseShowsTheScreenTheGameStillWants()
    {
        UIScene.BuildRoot();
        LoadingScreen screen = Game.Inst.LoadingScreen;
        screen.Enable(RootView.ViewType.Base);
        screen.LockToScriptControl(true);
        screen.Disable(true); // the script hides it
        Assert.False(screen.gameObject.activeSelf);

        screen.LockToScriptControl(false);
        Assert.True(screen.gameObject.activeSelf);
    }
}
