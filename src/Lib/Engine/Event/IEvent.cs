namespace Lib.Engine.Event
{

    /// The contract between the input event processor(EventManager) and the event classes(all classes that should recieve events). 
    public interface IEvent : IKeyboardEvent
    {

        /// Is called whenever the window is resized. 
        bool OnResize();

        /// Is called AFTER the other events has been called. 
        bool OnDelay();

        /// Is called when the mouse is moving over this instance. 
        bool OnEnter();

        /// Is called when the mouse is no longer over this instance. 
        bool OnLeave();

        /// Is called EVERY frame for this instance. 
        void OnLockedUpdate();

        /// <summary>
        /// The action is either an INPUT_TYPE value (negative) or a non-negative key code.
        /// </summary>
        bool OnInputChanged(int action);

        bool OnLockRemoved();

        void OnDown();
        void OnMove();
        void OnUp();
        void OnNGUIPress(UnityEngine.Collider collider);
        void OnNGUIEnd();
    }

    /// The contract between the input event processor(EventManager) and the inputManager(all classes that want to recieve key/mouse-input commands). 
    public interface IKeyboardEvent
    {
        /// Is called when a key has been pressed. 
        bool OnKeyDown(KeyboardEvent k);

        /// Is called when a key has been depressed. 
        bool OnKeyUp(KeyboardEvent k);
    }

    /// <summary>
    /// Input codes are negative, from -100 up to NUM_KEY at -78, so they never overlap non-negative
    /// key codes passed as the same int action.
    /// </summary>
    public enum INPUT_TYPE
    {
        LeftMouseDown = -100,
        LeftMouseDrag = -99,
        LeftMouseUp = -98,
        LeftDoubleClick = -97,
        LeftDoubleDown = -96,
        LeftMouseLongDown = -95,

        RightMouseDown = -94,
        RightMouseDrag = -93,
        RightMouseUp = -92,

        MouseMove = -91,
        MouseWheel = -90,

        TouchDown = -89,
        TouchUp = -88,
        TouchDrag = -87,

        TouchPinch = -86,
        TouchTwoFingerDown = -85,
        TouchTwoFingerDrag = -84,
        TouchLongPress = -83,
        TouchLongHold = -82,
        TouchDoubleTap = -81,
        TouchDoubleDown = -80,
        TouchSlice = -79,

        /// <summary>
        /// Keep this as the last, highest member; new input types must stay below it so every value
        /// remains negative.
        /// </summary>
        NUM_KEY = -78,
    }
}
