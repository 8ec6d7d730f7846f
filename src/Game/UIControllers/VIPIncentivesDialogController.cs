using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.UIControllers
{
	/// <summary>
	/// The VIP levels and their rewards, shown from the VIP context the dialog is bound to; it
	/// notes for its buttons whether it was opened from the coin store or from building a commerce
	/// module.
	/// </summary>
	public class VIPIncentivesDialogController : DialogController
	{
		public void Init(bool spawnedByCoinStoreDialog, bool spawnedByCommerceModuleConstruct)
		{
			Context context = Context.Root.Get("dialog.vipIncentives");
			context["fromCoinStore"] = spawnedByCoinStoreDialog ? 1 : 0;
			context["fromCommerceModule"] = spawnedByCommerceModuleConstruct ? 1 : 0;
		}
	}
}
