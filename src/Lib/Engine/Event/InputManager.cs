using System;
using System.Collections.Generic;
using System.Text;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine;
using Lib.Engine.ClientSettings;
using Lib.Engine.Graphics;
using Lib.Engine.GameData;
using Lib.Engine.Entity;
using Game.Entity;
using UnityEngine;

using U3dQuaternion = UnityEngine.Quaternion;
using U3dColor = UnityEngine.Color;

namespace Lib.Engine.Event
{
	using Event = UnityEngine.Event;

	public class InputManager : Singleton<InputManager>
	{
		#region Temp Fix!
		private const string INPUT_CONTEXT_STR = "input";
		private const string INPUT_CONTEXT_ATTACK_STR = "attackConfigText";
		private const string INPUT_CONTEXT_ATTACK_PATH_STR = INPUT_CONTEXT_STR + "." + INPUT_CONTEXT_ATTACK_STR;

		private const string SWAP_INPUT_SETTING_KEY = "interface.swaptargetcontrols";
		#endregion

		private static Logger log = Log.GetLoggerForClass(typeof(InputManager));
		public float MetaHitDistInches
		{
			get
			{
				if (Singleton<RootView>.Inst.CurrentView != null && Singleton<RootView>.Inst.CurrentView.ScrollCamera != null)
				{
					// The hit distance grows with the scroll camera's zoom multiplier when a
					// current view with a scroll camera exists. Otherwise the base value is
					// returned.
					return mMetaHitDistInches * Singleton<RootView>.Inst.CurrentView.ScrollCamera.CurrentZoomSizeMultiplier;
				}
				return mMetaHitDistInches;
			}
		}

		public Vector2 TranslateDelta
		{
			get { return mTranslateDelta; }
		}

		public float RotationDelta
		{
			get { return mRotationDelta; }
		}

		public float ScaleDelta
		{
			get { return mScaleDelta; }
		}

		public Vector2 AbsoluteDownPosition
		{
			get { return mAbsoluteDownPosition; }
		}

		public Vector2 AbsoluteCurrentPosition
		{
			get { return mAbsoluteCurrentPosition; }
		}

		/// <summary>
		/// the average of the Input.touches position, or the current mouse position
		/// </summary>
		public Vector2 AbsoluteCenterPoint
		{
			get { return IsTouchInput ? mAbsoluteCenterPoint : mAbsoluteCurrentPosition; }
		}

		public float AbsoluteRotation
		{
			get { return mAbsoluteRotation; }
		}

		public int NumberOfFingersDown
		{
			get { return mNumberOfFingersDown; }
		}

		public int LastNumKey
		{
			get { return mLastNumKey; }
		}

		public float IdleTime
		{
			get { return TimeManager.GetRealTimeSinceStartup() - mLastInputTime; }
		}

		public long LastInputTimeUTC
		{
			get { lock (mThreadLock) { return mLastInputTimeUTC; } }
		}

		public float LastInputTime
		{

			get { lock (mThreadLock) { return mLastInputTime; } }
			// Both timestamps are updated under one lock so readers on other threads never see one
			// new and one old.
			set	
			{				
				lock (mThreadLock)
				{
					mLastInputTimeUTC = OSTime.GetUTCTimeMilli();
					mLastInputTime = value;
				}
			}
		}

		public enum NGUI_STATE
		{
			None,
			Active,
			End
		}

		/// <summary>
		/// The action ids that the control schemes of GameInputMap raise and that entities, views
		/// and dialogs test for in OnInputChanged.
		/// </summary>
		public enum GameInputAction
		{
			SelectFleetTab = 0,
			Deactivate = 1,
			CombatDrag = 2,
			Drag = 3,
			SelectBegin = 4,
			SelectEnd = 5,
			Select = 6,
			GoBack = 8,
			AltSelect = 9,
			CtrlSelect = 10,
			DoubleTapFleetTab = 11,
			MoveCameraLeft = 12,
			MoveCameraRight = 13,
			MoveCameraUp = 14,
			MoveCameraDown = 15,
			ToggleSelectAll = 16,
			SelectGroup = 17,
			SetSelectionAsGroup = 18,
			AddSelectionToGroup = 19,
			ShiftGroupSelectionLeft = 20,
			ShiftGroupSelectionRight = 21,
			ContextMenuAttack = 22,
			ContextMenuDefend = 23,
			SetPrimaryTarget = 24,
			SetSecondaryTarget = 25,
			ClearTarget = 26,
			ShiftSecondaryDrag = 27,
			Activate = 28,
			RightLongHold = 29,
			RightVertLockCamera = 30,
			RightHorizLockCamera = 31,
			RightVertLockCameraSwipe = 32,
			RightHorizLockCameraSwipe = 33,
			ContextMenuMergeFleets = 34,
			ContextMenuPatrol = 35,
			ContextMenuMove = 36,
			TertiaryTrigger = 37,
			PickUpModule = 38,
			PickUpModuleTouch = 39,
			DragModule = 40,
			RotateModuleLeft = 41,
			RotateModuleRight = 42,
			DropModule = 43,
			InstantEquipItem = 44,
			CancelShowInfo = 45,
			CancelInstantEquip = 46,
			LassoEnd = 47,
			SelectDragRect = 48,
			SelectDragRectUpdate = 49,
			MoveShips = 50,
			StrafeShips = 51,
			MoveShipsDynamicStrafe = 52,
			MoveAndSetEndRotation = 53,
			CancelAction = 54,
			SecondaryDragStart = 55,
			MultiObjectSelect = 56,
			ShiftSecondaryDragStart = 57,
			ContextMenuButton1 = 58,
			ContextMenuButton2 = 59,
			ContextMenuButton3 = 60,
			ContextMenuButton4 = 61,
			Pan = 62,
			Zoom = 63,
			ZoomMin = 64,
			ZoomMax = 65,
			ZoomMinKey = 66,
			ZoomMaxKey = 67,
			SecondaryDrag = 68,
			OpenBookmarkTab = 69,
			ResourceScan = 70,
			QuitGame = 71,
		}

		/// <summary>
		/// The action values the dispatch itself tests for.
		/// </summary>
		public static class Action
		{
			/// <summary>GetNextValidAction's answer when no key map matches.</summary>
			public const int ACTION_INVALID = -1;
			public const int ACTION_KEY_ESCAPE = (int)GameInputAction.GoBack;
		}

		/// <summary>
		/// Device-neutral names for two of the actions.
		/// </summary>
		public enum InputCommandType
		{
			MOUSE_MOVE = (int)GameInputAction.Pan,
			GAMEPAD_BACK = (int)GameInputAction.GoBack,
		}
		public NGUI_STATE NGUIInput
		{
			get { return mNGUIInput; }
			set { mNGUIInput = value; }
		}

		public bool IsWaitingForDoubleAction
		{
			// True until the frame time passes WaitToProcess.
			get { return WaitToProcess >= TimeManager.GetTimeSeconds(); }
		}

		public float WaitTimeForDoubleAction
		{
			get { return mWaitTimeForDoubleAction; }
			set { mWaitTimeForDoubleAction = value; }
		}

