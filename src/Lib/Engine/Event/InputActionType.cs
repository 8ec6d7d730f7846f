/*
 * Each constant is a GameInputAction value as an int, so it matches the action ids the schemes
 * raise.
 */
using GameAction = Lib.Engine.Event.InputManager.GameInputAction;

namespace Lib.Engine.Event
{
	/// <summary>
	/// The shortcut actions of the views, as action ids.
	/// </summary>
	public static class InputActionType
	{
		/// <summary>
		/// Shares the one-off Numbers input with SelectGroup in every scheme.
		/// </summary>
		public const int SelectFleetTab = (int)GameAction.SelectFleetTab;
		public const int ContextMenuAttack = (int)GameAction.ContextMenuAttack;
		public const int ContextMenuDefend = (int)GameAction.ContextMenuDefend;
		public const int ContextMenuMergeFleets = (int)GameAction.ContextMenuMergeFleets;
		public const int ContextMenuPatrol = (int)GameAction.ContextMenuPatrol;
		public const int ContextMenuMove = (int)GameAction.ContextMenuMove;
		public const int GoBack = (int)GameAction.GoBack;
	}
}
