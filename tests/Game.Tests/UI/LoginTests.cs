/*
 * Tests the start-up login and the parsing of account-linking data. The first test clears the
 * remembered login from PlayerPrefs and rebuilds the Config, account and login singletons. It
 * registers a login window whose buttons are plain child objects, then starts the account login
 * and checks that only the guest button shows. Pressing that button signs in as guest, reports
 * success through the callback and closes the window. The second test parses the server's base
 * comparison JSON into base entries.
 */
using com.belvora.net.proto;
using Game.Accounts;
using Game.UIControllers;
using Game.UIControllers.AccountLinking;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// The account login at start: with no account remembered on the device and no platform sign-in
/// allowed by Config but the guest's, the login window opens, and its guest button signs in.
/// </summary>
public class LoginTests : UITest
{
    [Fact]
    public void GuestButtonOfTheLoginWindowSignsInAsGuest()
    {
        UIScene.BuildRoot();
        // Removes the stored auth type, the logged-out flag and the guest token, so the login has
        // no remembered account to resume.
        foreach (string key in new[] { "AuthType", "HasLoggedOut", UserAccountManager.PLAYER_PREF_GUEST_TOKEN }) PlayerPrefs.DeleteKey(key);
        // The singletons are recreated after the prefs are cleared, so each one starts from the
        // cleared state.
        Singleton<Config>.RecreateSingleton();
        Singleton<UserAccountManager>.RecreateSingleton();
        Singleton<GameLoginController>.RecreateSingleton();

        GameObject window = UIScene.NewPrefab("LoginWindow");
        LoginController prefab = window.AddComponent<LoginController>();
        // Each named field gets a child object, so the controller has something to show or hide
        // for each button.
        foreach (string button in new[] { "MenuGameObject", "LoadingGameObject", "FacebookButton", "GoogleButton", "GuestButton", "SteamButton" })
        {
            UIScene.Set(prefab, button, UIScene.Child(window, button));
        }
        UIScene.Register("UIAssets/Prefabs/Android-LoginWindow.prefab", window);

        var results = new List<(AuthPlatform, UserAccountManager.LoginResult)>();
        // The callback records each reported platform and result, so the test can check both when
        // the callback ran and what it reported.
        GameLoginController.Inst.InitAccountLogin((data, result) => results.Add((data.socialNetwork, result)));
        UIScene.Frames(3);

        LoginController login = GameEventManager.Inst.GetUILayer("PrimaryDialogs").GetComponentInChildren<LoginController>();
        Assert.NotNull(login);
        bool Shown(string button) => UIScene.Get<GameObject>(login, button).activeSelf;
        Assert.True(Shown("GuestButton"));
        Assert.False(Shown("FacebookButton") || Shown("GoogleButton") || Shown("SteamButton") || Shown("LoadingGameObject"));
        // No result is reported while the window waits for the player.
        Assert.Empty(results);

        login.OnGuestPressed();
        UIScene.Frames(2);

        Assert.Equal(new[] { (AuthPlatform.GUEST, UserAccountManager.LoginResult.Success) }, results);
        Assert.Equal(AuthPlatform.GUEST, GameLoginController.Inst.PrimaryLoginType);
        Assert.Equal(AuthPlatform.GUEST, Config.Inst.SOCIAL_NETWORK);
        // After a successful sign-in the window is no longer under the PrimaryDialogs layer.
        Assert.Null(GameEventManager.Inst.GetUILayer("PrimaryDialogs").GetComponentInChildren<LoginController>());
    }

    [Fact]
    public void AccountLinkingReadsTheServersBaseComparison()
    {
        // Config is recreated here and again in finally, so the player id set for this test does
        // not carry over to other tests.
        Singleton<Config>.RecreateSingleton();
        Config.Inst.SetPlayerId("1000");
        try
        {
            // Player 1000 matches the local id, so that entry is the local account. Player 2000
            // has no nickname and has level 1 with planetId 0.
            var bases = AccountLinkingController.ParseBaseDataFromJSON(
                "{\"1000\":{\"nickname\":\"Hello\",\"level\":3,\"planetId\":101,\"totalCoins\":10},\"2000\":{\"level\":1,\"planetId\":0}}");
            Assert.Equal(2, bases.Count);
            Assert.Equal(("Hello", 3, 10, false, true), (bases[0].name, bases[0].level, bases[0].totalCoins, bases[0].freshAccount, bases[0].isLocalAccount));
            // The missing nickname becomes "No name received", and level 1 on planet 0 counts as a
            // fresh account.
            Assert.Equal(("No name received", 2000, true, false), (bases[1].name, bases[1].id, bases[1].freshAccount, bases[1].isLocalAccount));
            // Input that is not JSON yields an empty list rather than an exception.
            Assert.Empty(AccountLinkingController.ParseBaseDataFromJSON("not json"));
        }
        finally
        {
            Singleton<Config>.RecreateSingleton();
        }
    }
}