		public void FlushInput()
		{
			mInputChanged = true;
		}

		public string LastProcessedAction
		{
			get { return mLastProcessedAction;}
			set
			{
				mLastProcessedAction = value;
				if (mPrintProcessedAction)
					log.Info(TimeManager.GetTimeSeconds() + " @ input action processed: " + mLastProcessedAction);
			}
		}

		public void BlockThisInput()
		{
			mBlockInput = true;
		}

		public bool IsMouseInput
		{
			get { if (Singleton<Gfx>.Inst.QualitySettings.IsAnyDesktopPlatform()) return true; return false; }
		}

		public bool IsTouchInput
		{
			get { if (Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform()) return true; return false; }
		}

		public void Init()
		{
			mKeys = new List<int>();
			if (IsTouchInput)
			{
				// Touch thresholds scale with screen density. At 320 dpi a pinch needs 160 px, a
				// drag needs 64 px, and the hit distance is 96 px.
				VALID_PINCH_DISTANCE = Screen.dpi * 0.5f;
				VALID_DRAG_DISTANCE = Screen.dpi * 0.2f;
				mMetaHitDistInches = Screen.dpi * 0.3f;
			}
			// Removing the handler before adding it keeps repeated Init calls from subscribing
			// twice.
			InputMap.OnSchemeChanged -= InputMap_OnSchemeChanged;
			InputMap.OnSchemeChanged += InputMap_OnSchemeChanged;
			mCurrentScheme = InputMap.GetCurrentScheme();
			RegisterToClientSettingsManager();

			log.Info("Input System. Touch: ", IsTouchInput, ", Mouse: ", IsMouseInput);
		}

		public override void Dispose()
		{
			base.Dispose();
			InputMap.OnSchemeChanged -= InputMap_OnSchemeChanged;
		}

		public void RegisterToClientSettingsManager()
		{
			UnregisterFromClientSettingsManager();

			ClientSettingsManager.Inst.OnClientSettingsLoadedCallback += OnClientSettingsLoaded;
			ClientSettingsManager.Inst.OnValueChanged += OnClientSettingValueChanged;
		}

		public void UnregisterFromClientSettingsManager()
		{
			ClientSettingsManager.Inst.OnClientSettingsLoadedCallback -= OnClientSettingsLoaded;
			ClientSettingsManager.Inst.OnValueChanged -= OnClientSettingValueChanged;
		}

		private void OnClientSettingsLoaded()
		{
			// When settings load, the touch swap setting is applied and, on desktop, the saved
			// scheme is restored.
			OnClientSettingValueChanged(SWAP_INPUT_SETTING_KEY);

			// Set input scheme from client settings, if available.
			if (IsMouseInput)
			{
				string inputSchemeSetting;
				if (ClientSettingsManager.Inst.TryGetSetting("interface.keybind", out inputSchemeSetting))
				{
					log.Info("loaded in control scheme: " + inputSchemeSetting);
					GameInputMap.Scheme newScheme = GameInputMap.SettingStringToScheme(inputSchemeSetting);
					if (newScheme != GameInputMap.Scheme.NotSet)
					{
						InputMap.SetSchemeFromId((int)newScheme);
						// UpdateControlScheme is called with false so that loading the saved
						// scheme does not write it straight back to the settings.
						UpdateControlScheme(false); // Do not save because we just loaded the setting.
					}
				}
			}
		}

		private void OnClientSettingValueChanged(string key)
		{
			// Temp.
			if (IsTouchInput && key == SWAP_INPUT_SETTING_KEY)
			{
				var value = ClientSettingsManager.Inst.GetSettingOrElse(SWAP_INPUT_SETTING_KEY, false);
				log.Trace("Loading client settings value: ", key, ",  Value: ", value);
				if (value)
				{
					Context.Root[INPUT_CONTEXT_ATTACK_PATH_STR] = "[/input.moveText]";
				}
				else
				{
					Context.Root[INPUT_CONTEXT_ATTACK_PATH_STR] = "[/s.input_double_tap]";
				}
			}
		}

		/// <summary>
		/// Write the current control scheme to the context.
		/// </summary>
		public void WriteControlSchemeContext()
		{
			var context = Context.Root.Get(INPUT_CONTEXT_STR);
			#region Temp fix.
			string attackText;
			if (!context.TryGetValue(INPUT_CONTEXT_ATTACK_STR, out attackText) || string.IsNullOrEmpty(attackText))
			{
                // An empty attack text is given a default before the scheme's context is written
                // over the input context.
                context[INPUT_CONTEXT_ATTACK_STR] = "[/input.moveText]";
			}
			#endregion
			context.WriteTypeReflected(mCurrentScheme.context, false);
		}

		/// <summary>
		/// Refresh our current scheme from the current InputMap. Call whenever
		/// the scheme is changed via InputMap.
		/// </summary>
		/// <param name="save">Whether to save the change in user preferences.</param>
		public void UpdateControlScheme(bool save = true)
		{
			mCurrentScheme = InputMap.GetCurrentScheme();
			WriteControlSchemeContext();

			if (save)
			{
				if (IsMouseInput) // we don't want to save the client settings for a mobile platform.
				{
					string schemeStr = GameInputMap.SchemeToSettingName((GameInputMap.Scheme)mCurrentScheme.schemeId);
					if (!string.IsNullOrEmpty(schemeStr))
					{
						ClientSettingsManager.Inst.SetSetting("interface.keybind", schemeStr);
					}
				}
			}
		}

		private void InputMap_OnSchemeChanged(ControlScheme cs)
		{
			UpdateControlScheme(false); // Do not save because we are in the process of changing the control scheme from client settings.
		}

		public void Update()
		{
			if (IsMouseInput) UpdateMouseState();
			if (IsTouchInput) UpdateTouchState();

			// A block requested through BlockThisInput drops this frame's buffered input and the
			// lock. Key entries stay in the buffer; only gesture entries are removed.
			if (mBlockInput)
			{
				mInputChanged = false;
				mBlockInput = false;
				SetLocked(null);
				RemoveAllGesturesFromLog();
			}

			// Mouse/touch in NGUI is not handled in our normal Update loop. When we get input in NGUI,
			if (NGUIInput != NGUI_STATE.None) // NGUI only gets button action states so we need to send 'fake' mouse input to handle drag and move.
			{
				// Wait until we are done waiting for a possible double action.
				if (WaitToProcess < TimeManager.GetTimeSeconds())
				{
					// Once we get an 'End' on an 'NGUI Pressed' interaction the NGUI state machine
					// will finish the sequence by sending off the ACTION_UP and then resetting the state to None.
					if (NGUIInput == NGUI_STATE.End)
						NGUIInput = NGUI_STATE.None;

					CopyToPreviousKeys();

					// Only send action if input has been recorded, otherwise MOVE/UP will be sent anytime NGUIInput is set to Active.
					if (mInputChanged)
					{
						SendDownMoveUpNGUI();

						SendActionsToNGUI();

						// Input is consumed here unless Escape was seen. In that case it falls
						// through to the regular subscribers below on the same frame.
						if (!mNGUIInputFallThroughToRegular)
						{
							RemoveAllGesturesFromLog();
							ClearKeyboardBuffer();
							mInputChanged = false;
						}
					}
				}
				else if (mLockedEvent != null)
					mLockedEvent.OnLockedUpdate();
			}

			else
				SendOutKeyboardEvent();

			// Regular dispatch waits for the double-action delay. Key entries stay buffered while
			// the key is held, and only gesture entries, which have negative codes, are cleared
			// after sending.
			if (mInputChanged && WaitToProcess < TimeManager.GetTimeSeconds())
			{
				mNGUIInputFallThroughToRegular = false;
				mInputChanged = false;
				CopyToPreviousKeys();
				SendDownMoveUp();

				SendInputOut();
				RemoveAllGesturesFromLog();
			}
            else if (mLockedEvent != null)
                mLockedEvent.OnLockedUpdate();
		}

