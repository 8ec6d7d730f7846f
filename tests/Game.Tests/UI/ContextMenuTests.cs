/*
 * A bare ContextMenuProcessPanel is built under the ContextMenus layer, with its image container
 * and a UITextureComponent child named Texture. The test checks that SetImage passes its atlas
 * path and image name unchanged into the texture's private ImagePath and ImageName fields.
 */
using Game.UIControllers;
using Game.UIControllers.ContextMenu.Components;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>The context menu's process panel shows the image that the module's menu data names.</summary>
public class ContextMenuTests : UITest
{
    [Fact]
    public void ProcessPanelImageTakesTheAtlasAndTheImageName()
    {
        UIScene.Build();
        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("ContextMenus"), "ProcessPanel");
        var panel = go.AddComponent<ContextMenuProcessPanel>();
        panel.ImageSpriteContainer = UIScene.Child(go, "Image");
        var texture = UIScene.Child(panel.ImageSpriteContainer, "Texture").AddComponent<UITextureComponent>();
        panel.Init(null);

        panel.SetImage("icons/process", "repair.png");
        Assert.Equal("icons/process", UIScene.Get<string>(texture, "ImagePath"));
        Assert.Equal("repair.png", UIScene.Get<string>(texture, "ImageName"));
    }
}
