/*
 * Battle outcomes, and an outcome paired with its display and brag text.
 */
namespace Game.Descriptor {
	public enum BattleResultOutcome
	{
		Loss,
		Win,
		Draw,
	}

	public struct BattleResultOutcomeDisplay
	{
		public BattleResultOutcome Outcome;
		public string DisplayString;
		public string BragString;
	}
}
