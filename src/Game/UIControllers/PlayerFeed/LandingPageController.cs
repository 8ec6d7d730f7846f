/*
 * An empty dialog that adds nothing to DialogController.
 */
using Lib.Engine.Components;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.PlayerFeed
{
	public sealed class LandingPageController : DialogController
	{
		// Methods

		public LandingPageController()
		{
		}
	}
}
