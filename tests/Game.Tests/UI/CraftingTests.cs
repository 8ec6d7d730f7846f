/*
 * A CraftingRecipeRightPanel runs against a gateway session. The Context gets a workshop, a
 * consumable part and a recipe needing two of that part, and base messages report the objects and
 * a count of one. The panel's private components and check objects are set while it is inactive,
 * then it is activated. Selecting the recipe shows the parts check failed, and a later count of
 * two makes it pass after one frame. Pressing craft sends a base message naming the workshop's id
 * and the recipe.
 */
using com.belvora.net.proto;
using Game.Tests.Comms;
using Game.UIControllers;
using Game.UIControllers.Crafting.Common;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// The crafting recipe panel checks the recipe's parts against the inventory as the server's counts
/// arrive, and its craft button asks the workshop to craft the recipe.
/// </summary>
public class CraftingTests : UITest
{
    [Fact]
    public void RecipePanelChecksThePartsAndCraftsAtTheWorkshop()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        Context.Root["objects.WS.tag"] = "Workshop";
        Context.Root["objects.Part1.tag"] = "Consumable";
        Context recipe = Context.Root.Get("objects.RecipeA");
        recipe["type"] = "RecipeA";
        recipe["parts.count"] = 1;
        recipe["parts.0.type"] = ">!/objects.Part1";
        recipe["parts.0.quantity"] = 2;
        UIScene.Base("t,40,WS");
        UIScene.Base("t,31,Part1");
        UIScene.Base("i,31,count,1");

        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "RecipePanel");
        // The panel stays inactive until every private field is set, since Unity delays the new
        // component's Awake and OnEnable until the object is activated.
        go.SetActive(false);
        var panel = go.AddComponent<CraftingRecipeRightPanel>();
        UIScene.Set(panel, "m_PathComponent", go.AddComponent<ContextPathComponent>());
        UIScene.Set(panel, "m_PartCheckDispatchComponent", go.AddComponent<ContextBindDispatchComponent>());
        foreach (string check in new[] { "m_DependsCheckOk", "m_DependsCheckFailed", "m_PartsCheckOk", "m_PartsCheckFailed" })
        {
            UIScene.Set(panel, check, UIScene.Child(go, check));
        }
        go.SetActive(true);
        bool PartsOk() => UIScene.Get<GameObject>(panel, "m_PartsCheckOk").activeSelf && !UIScene.Get<GameObject>(panel, "m_PartsCheckFailed").activeSelf;

        panel.OnItemSelected("RecipeA", "/objects.RecipeA"); // the recipe list selects it
        Assert.False(PartsOk());
        UIScene.Base("i,31,count,2");
        UIScene.Frames(1);
        Assert.True(PartsOk());

        panel.OnCraftButtonPressed();
        Assert.Equal("c 40 crf,RecipeA,0", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
    }
}
