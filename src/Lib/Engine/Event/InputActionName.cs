/*
 * Each constant is the int value of a GameInputAction member, so it compares directly with the
 * action ids the schemes raise. Some names differ from their member, e.g. SELECT_ALL is
 * ToggleSelectAll and SELECT_DRAG_RECT_END is LassoEnd.
 */
using GameAction = Lib.Engine.Event.InputManager.GameInputAction;

namespace Lib.Engine.Event
{
	/// <summary>
	/// The fleet commands of the combat view, as action ids.
	/// </summary>
	public static class InputActionName
	{
		public const int MOVE_SHIPS = (int)GameAction.MoveShips;
		public const int STRAFE_SHIPS = (int)GameAction.StrafeShips;
		public const int MOVE_SHIPS_DYNAMIC_STRAFE = (int)GameAction.MoveShipsDynamicStrafe;
		public const int MOVE_AND_SET_END_ROTATION = (int)GameAction.MoveAndSetEndRotation;
		public const int SELECT_ALL = (int)GameAction.ToggleSelectAll;
		public const int SELECT_BEGIN = (int)GameAction.SelectBegin;
		public const int SELECT = (int)GameAction.Select;
		public const int SELECT_END = (int)GameAction.SelectEnd;
		public const int SELECT_DRAG_RECT = (int)GameAction.SelectDragRect;
		public const int SELECT_DRAG_RECT_UPDATE = (int)GameAction.SelectDragRectUpdate;
		/// <summary>
		/// LassoEnd is raised in the mouse schemes on left release; the mobile scheme has no entry
		/// for it.
		/// </summary>
		public const int SELECT_DRAG_RECT_END = (int)GameAction.LassoEnd;
		public const int CANCEL_ACTION = (int)GameAction.CancelAction;
		public const int SELECT_GROUP = (int)GameAction.SelectGroup;
		public const int SET_SELECTION_AS_GROUP = (int)GameAction.SetSelectionAsGroup;
		public const int ADD_SELECTION_TO_GROUP = (int)GameAction.AddSelectionToGroup;
		public const int SHIFT_GROUP_SELECTION_LEFT = (int)GameAction.ShiftGroupSelectionLeft;
		public const int SHIFT_GROUP_SELECTION_RIGHT = (int)GameAction.ShiftGroupSelectionRight;
	}
}
