namespace Lib.Engine.Event
{
	/// <summary>
	/// A pointer input that an input mode keeps track of.
	/// </summary>
	public class InputEvent
	{
	}
}
