using Game.UIControllers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.GameData;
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
    private readonly List<string> mPressed = new List<string>();

    public DialogTests()
    {
        UIScene.Build();
        GameObject popup = UIScene.NewPrefab("GenericPopupDialog");
        popup.AddComponent<UIPanel>();
        var controller = popup.AddComponent<GenericPopupDialogController>();
        GameObject buttons = UIScene.Child(popup, "Buttons");
        buttons.AddComponent<UITable>();
        buttons.AddComponent<UIAnchor>();
        buttons.AddComponent<UIStretch>();
        controller.ButtonContainer = buttons;
        controller.HeaderLabel = UIScene.Child(popup, "Header").AddComponent<UILabel>();
        GameObject content = UIScene.Child(popup, "Content");
        content.AddComponent<UILabel>();
        controller.ContentLabel = content.AddComponent<ContextLabelComponent>();
        UIScene.Register("UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", popup);

        GameObject button = UIScene.NewPrefab("GenericBlueButton");
        var simple = button.AddComponent<SimpleButton>();
        GameObject label = UIScene.Child(button, "Label");
        label.AddComponent<UILabel>();
        simple.LabelComponent = label.AddComponent<ContextLabelComponent>();
        simple.PathComponent = button.AddComponent<ContextPathComponent>();
        simple.Button = UIScene.Child(button, "Button").AddComponent<MultiStateButton>();
        UIScene.Set(simple.Button, "StateObjects", new MultiStateButton.StateObject[0]);
        UIScene.Register("UIAssets/Prefabs/GenericComponents/GenericBlueButton.prefab", button);

        Context.Root["s.ok"] = "ok";
        Context.Root["s.yes"] = "yes";
        Context.Root["s.no"] = "no";
    }

    private Call<GameObject> Answer()
    {
        return Call<GameObject>.Make(go => mPressed.Add(go.name));
    }

    private static GenericPopupDialogController[] Open()
    {
        UIScene.Frames(3);
        return GameEventManager.Inst.GetUILayer("WarningDialogs").GetComponentsInChildren<GenericPopupDialogController>();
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
        box["title"] = "[/s.buac_title]";
        box["message"] = "Your base is under attack";
        box["ok"] = 1;

        GameEventManager.Inst.AddPopupDialog("buac", "/dialog.messagebox.buac", Answer());

        GenericPopupDialogController popup = Assert.Single(Open());
        Assert.Equal("In combat", popup.HeaderLabel.text);
        Assert.Equal("Your base is under attack", popup.ContentLabel.GetComponent<UILabel>().text);
        SimpleButton ok = Assert.Single(popup.GetComponentsInChildren<SimpleButton>());
        Assert.Equal("OK", Label(ok));

        UIEventListener.Get(ok.Button.gameObject).onClick(ok.Button.gameObject);
        Assert.Equal(new[] { "ok" }, mPressed);
        Assert.Empty(Open());
        Assert.Null(UIManager.Inst.GetDialogPackageWithTag("GenericPopup_buac"));
    }

    [Fact]
    public void ButtonsKeepTheirOrderAndTheBackButtonPressesTheDefault()
    {
        ButtonSetup[] buttons =
        {
            new ButtonSetup(ButtonType.GenBlue, GenericPopupDialogController.LABEL_YES, GenericPopupDialogController.ID_YES),
            new ButtonSetup(ButtonType.GenBlue, GenericPopupDialogController.LABEL_NO, GenericPopupDialogController.ID_NO, string.Empty, true)
        };
        GameEventManager.Inst.AddPopupDialog("ask", "Leave?", "Really?", buttons, Answer(), true, false); // the first commit's form
        GameEventManager.Inst.AddPopupDialog("ask", "Leave?", "Again?", buttons, Answer(), true);

        GenericPopupDialogController popup = Assert.Single(Open()); // one per tag
        Assert.Equal(new[] { "YES", "NO" }, popup.GetComponentsInChildren<SimpleButton>().Select(Label));

        UIManager.Inst.CloseCurrentVisibleFullscreenDialog();
        Assert.Equal(new[] { "no" }, mPressed);
        Assert.Empty(Open());

        // Not dismissable: the back button leaves it open.
        GameEventManager.Inst.AddPopupDialog("stay", "Wait", "Loading", buttons, Answer());
        Assert.Single(Open());
        UIManager.Inst.CloseCurrentVisibleFullscreenDialog();
        Assert.Single(Open());
        Assert.Equal(new[] { "no" }, mPressed);
    }
}
