using UnityEngine;

namespace Lib.Engine.Event
{
	/// <summary>
	/// The codes the InputManager writes to its input buffer for gestures, which are the negative
	/// INPUT_TYPE values, and for the modifier keys and touch fingers it tracks itself.
	/// </summary>
	public static class INPUT
	{
		/// <summary>LastInput's answer for an empty buffer.</summary>
		public const int INVALID_INPUT = int.MinValue;

		public const int ACTION_LEFT_MOUSE_DOWN = (int)INPUT_TYPE.LeftMouseDown;
		public const int ACTION_LEFT_MOUSE_MOVE = (int)INPUT_TYPE.LeftMouseDrag;
		public const int ACTION_LEFT_MOUSE_UP = (int)INPUT_TYPE.LeftMouseUp;
		public const int ACTION_DOUBLE_CLICK = (int)INPUT_TYPE.LeftDoubleClick;
		public const int ACTION_CLICK_CLICK = (int)INPUT_TYPE.LeftDoubleDown;
		public const int ACTION_LONG_LEFT_MOUSE_UP = (int)INPUT_TYPE.LeftMouseLongDown;

		public const int ACTION_RIGHT_MOUSE_DOWN = (int)INPUT_TYPE.RightMouseDown;
		public const int ACTION_RIGHT_MOUSE_MOVE = (int)INPUT_TYPE.RightMouseDrag;
		public const int ACTION_RIGHT_MOUSE_UP = (int)INPUT_TYPE.RightMouseUp;

		public const int ACTION_TRANSLATE = (int)INPUT_TYPE.MouseMove;
		public const int ACTION_ZOOM = (int)INPUT_TYPE.MouseWheel;

		public const int ACTION_TOUCH_DOWN = (int)INPUT_TYPE.TouchDown;
		public const int ACTION_TOUCH_UP = (int)INPUT_TYPE.TouchUp;
		public const int ACTION_TOUCH_SLIDE = (int)INPUT_TYPE.TouchDrag;
		public const int ACTION_TOUCH_PINCH = (int)INPUT_TYPE.TouchPinch;
		public const int ACTION_TOUCH_MULTIDOWN = (int)INPUT_TYPE.TouchTwoFingerDown;
		public const int ACTION_TOUCH_ZOOM = (int)INPUT_TYPE.TouchTwoFingerDrag;
		public const int LONG_HOLD_UP = (int)INPUT_TYPE.TouchLongPress;
		public const int LONG_HOLD_MOVE = (int)INPUT_TYPE.TouchLongHold;
		public const int ACTION_DOUBLE_TAP = (int)INPUT_TYPE.TouchDoubleTap;
		public const int ACTION_TAP_TAP = (int)INPUT_TYPE.TouchDoubleDown;

		public const int KEY_LEFT_SHIFT = (int)KeyCode.LeftShift;
		public const int KEY_LEFT_CTRL = (int)KeyCode.LeftControl;

		/// <summary>Finger ids of the first and second touch.</summary>
		public const int TOUCH_PRIMARY = 0;
		public const int TOUCH_SECONDARY = 1;
	}
}
