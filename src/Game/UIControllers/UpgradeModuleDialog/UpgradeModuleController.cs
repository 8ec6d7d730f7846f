using Game.Controllers.Base;
using Game.UIControllers.UpgradeModuleDialog.Components;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.UpgradeModuleDialog
{
	/// <summary>
	/// The module upgrade dialog: shows the module's next level and what it costs (the cost panel,
	/// which the recycle dialog hides while it is on top); its cost and mission panels start the
	/// upgrade, built over time or at once, and the upgrade mission.
	/// </summary>
	public class UpgradeModuleController : DialogController
	{
		public UpgradeCostPanel mCostPanel;

		public UpgradeMissionPanel mMissionPanel;

		public void InitUpgrade(ModuleController module)
		{
			if (module != null)
			{
				gameObject.SetContext(module.FullContextStr);
				mCostPanel.InitUpgradeCostPanel(module);
				mMissionPanel.InitUpgradeMissionPanel(module);
			}
		}
	}
}
