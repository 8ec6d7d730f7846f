/*
 * Builds the three control schemes, hands them to InputMap, and converts a scheme to and from the
 * string kept in settings. Init calls CreateMouseScheme twice and CreateMobileScheme once. Each
 * builder starts from a fresh CreateCommonMaps list and appends its own entries. CreateScheme then
 * wraps that list with the scheme id and the prompt texts stored in its context. The two mouse
 * schemes come from one builder, with the left and right button gestures passed in swapped. Map
 * and Press are shorthands for writing KeyMap entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameAction = Lib.Engine.Event.InputManager.GameInputAction;

namespace Lib.Engine.Event
{
	/// <summary>
	/// The game's control schemes: which inputs raise which InputManager.GameInputAction. Init
	/// hands them to the InputMap; the two mouse schemes differ in the button that moves and
	/// targets, the mobile scheme works by touch.
	/// </summary>
	public static class GameInputMap
	{
		/// <summary>
		/// Each value is also the schemeId passed to CreateScheme, and a choice is saved by member
		/// name, so renaming a member makes a string saved under the old name read back as NotSet.
		/// NotSet is -1, the same id InputMap's empty scheme carries while none is current.
		/// </summary>
		public enum Scheme
		{
			NotSet = -1,
			Web_FB = 0,
			Web_RTS = 1,
			Web_Mobile = 2,
		}

		/// <summary>
		/// The actions a combat action node reacts to.
		/// </summary>
		public enum HitInput
		{
			/// <summary>
			/// Each value is the matching GameInputAction id, so a HitInput cast to int compares
			/// directly with a raised action. input_hitUp is Deactivate, which the mouse schemes
			/// raise on their select button and the mobile scheme on touch up.
			/// </summary>
			input_hitUp = (int)GameAction.Deactivate,
			input_hitActivate = (int)GameAction.Activate,
			input_hitRightLongHold = (int)GameAction.RightLongHold,
			input_hitRightVertLockCamera = (int)GameAction.RightVertLockCamera,
			input_hitRightHorizLockCamera = (int)GameAction.RightHorizLockCamera,
			input_hitRightVertLockCameraSwipe = (int)GameAction.RightVertLockCameraSwipe,
			input_hitRightHorizLockCameraSwipe = (int)GameAction.RightHorizLockCameraSwipe,
		}

		/// <summary>
		/// Builds the schemes and makes the one for this device current: touch on tablets, the
		/// first mouse scheme elsewhere. A saved choice is applied later from the client settings.
		/// </summary>
		public static void Init()
		{
			// Schemes are added in id order, so each one's position in ControlSchemes, which
			// CurrentSchemeIndex reports, equals its id.
			List<ControlScheme> schemes = new List<ControlScheme>();
			// Web_FB selects and moves on left release, targets on right release and pans on left
			// drag; Web_RTS passes the same gestures with the buttons swapped.
			schemes.Add(CreateMouseScheme(Scheme.Web_FB, INPUT.ACTION_LEFT_MOUSE_UP, INPUT.ACTION_RIGHT_MOUSE_UP, INPUT.ACTION_LEFT_MOUSE_MOVE, "left", "right"));
			schemes.Add(CreateMouseScheme(Scheme.Web_RTS, INPUT.ACTION_RIGHT_MOUSE_UP, INPUT.ACTION_LEFT_MOUSE_UP, INPUT.ACTION_RIGHT_MOUSE_MOVE, "right", "left"));
			schemes.Add(CreateMobileScheme());
			bool touch = Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.QualitySettings.IsAnyTabletPlatform();
			// SetSchemes first resets the current index to -1, so OnSchemeChanged fires here even
			// when Init runs again and picks the same scheme.
			InputMap.SetSchemes(schemes, (int)(touch ? Scheme.Web_Mobile : Scheme.Web_FB));
		}

		public static string SchemeToSettingName(Scheme scheme)
		{
			// NotSet becomes an empty string and any other value its member name, e.g. Web_RTS
			// gives "Web_RTS", which SettingStringToScheme reads back.
			return scheme == Scheme.NotSet ? string.Empty : scheme.ToString();
		}

		public static Scheme SettingStringToScheme(string setting)
		{
			Scheme scheme;
			// The parse ignores case and also accepts numbers: "web_rts" and "1" both give
			// Web_RTS. "7" parses to an undefined value that IsDefined rejects, so the result is
			// NotSet, as it is for null or empty input.
			if (!string.IsNullOrEmpty(setting) && Enum.TryParse(setting, true, out scheme) && Enum.IsDefined(typeof(Scheme), scheme))
			{
				return scheme;
			}
			return Scheme.NotSet;
		}

		public static bool IsZoomCommand(int action)
		{
			// Besides Zoom itself, every action whose value lies between ZoomMin and ZoomMaxKey
			// inclusive counts, so the answer depends on the order of the zoom members in
			// GameInputAction.
			return action == (int)GameAction.Zoom || (action >= (int)GameAction.ZoomMin && action <= (int)GameAction.ZoomMaxKey);
		}

		private static KeyMap Map(GameAction action, params int[] keys)
		{
			return new KeyMap((int)action, keys);
		}

		/// <summary>
		/// The one-off form is the key code plus 1000, e.g. Escape (27) becomes 1027, so the map
		/// matches only on the press that put it in the buffer.
		/// </summary>
		private static int Press(KeyCode key)
		{
			return InputMap.OneOff((int)key);
		}

		/// <summary>
		/// The key maps every scheme shares.
		/// </summary>
		private static List<KeyMap> CreateCommonMaps()
		{
			// A new list is built on every call, so each scheme can append its own entries without
			// touching the others. Arrow keys use the plain code, so the camera moves for as long
			// as the key stays in the buffer. Some inputs appear in separate entries: one-off
			// Escape for GoBack and CancelInstantEquip, and one-off Numbers (999 + 1000 = 1999)
			// for SelectFleetTab and SelectGroup. Ctrl before one-off A is what sets
			// ToggleSelectAll apart from ContextMenuAttack.
			return new List<KeyMap>
			{
				Map(GameAction.GoBack, Press(KeyCode.Escape)),
				Map(GameAction.SelectFleetTab, InputMap.OneOff(InputMap.Numbers)),
				Map(GameAction.ToggleSelectAll, INPUT.KEY_LEFT_CTRL, Press(KeyCode.A)),
				Map(GameAction.MoveCameraLeft, (int)KeyCode.LeftArrow),
				Map(GameAction.MoveCameraRight, (int)KeyCode.RightArrow),
				Map(GameAction.MoveCameraUp, (int)KeyCode.UpArrow),
				Map(GameAction.MoveCameraDown, (int)KeyCode.DownArrow),
				Map(GameAction.ZoomMinKey, Press(KeyCode.Minus)),
				Map(GameAction.ZoomMaxKey, Press(KeyCode.Equals)),
				Map(GameAction.ContextMenuButton1, Press(KeyCode.F1)),
				Map(GameAction.ContextMenuButton2, Press(KeyCode.F2)),
				Map(GameAction.ContextMenuButton3, Press(KeyCode.F3)),
				Map(GameAction.ContextMenuButton4, Press(KeyCode.F4)),
				Map(GameAction.RotateModuleLeft, Press(KeyCode.Q)),
				Map(GameAction.RotateModuleRight, Press(KeyCode.E)),
				Map(GameAction.OpenBookmarkTab, Press(KeyCode.B)),
				Map(GameAction.ResourceScan, Press(KeyCode.R)),
				Map(GameAction.Zoom, INPUT.ACTION_ZOOM),
				Map(GameAction.SelectGroup, InputMap.OneOff(InputMap.Numbers)),
				Map(GameAction.SetSelectionAsGroup, INPUT.KEY_LEFT_CTRL, InputMap.OneOff(InputMap.Numbers)),
				Map(GameAction.AddSelectionToGroup, INPUT.KEY_LEFT_SHIFT, InputMap.OneOff(InputMap.Numbers)),
				Map(GameAction.ShiftGroupSelectionLeft, Press(KeyCode.Comma)),
				Map(GameAction.ShiftGroupSelectionRight, Press(KeyCode.Period)),
				Map(GameAction.ContextMenuAttack, Press(KeyCode.A)),
				Map(GameAction.ContextMenuDefend, Press(KeyCode.D)),
				Map(GameAction.ContextMenuMergeFleets, Press(KeyCode.M)),
				Map(GameAction.ContextMenuPatrol, Press(KeyCode.P)),
				Map(GameAction.ContextMenuMove, Press(KeyCode.V)),
				Map(GameAction.CancelAction, Press(KeyCode.S)),
				Map(GameAction.CancelInstantEquip, Press(KeyCode.Escape)),
			};
		}

		/// <summary>
		/// select is the button that selects and moves, target the one that targets and cancels.
		/// </summary>
		private static ControlScheme CreateMouseScheme(Scheme id, int select, int target, int pan, string selectName, string targetName)
		{
			List<KeyMap> maps = CreateCommonMaps();
			// Activate, Select, Drag, LassoEnd, the module entries, MultiObjectSelect and
			// CtrlSelect stay on the left button in both mouse schemes; only the entries built
			// from select, target and pan follow the scheme. Modifiers come first in each key
			// list, matching the order the buffer must hold, e.g. MoveAndSetEndRotation needs
			// ctrl, then shift, then the select button.
			maps.AddRange(new KeyMap[]
			{
				Map(GameAction.Activate, INPUT.ACTION_LEFT_MOUSE_DOWN),
				Map(GameAction.Select, INPUT.ACTION_LEFT_MOUSE_UP),
				Map(GameAction.Deactivate, select),
				Map(GameAction.AltSelect, INPUT.ACTION_RIGHT_MOUSE_UP),
				Map(GameAction.MultiObjectSelect, INPUT.KEY_LEFT_SHIFT, INPUT.ACTION_LEFT_MOUSE_UP),
				Map(GameAction.DoubleTapFleetTab, INPUT.ACTION_DOUBLE_CLICK),
				Map(GameAction.Drag, INPUT.ACTION_LEFT_MOUSE_MOVE),
				Map(GameAction.CombatDrag, pan),
				Map(GameAction.Pan, pan),
				Map(GameAction.LassoEnd, INPUT.ACTION_LEFT_MOUSE_UP),
				Map(GameAction.SetPrimaryTarget, target),
				Map(GameAction.SetSecondaryTarget, INPUT.KEY_LEFT_SHIFT, target),
				Map(GameAction.ClearTarget, INPUT.KEY_LEFT_CTRL, target),
				Map(GameAction.PickUpModule, INPUT.ACTION_LONG_LEFT_MOUSE_UP),
				Map(GameAction.DragModule, INPUT.ACTION_LEFT_MOUSE_MOVE),
				Map(GameAction.DropModule, INPUT.ACTION_LEFT_MOUSE_UP),
				Map(GameAction.QuitGame, INPUT.KEY_LEFT_CTRL, Press(KeyCode.Q)),
				Map(GameAction.SelectBegin, INPUT.ACTION_LEFT_MOUSE_DOWN),
				Map(GameAction.SelectEnd, INPUT.ACTION_LEFT_MOUSE_UP),
				Map(GameAction.CtrlSelect, INPUT.KEY_LEFT_CTRL, INPUT.ACTION_LEFT_MOUSE_UP),
				Map(GameAction.SelectDragRect, INPUT.ACTION_LEFT_MOUSE_MOVE),
				Map(GameAction.SelectDragRectUpdate, INPUT.ACTION_LEFT_MOUSE_MOVE),
				Map(GameAction.MoveShips, select),
				Map(GameAction.StrafeShips, INPUT.KEY_LEFT_SHIFT, select),
				Map(GameAction.MoveShipsDynamicStrafe, INPUT.KEY_LEFT_CTRL, select),
				Map(GameAction.MoveAndSetEndRotation, INPUT.KEY_LEFT_CTRL, INPUT.KEY_LEFT_SHIFT, select),
				Map(GameAction.SecondaryDragStart, INPUT.ACTION_RIGHT_MOUSE_DOWN, INPUT.ACTION_RIGHT_MOUSE_MOVE),
				Map(GameAction.ShiftSecondaryDragStart, INPUT.KEY_LEFT_SHIFT, INPUT.ACTION_RIGHT_MOUSE_DOWN, INPUT.ACTION_RIGHT_MOUSE_MOVE),
				Map(GameAction.SecondaryDrag, INPUT.ACTION_RIGHT_MOUSE_MOVE),
				Map(GameAction.ShiftSecondaryDrag, INPUT.KEY_LEFT_SHIFT, INPUT.ACTION_RIGHT_MOUSE_MOVE),
				Map(GameAction.InstantEquipItem, INPUT.ACTION_DOUBLE_CLICK),
				Map(GameAction.CancelShowInfo, INPUT.ACTION_RIGHT_MOUSE_UP),
			});
			// The prompt texts take the button names. For Web_FB the move text is
			// "[/s.input_left_click]" and the attack text "[/s.input_right_click]"; for Web_RTS it
			// is the reverse.
			return CreateScheme(id, maps, "[/s.input_" + selectName + "_click]", "[/s.input_" + targetName + "_click]");
		}

		private static ControlScheme CreateMobileScheme()
		{
			List<KeyMap> maps = CreateCommonMaps();
			// This list holds no shift or ctrl entries, and several actions share one gesture.
			// LONG_HOLD_UP raises AltSelect, RightLongHold, PickUpModuleTouch, MoveShips and
			// CancelShowInfo. ACTION_DOUBLE_TAP raises DoubleTapFleetTab, SetPrimaryTarget and
			// InstantEquipItem. Zoom gets the pinch on top of the wheel entry from the common
			// maps.
			maps.AddRange(new KeyMap[]
			{
				Map(GameAction.Activate, INPUT.ACTION_TOUCH_DOWN),
				Map(GameAction.Select, INPUT.ACTION_TOUCH_UP),
				Map(GameAction.Deactivate, INPUT.ACTION_TOUCH_UP),
				Map(GameAction.AltSelect, INPUT.LONG_HOLD_UP),
				Map(GameAction.DoubleTapFleetTab, INPUT.ACTION_DOUBLE_TAP),
				Map(GameAction.Drag, INPUT.ACTION_TOUCH_SLIDE),
				Map(GameAction.CombatDrag, INPUT.ACTION_TOUCH_SLIDE),
				Map(GameAction.Pan, INPUT.ACTION_TOUCH_SLIDE),
				Map(GameAction.Zoom, INPUT.ACTION_TOUCH_PINCH),
				Map(GameAction.SetPrimaryTarget, INPUT.ACTION_DOUBLE_TAP),
				Map(GameAction.RightLongHold, INPUT.LONG_HOLD_UP),
				Map(GameAction.RightVertLockCamera, INPUT.ACTION_TOUCH_MULTIDOWN),
				Map(GameAction.RightVertLockCameraSwipe, INPUT.ACTION_TOUCH_ZOOM),
				Map(GameAction.PickUpModuleTouch, INPUT.LONG_HOLD_UP),
				Map(GameAction.DragModule, INPUT.LONG_HOLD_MOVE),
				Map(GameAction.DropModule, INPUT.ACTION_TOUCH_UP),
				Map(GameAction.SelectBegin, INPUT.ACTION_TOUCH_DOWN),
				Map(GameAction.SelectEnd, INPUT.ACTION_TOUCH_UP),
				Map(GameAction.SelectDragRect, INPUT.ACTION_TOUCH_SLIDE),
				Map(GameAction.SelectDragRectUpdate, INPUT.ACTION_TOUCH_SLIDE),
				Map(GameAction.MoveShips, INPUT.LONG_HOLD_UP),
				Map(GameAction.InstantEquipItem, INPUT.ACTION_DOUBLE_TAP),
				Map(GameAction.CancelShowInfo, INPUT.LONG_HOLD_UP),
			});
			return CreateScheme(Scheme.Web_Mobile, maps, "[/s.input_tap]", "[/s.input_double_tap]");
		}

		/// <summary>
		/// The maps list is stored as given, not copied. The strafe text is the shift prompt placed
		/// before the move text, e.g. "[/s.input_shift][/s.input_left_click]" for Web_FB, and the
		/// platform click text repeats the move text.
		/// </summary>
		private static ControlScheme CreateScheme(Scheme id, List<KeyMap> maps, string moveText, string attackText)
		{
			ControlScheme scheme = new ControlScheme();
			scheme.schemeId = (int)id;
			scheme.keyMaps = maps;
			scheme.context.moveText = moveText;
			scheme.context.strafeText = "[/s.input_shift]" + moveText;
			scheme.context.toStrafeText = "[/s.input_shift]";
			scheme.context.attackText = attackText;
			scheme.context.platformClickText = moveText;
			return scheme;
		}
	}
}
