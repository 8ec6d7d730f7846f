/*
 * Carries the meta escalation controller and view into the HUD dialog and its context-menu
 * element.
 */
using Game.Controllers.Meta;
using Game.Utils;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.MetaEscalationHUD.InitData
{
	public class MetaEscalationHUDInitData : DialogInitProperties
	{
		#region Instance Fields
		private MetaEscalationController mController = null;
		private MetaView mView = null;
		#endregion

		#region Constructors
		public MetaEscalationHUDInitData(MetaEscalationController controller, MetaView view)
		{
			mController = controller;
			mView = view;
		}
		#endregion

		#region Instance Properties
		public MetaEscalationController Controller
		{
			get
			{
				return mController;
			}
		}

		public MetaView View
		{
			get
			{
				return mView;
			}
		}
		#endregion

		#region Overload Methods
		/// <summary>
		/// Loading continues only while both the controller and the view are still alive, so no
		/// dialog is built for something already disposed.
		/// </summary>
		public override bool PrefabReadyShouldContinueLoad()
		{
			return Disposable.IsAlive(mController) && Disposable.IsAlive(mView);
		}
		#endregion
	}
}
