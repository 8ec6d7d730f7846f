/*
 * Dialog controller for the messaging window whose only added behaviour is choosing which
 * conversation opens by default.
 */
#region

using Lib.Core.Components;
using Game.UIControllers.MessagingDialog.Components;
using Game.Utils;
using Lib.Core.Process;
using Game.Controllers.Messaging;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

#endregion

namespace Game.UIControllers.MessagingDialog
{
	//! Controller for the massaging window, handles the events from in the window
	public class MessagingDialogController : DialogController
	{
		#region Events

		#endregion

		#region Parsed In Data

		#endregion

		#region Public Methods

		public void Init(string playerId)
		{
			// A null or empty id leaves the existing default conversation id untouched; otherwise
			// the id is derived from the player id through PrivateConversation.MakeId.
			if(!string.IsNullOrEmpty(playerId))
			{
				Singleton<RootView>.Inst.PrivateMessaging.DefaultConvoId = PrivateConversation.MakeId(playerId);
			}
		}

		#endregion

		#region Private Methods

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
		}

		#endregion
	}
}
