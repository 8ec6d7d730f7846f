// Stands in for the Appboy (Braze) SDK: in-app marketing messages. No message service can be
// reached from here, so there is never a message to show.
namespace Appboy
{
	public static class AppboyBinding
	{
		/// <summary>Asks the service for an in-app message: there is none to show.</summary>
		public static void RequestInAppMessage()
		{
		}
	}
}