		#region send out
		private void SendDownMoveUpNGUI()
		{
			int i = 0;
			if (IsDownAction())
			{
				for (i = 0; i < mNGUISubscribers.Count; ++i)
				{
					mNGUISubscribers[i].OnDown();
				}
			}

			if (mTranslateDelta.x != 0 || mTranslateDelta.y != 0)
			{
				for (i = 0; i < mNGUISubscribers.Count; ++i)
				{
					mNGUISubscribers[i].OnMove();
				}
			}

			if (IsReleaseAction())
			{
				for (i = 0; i < mNGUISubscribers.Count; ++i)
				{
					mNGUISubscribers[i].OnUp();
				}
			}
		}

		private void SendDownMoveUp()
		{
			int i = 0;
			if (IsDownAction())
			{
				for (i = 0; i < mSubscribers.Count; ++i)
				{
					mSubscribers[i].OnDown();
				}
			}

			if (mTranslateDelta.x != 0 || mTranslateDelta.y != 0)
			{
				for (i = 0; i < mSubscribers.Count; ++i)
				{
					mSubscribers[i].OnMove();
				}
			}

			if (IsReleaseAction())
			{
				for (i = 0; i < mSubscribers.Count; ++i)
				{
					mSubscribers[i].OnUp();
				}
			}
		}


		private void SendInputOut()
		{
			// After an unlock with a button still held, actions are withheld until a release or
			// press clears mBlockUntilRelease.
			if (mBlockUntilRelease) return;

			int processed = -1;
			int index = 0;
			// Every keyMap entry whose key sequence matches is sent in scheme order. The first
			// subscriber that returns true ends the whole dispatch. The index is advanced past the
			// match so the next search does not return it again.
			while (GetNextValidAction(index, out index, out processed))
			{
                index++; // advance to the next keyMap entry
				if (mLockedEvent != null)
				{
					if (OnInputChanged(mLockedEvent, processed)) return;
				}
				else
				{
					for (int i = 0; i < mSubscribers.Count; ++i)
					{
						if (OnInputChanged(mSubscribers[i], processed)) return;
					}
				}
			}
		}

		private bool OnInputChanged(IEvent e, int action)
		{
			// The receiver is recorded during the call so that LockCurrent can lock it from inside
			// its handler.
			this.mCurrentlySendingInputTo = e;
			bool result = e.OnInputChanged(action);
			this.mCurrentlySendingInputTo = null;
			return result;
		}

		private void SendActionsToNGUI()
		{
			if (mBlockUntilRelease) return;
			int processed = -1;
			int index = 0;
			while (GetNextValidAction(index, out index, out processed))
			{
                index++; // advance to the next keyMap entry
				if (mLockedEvent != null)
				{
					if (OnInputChanged(mLockedEvent, processed)) return;
				}
				else
				{
					for (int i = 0; i < mNGUISubscribers.Count; ++i)
					{
						if (mNGUISubscribers[i] is MonoBehaviour)
						{
							MonoBehaviour mb = (MonoBehaviour)mNGUISubscribers[i];
							// NGUI subscribers get the action only when they own the collider that
							// was last hit. During a drag with no new hit, the previous collider
							// is reused.
							Collider c = UICamera.lastHit.collider;
							if (c != null)
								mPrevDraggingNGUIColider = c;
							else
								c = mPrevDraggingNGUIColider;

							if (mb != null && c != null && mb.gameObject == c.gameObject)
							{
								if (OnInputChanged(mNGUISubscribers[i], processed))
									return;
							}

							if (processed == Action.ACTION_KEY_ESCAPE)
								mNGUIInputFallThroughToRegular = true;
						}
					}
				}
			}
		}
		#endregion

		#region register
		private List<IEvent> mSubscribers = new List<IEvent>();
		private List<IEvent> mNGUISubscribers = new List<IEvent>();

		/// <summary>
		/// Register/Unregister an IEvent object
		/// </summary>
		/// <param name="e">The IEvent object to register</param>
		public void Register(IEvent e)
		{
			mSubscribers.Add(e);
		}

		public void Unregister(IEvent e)
		{
			mSubscribers.Remove(e);
		}

		List<IKeyboardEvent> mKeyboardSubscribers = new List<IKeyboardEvent>();
		public void RegisterKeyboard(IKeyboardEvent e)
		{
			mKeyboardSubscribers.Add(e);
		}

		public void UnregisterKeyboard(IKeyboardEvent e)
		{
			mKeyboardSubscribers.Remove(e);
		}

		public void RegisterNGUIForActions(IEvent e)
		{
			mNGUISubscribers.Add(e);
		}

		public void UnregisterNGUIForActions(IEvent e)
		{
			mNGUISubscribers.Remove(e);
		}
		#endregion

