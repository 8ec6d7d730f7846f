using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;

namespace Game.UIControllers
{
	/// <summary>
	/// The invite-a-friend dialog: bound to the player's social invite system (the invite code and
	/// the prizes for friends who join).
	/// </summary>
	public class ViralDialogController : DialogController
	{
		public void Init()
		{
			BaseController baseController = Singleton<RootView>.Inst.BaseControl;
			SocialInviteSystemController invites = baseController != null ? baseController.FindFirstObj<SocialInviteSystemController>() : null;
			if (invites != null)
			{
				gameObject.SetContext(invites.FullContextStr);
			}
		}
	}
}
