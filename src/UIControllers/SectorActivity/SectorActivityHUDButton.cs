/*
 * HUD flyout button for sector activity. Its gold button locates the Peak Play controller's last
 * target. The press handler checks in turn for the base control, the Peak Play controller, a
 * non-empty last target name and a lastTarget context. At the first missing piece it sends a
 * remote error under one shared key and stops. Only when all checks pass does it ask the game
 * event manager to locate the target.
 */
using UnityEngine;
using Game.UIControllers;
using Game.UIControllers.HUD;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Components;
using Game.Entity;
using Lib.Engine.GameData;
using Game.Controllers.Base;


namespace UIControllers.SectorActivity
{
	/// <summary>
	/// The Sector activity HUD button Controller
	/// </summary>
	internal class SectorActivityHUDButton : HudFlyoutButton
	{
		private static Logger log = Log.GetLoggerForClass(typeof(SectorActivityHUDButton));
		
		protected virtual void Awake()
		{
			this.RegisterSectorActivityController();
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();

			this.UnregisterSectorActivityController();
		}

		private void OnSectorActivityControllerDisposed()
		{
			this.UnregisterSectorActivityController();
		}

		private void OnSectorActivityControllerChanged()
		{
			this.RegisterSectorActivityController();
		}
		
		#region HUD events
		
		public void OnSectorActivityClick()
		{
		}

		#endregion

		#region Controller bindings

		private void RegisterSectorActivityController() 
		{
			this.UnregisterSectorActivityController();
		}

		private void UnregisterSectorActivityController() 
		{
			

		}
		#endregion
		
		#region Overrides
		
		public override void OnGoldButtonPressed()
		{ 
			// Checks BaseControl first, so the PeakPlay access is never reached through a null.
			if (Singleton<RootView>.Inst.BaseControl == null || Singleton<RootView>.Inst.BaseControl.PeakPlay == null)
			{
				log.Remote("ERROR.SectorActivityHUDButton.OnGoldButtonPressed", "Find fleet clicked but Peak Play controller is missing");
				return;
			}
			
			PeakPlayController peakPlayController = Singleton<RootView>.Inst.BaseControl.PeakPlay;
			
			string target = peakPlayController.LastTarget;
			if (string.IsNullOrEmpty(target))
			{
				log.Remote("ERROR.SectorActivityHUDButton.OnGoldButtonPressed", "Find fleet clicked but target fleet context string is empty");
				return;
			}
			
			// Requires the lastTarget entry to exist as a Context, not just a non-empty name,
			// before locating anything.
			Context targetContext = peakPlayController.CurrentContext.Exists("lastTarget") as Context;
			if (targetContext == null)
			{
				log.Remote("ERROR.SectorActivityHUDButton.OnGoldButtonPressed", "Find fleet clicked but target fleet context is null");
				return;
			}
			
			// Passes the target name together with an empty second argument.
			Singleton<GameEventManager>.Inst.LocatePeakPlayTarget(target, string.Empty);
		}
		
		#endregion
	}
}
