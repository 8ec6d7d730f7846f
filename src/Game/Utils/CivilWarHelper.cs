namespace Game.Utils
{
	public static class CivilWarHelper
	{
		/// <summary>
		/// Why the server refused a civil war target.
		/// </summary>
		public enum InvalidTargetReason
		{
			INVALID_SECTOR = 0,
			INVALID_ALLIANCE = 1,
			SCRAMBLE_DEPLOY_MERCENARY = 2,
			SKIRMISH_DEPLOY_MERCENARY = 3,
		}
	}
}
