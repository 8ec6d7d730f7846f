/*
 * Drives the bottom-right HUD corner: a bookmarks button and three navigation buttons for base,
 * planet and sector, plus a shared tooltip label. Hover handlers pick tooltip text from the
 * current view, and press handlers either scroll inside the current view or ask RootView to switch
 * to the home base, planet or sector. OnViewSwitch moves the "active" button state from the old
 * view's button to the new one and hides the whole corner in combat views. The player's protection
 * flag comes from a player-info controller found in Init or announced later through
 * OnNewBaseObject. It selects the "protected-" state names for the base button.
 */
using Game;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.MultiStoreMenu;
using Game.UIControllers.PersistentBaseHUD.Components;
using Game.Utils;
using Game.Workers.ViewSwitch.Meta.Sector;
using Game.Workers.ViewSwitch.Utils;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
	public class DesktopBottomRightController : BaseHUDComponent
	{
		#region Fields

		[SerializeField]
		private MultiStateButton	BaseButton;
		
		[SerializeField]
		private MultiStateButton	PlanetButton;

		[SerializeField]
		private MultiStateButton	SectorButton;

		[SerializeField]
		private TypeWriterTextComponent	mTooltipLabel;

		/// <summary>
		/// Set by UpdatePlayerProtection when the "protection" value is above zero. Both
		/// base-button state writers read it to choose between the "protected-active/normal" and
		/// "active/normal" names.
		/// </summary>
		private bool		mHasProtection;
		/// <summary>
		/// Starts as Base, so the first OnViewSwitch clears the base button before highlighting the
		/// button for the new view.
		/// </summary>
		private RootView.ViewType	mCurrentViewType	= RootView.ViewType.Base;

		/// <summary>
		/// Stays null until a player-info controller is found in Init or arrives through
		/// HandleOnNewBaseObject. It is cleared again when that controller disposes.
		/// </summary>
		private BasePlayerInfoController	mPlayerInfoController;

		/// <summary>
		/// These tooltip strings are empty until Init fills each one from its own tag through
		/// Context.Root.Process, so a hover before Init writes empty text.
		/// </summary>
		private string	mBookmarksText		= string.Empty;
		private string	mLocateBridgeText	= string.Empty;
		private string	mBaseViewText		= string.Empty;
		private string	mLocateBaseText		= string.Empty;
		private string	mPlanetViewText		= string.Empty;
		private string	mLocateHomePlanetText	= string.Empty;
		private string	mSectorViewText		= string.Empty;
		private string	mLocateHomeSector	= string.Empty;

		/// <summary>
		/// Set when a press asks for a view change and cleared by OnViewSwitch. OnBaseButtonPress
		/// reads it so that repeated presses before the switch completes do not replay the navigate
		/// sound.
		/// </summary>
		private bool	mOnViewRequested = false;

		#endregion

		#region Initialization

		public override void Init()
		{
			// Subscribe before looking up the controller, so a player-info object created after
			// this point is still picked up by HandleOnNewBaseObject.
			Singleton<RootView>.Inst.BaseControl.OnNewBaseObject += HandleOnNewBaseObject;
			// The `as` cast yields null if the object is missing or of another type; the later
			// handlers then wait for one to appear.
			mPlayerInfoController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("PlayerInfo") as BasePlayerInfoController;
			
			if (mPlayerInfoController != null)
			{
				mPlayerInfoController.OnBaseProperty += OnPlayerInfoChanged;
				mPlayerInfoController.OnDisposing += HandleOnPlayerInfoDisposing;
				// Reads the current value right away, so the base button is correct without
				// waiting for a property-change event.
				ReadPlayerProtection();
			}

			mBookmarksText		= Context.Root.Process("[/s.bookmarks:U]");
			mLocateBridgeText	= Context.Root.Process("[/s.hud_locate_bridge:U]");
			mBaseViewText		= Context.Root.Process("[/s.hud_base_view:U]");
			mLocateBaseText		= Context.Root.Process("[/s.hud_locate_base:U]");
			mPlanetViewText		= Context.Root.Process("[/s.hud_planet_view:U]");
			mLocateHomePlanetText	= Context.Root.Process("[/s.hud_locate_planet:U]");
			mSectorViewText		= Context.Root.Process("[/s.hud_sector_view:U]");
			mLocateHomeSector	= Context.Root.Process("[/s.hud_home_sector:U]");
			
			base.Init();
		}

		protected override void OnTaldevexDestroy ()
		{
			// BaseControl is null-checked here because teardown may run after it is gone.
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= HandleOnNewBaseObject;
			}
			
			if (mPlayerInfoController != null)
			{
				mPlayerInfoController.OnBaseProperty -= OnPlayerInfoChanged;
				mPlayerInfoController.OnDisposing -= HandleOnPlayerInfoDisposing;
				mPlayerInfoController = null;
			}

			base.OnTaldevexDestroy ();
		}

		#endregion

		#region MonoBehaviour
		
		public override void OnViewSwitch(RootView.ViewType viewType)
		{
			// Example: switching from Base to Planet sets the base button to "normal" (or
			// "protected-normal"), records Planet, then sets the planet button to "active".
			ToggleViewButtonState(mCurrentViewType, false);
			mCurrentViewType = viewType;
			ToggleViewButtonState(mCurrentViewType, true);

			// View types not listed here keep the corner's current visibility, though the button
			// states above were still updated.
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

			// Any switch, requested here or not, ends the pending request, so the next base press
			// plays its sound again.
			mOnViewRequested = false;
		}

		#endregion

		#region Controls

		public void OnBookmarkHover()
		{
			mTooltipLabel.Write(mBookmarksText);
		}

		public void OnBaseHover()
		{
			// Inside a GameView a base press scrolls to the outpost instead of switching views, so
			// the tooltip uses the locate text.
			GameView gv = Singleton<RootView>.Inst.CurrentView as GameView;

			if (gv != null)
			{
				mTooltipLabel.Write(mLocateBridgeText);
			}
			else
			{
				mTooltipLabel.Write(mBaseViewText);
			}
		}

		public void OnPlanetHover()
		{
			PlanetView pv = Singleton<RootView>.Inst.CurrentView as PlanetView;

			// Only the home planet's view offers the locate text; any other planet view, or a
			// non-planet view, shows the plain planet text.
			if (pv != null && pv.MapId == Singleton<RootView>.Inst.HomePlanet)
			{
				mTooltipLabel.Write(mLocateBaseText);
			}
			else
			{
				mTooltipLabel.Write(mPlanetViewText);
			}
		}

		public void OnSectorHover()
		{
			SectorView sv = Singleton<RootView>.Inst.CurrentView as SectorView;
			// There are three cases: the home sector shows the locate-home-planet text, a foreign
			// sector shows the home-sector text, and any other view shows the sector-view text.
			if (sv != null)
			{
				if (sv.MapId == Singleton<RootView>.Inst.HomeSector)
				{
					mTooltipLabel.Write(mLocateHomePlanetText);
				}
				else
				{
					mTooltipLabel.Write(mLocateHomeSector);
				}
			}
			else
			{
				mTooltipLabel.Write(mSectorViewText);
			}
		}

		public void OnHoverOut()
		{
			mTooltipLabel.Write(string.Empty);
		}

		public void OnBookmarkButtonPress()
		{
			// Clears the tooltip first so it does not stay visible behind the dialog.
			OnHoverOut();
			Singleton<GameEventManager>.Inst.SpawnBookmarksDialog(string.Empty);
		}

		/// <summary>
		/// Inside a GameView this only scrolls; anywhere else it requests the base view on every
		/// press.
		/// </summary>
		public virtual void OnBaseButtonPress()
		{
			OnHoverOut();
			GameView gv = Singleton<RootView>.Inst.CurrentView as GameView;

			if (gv != null)
			{
				gv.ScrollToOutpost();
			}
			else
			{
				// The navigate sound plays only on the first press; RequestBaseView is still
				// called on every press.
				if (!mOnViewRequested)
				{
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigatebase"));
				}
				Singleton<RootView>.Inst.RequestBaseView();

				mOnViewRequested = true;
			}
		}

		public void OnPlanetButtonPress ()
		{
			OnHoverOut ();

			// While any module of the base view reports IsMoving, the press does nothing at all.
			if (Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Base && Singleton<RootView>.Inst.CurrentView is BaseView)
			{
				BaseView bv = Singleton<RootView>.Inst.CurrentView as BaseView;

				for (int i = 0; i < bv.Modules.Count; i++)
				{
					if (bv.Modules[i].IsMoving)
					{
						return;
					}
				}
			}

			PlanetView pv	= Singleton<RootView>.Inst.CurrentView as PlanetView;

			if (pv != null)
			{
				// When the home planet is already shown, the press scrolls to the base with no
				// sound and no view request.
				if (pv.MapId == Singleton<RootView>.Inst.HomePlanet)
				{
					pv.ScrollToBase ();
				}
				else
				{
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigateplanet"));
					Singleton<RootView>.Inst.RequestMetaView (Singleton<RootView>.Inst.HomePlanet);
					mOnViewRequested = true;
				}
			}
			else if (Singleton<RootView>.Inst.HomePlanet > 0)
			{
				// Reached from any non-planet view, but only when HomePlanet is above zero;
				// otherwise nothing happens.
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigateplanet"));
				Singleton<RootView>.Inst.RequestMetaView (Singleton<RootView>.Inst.HomePlanet);
				mOnViewRequested = true;
			}
		}

		public void OnSectorButtonPress ()
		{
			OnHoverOut ();

			if (Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Base && Singleton<RootView>.Inst.CurrentView is BaseView)
			{
				BaseView bv = Singleton<RootView>.Inst.CurrentView as BaseView;
				
				for (int i = 0; i < bv.Modules.Count; i++)
				{
					if (bv.Modules[i].IsMoving)
					{
						return;
					}
				}
			}

			SectorView sv = Singleton<RootView>.Inst.CurrentView as SectorView;
			// Stays -1 unless a branch that passes it to a locate worker assigns it.
			int currentPlanetId = -1;

			if (sv != null)
			{
				if (sv.MapId == Singleton<RootView>.Inst.HomeSector)
				{
					sv.ScrollToHomePlanet();
				}
				else
				{
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigatesector"));
					// Takes the shown sector view's MapId and hands it to LocateWarpGateWorker
					// while requesting the home sector.
					currentPlanetId = (Singleton<RootView>.Inst.CurrentView as SectorView).MapId;
					Singleton<RootView>.Inst.RequestMetaView (Singleton<RootView>.Inst.HomeSector, new LocateWarpGateWorker(currentPlanetId).CreateDefaultFallback(5f));
					mOnViewRequested = true;
				}
			}
			else if (Singleton<RootView>.Inst.HomeSector > 0)
			{
				// From a base view the home sector is requested directly. From a planet view the
				// sector that holds that planet is requested through MetaUtils.GetSectorMap, not
				// the home sector. Any other view does nothing.
				if (Singleton<RootView>.Inst.CurrentView is BaseView)
				{
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigatesector"));
					Singleton<RootView>.Inst.RequestMetaView (Singleton<RootView>.Inst.HomeSector);
					mOnViewRequested = true;
				}
				else if (Singleton<RootView>.Inst.CurrentView is PlanetView)
				{
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigatesector"));
					currentPlanetId = (Singleton<RootView>.Inst.CurrentView as PlanetView).MapId;
					Singleton<RootView>.Inst.RequestMetaView (MetaUtils.GetSectorMap(currentPlanetId), new LocatePlanetWorker(currentPlanetId).CreateDefaultFallback(5f));
					mOnViewRequested = true;
				}
			}
		}
		
		#endregion
	
		/// <summary>
		/// Only the "protection" key is handled. Its value is unboxed as int, so it must arrive as
		/// a boxed int.
		/// </summary>
		private void OnPlayerInfoChanged(string name, object value)
		{
			if (name == "protection")
			{
				UpdatePlayerProtection ((int) value);
			}
		}
		
		private void HandleOnNewBaseObject(BaseObjectController obj)
		{
			// The first controller held is kept; later announcements are ignored until
			// HandleOnPlayerInfoDisposing clears it.
			if (mPlayerInfoController != null)
			{
				return;
			}
			
			BasePlayerInfoController pinfo = obj as BasePlayerInfoController;
			if (pinfo != null)
			{
				mPlayerInfoController = obj as BasePlayerInfoController;
				mPlayerInfoController.OnBaseProperty += OnPlayerInfoChanged;
				mPlayerInfoController.OnDisposing += HandleOnPlayerInfoDisposing;
				ReadPlayerProtection();
			}
		}
		
		/// <summary>
		/// Unsubscribes and clears the field, so a replacement controller can be adopted through
		/// HandleOnNewBaseObject.
		/// </summary>
		private void HandleOnPlayerInfoDisposing(ObjectController obj)
		{
			mPlayerInfoController.OnBaseProperty -= OnPlayerInfoChanged;
			mPlayerInfoController.OnDisposing -= HandleOnPlayerInfoDisposing;
			mPlayerInfoController = null;
		}

		private void ReadPlayerProtection()
		{
			int isProtected = 0;
			// If the key is absent or cannot be read as int, no update runs and the button keeps
			// its state.
			if (mPlayerInfoController.CurrentContext.Exists("protection") != null && mPlayerInfoController.CurrentContext.TryGetValue("protection", out isProtected))
			{
				UpdatePlayerProtection (isProtected);
			}
		}

		private void UpdatePlayerProtection(int protectionValue)
		{
			// Example: a value of 3 sets protection on; 0 or a negative value sets it off.
			if (protectionValue > 0)
			{
				mHasProtection = true;
			}
			else
			{
				mHasProtection = false;
			}

			// Example: with protection 1 in the Planet view, the base button becomes
			// "protected-normal".
			bool isBase = (mCurrentViewType == RootView.ViewType.Base);

			if (mHasProtection)
			{
				BaseButton.CurrentState = isBase ? "protected-active" : "protected-normal";
			}
			else
			{
				BaseButton.CurrentState = isBase ? "active" : "normal";
			}
		}
		
		/// <summary>
		/// The Base case honours protection. The default case, for every other view type, resets
		/// all three buttons to plain "normal", even when protected.
		/// </summary>
		private void ToggleViewButtonState(RootView.ViewType type, bool isActive)
		{
			switch (type)
			{
				case RootView.ViewType.Base:
					if (mHasProtection)
			 		{
						BaseButton.CurrentState = isActive ? "protected-active" : "protected-normal";
					}
					else
					{
						BaseButton.CurrentState = isActive ? "active" : "normal";
					}
					break;

				case RootView.ViewType.Planet:
					PlanetButton.CurrentState = isActive ? "active" : "normal";
					break;

				case RootView.ViewType.Sector:
					SectorButton.CurrentState = isActive ? "active" : "normal";
					break;

				default:
					BaseButton.CurrentState = "normal";
					PlanetButton.CurrentState = "normal";
					SectorButton.CurrentState = "normal";
					break;
			}
		}

	}
}
