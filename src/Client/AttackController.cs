using Game.Controllers;

namespace Client
{
	/// <summary>
	/// Attack objects whose stats RootView.GetStats lists. No controller registers this kind, so a
	/// scan finds none.
	/// </summary>
	public class AttackController : ObjectController
	{
	}
}
