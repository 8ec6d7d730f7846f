using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.UpgradeModuleDialog
{
	/// <summary>
	/// The module upgrade dialog: shows the module's next level and what it costs (the cost panel,
	/// which the recycle dialog hides while it is on top), and starts the upgrade, built over time
	/// or at once.
	/// </summary>
	public class UpgradeModuleController : DialogController
	{
		public CostsPanel mCostPanel;

		private ModuleController mModule;

		public void InitUpgrade(ModuleController module)
		{
			mModule = module;
			if (module != null)
			{
				gameObject.SetContext(module.FullContextStr);
			}
		}

		public void OnUpgradeClick()
		{
			StartUpgrade(false);
		}

		public void OnInstantUpgradeClick()
		{
			StartUpgrade(true);
		}

		private void StartUpgrade(bool instant)
		{
			if (mModule == null || mModule.IsDisposed)
			{
				return;
			}

			Singleton<RootView>.Inst.BaseComms.Upgrade(mModule.Id, instant);
			Close();
		}

		protected override void OnTaldevexDestroy()
		{
			mModule = null;
			base.OnTaldevexDestroy();
		}
	}
}
