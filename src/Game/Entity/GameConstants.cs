namespace Game.Entity
{
	public static class GameConstants
	{
		/// <summary>
		/// Audio property keys that entities answer.
		/// </summary>
		public static class Attributes
		{
			/// <summary>
			/// The entity's friendly type name.
			/// </summary>
			public const string NAME = "name";
		}
	}
}
