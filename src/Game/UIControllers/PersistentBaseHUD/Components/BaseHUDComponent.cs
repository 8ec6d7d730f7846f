/*
 * Base class for pieces of the persistent base HUD. Init subscribes to the root view's current
 * base controller, and destroying the component or disposing that controller undoes the
 * subscription. Subclasses react by overriding the data-loaded, combat, show/hide and view-switch
 * hooks. By default the object is hidden in combat views and shown in base, planet and sector
 * views.
 */
using Game.Entity;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.PersistentBaseHUD.Components
{
	public class BaseHUDComponent : Lib.Core.Components.TaldevexBehaviour
	{
		public BaseHudController.AnchorPoint Point;
		
		protected global::Game.Controllers.BaseController mBaseController;
		protected bool mVisible = true;

		#region Init
		public virtual void Init()
		{
			RegisterToBaseControllerEvents();
		}
		#endregion

		#region MonoBehaviour
		protected override void OnTaldevexDestroy()
		{
			ClearBaseControllerEvents();
			base.OnTaldevexDestroy();
		}
		#endregion

		#region BaseController

		protected virtual void RegisterToBaseControllerEvents()
		{
			// Clearing first means a repeated Init leaves exactly one subscription per event.
			ClearBaseControllerEvents();

			if (Singleton<RootView>.Inst == null ||
			    Singleton<RootView>.Inst.BaseControl == null)
			{
				// With no root view or base controller, mBaseController stays null and nothing is
				// subscribed.
				return;
			}

			mBaseController = Singleton<RootView>.Inst.BaseControl;

			// Clearing on dispose drops the reference to the controller once it is gone.
			mBaseController.OnDisposed += ClearBaseControllerEvents;
			mBaseController.OnInitialDataLoaded += OnInitialBaseDataLoaded;
		}

		protected virtual void ClearBaseControllerEvents()
		{
			if (mBaseController == null)
			{
				return;
			}

			mBaseController.OnDisposed -= ClearBaseControllerEvents;
			mBaseController.OnInitialDataLoaded -= OnInitialBaseDataLoaded;

			// Nulling makes a later call a no-op, for example when OnDisposed has already cleared
			// and the component is then destroyed.
			mBaseController = null;
		}

		protected virtual void OnInitialBaseDataLoaded(bool isFullState)
		{
		}
		#endregion

		#region Switching
		public virtual void OnViewSwitch(RootView.ViewType viewType)
		{
			// View types not listed here leave the active state as it is.
			switch (viewType)
			{
				case RootView.ViewType.Combat:
				case RootView.ViewType.BaseCombat:
				case RootView.ViewType.CombatReplay:
					NGUITools.SetActive(gameObject, false);
					break;
				case RootView.ViewType.Base:
				case RootView.ViewType.Planet:
				case RootView.ViewType.Sector:
					NGUITools.SetActive(gameObject, true);
					break;
			}
		}
		#endregion

		public virtual void OnBaseCombat(bool isInCombat)
		{
		}

		public virtual void Show(bool animate)
		{
			mVisible = true;
		}

		public virtual void Hide(bool animate)
		{
			mVisible = false;
		}

		public virtual void RefreshFullscreenButtonState()
		{
		}
	}
}
