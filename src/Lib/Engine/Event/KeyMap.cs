namespace Lib.Engine.Event
{
	/// <summary>
	/// One line of a control scheme: the action raised when the input buffer holds the keys in
	/// this order. A key is a key code, an INPUT gesture, InputMap.Numbers or a one-off form of
	/// either.
	/// </summary>
	public struct KeyMap
	{
		public int action;
		public int[] keys;

		public KeyMap(int action, params int[] keys)
		{
			this.action = action;
			this.keys = keys;
		}
	}
}
