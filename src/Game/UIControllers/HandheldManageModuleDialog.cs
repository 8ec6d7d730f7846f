using Game.UIControllers.Common.SingleI;
using Game.UIControllers.ManageModuleDialog;
using UnityEngine;

namespace Game.UIControllers
{
	/// <summary>
	/// The handheld module management dialog: the module refit dialog with a single item bar
	/// (Details) that the item selector fills and equips from.
	/// </summary>
	public class HandheldManageModuleDialog : ManageModuleV2Controller
	{
		[SerializeField]
		private HandheldSingleIBar m_Details;

		public HandheldSingleIBar Details
		{
			get { return m_Details; }
		}
	}
}
