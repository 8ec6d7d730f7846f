/*
 * Handheld variant of the ship factory dialog. On Awake it closes at once if the base is in
 * combat. Otherwise it points the header at the ship factory module's context and subscribes to
 * RootView combat changes, so that combat starting later also closes it. The overrides send edit
 * hull details and slot groups into the mDetails bar, and they swap the loading icon with the
 * detail panels.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.ShipFactoryDialog.Components;
using Game.UIControllers.Common.SingleI;
using UnityEngine;

namespace Game.UIControllers.ShipFactoryDialog.Components.Handheld
{
	public class HandheldShipFactoryDialog : ShipFactoryDialogController
	{
		//--------------------------------------
		// Members
		//--------------------------------------
		[SerializeField]
		private GameObject mHeader;
		[SerializeField]
		protected HandheldSingleIBar mDetails;
		[SerializeField]
		protected GameObject mLevelDetails;
		private ModuleController mShipFactoryController;
		
		//--------------------------------------
		// Properties
		//--------------------------------------
		
		public HandheldSingleIBar Details { get { return mDetails; } }
		
		//--------------------------------------
		// Methods
		//--------------------------------------
		
		protected override void Awake()
		{
			base.Awake();

			// Returning here skips the lookup and the subscription, so a dialog closed for combat
			// registers nothing.
			if (Singleton<RootView>.Inst.BaseInCombat)
			{
				CloseAll();
				return;
			}

			mShipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;

			if (mHeader != null)
			{
				mHeader.SetContext(mShipFactoryController.FullContextStr);
			}

			RegisterToRootView();
		}
		
		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();

			UnregisterFromRootView();
		}
		
		private void RegisterToRootView()
		{
			// Removing the handler first prevents a double subscription if registration runs
			// again.
			UnregisterFromRootView();
			
			Singleton<RootView>.Inst.OnBaseCombatStateChanged += ResolveOnBaseCombatStateChanged;
		}
		
		private void UnregisterFromRootView()
		{
			Singleton<RootView>.Inst.OnBaseCombatStateChanged -= ResolveOnBaseCombatStateChanged;
		}

		private void ResolveOnBaseCombatStateChanged(bool baseInCombat)
		{
			// Only entering combat closes the dialog; leaving combat changes nothing.
			if (baseInCombat)
			{
				CloseAll();
				return;
			}
		}

		protected override void EnableLoadingIcon(bool enableLoading)
		{
			if (mLoadingIcon != null)
			{
				mLoadingIcon.SetActive(enableLoading);
			}

			// The level details and the details bar are shown exactly when the loading icon is
			// hidden.
			mLevelDetails.SetActive(!enableLoading);
			mDetails.gameObject.SetActive(!enableLoading);
		}
		
		protected override void LoadEditHullDetails(EditHullController controller)
		{
			if (mDetails != null)
			{
				mDetails.Init(controller);
			}
		}

		protected override void LoadSlotGroup(string prefabUrl, EditHullController controller)
		{
			if (mDetails != null)
			{
				mDetails.LoadSlotGroup(prefabUrl, controller);
			}
		}
	}
}
