
namespace Lib.Engine.Components
{
	/// <summary>
	/// Enumerates the possible conditions for a context condition.
	/// </summary>
	public enum ContextConditionType
	{
		/// <summary>
		/// Equals is 0, so an unset condition type means an equality test.
		/// </summary>
		Equals,
		NotEquals,
		LessThan,
		LessThanOrEquals,
		GreaterThan,
		GreaterThanOrEquals,
		StringEquals,
		StringNotEquals,
		CompiledCondition,
		StringContains,
		StringDoesntContain,
	}
}
