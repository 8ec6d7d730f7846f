/*
 * Drives the desktop top-right HUD. As the root view changes, it shows or hides the combat
 * container, the build-queue container and the coordinate and location labels. It keeps a queue
 * timer bound to the base controller's shortest queue and routes its buttons to dialogs,
 * fullscreen toggling and sounds. Init subscribes to construction state changes and
 * OnTaldevexDestroy removes that subscription, so the timer refreshes whenever building changes. A
 * short-lived Update loop repositions the button grid for a few frames after ForceGridRefresh.
 */
using System.Linq;

using UnityEngine;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Engine.Audio;
using Lib.Engine.UIManagement;
using Lib.Engine.Components;
using Lib.Core.Utils;

using Game.Entity;
using Game.Controllers;
using Game.UIControllers;
using Game.UIControllers.ItemMarket.InitData;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.HUD;
using UIControllers.SectorActivity;

namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
	public class DesktopTopRightController : Game.UIControllers.PersistentBaseHUD.Components.BaseHUDComponent
	{
		/// <summary>
		/// Number of Update calls that ForceGridRefresh buys: the direct call plus two frames,
		/// counting 3, 2, 1, 0, after which the component disables itself.
		/// </summary>
		const int UPDATE_FRAMES = 3;
		static private Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(DesktopTopRightController));

		[SerializeField] MultiStateButton FullScreenButton;
		[SerializeField] MultiStateButton CombatFullScreenButton;
		[SerializeField] GameObject QueueContainer;
		[SerializeField] GameObject CombatContainer;
		[SerializeField] ContextPathComponent mQueueTimer;
		[SerializeField] TweenPosition QueueTween;
		
		[SerializeField] private SectorActivityHUDButton mSectorActivityButton;

        [SerializeField] private UIGrid mButtonGrid;

        public UILabel CoordinatesLabel;
        public UILabel LocationLabel;

        [SerializeField] private HudFlyoutManager m_HudFlyoutManager;

        /// <summary>
        /// Starts at 0, so without ForceGridRefresh the first Update after enabling repositions
        /// once and then switches the component off.
        /// </summary>
        int mGameUpdateCounter;
		/// <summary>
		/// True once the queue tween has played forward, so PlayForward and PlayReverse run only
		/// when visibility actually changes, not on every refresh.
		/// </summary>
		bool mQueueVisible;

		public override void Init()
		{
			//listen to state changes
			if (mQueueTimer != null)
			{
				// The subscription and first refresh happen only when a queue timer is assigned;
				// if no base controller exists yet, the refresh still runs and hides the timer in
				// queue views.
				if (Singleton<RootView>.Inst.BaseControl != null)
					Singleton<RootView>.Inst.BaseControl.HandleOnConstructionStateChange += HandleOnConstructionStateChange;

				UpdateQueueTimer();
			}

			// Forces every child breadcrumb counter to rebind so their counts are current when the
			// HUD comes up.
			UIControllers.Breadcrumb.BreadcrumbCounterController[] breadcrumbs = GetComponentsInChildren<UIControllers.Breadcrumb.BreadcrumbCounterController>();
			if (breadcrumbs != null)
			{
				for (int i = 0; i < breadcrumbs.Length; ++i)
					breadcrumbs[i].ForceFullRebind();
			}

			RefreshFullscreenButtonState();
		}

		protected override void OnTaldevexDestroy()
		{
			// RootView may already be gone during teardown, so the handler is removed only when
			// both it and its base controller still exist.
			BaseController baseController = (Singleton<RootView>.Inst != null) ? Singleton<RootView>.Inst.BaseControl : null;

			if (baseController != null)
			{
				baseController.HandleOnConstructionStateChange -= HandleOnConstructionStateChange;
			}

			base.OnTaldevexDestroy();
		}

		public override void RefreshFullscreenButtonState()
		{
			base.RefreshFullscreenButtonState();
            
            if (FullScreenButton != null)
                FullScreenButton.SetState(Screen.fullScreen ? "active" : "normal");

            if (CombatFullScreenButton != null)
                CombatFullScreenButton.SetState(Screen.fullScreen ? "active" : "normal");
        }

        protected void Update()
        {
            if (mButtonGrid != null)
            {
                // Repositions the grid on each enabled frame; the counter below limits how many
                // frames that lasts.
                mButtonGrid.Reposition();
            }

            mGameUpdateCounter--;
            if (mGameUpdateCounter <= 0)
            {
                enabled = false;
            }
        }


        void HandleOnConstructionStateChange()
		{
			UpdateQueueTimer();
		}
		
		public override void OnViewSwitch(RootView.ViewType viewType)
		{
			// Combat, base combat and replay views show only the combat container; Base shows the
			// queue; Planet and Sector show the queue plus the coordinate and location labels; any
			// other view only hides the labels and leaves both containers as they were.
			switch(viewType)
			{
				case RootView.ViewType.Combat:
				case RootView.ViewType.BaseCombat:
				case RootView.ViewType.CombatReplay:

					NGUITools.SetActive(CombatContainer.gameObject, true);
					
					if (QueueContainer != null)
						NGUITools.SetActive(QueueContainer.gameObject, false);
					
					if (CoordinatesLabel != null)
						NGUITools.SetActive(CoordinatesLabel.gameObject, false);
					
					if (LocationLabel != null)
						NGUITools.SetActive(LocationLabel.gameObject, false);

				break;
				
				case RootView.ViewType.Base:

					NGUITools.SetActive(CombatContainer.gameObject, false);

					if (QueueContainer != null)
					{
						NGUITools.SetActive(QueueContainer.gameObject, true);
						// Refreshing on entry keeps the timer current after time spent in views
						// where UpdateQueueTimer returns early.
						UpdateQueueTimer();
					}
					
					if (CoordinatesLabel != null)
						NGUITools.SetActive(CoordinatesLabel.gameObject, false);
					
					if (LocationLabel != null)
						NGUITools.SetActive(LocationLabel.gameObject, false);
				break;
				
				case RootView.ViewType.Planet:
				case RootView.ViewType.Sector:

					NGUITools.SetActive(CombatContainer.gameObject, false);
					
					if (QueueContainer != null)
					{
						NGUITools.SetActive(QueueContainer.gameObject, true);
						UpdateQueueTimer();
					}
					
					if (CoordinatesLabel != null)
						NGUITools.SetActive(CoordinatesLabel.gameObject, true);
					
					if (LocationLabel != null)
						NGUITools.SetActive(LocationLabel.gameObject, true);
				break;
				
				default:

					if (CoordinatesLabel != null)
						NGUITools.SetActive(CoordinatesLabel.gameObject, false);
					
					if (LocationLabel != null)
						NGUITools.SetActive(LocationLabel.gameObject, false);

				break;
			}
		}
		
		public void OnExitCombatPress()
		{
			Singleton<RootView>.Inst.RequestPreviousView();
		}

		public void OnFullScreenButtonPress()
		{
			log.Info("DesktopTopRightController.OnFullScreenButtonPress, Current Fullscreen: ", Screen.fullScreen, ".  ApplicationHasFocus:", Game.Game.Inst.ApplicationHasFocus );
			
			if (Screen.fullScreen || Game.Game.Inst.ApplicationHasFocus) // Check to prevent Swapping back to fullscreen for web player when user hasnt given the game focus!
			{
				log.Info("DesktopTopRightController.OnFullScreenButtonPress, Toggle Fullscreen");   
				
				Singleton<RootView>.Inst.GfxToggleFullScreen();

				RefreshFullscreenButtonState();
			}

			// The sound is picked from Screen.fullScreen as read after the toggle request, and it
			// plays whether or not the toggle ran.
			string eventName = Screen.fullScreen ? "uibuttonmaximise" : "uibuttonminimise";
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName(eventName));
		}

		public void OnQueueButtonPress()
		{
			GameEventManager.Inst.SpawnPlayerSettings();
		}

		public void OnBookmarkButtonPress()
		{
			GameEventManager.Inst.SpawnBookmarksDialog();
		}

		public void OnMissonsButtionPress()
		{
			GameEventManager.Inst.SpawnMissionsDialog();	
		}
		
		public void OnAllianceButtonPress()
		{
			GameEventManager.Inst.SpawnAllianceDialog();	
		}
		
		public void ForceCloseSectorActivityExpansion()
		{
			if(mSectorActivityButton != null)
			{
				mSectorActivityButton.ForceCloseExpansion();
			}
		}

        public void OnSectorActivityDialogButtonPress()
        {
            GameEventManager.Inst.SpawnSectorActivityDialog();
        }
	
		public void OnBloodAmberPress()
		{		
			Singleton<UIManager>.Inst.QueueDialog(new ItemMarketInitData());
		}
		
		void UpdateQueueTimer()
		{
			// With no timer or tween there is nothing to drive, and outside Base, Planet and
			// Sector views the timer is left untouched.
			if (mQueueTimer == null || QueueTween == null)
				return;
			
			if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base && Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Planet && Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Sector)
			{
				return;
			}
			
			// base controller
			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				// With no base controller the timer is hidden, and the tween is reversed only if
				// the timer had been shown.
				if (mQueueVisible)
					QueueTween.PlayReverse();
				
				mQueueVisible = false;
				NGUITools.SetActive(mQueueTimer.gameObject, false);
				return;
			}
		
			// A null or empty path means no queue is running; otherwise the timer's Path is
			// rebound to that queue.
			string path = Singleton<RootView>.Inst.BaseControl.GetShortestQueue();
			
			if (string.IsNullOrEmpty(path))
			{
				// no queues, hide the timer
				if (mQueueVisible)
					QueueTween.PlayReverse();
				
				mQueueVisible = false;
				NGUITools.SetActive(mQueueTimer.gameObject, false);
			}
			else
			{
				if (!mQueueVisible && QueueTween != null)
					QueueTween.PlayForward();
				
				// show timer
				mQueueVisible = true;
				NGUITools.SetActive(mQueueTimer.gameObject, true);
				mQueueTimer.Path = path;
			}
		}

		
		public void OnStoreButtonPress()
		{
			// only open the detailed shop from desktop
			if (GameEventManager.Inst.IsDesktop)
				GameEventManager.Inst.SpawnStoreDialog("modules");
			else
				GameEventManager.Inst.SpawnConstructDialog(); // mobile opens the construct dialog instead!
		}

		public void OnBlueprintsButtonPress()
		{
			// While the base is in combat and its full data has not loaded, the buabp message box
			// replaces the blueprints dialog.
			if(Singleton<RootView>.Inst.BaseInCombat && !Singleton<RootView>.Inst.HasFullBaseDataLoaded )
			{
				GameEventManager.Inst.AddPopupDialog( "buabp", "/dialog.messagebox.buabp" );
			}
			else
			{
				Singleton<UIManager>.Inst.QueueDialog(new Game.UIControllers.Blueprints.DynamicBlueprintsDialog.BlueprintsInitData());
			}
		}

		public void ForceGridRefresh()
		{
			// Re-enables Update and calls it at once, so the grid repositions this frame and on
			// the next two.
			enabled = true;
			mGameUpdateCounter = UPDATE_FRAMES;
			Update();
		}

        public void OpenFlyout(string name)
        {
            m_HudFlyoutManager.OpenFlyout(name);
        }

        public void OnItemMarketStoreButtonPress()
		{
			Singleton<UIManager>.Inst.QueueDialog(new ItemMarketInitData());
		}
	}
}
