using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game;
using Game.Entity;
using Game.Visual;
using Game.UIControllers.Tooltip;
using Game.Utils;

public class RadarTexture : TaldevexBehaviour, IKeyboardEvent, IEvent
{
    public GameObject CameraFrameDisplay; // connected in the Unity editor

    private UIWidget mCameraFrameDisplayWidget;
    private Vector3 mCameraPos;
    private float mCameraSize;
    private bool mForceUpdate = false;
    private UITexture mTexture;
    private RadarDisplay mRadarDisplay;
    private float mScale = 1;
    private float mAspectRatio = 1;
    private int widgetSize = 150;

    #region IEvent implementations
    void IEvent.OnNGUIPress(Collider collider)
    {
    }

    void IEvent.OnNGUIEnd()
    {
    }

    /// <summary>
    /// Any input routed to this radar detaches the camera from the ship, even input that is not a
    /// click.
    /// </summary>
    bool IEvent.OnInputChanged(int action)
    {
        if (Singleton<RootView>.Inst.CurrentView != null && Singleton<RootView>.Inst.CurrentView is CombatView)
        {
            (Singleton<RootView>.Inst.CurrentView as CombatView).DetatchCameraFromShip();
        }

        if (IsGoToOnRadar(action))
        {
            return GoToOnRadar();
        }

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

    void IEvent.OnLockedUpdate()
    {
    }

    bool IEvent.OnLockRemoved()
    {
        return false;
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
    #endregion

    #region Lifecycle methods
    void Start()
    {
        mCameraFrameDisplayWidget = CameraFrameDisplay.GetComponent<UIWidget>();

        SetupAnchors();
        mTexture = GetComponent<UITexture>();
        SetupRenderTexture();

        widgetSize = GetComponent<UIWidget>().width;

        // register for input
        Singleton<InputManager>.Inst.RegisterNGUIForActions(this);
        Singleton<InputManager>.Inst.RegisterKeyboard(this);

    }

    protected override void OnTaldevexDestroy()
    {
        base.OnTaldevexDestroy();
        Singleton<InputManager>.Inst.UnregisterNGUIForActions(this);
        Singleton<InputManager>.Inst.UnregisterKeyboard(this);
    }

    void Update()
    {
        if (mRadarDisplay == null)
            return;

        if (mForceUpdate || mCameraPos != mRadarDisplay.CameraPos ||
            mCameraSize != mRadarDisplay.CameraSize)
        {
            mForceUpdate = false;

            mCameraPos = mRadarDisplay.CameraPos;
            mCameraSize = mRadarDisplay.CameraSize;
            // The camera size is taken relative to the radar zoom. A ratio of 1 or more makes the
            // frame fill the whole minimap.
            mScale = mCameraSize / mRadarDisplay.Zoom;
            mAspectRatio = mRadarDisplay.RadarCamera.aspect;

            float r = widgetSize * mScale;

            // radar minimap is a square so width and height are synced
            // but camera frame needs to maintain screen's aspect ratio
            mCameraFrameDisplayWidget.height = Mathf.FloorToInt(Mathf.Min(r, widgetSize));
            mCameraFrameDisplayWidget.width = Mathf.FloorToInt(Mathf.Min(r * mAspectRatio, widgetSize));

            AdjustCameraFrameToGameCamera();
            // If the frame would leave the minimap, the radar camera is moved instead and the
            // frame is positioned again.
            if (AdjustRadarToShowCameraView())
            {
                AdjustCameraFrameToGameCamera();
            }
        }
    }
    #endregion


    #region Adjustment functions
    void AdjustCameraFrameToGameCamera()
    {
        Vector3 radarCorrectedCameraPos = mRadarDisplay.CameraPos - mRadarDisplay.RadarCamera.transform.position;
        // Screen-space y runs opposite to UI y, so the sign is flipped.
        // AdjustRadarToShowCameraView and GoToOnRadar flip it in the same way.
        radarCorrectedCameraPos.y = -radarCorrectedCameraPos.y;

        Vector3 cameraFrameCurrentPos = WorldToRadarUISpace(radarCorrectedCameraPos);
        CameraFrameDisplay.transform.localPosition = cameraFrameCurrentPos;
    }

    bool AdjustRadarToShowCameraView()
    {
        // get the camera pos local to the radar texture, adjusted to the texture frame
        Vector3 pos = CameraFrameDisplay.transform.localPosition;

        // clamp it to the radar rectangle
        if (ClampToRadarRect(ref pos))
        {
            // get the camera pos difference before and after the clamp
            Vector3 delta = pos - CameraFrameDisplay.transform.localPosition;
            delta.y = -delta.y;

            // adjust the radar texture camera position with the difference
            mRadarDisplay.RadarCamera.transform.position -= RadarUISpaceToWorldSpace(delta);

            // set the camera frame position to the clamped position
            CameraFrameDisplay.transform.localPosition = pos;

            return true;
        }

        return false;
    }
    #endregion


    #region Helper functions
    Vector3 WorldToRadarUISpace(Vector3 world)
    {
        // World units per UI pixel come from the target camera's orthographic view spread across
        // the frame widget. Each function needs a nonzero frame width and height.
        float yPixelSize = mRadarDisplay.TargetCamera.orthographicSize * 2.0f / mCameraFrameDisplayWidget.height;
        float xPixelSize = mRadarDisplay.TargetCamera.orthographicSize * 2.0f * mRadarDisplay.TargetCamera.aspect / mCameraFrameDisplayWidget.width;

        Vector3 ui = world;
        ui.x = Mathf.Round(ui.x) / xPixelSize;
        ui.y = Mathf.Round(ui.y) / yPixelSize;

        return ui;
    }

    Vector3 RadarUISpaceToWorldSpace(Vector3 ui)
    {
        float yPixelSize = mRadarDisplay.TargetCamera.orthographicSize * 2.0f / mCameraFrameDisplayWidget.height;
        float xPixelSize = mRadarDisplay.TargetCamera.orthographicSize * 2.0f * mRadarDisplay.TargetCamera.aspect / mCameraFrameDisplayWidget.width;
        
        Vector3 world = ui;
        world.x = Mathf.Round(world.x) * xPixelSize;
        world.y = Mathf.Round(world.y) * yPixelSize;
        
        return world;
    }

    /// <summary>
    /// Clamp the position within the radar UI rectangle, adjusting for the camera frame width and height.
    /// The camera frame will be able to go outside the radar bounds, but not beyond the camera frame's bounds.
    /// Snaps pos to clamped position.
    /// </summary>
    /// <param name="pos">The position to be clamped.</param>
    /// <returns>True if pos was adjusted, false otherwise.</returns>
    bool ClampToRadarRect(ref Vector3 pos)
    {
        // Bounds keep the frame's edges inside the minimap. For example, a widget of 150 with a
        // frame of 50 gives a range of -50 to 50. Integer division drops odd pixels.
        float xMin = (mCameraFrameDisplayWidget.width - widgetSize) / 2;
        float xMax = (widgetSize - mCameraFrameDisplayWidget.width) / 2;
        float yMin = (mCameraFrameDisplayWidget.height - widgetSize) / 2;
        float yMax = (widgetSize - mCameraFrameDisplayWidget.height) / 2;

        Vector3 newPos = pos;
        newPos.x = Mathf.Clamp(pos.x, xMin, xMax);
        newPos.y = Mathf.Clamp(pos.y, yMin, yMax);

        bool changed = newPos != pos;
        pos = newPos;

        return changed;
    }

    void SetupRenderTexture()
    {
        if (Singleton<RootView>.Inst.CurrentView is CombatView)
        {
            CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
            mRadarDisplay = combatView.radarDisplay;

            if (mRadarDisplay != null && mRadarDisplay.renderTexture != null)
            {
                mTexture.mainTexture = mRadarDisplay.renderTexture;
            }
        }
    }

    void SetupAnchors()
    {
        GameObject frame = transform.parent.gameObject;
        var uiRect = frame.GetComponent<UIRect>();
        var uiRootObject = NGUITools.GetRoot(gameObject);
        uiRect.SetAnchor(uiRootObject);
    }

    void SetuptextureSize()
    {
        var adjust = GetComponent<AdjustWidgetSize>();
        var widget = GetComponent<UIWidget>();
        Vector2 targetDim = new Vector2(widget.width, widget.height);
        adjust.SetSize(targetDim);
    }

    public Vector3 GetRadarTextureLocalSpaceFromScreenPoint(Vector2 screenPoint)
    {
        Vector3 worldPoint = UICamera.currentCamera.ScreenToWorldPoint(screenPoint);
        return transform.InverseTransformPoint(worldPoint);
    }

    bool IsGoToOnRadar(int action)
    {
        // Actions 1 and 3 are left and right click.
        return action == 1 || action == 3; // left click, right click
    }

    bool GoToOnRadar()
    {
        // must make a copy to prevent it from being modified when made camera position changes
        Vector3 localPoint = GetRadarTextureLocalSpaceFromScreenPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);

        // The y flip converts UI y into the radar camera's world y before the offset is added.
        localPoint.y = -localPoint.y;
        Vector3 newCameraPoint = mRadarDisplay.RadarCamera.transform.position + RadarUISpaceToWorldSpace(localPoint);

        ScrollCamera sc = mRadarDisplay.TargetCamera.GetComponent<ScrollCamera>();
        sc.JumpTo(newCameraPoint);

        //need to snap the location of the camera frame to where it will actually end up
        localPoint.y = -localPoint.y;
        CameraFrameDisplay.transform.localPosition = localPoint;

        //force an update so that the visull camera position will be adjusted to match where it will end up because the camera pan is not instantaneous
        mForceUpdate = true;

        return true;
    }

    public bool OnKeyDown(KeyboardEvent k)
    {
        if (k.Code == KeyCode.LeftBracket)
        {
            // Each bracket press steps the zoom by 425, clamped to the range 2300 to 4000.
            mRadarDisplay.Zoom -= 425;

            if (mRadarDisplay.Zoom < 2300)
            {
                mRadarDisplay.Zoom = 2300;
            }

            mForceUpdate = true;
            return true;
        }
        else if (k.Code == KeyCode.RightBracket)
        {
            mRadarDisplay.Zoom += 425;

            if (mRadarDisplay.Zoom > 4000)
            {
                mRadarDisplay.Zoom = 4000;
            }

            mForceUpdate = true;
            return true;
        }
        return false;
    }

    public bool OnKeyUp(KeyboardEvent k)
    {
        return false;
    }

    #endregion
}
