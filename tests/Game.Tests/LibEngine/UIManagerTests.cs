/*
 * Queues dialogs by tag and priority through UIManager and follows which ones load, hold focus,
 * wait or stay hidden as others close. Nothing loads until the UI root is given to the manager.
 * The tag of the dialog in front is published in the root context. The finally block recreates the
 * manager and destroys the game, so queued dialogs do not leak into other tests.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.Tests.LibEngine;

public class UIManagerTests
{
	/// <summary>
	/// These values set the ordering in this test: SUB opens over PRIMARY, and HUD stays hidden
	/// while other dialogs are open.
	/// </summary>
	private const int PRIMARY = 50, SUB = 45, HUD = 100;

	[Fact]
	public void DialogsOpenByPriorityWaitTheirTurnAndReopenAsOthersClose()
	{
		Context.Init();
		Singleton<UIManager>.RecreateSingleton();
		global::Game.Game game = EngineScene.StartGame();
		try
		{
			UIManager ui = UIManager.Inst;
			EngineScene.ServePrefab<DialogController>("ui/shop.prefab").IsDismissable = true;
			EngineScene.ServePrefab<DialogController>("ui/warn.prefab");
			EngineScene.ServePrefab<DialogController>("ui/next.prefab");
			EngineScene.ServePrefab<DialogController>("ui/hud.prefab");
			List<string> loaded = new List<string>();
			// Records the tag together with the parent object's name, so each load also shows
			// where the dialog was attached.
			Call<GameObject> onLoad(string tag) => Call<GameObject>.Make(go => loaded.Add(tag + ":" + go.transform.parent.name));

			ui.QueueDialog("shop", "ui/shop.prefab", onLoad("shop"), PRIMARY);
			Assert.Empty(loaded);
			// The shop was queued before any UI root existed and loads only now, under "UI Root".
			global::Game.UIControllers.GameEventManager.Inst.InitUIManager(game.UIRoot);
			Assert.Equal(new[] { "shop:UI Root" }, loaded);
			Assert.Equal("shop", Context.Root.GetValueOrElse(UIManager.OPEN_DIALOG_PATH, ""));
			DialogController shop = ui.GetDialogPackageWithTag("shop").Dialog;
			Assert.True(ui.GetDialogPackageWithTag("shop").HasFocus);

			// The HUD dialog loads but stays hidden until no other dialog is open.
			ui.QueueDialog("hud", "ui/hud.prefab", onLoad("hud"), HUD);
			Assert.True(ui.GetDialogPackageWithTag("hud").IsHidden);

			ui.QueueDialog("warn", "ui/warn.prefab", onLoad("warn"), SUB);
			// "next" has the same priority as the open shop, so it waits and does not load yet.
			ui.QueueDialog("next", "ui/next.prefab", onLoad("next"), PRIMARY, 1);
			// A second queue with the tag "warn" loads nothing new.
			ui.QueueDialog("warn", "ui/warn.prefab", onLoad("again"), SUB);
			Assert.Equal(new[] { "shop:UI Root", "hud:UI Root", "warn:UI Root" }, loaded);
			Assert.False(ui.GetDialogPackageWithTag("shop").HasFocus);
			Assert.False(ui.GetDialogPackageWithTag("next").IsOpen);
			Assert.Equal("warn", ui.CurrentOpenDialog);

			ui.GetDialogPackageWithTag("warn").Dialog.Close();
			Assert.False(ui.DialogPackageWithTagExists("warn"));
			Assert.True(ui.GetDialogPackageWithTag("shop").HasFocus);
			Assert.Equal("shop", ui.CurrentOpenDialog);

			// Closing the shop lets the waiting "next" load. When "next" closes too, the HUD is
			// shown and the open-dialog path becomes empty.
			shop.Close();
			Assert.Equal("next:UI Root", loaded[3]);
			ui.CloseDialogWithTag("next");
			Assert.False(ui.DialogPackageWithTagExists("next"));
			Assert.False(ui.GetDialogPackageWithTag("hud").IsHidden);
			Assert.Equal("", Context.Root.GetValueOrElse(UIManager.OPEN_DIALOG_PATH, "x"));

			// CloseAll with true also removes the HUD dialog.
			ui.CloseAll(true);
			Assert.False(ui.DialogPackageWithTagExists("hud"));
		}
		finally
		{
			Singleton<UIManager>.RecreateSingleton();
			EngineScene.Destroy(game);
		}
	}
}
