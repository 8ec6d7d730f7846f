using GameAction = Lib.Engine.Event.InputManager.GameInputAction;

namespace Lib.Engine.Event
{
	/// <summary>
	/// The pointer actions a unit reacts to: the primary button selects, the secondary one
	/// targets, with shift and ctrl as modifiers.
	/// </summary>
	public static class GameMouse
	{
		public enum Event
		{
			PRIMARY_TRIGGER = (int)GameAction.Select,
			SECONDARY_TRIGGER = (int)GameAction.SetPrimaryTarget,
			TERTIARY_TRIGGER = (int)GameAction.TertiaryTrigger,
			SHIFT_PRIMARY_TRIGGER = (int)GameAction.MultiObjectSelect,
			CTRL_PRIMARY_TRIGGER = (int)GameAction.CtrlSelect,
			CTRL_SECONDARY_TRIGGER = (int)GameAction.ClearTarget,
			SEC_ALT_SEC = (int)GameAction.SetSecondaryTarget,
			CANCEL = (int)GameAction.CancelAction,
			NODE_TRIGGER = (int)GameAction.Activate,
			SECONDARY_DRAG_START = (int)GameAction.SecondaryDragStart,
			SHIFT_SECONDARY_DRAG_START = (int)GameAction.ShiftSecondaryDragStart,
			SECONDARY_DRAG = (int)GameAction.SecondaryDrag,
			SHIFT_SECONDARY_DRAG = (int)GameAction.ShiftSecondaryDrag,
		}
	}
}
