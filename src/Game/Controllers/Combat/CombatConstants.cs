namespace Game.Controllers.Combat
{
	/// <summary>
	/// Names shared by the battle controllers.
	/// </summary>
	public static class CombatConstants
	{
		/// <summary>
		/// Part of the type name of every hangar weapon.
		/// </summary>
		public const string _WEAPON_HANGAR = "_HAN_";

		/// <summary>
		/// Audio property asking whether a sound plays for the first time.
		/// </summary>
		public const string FIRST = "first";
	}
}
