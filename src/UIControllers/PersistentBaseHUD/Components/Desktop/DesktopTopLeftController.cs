/*
 * Runs the top-left HUD corner: the player's avatar plus buttons for coins, medals, store,
 * alliance, social friends and resources, each of which opens a dialog. The coin button accepts at
 * most one press per second through a Time.time gate. The resources button reads its dialog tag
 * and prefab from the "dialog.storePages.resources" context and logs a remote error when that
 * context is missing. The corner hides itself in combat views and shows in base, planet and sector
 * views.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.PersistentBaseHUD.Components;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
	public class DesktopTopLeftController : BaseHUDComponent
	{
		#region Fields

		/// <summary>
		/// Used only to report a missing resources store context.
		/// </summary>
		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(DesktopTopLeftController));
		
		[SerializeField]
		private PlayerProfilePicture 	Avatar;
		/// <summary>
		/// Read-only access to the serialized avatar component.
		/// </summary>
		public PlayerProfilePicture PlayerAvatar
		{
			get { return Avatar; }
		}
		
		/// <summary>
		/// Uses the same one-second gate as the top-centre coins button, but no sound plays here.
		/// </summary>
		private float 	mBuyCoinsSpamProtectionTime	= -1f;
		#endregion

		#region Initialization
		
		protected override void OnInitialBaseDataLoaded(bool isFullState)
		{
			base.OnInitialBaseDataLoaded(isFullState);
			gameObject.ForceUpdateContext();
		}

		#endregion
		
		#region Controls

		public void OnCoinButtonPress()
		{
			if (mBuyCoinsSpamProtectionTime < 0f || Time.time >= mBuyCoinsSpamProtectionTime)
			{
				mBuyCoinsSpamProtectionTime = Time.time + 1f;
				(Singleton<GameEventManager>.Inst as GameEventManager).OpenBuyCoinsDialog(string.Empty);
			}
		}

		public void OnPlayerAvatarPress()
		{
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonprofile"));
			
			(Singleton<GameEventManager>.Inst as GameEventManager).SpawnPlayerSettings(string.Empty);
		}

		public void OnMedalsPress()
		{
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonleaderboard"));
			Singleton<GameEventManager>.Inst.SpawnLeaderboardDialog("Planet");
		}

		public void OnBloodAmberPress ()
		{
			// Queues the store menu with default-constructed init data.
			Singleton<UIManager>.Inst.QueueDialog(new Game.UIControllers.MultiStoreMenu.StoreMenuInitData());
		}

		public void OnAllianceButtonPress()
		{
			Singleton<GameEventManager>.Inst.SpawnAllianceDialog(null);
		}

		public void OnSocialFriendsButtonPress()
		{
			Singleton<GameEventManager>.Inst.SpawnSocialFriendsDialog(string.Empty);
		}

		public void OnResourcesButtonPressed()
		{
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonstore"));
				
			// Returns null when the path is missing or does not resolve to a Context.
			Context resourcePageContext = Context.Root.Exists("dialog.storePages.resources") as Context;

			if (resourcePageContext != null)
			{
				// Missing keys fall back to empty strings, which are passed to QueueDialog as they
				// are.
				string resourcesTag = resourcePageContext.GetValueOrElse<string>("dialogTag", string.Empty);
				string resourcesPrefab = resourcePageContext.GetValueOrElse<string>("prefab", string.Empty);
			
				// Queues the dialog on the primary dialog layer with an empty completion callback.
				Singleton<UIManager>.Inst.QueueDialog(resourcesTag, resourcesPrefab, Lib.Core.Process.Call<GameObject>.EmptyCall, RootView.LAYER_PRIMARY_DIALOGS, 0);
			}
			else
			{
				// When the context is missing, no dialog opens; only the remote error is logged.
				log.Remote("ERROR.DesktopTopLeftController.OnResourcesButtonPressed", "Resources store page context does not exist, and therefore we cannot open the prefab");
			}
		}
		#endregion
		
		#region MonoBehaviour

		public override void OnViewSwitch (RootView.ViewType viewType)
		{
			// Unlike the top-centre strip, this does not call base.OnViewSwitch. View types not
			// listed keep the current visibility.
			switch (viewType)
			{
				case RootView.ViewType.Combat:
				case RootView.ViewType.BaseCombat:
				case RootView.ViewType.CombatReplay:
				{
					NGUITools.SetActive(gameObject, false);
					break;
				}
				
				case RootView.ViewType.Base:
				case RootView.ViewType.Planet:
				case RootView.ViewType.Sector:
				{
					NGUITools.SetActive(gameObject, true);
					break;
				}
			}
		}

		#endregion
	}
}
