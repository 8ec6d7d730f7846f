/*
 * Drives the meta escalation HUD dialog from a MetaEscalationController and its MetaView.
 * InitDialog stores the init data and subscribes to the controller's disposal, phase-change and
 * phase-completion events and to the view's disposal. It then binds the dialog root to the
 * controller's context and passes the same data on to the context menu's
 * MetaEscalationContextMenuElement. Disposal of either source closes the dialog, and phase events
 * only play sounds.
 */
using UnityEngine;
using Game.UIControllers.MetaEscalationHUD.InitData;
using Game.Utils;
using Lib.Core.Logging;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Meta;
using Game.UIControllers.MetaEscalationHUD.Components;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.Components;

namespace Game.UIControllers.MetaEscalationHUD
{
	public class MetaEscalationHUDDialogController :DialogController, IPropertyInitialisableDialog<MetaEscalationHUDInitData>
	{
		#region Logging
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(MetaEscalationHUDDialogController));
		#endregion

		#region Serialized Fields
		[SerializeField]
		private ContextPathComponent m_RootContextPath = null;
		#endregion

		#region Instance Fields
		private MetaEscalationHUDInitData mInitData = null;
		#endregion

		#region Instance Methods
		/// <summary>
		/// The data must be non-null with a controller present, since data.Controller is read
		/// directly.
		/// </summary>
		public void InitDialog(MetaEscalationHUDInitData data)
		{
			mInitData = data;
			RegisterToControllers();

			// (Inheritted from the old metaescalationmenu dialog) Not sure why we have to use the fullcontextpath - could have a context extract bug floating around here
			m_RootContextPath.Path = data.Controller.FullContextStr;

			// Init the context menu since elements, even those not inmage/screen space, are parsed by their ancestor's dialog controller (strange design decision but whatever)
			// NOTE - This should be happening in an ancestor dialog controller if we were to remove this dependency. Refactoring the context menu is scoped out, however.
			Singleton<RootView>.Inst.ContextMenu.InitAdditionalElement<MetaEscalationContextMenuElement>(data);
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			UnregisterFromControllers();
		}

		private void RegisterToControllers()
		{
			// Only handlers on the current mInitData are removed, so this guards against double
			// subscription when the same data is registered again.
			UnregisterFromControllers();

			if(mInitData != null)
			{
				mInitData.Controller.OnDisposed += ResponseOnMetaEscalationControllerDisposed;
				mInitData.Controller.OnPhaseChanged += ResponseOnMetaEscalationControllerPhaseChanged;
				mInitData.Controller.OnPhaseCompleted += ResponseOnMetaEscalationControllerPhaseCompleted;
				mInitData.View.OnViewDisposed += ResponseOnViewDisposed;
			}
		}

		private void UnregisterFromControllers()
		{
			if(mInitData != null)
			{
				mInitData.Controller.OnDisposed -= ResponseOnMetaEscalationControllerDisposed;
				mInitData.Controller.OnPhaseChanged -= ResponseOnMetaEscalationControllerPhaseChanged;
				mInitData.Controller.OnPhaseCompleted -= ResponseOnMetaEscalationControllerPhaseCompleted;
				mInitData.View.OnViewDisposed -= ResponseOnViewDisposed;
			}
		}
		#endregion

		#region Response Methods
		private void ResponseOnMetaEscalationControllerDisposed()
		{
			Close();
		}

		private void ResponseOnViewDisposed()
		{
			Close();
		}

		private void ResponseOnMetaEscalationControllerPhaseCompleted(MetaEscalationUtils.Phase phase, MetaEscalationController.PhaseCompleteType completeType)
		{
			// A failure in any phase plays the fail sound; a success plays a sound only when the
			// boss phase succeeds.
			if(completeType == MetaEscalationController.PhaseCompleteType.Fail)
			{
				log.Info("Playing fail sound");
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiRageFail"));
			}
			else if(phase == MetaEscalationUtils.Phase.Boss && completeType == MetaEscalationController.PhaseCompleteType.Success)
			{
				log.Info("Playing success sound");
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiRageComplete"));
			}
		}

		private void ResponseOnMetaEscalationControllerPhaseChanged(MetaEscalationUtils.Phase oldPhase, MetaEscalationUtils.Phase newPhase)
		{
			// Each sound is looked up by bank name at play time; a phase with no case here plays
			// nothing.
			switch(newPhase)
			{
				case MetaEscalationUtils.Phase.Idle:
					log.Info("Playing idle phase sound");
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiRageIdle"));
					break;
				case MetaEscalationUtils.Phase.Trigger:
					log.Info("Playing trigger phase sound");
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiRageTrigger"));
					break;
				case MetaEscalationUtils.Phase.Rage:
					log.Info("Playing rage phase sound");
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiRageRage"));
					break;
				case MetaEscalationUtils.Phase.Boss:
					log.Info("Playing boss phase sound");
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiRageBoss"));
					break;
			}
		}
		#endregion
	}
}
