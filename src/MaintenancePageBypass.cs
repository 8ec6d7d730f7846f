/*
 * Watches pointer movement for a gesture that passes near four screen points in order, and when it
 * is completed calls the callback given to Init and destroys itself. Init registers it with
 * InputManager and sets the points and hit range; releasing the pointer resets progress, and the
 * gamepad back command quits the game. It unregisters both on completion and on destruction.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Event;
using UnityEngine;

public class MaintenancePageBypass : TaldevexBehaviour, IKeyboardEvent, IEvent
{
    private Game.Game.SimpleDelayedCallback mCallback;
    private Vector2[] mPoints;
    private float mRange = 1;
    /// <summary>
    /// -1 means no point reached yet; the next target is always mPoints[mProgressIndex + 1].
    /// </summary>
    private int mProgressIndex = -1;

    bool IEvent.OnInputChanged(int action)
    {
        if (IsGoBackCommand(action))
        {
            Game.Game.Inst.GameQuit();
            return true;
        }

        if (action == (int)InputManager.InputCommandType.MOUSE_MOVE)
        {
            // Example: reaching (0,height), then (width,height), then (width,0) moves the index to
            // 2; reaching (0,0) makes it 3, equal to Length - 1, which completes the gesture.
            if (Vector2.Distance(Singleton<InputManager>.Inst.AbsoluteCurrentPosition, mPoints[mProgressIndex + 1]) < mRange)
            {
                mProgressIndex++;
                if (mProgressIndex >= mPoints.Length - 1)
                    Dispose();
            }
            return true;
        }

        // Any release starts the sequence over from the first point.
        if (Singleton<InputManager>.Inst.IsReleaseAction())
        {
            mProgressIndex = -1;
            return true;
        }

        return false;
    }

    void IEvent.OnNGUIPress(Collider collider)
    {

    }

    void IEvent.OnNGUIEnd()
    {

    }

    bool IEvent.OnResize()
    {
        return false;
    }

    bool IEvent.OnDelay()
    {
        return false;
    }

    bool IEvent.OnEnter()
    {
        return false;
    }

    bool IEvent.OnLeave()
    {
        return false;
    }

    void IEvent.OnLockedUpdate()
    {

    }

    bool IEvent.OnLockRemoved()
    {
        return false;
    }

    void IEvent.OnDown()
    {

    }

    void IEvent.OnMove()
    {

    }

    void IEvent.OnUp()
    {

    }

    public void Init(Game.Game.SimpleDelayedCallback callback)
    {
        mCallback = callback;
        Singleton<InputManager>.Inst.Register(this);
        // The hit radius is the screen dpi, about an inch in pixels, with a floor of 50 pixels for
        // low or unreported dpi.
        mRange = Screen.dpi > 50 ? Screen.dpi : 50;
        mPoints = new Vector2[] { new Vector2(0, Screen.height), new Vector2(Screen.width, Screen.height), new Vector2(Screen.width, 0), new Vector2(0, 0) };
    }


    private void Dispose()
    {
        Singleton<InputManager>.Inst.Unregister(this);
        // Unregistered first so no further input reaches this handler while the callback runs.
        mCallback();
        Object.Destroy(this);
    }

    protected override void OnTaldevexDestroy()
    {
        // Also unregisters when the component is destroyed without the gesture being completed.
        Singleton<InputManager>.Inst.Unregister(this);
        base.OnTaldevexDestroy();
    }

    private bool IsGoBackCommand(int action)
    {
        return action == (int)InputManager.InputCommandType.GAMEPAD_BACK;
    }

    #region IKeyboardEvent Members

    public bool OnKeyDown(KeyboardEvent k)
    {
        return false;
    }

    public bool OnKeyUp(KeyboardEvent k)
    {
        return false;
    }

    #endregion
}
