/*
 * GenericPopupDialogController is driven through GameEventManager.AddPopupDialog, both from a
 * Context dialog entry and from explicit button setups. The constructor builds the UI and the
 * popups and stores button strings in the Context. Each Answer callback records the name of the
 * pressed button's object in mPressed, which the tests then compare. The tests check how a popup
 * is filled and that a click or CloseDialogWithTag closes it. They also check that closing while a
 * button prefab still loads unpauses ScriptManager, that one tag opens one popup, and that the
 * back action presses the default button only when the popup is dismissable.
 */
using Game.UIControllers;
using Game.UIControllers.Common;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using Lib.Engine.UIManagement;
using UnityEngine;
using ButtonSetup = GenericPopupDialogController.ButtonSetup;
using ButtonType = GenericPopupDialogController.ButtonType;

namespace Game.Tests.UI;

/// <summary>
/// Dialogs are queued through the UI manager, loaded onto their layer and filled from the Context
/// or from their init data; the generic popup stands for them.
/// </summary>
public class DialogTests : UITest
{
    /// <summary>
    /// Names of the button objects that the popups' callbacks received, in press order; xUnit makes
    /// a new instance for each test, so every test starts with an empty list.
    /// </summary>
    private readonly List<string> mPressed = new List<string>();

    public DialogTests()
    {
        UIScene.Build();
        UIScene.Popups();

        // These are the button texts the popups look up under s.; the labels the tests read back
        // are in upper case.
        Context.Root["s.ok"] = "ok";
        Context.Root["s.yes"] = "yes";
        Context.Root["s.no"] = "no";
    }

    private Call<GameObject> Answer()
    {
        return Call<GameObject>.Make(go => mPressed.Add(go.name));
    }

    private static string Label(SimpleButton button)
    {
        return button.LabelComponent.GetComponent<UILabel>().text;
    }

    [Fact]
    public void ContextPopupIsFilledFromTheContextAndAnswersItsButton()
    {
        Context.Root["s.buac_title"] = "In combat";
        Context box = Context.Root.Get("dialog.messagebox.buac");
        // The title is a reference to s.buac_title, so the header shows its resolved text, In
        // combat.
        box["title"] = "[/s.buac_title]";
        box["message"] = "Your base is under attack";
        box["ok"] = 1;

        GameEventManager.Inst.AddPopupDialog("buac", "/dialog.messagebox.buac", Answer());

        GenericPopupDialogController popup = Assert.Single(UIScene.Open());
        Assert.Equal("In combat", popup.HeaderLabel.text);
        Assert.Equal("Your base is under attack", popup.ContentLabel.GetComponent<UILabel>().text);
        SimpleButton ok = Assert.Single(popup.GetComponentsInChildren<SimpleButton>());
        Assert.Equal("OK", Label(ok));

        // Invokes the click handler the popup registered on the button directly, as a tap would.
        UIEventListener.Get(ok.Button.gameObject).onClick(ok.Button.gameObject);
        Assert.Equal(new[] { "ok" }, mPressed);
        Assert.Empty(UIScene.Open());
        Assert.Null(UIManager.Inst.GetDialogPackageWithTag("GenericPopup_buac"));
    }

    [Fact]
    public void ContextPopupWithoutButtonsIsShown()
    {
        Context box = Context.Root.Get("dialog.messagebox.wait");
        box["title"] = "Please wait";
        box["message"] = "Connecting";

        GameEventManager.Inst.AddPopupDialog("wait", "/dialog.messagebox.wait", Answer());

        GenericPopupDialogController popup = Assert.Single(UIScene.Open());
        Assert.Empty(popup.GetComponentsInChildren<SimpleButton>());
        // An alpha of 1 shows the panel is fully visible even though it has no buttons.
        Assert.Equal(1f, popup.GetComponent<UIPanel>().alpha);
    }

    [Fact]
    public void PopupClosedWhileAButtonStillLoadsLetsTheTutorialGoOn()
    {
        Singleton<ScriptManager>.RecreateSingleton(); // no tutorial pause left from before
        Context box = Context.Root.Get("dialog.messagebox.spd");
        box["title"] = "Speed up";
        box["message"] = "Finish now?";
        box["ok"] = 1;
        box["speedup"] = 1; // its gold button's prefab is not loaded yet

        GameEventManager.Inst.AddPopupDialog("spd", "/dialog.messagebox.spd", Answer());
        Assert.Single(UIScene.Open());
        // A popup with a button still loading pauses the scripts; closing it has to lift that
        // pause.
        Assert.True(ScriptManager.Inst.IsPaused);

        UIManager.Inst.CloseDialogWithTag("GenericPopup_spd");
        Assert.Empty(UIScene.Open());
        Assert.False(ScriptManager.Inst.IsPaused);
    }

    [Fact]
    public void ButtonsKeepTheirOrderAndTheBackButtonPressesTheDefault()
    {
        ButtonSetup[] buttons =
        {
            new ButtonSetup(ButtonType.GenBlue, GenericPopupDialogController.LABEL_YES, GenericPopupDialogController.ID_YES),
            new ButtonSetup(ButtonType.GenBlue, GenericPopupDialogController.LABEL_NO, GenericPopupDialogController.ID_NO, string.Empty, true)
        };
        GameEventManager.Inst.AddPopupDialog("ask", "Leave?", "Really?", buttons, Answer(), true, false); // dismissable, positional as the game calls it
        GameEventManager.Inst.AddPopupDialog("ask", "Leave?", "Again?", buttons, Answer(), true);

        GenericPopupDialogController popup = Assert.Single(UIScene.Open()); // one per tag
        Assert.Equal(new[] { "YES", "NO" }, popup.GetComponentsInChildren<SimpleButton>().Select(Label));

        // On a dismissable popup the back action presses the button marked as default, the second
        // one, so the callback records no.
        UIManager.Inst.CloseCurrentVisibleFullscreenDialog();
        Assert.Equal(new[] { "no" }, mPressed);
        Assert.Empty(UIScene.Open());

        // Not dismissable: the back button leaves it open.
        GameEventManager.Inst.AddPopupDialog("stay", "Wait", "Loading", buttons, Answer());
        Assert.Single(UIScene.Open());
        UIManager.Inst.CloseCurrentVisibleFullscreenDialog();
        Assert.Single(UIScene.Open());
        Assert.Equal(new[] { "no" }, mPressed);
    }
}
