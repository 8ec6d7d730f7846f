/*
 * Context-menu element for the meta escalation HUD that shows itself only while it holds
 * MetaEscalationHUDInitData. Init drops earlier subscriptions and hides the object; then, for
 * valid data, it subscribes to the controller's and view's disposal events and points its root
 * context path at the controller. Either disposal hides it again.
 */
using UnityEngine;
using Game.UIControllers.ContextMenu.Components;
using Game.UIControllers.MetaEscalationHUD.InitData;
using Game.Controllers.Meta;
using Lib.Core.Logging;
using Lib.Engine.Audio;
using Lib.Core.Utils;
using Game.Entity;
using Game.Utils;
using Lib.Engine.Components;

namespace Game.UIControllers.MetaEscalationHUD.Components
{
	public class MetaEscalationContextMenuElement : ContextMenuAdditionalElement
	{
		#region Serialized Fields
		[SerializeField]
		private ContextPathComponent m_RootContextPath = null;
		#endregion

		#region Instance Fields
		private MetaEscalationHUDInitData mInitData = null;
		#endregion

		#region Unity Overrides
		public override void Init(object data)
		{
			ClearData();

			mInitData = data as MetaEscalationHUDInitData;

			if(mInitData != null)
			{
				RegisterToControllers();

				//Not sure why we have to use the fullcontextpath - could have a context extract bug floating around here
				m_RootContextPath.Path = "/" + mInitData.Controller.FullContextStr;
				gameObject.SetActive(true);
			}
			else
			{
				gameObject.SetActive(false);
			}
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			UnregisterFromControllers();
		}
		#endregion

		#region Instance Methods
		private void ClearData()
		{
			UnregisterFromControllers();

			if(gameObject != null)
			{
				gameObject.SetActive(false);
			}
		}

		private void RegisterToControllers()
		{
			// Unsubscribing first stops repeated Init calls on the same data from stacking
			// handlers.
			UnregisterFromControllers();

			if(mInitData != null)
			{
				mInitData.Controller.OnDisposed += ResponseOnMetaEscalationControllerDisposed;
				mInitData.View.OnViewDisposed += ResponseOnViewDisposed;
			}
		}

		/// <summary>
		/// mInitData is kept after ClearData, so this can run again later; removing a handler that
		/// is not subscribed is harmless in C#.
		/// </summary>
		private void UnregisterFromControllers()
		{
			if(mInitData != null)
			{
				mInitData.Controller.OnDisposed -= ResponseOnMetaEscalationControllerDisposed;
				mInitData.View.OnViewDisposed -= ResponseOnViewDisposed;
			}
		}
		#endregion

		#region Response Methods
		private void ResponseOnMetaEscalationControllerDisposed()
		{
			ClearData();
		}

		private void ResponseOnViewDisposed()
		{
			ClearData();
		}
		#endregion
	}
}
