namespace Game
{
	/// <summary>
	/// The views a HUD notification can be shown in, as the notification manager reads them: a
	/// comma separated list of view names.
	/// </summary>
	public static class PlayerView
	{
		public const string SCREENS_BASE_PLANET_SECTOR = "Base,Planet,Sector";
	}
}
