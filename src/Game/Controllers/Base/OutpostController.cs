/*
 * Module controller that writes 1 or 0 to the context key isMaxLevel, and refreshes it on init and
 * after every upgrade.
 */
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Game.Controllers.Base
{
	public class OutpostController : ModuleController
	{
		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			UpdateMaxLevel();
		}

		protected override void ResponseOnUpgradeComplete(string currentType)
		{
			base.ResponseOnUpgradeComplete(currentType);
			UpdateMaxLevel();
		}

		public void UpdateMaxLevel()
		{
			// Written as an int because the context stores flags as 1 or 0.
			CurrentContext["isMaxLevel"] = IsMaxLevel ? 1 : 0;
		}
	}
}