		#region locked method
		/// <summary>
		/// Set the Locked state of the event, locked events get priority over other events
		/// </summary>
		/// <param name="e">The IEvent object to be locked, pass "null" to unlock the event</param>
		/// <returns>True if the e has been locked. False if another event is locked already</returns>
		public bool SetLocked(IEvent e)
		{
			// A lock passes to a new event only if there is no current lock or the current holder
			// agrees to give it up through OnLockRemoved.
			if (mLockedEvent == e) return true;
			if (mLockedEvent == null || mLockedEvent.OnLockRemoved())
			{
				mLockedEvent = e;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the current LockedEvent, AKA the event that is currently receiving all input. If none it returns null
		/// </summary>
		public IEvent LockedEvent
		{
			get
			{
				return mLockedEvent;
			}
		}

		/// <summary>
		/// Lock the event that is currently sending input. This avoids the need for developers to
		/// keep around references to an object in order to safely call SetLocked.
		/// </summary>
		/// <returns>
		/// The locked event, or null if nothing got locked.
		/// </returns>
		public IEvent LockCurrent()
		{
			if (SetLocked(mCurrentlySendingInputTo))
				return mCurrentlySendingInputTo;
			return null;
		}

		/// <summary>
		/// Removes the lock on the sending IEvent
		/// </summary>
		/// <param name="e">The IEvent object requesting the unlock</param>
		public void UnlockMe(IEvent e)
		{
			if (mLockedEvent == null)
			{
				return;
			}
			if (mLockedEvent == e)
			{
				mLockedEvent = null;
				e.OnLockRemoved();
				// If the lock is released mid-press, further actions are held back until the
				// button or finger is released, so the remainder of that press does not reach
				// other subscribers.
				if (!IsReleaseAction())
					mBlockUntilRelease = true;

				ClearKeyboardBuffer();
			}
		}
		#endregion

		private List<int> mKeys;
		private int[] mPreviousKeys = null;
		private ControlScheme mCurrentScheme;
		private bool mInputChanged = false;
		private bool mShiftWasTrue = false;
		private bool mControlWasTrue = false;
		private bool mHasBeenDragged = false;
		private float mLastInputTime = 0;
		private long mLastInputTimeUTC = 0;
		private IEvent mLockedEvent = null;
		private bool mBlockUntilRelease = false;
		Vector2 mPreviousPrimaryTouchPos = Vector2.zero;
		Vector2 mPreviousSecondaryTouchPos = Vector2.zero;
		private int mNumberOfFingersDown = 0;
		private bool mValidDoubleTapRange = false;
		private int mPressCount = 0;

		private Collider mPrevDraggingNGUIColider = null;

		public bool ApplicationHasFocus = true;

		public const float LONG_PRESS_TIME = 0.35f;
		public const float DOUBLE_CLICK_MAX_TIME = 0.4f;
		public const float FLICK_DISTANCE = 50.0f; // this is the distance to drift before dragging takes over... 

		private Vector2 mTranslateDelta = Vector2.zero;
		private float mRotationDelta = 0.0f;
		private float mScaleDelta = 0.0f;
		private float mMetaHitDistInches = 30.0f;

		private int mSimMouseLeftUp = 0;

		private Vector2 mAbsoluteDownPosition = Vector2.zero;
		private Vector2 mAbsoluteCurrentPosition = Vector2.zero;
		private Vector2 mAbsoluteCenterPoint = Vector2.zero;
		private float mAbsoluteRotation = 0;
		private float mAbsoluteDownScale = 0;
		private float mAbsoluteCurrentScale = 0;
		public float VALID_DRAG_DISTANCE = 30f;

		private float mTimeOfLastDownEvent = 0;
		private float mTimeOfLastClickEvent = 0;

		private float mTimeOfLastMoveEvent = 0;				// when the touch last moved

		public float VALID_PINCH_DISTANCE = 0;

		private NGUI_STATE mNGUIInput = NGUI_STATE.None;
		private bool mNGUIInputFallThroughToRegular = false;

		private float WaitToProcess = 0.0f;
		private float mWaitTimeForDoubleAction = 0.0f;

		private bool mPrintProcessedAction = false;
		private string mLastProcessedAction = string.Empty;

		private bool mBlockInput = false;

		private IEvent mCurrentlySendingInputTo;

		private object mThreadLock = new object();

		#region keyboard
		List<KeyboardEvent> mDownKeys = new List<KeyboardEvent>();
		List<KeyboardEvent> mUpKeys = new List<KeyboardEvent>();

		int mLastNumKey = -1;
		Dictionary<int, bool> mOneOffKeys = new Dictionary<int, bool>();
		
		public void OnGUI()
		{
			// mKeys is created in Init, so GUI events that arrive before Init are ignored.
			if (mKeys == null)
				return;

			Event currentEvent = Event.current;
			if (currentEvent.isKey && currentEvent.keyCode > 0 && currentEvent.type == EventType.keyDown)
			{
				LastInputTime = TimeManager.GetRealTimeSinceStartup();
			}

			//fix for special character input (Command + 3)
			if (currentEvent.type == EventType.keyDown)
			{
				// Ignore OS keyboard shortcuts
				if (currentEvent.command)
					return; //actions will not get a second check so new input coming in wont be blocked.
				if (UICamera.inputHasFocus)
					return;
			}

			if (currentEvent.isKey && currentEvent.keyCode > 0)
			{
				int oneOff = InputMap.OneOff((int)currentEvent.keyCode);
				if (currentEvent.type == EventType.keyDown)
				{
					mDownKeys.Add(new KeyboardEvent(currentEvent.keyCode, currentEvent.character));
					// Each key also adds its OneOff code once per press. mOneOffKeys stops the
					// OneOff code being added again on key-repeat downs.
					if (AddKeyToList((int)currentEvent.keyCode) && !mOneOffKeys.ContainsKey(oneOff)) 
					{
						//NOTE: oneoff logic is not taking into account locked actions so will not work if an action is locked.
						//testing whether or not this is considered a problem.
						AddKeyToList(oneOff); 
						mOneOffKeys[oneOff] = true;
					}
                    mInputChanged = true;
				}
				else if (currentEvent.type == EventType.keyUp)
				{
					mUpKeys.Add(new KeyboardEvent(currentEvent.keyCode, currentEvent.character));
					RemoveKeyFromList((int)currentEvent.keyCode); mOneOffKeys.Remove(oneOff);
				}
			}

			// Modifiers are tracked from the event flags, not from key events, and become
			// LEFT_SHIFT and LEFT_CTRL entries whatever side was pressed.
			if (currentEvent.shift && !mShiftWasTrue)
			{
				AddKeyToList(INPUT.KEY_LEFT_SHIFT);
				mInputChanged = true;
				mShiftWasTrue = true;
				LastInputTime = TimeManager.GetRealTimeSinceStartup();
			}
            else if (!currentEvent.shift && mShiftWasTrue)
            {
                RemoveKeyFromList(INPUT.KEY_LEFT_SHIFT);
                mShiftWasTrue = false;
            }

			if (currentEvent.control && !mControlWasTrue)
			{
				AddKeyToList(INPUT.KEY_LEFT_CTRL);
				mInputChanged = true;
				mControlWasTrue = true;
				LastInputTime = TimeManager.GetRealTimeSinceStartup();
			}
			else if (!currentEvent.control && mControlWasTrue)
			{
				RemoveKeyFromList(INPUT.KEY_LEFT_CTRL);
				mControlWasTrue = false;
			}
		}

		void SendOutKeyboardEvent()
		{
			// Each keyboard event goes to subscribers in registration order until one of them
			// handles it, and is then removed from the queue.
			for (; mDownKeys.Count > 0; )
			{
				KeyboardEvent e = mDownKeys[0];
				for (int i = 0; i < mKeyboardSubscribers.Count; i++)
				{
					if (mKeyboardSubscribers[i].OnKeyDown(e))
						break;
				}
				mDownKeys.RemoveAt(0);
			}

			for (; mUpKeys.Count > 0; )
			{
				KeyboardEvent e = mUpKeys[0];
				for (int i = 0; i < mKeyboardSubscribers.Count; i++)
				{
					if (mKeyboardSubscribers[i].OnKeyUp(e))
						break;
				}
				mUpKeys.RemoveAt(0);
			}
		}

		void ClearKeyboardBuffer()
		{
			mDownKeys.Clear();
			mUpKeys.Clear();
		}
		#endregion

		#region public method
		/// <summary>
		/// Copy the keys read to prevKeys
		/// </summary>
		public void CopyToPreviousKeys()
		{
			mPreviousKeys = mKeys.ToArray();
		}

		public string PrintPreviousKeyLog(bool printToConsole = false)
		{
			StringBuilder sb = new StringBuilder("Keys: ");
			if (mPreviousKeys != null)
			{
				for (int i = 0; i < mPreviousKeys.Length; ++i)
				{
					if (mPreviousKeys[i] < 0)
						sb.Append((INPUT_TYPE)(mPreviousKeys[i])).Append(", ");
					else
						sb.Append((KeyCode)(mPreviousKeys[i])).Append(", ");
				}
			}
			sb.Append(" | last action: ").Append(LastProcessedAction);
			string keys = sb.ToString();
			if (printToConsole) log.Info(keys);
			return keys;
		}

		public string PrintKeyLog(bool printToConsole = false)
		{
			StringBuilder sb = new StringBuilder("Keys: ");
			for (int i = 0; i < mKeys.Count; ++i)
			{
				if (mKeys[i] < 0)
					sb.Append((INPUT_TYPE)(mKeys[i])).Append(", ");
				else
					sb.Append((KeyCode)(mKeys[i])).Append(", ");
			}
			string keys = sb.ToString();
			if (printToConsole) log.Info(keys);
			return keys;
		}

		/// <summary>
		/// Returns the last key or gesture in the input buffer
		/// </summary>
		public int LastInput()
		{
			if (mKeys.Count > 0)
			{
				return mKeys[mKeys.Count - 1];
			}
			return INPUT.INVALID_INPUT;
		}
		#endregion

		#region check state

		/// <summary>
		/// Checks to see if the last input action was a valid drag destance
		/// </summary>
		/// <returns></returns>
		public bool IsValidDragDistance()
		{
			if (Vector2.Distance(mAbsoluteDownPosition, mAbsoluteCurrentPosition) >= VALID_DRAG_DISTANCE)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks to see if the last input action was a valid drag destance
		/// </summary>
		/// <returns></returns>
		public bool HasBeenDragged()
		{
			return mHasBeenDragged;
		}


		public float GetDistanceFromDownPoint()
		{
			return Vector2.Distance(mAbsoluteDownPosition, mAbsoluteCurrentPosition);
		}


		public bool IsValidScaleDistance()
		{
			if ((IsMouseInput && mScaleDelta != 0f) || Mathf.Abs(mAbsoluteDownScale - mAbsoluteCurrentScale) > VALID_PINCH_DISTANCE)
			{
				return true;
			}
			return false;
		}


		public bool IsReleaseAction()
		{
			if (IsMouseInput)
			{
				for (int i = 0; i < mKeys.Count; ++i)
				{
					if (mKeys[i] == INPUT.ACTION_LEFT_MOUSE_UP ||
						mKeys[i] == INPUT.ACTION_RIGHT_MOUSE_UP)
					{
						return true;
					}
				}
				return false;
			}
			else if (IsTouchInput)
			{
				for (int i = 0; i < mKeys.Count; ++i)
				{
					if (mKeys[i] == INPUT.ACTION_TOUCH_UP)
					{
						return true;
					}
				}
				return false;
			}
			return false;
		}


		 public bool IsDownAction()
		{
			 if (IsMouseInput)
			{
				for (int i = 0; i < mKeys.Count; ++i)
				{
					if (mKeys[i] == INPUT.ACTION_LEFT_MOUSE_DOWN ||
						mKeys[i] == INPUT.ACTION_RIGHT_MOUSE_DOWN)
					{
						return true;
					}
				}
				return false;
			}
			else if (IsTouchInput)
			{
				for (int i = 0; i < mKeys.Count; ++i)
				{
					if (mKeys[i] == INPUT.ACTION_TOUCH_DOWN)
					{
						return true;
					}
				}
				return false;
			}
			return false;
		}
		#endregion

		#region list manipulation
		void RemoveLastGestureFromLog()
		{
			// Only trailing gesture entries are removed, stopping at the first key code from the
			// end.
			while (mKeys.Count > 0 && mKeys[mKeys.Count - 1] < 0)
			{
				mKeys.RemoveAt(mKeys.Count - 1);
			}
		}

		void RemoveAllGesturesFromLog()
		{
			for (int i = mKeys.Count - 1; i >= 0; i--)
			{
				if (mKeys[i] < 0)
					mKeys.RemoveAt(i);
			}
		}

		bool AddKeyToList(int key)
		{
			for (int i = 0; i < mKeys.Count; ++i)
			{
				if (mKeys[i] == key) return false;
			}
			mKeys.Add(key);
			return true;
		}

		void InsertKeyAtIndex(int key, int index)
		{
			mKeys.Insert(index, key);
		}

		void RemoveKeyFromList(int key)
		{
			for (int i = 0; i < mKeys.Count; ++i)
			{
				if (mKeys[i] == key)
				{
					mKeys.RemoveAt(i);
					i--;
				}
			}
		}

		void RemoveReleasedKeys()
		{
			for (int i = 0; i < mKeys.Count; ++i)
			{
				// Only positive entries are key codes that can be checked with Input.GetKey.
				// Gesture entries are negative and are never removed here.
				if (mKeys[i] > 0 && !Input.GetKey((KeyCode)mKeys[i]))
				{
					mKeys.RemoveAt(i);
					i--;
				}
			}
		}

		/// <summary>
		/// clears all keys in the input buffer.
		/// </summary>
		public void ClearInputBuffer()
		{
			if (mKeys == null)
				return;

			mKeys.Clear();
			mInputChanged = false;
			NGUIInput = NGUI_STATE.None;
		}
		#endregion

		#region key manipulation
		/// <summary>
		/// convert long hold to a single up(click) event.
		/// </summary>
		public void ConvertLastKeyFromLongPressToNormalUp()
		{
			if (LastInput() == INPUT.LONG_HOLD_UP)
				mKeys[mKeys.Count - 1] = INPUT.ACTION_TOUCH_UP;
		}

		/// <summary>
		/// Convert last key from long hold to drag event.
		/// </summary>
		public void ConvertLongHoldToDrag()
		{
			if (LastInput() == INPUT.LONG_HOLD_MOVE)
				mKeys[mKeys.Count - 1] = INPUT.ACTION_TOUCH_SLIDE;
		}
		#endregion

		#region input parse
		/// <summary>
		/// this function reads from the provided start position and returns the next valid
		/// action for the current control scheme. Based on the Unity approach of GetNext()
		/// </summary>
		/// <param name="start"></param>
		/// <param name="index"></param>
		/// <param name="action"></param>
		/// <returns></returns>
		public bool GetNextValidAction(int start, out int index, out int action)
		{
			index = start;
			action = Action.ACTION_INVALID;

			while (index < mCurrentScheme.keyMaps.Count)
			{
				if (IsInputForActionValid(index))
				{
					action = mCurrentScheme.keyMaps[index].action;
					return true;
				}

                index++;
			}
			return false;
		}


		/// <summary>
		/// Check the current input for the particular action provided.
		/// </summary>
		/// <param name="actionIndex"></param>
		/// <returns></returns>
		public bool IsInputForActionValid(int actionIndex)
		{
			if (actionIndex < mCurrentScheme.keyMaps.Count && mCurrentScheme.keyMaps[actionIndex].keys != null)
			{
				return CheckForKeySequence(mCurrentScheme.keyMaps[actionIndex].keys);
			}
			return false;
		}

		/// <summary>
		/// The i-th key of a sequence must appear at buffer index i or later. Matches do not have
		/// to come in order relative to each other.
		/// </summary>
		bool CheckForKeySequence(int[] list)
		{
			int nextKeyStart = 0;
			for (int i = 0; i < list.Length; ++i)
			{
				nextKeyStart = CheckKeyFromPoint(list[i], i);
				if (nextKeyStart == -1) return false;
			}
			return true;
		}

		int CheckKeyFromPoint(int key, int start)
		{
			for (int j = start; j < mKeys.Count; ++j)
			{
				// The Numbers wildcard matches any key from Alpha0 to Alpha9 and stores the digit
				// in mLastNumKey. For example, Alpha7 gives 7.
				if (key == InputMap.Numbers)
				{
					if (mKeys[j] >= (int)KeyCode.Alpha0 && mKeys[j] <= (int)KeyCode.Alpha9)
					{
						mLastNumKey = mKeys[j] - (int)KeyCode.Alpha0;
						return j;
					}
				}
				else if (key == InputMap.OneOff(InputMap.Numbers))
				{
					if (mKeys[j] >= InputMap.OneOff((int)KeyCode.Alpha0) && mKeys[j] <= InputMap.OneOff((int)KeyCode.Alpha9))
					{
						mLastNumKey = mKeys[j] - InputMap.OneOff((int)KeyCode.Alpha0);
						return j;
					}
				}
				else if (key == mKeys[j])
				{
					return j;
				}
			}
			return -1;
		}
		#endregion

		#region mouse state update
		void UpdateMouseState()
		{
			// A press that began on NGUI is ended here once neither mouse button is still held, so
			// a release that NGUI never reported still closes the press sequence.
			if (mPressCount > 0 && !Input.GetMouseButton(0) & !Input.GetMouseButton(1))
				ForceNGUIEnd();

			if (ApplicationHasFocus || Screen.fullScreen)
			{
				mScaleDelta = Input.GetAxis("Mouse ScrollWheel");
				if (mScaleDelta != 0 && IsMouseInput)
				{
					// The raw scroll axis value is small, so it is scaled by 100. An axis value of
					// 0.1 becomes a scale delta of 10.
					mScaleDelta *= 100.0f;
					AddKeyToList(INPUT.ACTION_ZOOM);
					mInputChanged = true;
				}
			}

			if (Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0))
			{
				// A left button held past LONG_PRESS_TIME without passing the drag distance raises
				// a single long press. Setting mTimeOfLastMoveEvent to -1 stops it from firing
				// again until the next press sets the time again.
				if (TimeManager.GetTimeSeconds() - mTimeOfLastDownEvent > LONG_PRESS_TIME
					&& !HasBeenDragged() && mTimeOfLastMoveEvent > 0)
				{
					mTimeOfLastMoveEvent = -1.0f;
					AddKeyToList(INPUT.ACTION_LONG_LEFT_MOUSE_UP);
					mInputChanged = true;
				}

				if (mAbsoluteCurrentPosition.x != Input.mousePosition.x ||
					mAbsoluteCurrentPosition.y != Input.mousePosition.y)
				{
					mTimeOfLastMoveEvent = TimeManager.GetTimeSeconds();
					AddKeyToList(INPUT.ACTION_LEFT_MOUSE_MOVE);
					if (!mHasBeenDragged && IsValidDragDistance())
					{
						mHasBeenDragged = true;
					}
					mInputChanged = true;
				}
			}
			else if (Input.GetMouseButton(1))
			{
				if (mAbsoluteCurrentPosition.x != Input.mousePosition.x ||
					 mAbsoluteCurrentPosition.y != Input.mousePosition.y)
				{
					AddKeyToList(INPUT.ACTION_RIGHT_MOUSE_MOVE);
					if (!mHasBeenDragged && IsValidDragDistance())
					{
						mHasBeenDragged = true;
					}
					mInputChanged = true;
				}
			}

			// While mSimMouseLeftUp is counting down, the real mouse position and any button edges
			// are ignored. With a start value of 2, the up is issued on the first frame after the
			// click and the counter then rests at 1, so later frames only decrement it to 0. Real
			// mouse handling resumes one frame after that.
			if (mSimMouseLeftUp == 0)
			{
				mTranslateDelta.x = Input.mousePosition.x - mAbsoluteCurrentPosition.x;
				// The Y delta is negated so that it grows downward, opposite to Unity screen space
				// where Y grows upward.
				mTranslateDelta.y = -(Input.mousePosition.y - mAbsoluteCurrentPosition.y);

				if (mTranslateDelta.x != 0 || mTranslateDelta.y != 0)
				{
					// The press frame is not counted as a translate, so a click does not also
					// arrive as a move.
					if (!Input.GetMouseButtonDown(0) && AddKeyToList(INPUT.ACTION_TRANSLATE))
					{
						mInputChanged = true;
					}
				}
				mAbsoluteCurrentPosition = Input.mousePosition;
			}
			else
			{
				mTranslateDelta.x = 0;
				mTranslateDelta.y = 0;
				mSimMouseLeftUp -= 1;
				if (mSimMouseLeftUp == 1)
				{
					MouseLeftButtonUp();
					// The simulated up sets WaitToProcess to now, and the gate needs WaitToProcess
					// to be strictly less than the current time. It is therefore sent on a later
					// frame, not after the double-action delay.
					WaitToProcess = TimeManager.GetTimeSeconds();
					mTimeOfLastClickEvent = TimeManager.GetTimeSeconds();
				}
				return;
			}

            if (Input.GetMouseButtonDown(0))
			{
				MouseLeftButtonDown(Input.mousePosition);
			}
			else if (Input.GetMouseButtonUp(0))
			{
				MouseLeftButtonUp();
			}
			else if (Input.GetMouseButtonDown(1))
			{
				AddKeyToList(INPUT.ACTION_RIGHT_MOUSE_DOWN);
				mAbsoluteDownPosition = Input.mousePosition;
				mHasBeenDragged = false;
				mInputChanged = true;
				mTimeOfLastDownEvent = TimeManager.GetTimeSeconds();
				LastInputTime = TimeManager.GetRealTimeSinceStartup();
			}
			else if (Input.GetMouseButtonUp(1))
			{
				AddKeyToList(INPUT.ACTION_RIGHT_MOUSE_UP);
				mInputChanged = true;
				mBlockUntilRelease = false;
			}
		}
		#endregion

		#region touch state update
		void UpdateTouchState()
		{
			bool hadMovement = false;
			int movedFingerCount = 0;
			int fingerCount = 0;

			// reset our deltas
			mScaleDelta = 0.0f;
			mRotationDelta = 0.0f;
			mTranslateDelta.x = 0;
			mTranslateDelta.y = 0;
			mAbsoluteCenterPoint.x = 0.0f;
			mAbsoluteCenterPoint.y = 0.0f;

			if (mPressCount > 0 && Input.touchCount == 0)
				ForceNGUIEnd();

			for (int i = 0; i < Input.touchCount; ++i)
			{
				Touch touch = Input.touches[i];
				fingerCount++;
				mAbsoluteCenterPoint += touch.position;

				if (touch.phase == TouchPhase.Began)
				{
					// For double tap gesture, we need to check the time of the last press, fingers on screen, and delta position from previous.
					// If they all fall within a threshold, remove the ACTION_TOUCH_DOWN and ACTION_TOUCH_UP and add an ACTION_TAP_TAP.
					if (TimeManager.GetTimeSeconds() - mTimeOfLastDownEvent < DOUBLE_CLICK_MAX_TIME && 
						Input.touchCount == 1 && 
						Vector3.Distance(mAbsoluteDownPosition, touch.position) < VALID_DRAG_DISTANCE)
					{
						RemoveKeyFromList(INPUT.ACTION_TOUCH_DOWN);
						RemoveKeyFromList(INPUT.ACTION_TOUCH_UP);
						AddKeyToList(INPUT.ACTION_TAP_TAP);

						mValidDoubleTapRange = true;
					}
					else
						mValidDoubleTapRange = false;

					LastInputTime = TimeManager.GetRealTimeSinceStartup();
					AddKeyToList(INPUT.ACTION_TOUCH_DOWN);
					mInputChanged = true;

					mTimeOfLastDownEvent = TimeManager.GetTimeSeconds();
					mTimeOfLastMoveEvent = TimeManager.GetTimeSeconds();
					mAbsoluteRotation = 0.0f;

					if (touch.fingerId == INPUT.TOUCH_PRIMARY)
					{
						mHasBeenDragged = false;
						mAbsoluteDownPosition = touch.position;
						mAbsoluteCurrentPosition = touch.position;
						mPreviousPrimaryTouchPos = touch.position;
					}
					else if (touch.fingerId == INPUT.TOUCH_SECONDARY)
					{
						mPreviousSecondaryTouchPos = touch.position;
					}
				}
				else if (touch.phase == TouchPhase.Moved)
				{
					if (touch.fingerId == INPUT.TOUCH_PRIMARY)
					{
						AddKeyToList(INPUT.ACTION_TOUCH_SLIDE);
						mTranslateDelta.x = touch.position.x - mAbsoluteCurrentPosition.x;
						mTranslateDelta.y = -(touch.position.y - mAbsoluteCurrentPosition.y);

						mAbsoluteCurrentPosition.x = touch.position.x;
						mAbsoluteCurrentPosition.y = touch.position.y;

						if (IsValidDragDistance())
						{
							mHasBeenDragged = true;
						}
					}
					else if (movedFingerCount == 1)
					{
						RemoveKeyFromList(INPUT.ACTION_TOUCH_SLIDE);
						AddKeyToList(INPUT.ACTION_TOUCH_PINCH);

						// The first two-finger move stores the start span and later moves store
						// the current span. IsValidScaleDistance compares the two spans against
						// VALID_PINCH_DISTANCE.
						if (mAbsoluteDownScale == 0)
						{
							mAbsoluteDownScale = Vector2.Distance(Input.touches[0].position, Input.touches[1].position);
						}
						else
						{
							mAbsoluteCurrentScale = Vector2.Distance(Input.touches[0].position, Input.touches[1].position);
						}
					}
					movedFingerCount++;

					mInputChanged = true;
					hadMovement = true;

					if (touch.deltaPosition.magnitude > VALID_DRAG_DISTANCE)
					{
						mTimeOfLastMoveEvent = TimeManager.GetTimeSeconds();
					}
				}
				else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
				{
					// Lifted fingers are taken off the count so NumberOfFingersDown holds only the
					// touches that are still down.
					fingerCount--; //just not sure if Touch.count is accurate, want to make sure.
					mAbsoluteDownScale = 0;
					mAbsoluteCurrentScale = 0;

					// A lift counts as a double tap only within DOUBLE_CLICK_MAX_TIME of the last
					// lift and only if this press began near the last one. The nonzero check
					// rejects a second lift in the same frame, where the elapsed time is exactly
					// zero.
					if (Input.touchCount == 1 && TimeManager.GetTimeSeconds() - mTimeOfLastClickEvent <= DOUBLE_CLICK_MAX_TIME
						&& TimeManager.GetTimeSeconds() - mTimeOfLastClickEvent != 0 && mValidDoubleTapRange)
					{
						RemoveKeyFromList(INPUT.ACTION_TOUCH_UP);
						AddKeyToList(INPUT.ACTION_DOUBLE_TAP);
						// A zero wait makes the Update gate pass on this frame, so the double tap
						// is sent at once instead of waiting out mWaitTimeForDoubleAction.
						WaitToProcess = 0; //we have received double click, process on this frame.
					}
					else
                        WaitToProcess = TimeManager.GetTimeSeconds() + mWaitTimeForDoubleAction;

					if (touch.fingerId == INPUT.TOUCH_PRIMARY)
					{
						if (TimeManager.GetTimeSeconds() - mTimeOfLastDownEvent >= LONG_PRESS_TIME)
						{
							AddKeyToList(INPUT.LONG_HOLD_UP);
						}
						AddKeyToList(INPUT.ACTION_TOUCH_UP);
						mBlockUntilRelease = false;
					}
					mTimeOfLastClickEvent = TimeManager.GetTimeSeconds();
					mTimeOfLastMoveEvent = 0;
					mInputChanged = true;
				}
				else
				{
					// A single stationary finger that has not dragged raises a long hold once,
					// after LONG_PRESS_TIME without a large move. The -1 marker stops it from
					// repeating.
					if (!mHasBeenDragged && Input.touchCount == 1 && touch.phase == TouchPhase.Stationary
						&& mTimeOfLastMoveEvent > 0 
						&& TimeManager.GetTimeSeconds() - mTimeOfLastMoveEvent > LONG_PRESS_TIME)
					{
						AddKeyToList(INPUT.LONG_HOLD_MOVE);
						mTimeOfLastMoveEvent = -1.0f;
						mInputChanged = true;
					}
				}
			}
			mNumberOfFingersDown =  fingerCount;
			// This is the average of all touch positions for the frame. When there are no touches
			// it stays at zero and avoids dividing by zero.
			if (Input.touchCount > 0)
				mAbsoluteCenterPoint /= Input.touchCount;

			if (fingerCount > 1 && LastInput() == INPUT.ACTION_TOUCH_DOWN)
			{
				// A second finger landing in the same frame as the first puts the multi-down
				// marker just before the trailing touch-down, so key sequences can tell a
				// multi-finger press from a single one.
				InsertKeyAtIndex(INPUT.ACTION_TOUCH_MULTIDOWN, mKeys.Count-1);
			}
			else if (Input.touchCount == 0)
			{
				mBlockUntilRelease = false;
			}

			if (hadMovement && Input.touchCount > 1)
			{
				Vector2 t0 = mPreviousPrimaryTouchPos;
				Vector2 t1 = mPreviousSecondaryTouchPos;

				// Scale and rotation are measured against the finger positions kept from the
				// previous movement frame, so both values are per-frame changes.
				mScaleDelta = Vector3.Distance(Input.touches[0].position, Input.touches[1].position) - Vector3.Distance(t0, t1);
				mPreviousPrimaryTouchPos = Input.touches[0].position;
				mPreviousSecondaryTouchPos = Input.touches[1].position;

				Vector2 center = (t0 + t1) / 2.0f;
				float startRotationDeg = Vector2.Angle(Vector2.up, t0 - center);

				center = (Input.touches[0].position + Input.touches[1].position) / 2.0f;
				mRotationDelta = Vector2.Angle(Vector2.up, Input.touches[0].position - center);
				mRotationDelta -= startRotationDeg;
				// Vector2.Angle returns an angle without a sign. The side of the centre that
				// finger 0 lies on supplies the sign.
				if (Vector2.Dot(Vector2.right, Input.touches[0].position - center) < 0)
				{
					mRotationDelta = -mRotationDelta;
				}

				mAbsoluteRotation += mRotationDelta;

				// A total twist above 15 degrees marks the gesture as a drag, so it no longer
				// counts as a tap or a long press.
				if (Mathf.Abs(mAbsoluteRotation) > 15)
				{
					mHasBeenDragged = true;
				}

				if (Mathf.Abs(mScaleDelta) > 0.1f)
				{
					AddKeyToList(INPUT.ACTION_TOUCH_ZOOM);
					mInputChanged = true;
					mHasBeenDragged = true;
				}

				if (mTranslateDelta.magnitude != 0)
				{
					AddKeyToList(INPUT.ACTION_TOUCH_PINCH);
					mInputChanged = true;
					mHasBeenDragged = true;
				}
			}
		}
		#endregion

		#region NGUI input method
		/// <summary>
		/// Apply NGUI input from the NGUICamera.
		/// </summary>
		/// <param name="isPressed"></param>
		public void OnPress(bool isPressed)
		{
			LastInputTime = TimeManager.GetRealTimeSinceStartup();
			if (isPressed && UICamera.lastHit.collider != null)
			{
				// Increment total presses, prevents the up action from getting sent too early in multitouch situations.
				mPressCount++;

				// The game mode's down target is cleared when a press lands on an NGUI collider.
				EntityManager.Inst.CurrentMode.ClearDownTarget();
				NGUIInput = InputManager.NGUI_STATE.Active;
				for (int i = 0; i < mSubscribers.Count; ++i)
				{
					mSubscribers[i].OnNGUIPress(UICamera.lastHit.collider);
				}
			}
			else if (!isPressed && NGUIInput == NGUI_STATE.Active)
			{
				mPressCount--;

				// If all presses are done, send NGUI End.
				if (mPressCount < 1)
					ForceNGUIEnd();
			}
		}

		/// <summary>
		/// This function should be called in places where we hack a mouse state update due
		/// to NGUI (OnNGUIEnd will allows us to trigger a Mouse up)
		/// </summary>
		private void ForceNGUIEnd()
		{
			mPressCount = 0;
			NGUIInput = NGUI_STATE.End;
			for (int i = 0; i < mSubscribers.Count; ++i)
			{
				mSubscribers[i].OnNGUIEnd();
			}
		}
		#endregion

		#region simulate mouse left button click
		public void SimMouseLeftButtonClick(Vector3 mousePosition)
		{
			MouseLeftButtonDown(mousePosition);
			// The down is buffered immediately. The matching up is issued later from
			// UpdateMouseState.
			mSimMouseLeftUp = 2;
			mBlockUntilRelease = false;
			// Syncing the stored position to the click point means the next real mouse frame sees
			// a jump from here to the cursor and reports it as a translate delta.
			mAbsoluteCurrentPosition = mousePosition;
		}

		private void MouseLeftButtonDown(Vector3 mousePosition)
		{
			// For double click gesture, we need to check the time of the last press and delta position from previous.
			// If they all fall within a threshold, remove the ACTION_LEFT_MOUSE_DOWN and ACTION_LEFT_MOUSE_UP and add an ACTION_CLICK_CLICK.
			if (TimeManager.GetTimeSeconds() - mTimeOfLastDownEvent < DOUBLE_CLICK_MAX_TIME && 
				Vector3.Distance(mAbsoluteDownPosition, mousePosition) < VALID_DRAG_DISTANCE)
			{
				RemoveKeyFromList(INPUT.ACTION_LEFT_MOUSE_DOWN);
				RemoveKeyFromList(INPUT.ACTION_LEFT_MOUSE_UP);
				AddKeyToList(INPUT.ACTION_CLICK_CLICK);

				mValidDoubleTapRange = true;
			}
			else mValidDoubleTapRange = false;

			LastInputTime = TimeManager.GetRealTimeSinceStartup();

			mTimeOfLastMoveEvent = TimeManager.GetTimeSeconds();
			if (!ApplicationHasFocus)
			{
				ApplicationHasFocus = true;
			}

			AddKeyToList(INPUT.ACTION_LEFT_MOUSE_DOWN);
			mBlockUntilRelease = false;
			mAbsoluteDownPosition = mousePosition;
			mHasBeenDragged = false;
			mInputChanged = true;
			mTimeOfLastDownEvent = TimeManager.GetTimeSeconds();
		}

		private void MouseLeftButtonUp()
		{
			// Every branch that reaches this point sets WaitToProcess to 0, so a fast second click
			// is handled on this frame. The click time is refreshed only when the presses were too
			// far apart to pair.
			if (TimeManager.GetTimeSeconds() - mTimeOfLastClickEvent <= DOUBLE_CLICK_MAX_TIME
				&& TimeManager.GetTimeSeconds() - mTimeOfLastClickEvent != 0)
			{ //this will never trigger when only processing actions.

				if (mValidDoubleTapRange)
				{
					RemoveKeyFromList(INPUT.ACTION_LEFT_MOUSE_UP);
					AddKeyToList(INPUT.ACTION_DOUBLE_CLICK);
				}
				else
					mTimeOfLastClickEvent = TimeManager.GetTimeSeconds();

				WaitToProcess = 0; //we have received double click, process on this frame.
			}
			else
			{
				// Since we do not know whether a double click may fire, wait a moment to
				// find out.
				WaitToProcess = TimeManager.GetTimeSeconds() + mWaitTimeForDoubleAction;
				mTimeOfLastClickEvent = TimeManager.GetTimeSeconds();
			}

			AddKeyToList(INPUT.ACTION_LEFT_MOUSE_UP);
			mInputChanged = true;
			mBlockUntilRelease = false;
		}
		#endregion
	}
}
