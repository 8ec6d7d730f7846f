using UnityEngine;

namespace Lib.Engine.Event
{
	/// <summary>
	/// One key going down or up, as the InputManager hands it to its keyboard subscribers.
	/// </summary>
	public class KeyboardEvent
	{
		public readonly KeyCode Code;
		public readonly char Character;

		public KeyboardEvent(KeyCode code, char character)
		{
			Code = code;
			Character = character;
		}
	}
}
