using Game.UIControllers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// A radio list keeps one of its buttons selected: a click on a preset button selects that button
/// and tells the listeners its identifier.
/// </summary>
public class RadioButtonListTests : UITest
{
    [Fact]
    public void ClickOnAPresetButtonSelectsThatButtonPastAnEmptySlot()
    {
        UIScene.Build();
        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "Stances");
        go.SetActive(false);
        var list = go.AddComponent<RadioButtonList>();
        var triggers = new Dictionary<string, UIEventTrigger>();
        RadioButton Preset(string id)
        {
            GameObject b = UIScene.Child(go, id);
            var radio = b.AddComponent<RadioButton>();
            var button = b.AddComponent<MultiStateButton>();
            UIScene.Set(button, "StateObjects", new MultiStateButton.StateObject[0]);
            UIScene.Set(radio, "mButton", button);
            UIScene.Set(radio, "mEvent", triggers[id] = b.AddComponent<UIEventTrigger>());
            UIScene.Set(radio, "mIdentifier", id);
            UIScene.Set(radio, "mRadioList", list);
            return radio;
        }
        // The inspector array has an empty slot before the buttons.
        UIScene.Set(list, "PresetRadioButtons", new[] { null, Preset("neutral"), Preset("war") });
        var selected = new List<string>();
        list.OnItemSelected += selected.Add;
        go.SetActive(true);

        EventDelegate.Execute(triggers["neutral"].onClick);
        Assert.Equal("neutral", list.SelectedItem);
        EventDelegate.Execute(triggers["war"].onClick);
        Assert.Equal("war", list.SelectedItem);
        Assert.Equal(new[] { "neutral", "war" }, selected);
    }
}
