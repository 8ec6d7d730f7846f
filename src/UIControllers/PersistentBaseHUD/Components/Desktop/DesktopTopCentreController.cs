/*
 * Runs the top-centre HUD strip: a resources store button, a coins button that accepts at most one
 * press per second, and coordinate and location labels that are visible only in planet and sector
 * views. When initial base data loads, it forces its context to refresh.
 */
using Game.UIControllers.PersistentBaseHUD.Components;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Game.Entity;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Lib.Core;
using Game.Controllers;
using Game.Utils;
using Game.UIControllers;
using UnityEngine;

namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
	public class DesktopTopCentreController : BaseHUDComponent
	{
		public UILabel CoordinatesLabel;
		public UILabel LocationLabel;

		#region Fields

		/// <summary>
		/// A value of -1 means never pressed; after a press it holds the earliest Time.time at
		/// which the next press is accepted.
		/// </summary>
		private float	mBuyCoinsSpamProtectionTime	= -1f;

		#endregion

		#region Initialization
		
		protected override void OnInitialBaseDataLoaded(bool isFullState)
		{
			base.OnInitialBaseDataLoaded(isFullState);
			// Runs after the base handling, so the refresh sees the newly loaded data.
			gameObject.ForceUpdateContext();
		}

		#endregion
		
		#region Controls

		public void OnResourcesButtonPressed()
		{
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonstore"));
				
			Singleton<GameEventManager>.Inst.SpawnStoreDialog("resources", string.Empty);
		}

		public void OnCoinsButtonPressed()
		{
			// Example: a press at t=10.2 sets the gate to 11.2, so presses before 11.2 are ignored
			// without a sound.
			if (mBuyCoinsSpamProtectionTime < 0f || Time.time >= mBuyCoinsSpamProtectionTime)
			{
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonstore"));
				
				mBuyCoinsSpamProtectionTime = Time.time + 1f;
				(Singleton<GameEventManager>.Inst as GameEventManager).OpenBuyCoinsDialog(string.Empty);
			}
		}

		#endregion
		
		#region MonoBehaviour

		public override void OnViewSwitch(RootView.ViewType viewType)
		{
			// Calls the base handling first, then toggles the labels. Either label may be
			// unassigned, hence the null checks.
			base.OnViewSwitch(viewType);

			switch (viewType)
			{
				case RootView.ViewType.Planet:
				case RootView.ViewType.Sector:
				{
					if (CoordinatesLabel != null)
					{
						NGUITools.SetActive(CoordinatesLabel.gameObject, true);
					}
					if (LocationLabel != null)
					{
						NGUITools.SetActive(LocationLabel.gameObject, true);
					}
					break;
				}
				default:
				{
					if (CoordinatesLabel != null)
					{
						NGUITools.SetActive(CoordinatesLabel.gameObject, false);
					}
					if (LocationLabel != null)
					{
						NGUITools.SetActive(LocationLabel.gameObject, false);
					}
					break;
				}
			}
		}

		#endregion
	}
}
