/*
 * Drives one row of the bookmarks table whose Data is a context path. Bookmark rows find their
 * BaseBookmarkController through the Id stored at that path, then jump to, edit or delete it.
 * Recent-attacker and whitelist rows read fields such as avatarId, battleId and id from the row's
 * context and pass them to RootView or GameEventManager.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Utils;
using UnityEngine;
using Game.Workers.ViewSwitch.Meta;

namespace Game.UIControllers.Bookmarks
{
	/// <summary>
	/// Row of the bookmarks dialog table: a position bookmark, a tag bookmark,
	/// a recent attacker or a whitelist entry.
	/// </summary>
	public class BookmarkDialogItem : DynamicTaldevexTableItem
	{
		protected override void OnCreate()
		{
			base.OnCreate();
			// Binds the row to the context path supplied by the dialog's lists, which the handlers
			// below read from.
			PathComponent.Path = Data.ToString();
		}

		/// <summary>
		/// Gets the <c>BaseBookmarkController</c> attached to this bookmark item.
		/// Returns <c>null</c> if context doesn't exist or controller is missing.
		/// </summary>
		private BaseBookmarkController GetController()
		{
			// Yields null when the path does not exist or is not a Context, and the press handlers
			// then do nothing.
			var context = Context.Root.Exists(Data.ToString()) as Context;
			if(context != null)
			{
				var controller = RootView.Inst.BaseControl.FindObj<BaseBookmarkController>(context.GetValueOrElse("Id", string.Empty));
				return controller;
			}
			return null;
		}

		public void OnBookmarkPress()
		{
			BaseBookmarkController controller = GetController();
			if (controller != null)
			{
				if (controller is BookmarkTagController)
				{
					// Read first, then the tag is set as target, the panel closes and the fleet is
					// located from this path.
					string targetContextPath = controller.CurrentContext.GetValueOrElse("obj", string.Empty);
					
					(controller as BookmarkTagController).SetTarget(true);
					RootView.Inst.CloseBookmarksPanel();
					RootView.Inst.LocateSpecificFleetFromType(targetContextPath);
				}
				else
				{
					BookmarkController bm = controller as BookmarkController;

					// An invalid map shows a one-button popup with an empty callback and returns,
					// leaving the bookmarks panel open.
					if(!RootView.Inst.IsValidMetaMapId(bm.MapId))
					{
						var buttons = new GenericPopupDialogController.ButtonSetup[1] {new GenericPopupDialogController.ButtonSetup
							{buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label = "[/s.ok:U]"}
						};

						GameEventManager.Inst.AddPopupDialog(
							"LOCATE_FAILED", "[/s.relocation_fail_title]", "[/s.invalid_bookmark_location]", buttons,
							Call<GameObject>.Make(delegate(GameObject go) { }),
							true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");

						return;
					}

					MetaView metaView = RootView.Inst.CurrentView as MetaView;
					// If close enough, smooth scroll. Otherwise parachute to it.
					if (metaView != null && metaView.MapId == bm.MapId)
					{
						metaView.ScrollToCentredCoordinates(bm.Pos, 0.8f);
						UIManager.Inst.CloseAll();
					}
					else
					{
						RootView.Inst.RequestMetaView(bm.MapId, new FindTargetPositionWorker(bm.Pos, false));
					}

					RootView.Inst.CloseBookmarksPanel();
				}
			}
		}

		public void OnEditPressed()
		{
			BaseBookmarkController controller = GetController();
			if (controller != null)
			{
				GameEventManager.Inst.SpawnEditBookmarkDialog(controller);
			}
		}

		public void OnDeletePressed()
		{
			BaseBookmarkController controller = GetController();
			if (controller != null)
			{
				RootView.Inst.DeleteBookmark(controller);
			}
		}

		/// <summary>
		/// Relocate to a player's base on the recent attackers tab.
		/// </summary>
		public void OnLocatePressed()
		{
			var context = Context.Root.Get(PathComponent.FullContextPath);
			// avatarId is the opponent's id, written by the dialog when it fills the recent
			// attackers list.
			RootView.Inst.BaseComms.LocatePlayerBaseById(context.GetValueOrElse("avatarId", string.Empty));
			UIManager.Inst.CloseAll();
		}

		/// <summary>
		/// Retrieval of Battle Log.
		/// </summary>
		public void OnBattleLogPressed()
		{
			ContextNode bm = Context.Root.Get(PathComponent.FullContextPath);
			// Recent attacker functions are locked before the battle log request is sent.
			RootView.Inst.LockAllRecentAttackers(true);
			RootView.Inst.BaseComms.RequestBattleLogDetails(bm.GetValueOrElse("battleId", string.Empty));
		}

		public void OnWhitelistPress()
		{
			var context = Context.Root.Get(PathComponent.FullContextPath);
			// Read as a number with 0 as the default, so a missing id opens nothing; only ids
			// above 1000 open the player info popup.
			int playerId = context.GetValueOrElse("id", 0);

			if (playerId > 1000)
			{
				GameEventManager.Inst.SpawnPlayerInfoPopup(playerId.ToString(), null);
			}
		}

		public void OnRemoveFromWhitelist()
		{
			var context = Context.Root.Get(PathComponent.FullContextPath);
			// The same id is read here as a string and handed over unchanged.
			GameEventManager.Inst.RemoveFromWhitelist(context.GetValueOrElse("id", string.Empty));
		}
	}
}
