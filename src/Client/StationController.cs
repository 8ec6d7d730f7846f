using Game.Controllers;

namespace Client
{
	/// <summary>
	/// Station objects whose stats RootView.GetStats lists. No controller registers this kind, so a
	/// scan finds none.
	/// </summary>
	public class StationController : ObjectController
	{
	}
}
