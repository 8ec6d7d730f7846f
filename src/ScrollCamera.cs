/*
 * Turns pan, pinch and mouse-wheel input into a scroll position and a normalized zoom for a game
 * camera, and animates both. Input arrives through OnInputChanged, which routes it to Pan, Zoom or
 * Deactivate and moves a small Normal/Pan/Zoom state machine. OnUpdate must run every frame: it
 * advances position lerps or pan inertia, follows a target, eases zoom, applies shake, keeps a
 * pinch point under the fingers and saves the zoom after a delay. mGamePos is the shared position,
 * and changes to it reach the transform through the current view's SetScrollPos. Init must run
 * before input is used, and Dispose unregisters and writes any pending zoom save.
 */
using Game;
using Game.Controllers;
using Game.Controllers.Managers;
using Game.Entity;
using com.belvora.net.proto;
using Game.Params;
using Lib.Core.Components;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.UIManagement;
using System;
using UnityEngine;

public class ScrollCamera : TaldevexBehaviour, IKeyboardEvent, IEvent
{
    /// <summary>
    /// Static, so it is shared by every instance. SetZoom multiplies the max world size by it, and
    /// Mathf.Max there keeps the result from going below the min size.
    /// </summary>
    public static float UltraZoomMaxMultiplier = 1.0f;

    /// <summary>
    /// Only stores the limits. They take effect on the next SetZoom, which UpdateZoom calls every
    /// frame.
    /// </summary>
    public void SetWorldZoomSizes(float zoomMax, float zoomMinMult)
    {
        mZoomWorldSizeMax = zoomMax;
        mZoomWorldSizeMinMultiplier = zoomMinMult;
    }

    /// <summary>
    /// World units per screen pixel vertically, written by SetZoom. Zoom uses it to turn a touch
    /// scale delta into world units.
    /// </summary>
    public float CurrentZoomSizeMultiplier { get; private set; }

    private const float BUTTON_ZOOM_SPEED = 0.05f;

    /// <summary>
    /// Rate at which pan inertia decays in PanFollowThrough. With dt 0.02 the velocity moves 10% of
    /// the way to zero each frame.
    /// </summary>
    public float DampenFactor = 5.0f;
    /// <summary>
    /// Seconds of no zoom input before the zoom is written to client settings.
    /// </summary>
    public float SettingSaveDelay = 1f;

    /// <summary>
    /// Fraction per second of pending zoom intensity applied in UpdateZoom. With dt 0.02, 20% of
    /// what remains is applied each frame.
    /// </summary>
    protected const float mZoomDrag = 10f;
    /// <summary>
    /// With a current view, this is mGamePos converted through GameToScrollPos. Without one, it is
    /// the raw value that InternalGamePos also returns.
    /// </summary>
    public Vector2 CurrentGamePos
    {
        get
        {
            if (RootView.Inst.CurrentView == null)
            {
                return mGamePos;
            }
            else
            {
                Vector2 outpos = Vector2.zero;
                RootView.Inst.CurrentView.GameToScrollPos(mGamePos, ref outpos);
                return outpos;
            }
        }
    }
    public Vector2 InternalGamePos
    {
        get
        {
            return mGamePos;
        }
    }

    public ControlledEntity FollowTarget
    {
        get
        {
            return mFollowTarget;
        }

        set
        {
            mFollowTarget = value;
        }
    }

    private bool mInputDisabled = false;

    /// <summary>
    /// A unit direction plus a speed in units per second, both set by Pan. Together they drive the
    /// glide after a drag ends.
    /// </summary>
    private Vector3 mPanDirection = Vector3.zero;
    private float mPanVelocity = 0.0f;

    /// <summary>
    /// Scroll-space position. Its components go to SetScrollPos by ref, so the view can adjust them
    /// before they reach the transform.
    /// </summary>
    private Vector2 mGamePos;
    /// <summary>
    /// Scales pan and LerpToOffset offsets. It is set in Init.
    /// </summary>
    private Vector2 mScale = Vector2.one;

    private Vector2 mLerpStartPos = new Vector2();
    private Vector2 mLerpTargetPos = new Vector2();
    private bool mLerping = false;
    private float mLerpTimeTotal = 0f;
    private float mLerpTimeCurrent = 0f;
    private EaseFunc mEaseFunc = null;

    /// <summary>
    /// A timer of -1 means no save is pending. A positive value counts down in OnUpdate and
    /// triggers one save when it reaches zero.
    /// </summary>
    private string mClientSettingsPath;
    private float mClientSettingSaveTimer = -1f;

    protected float mMouseWheelSensitivity = 0.3f;

    private bool mZoomLerping = false;
    private float mZoomLerpStart = 0;
    private float mZoomLerpEnd = 0;
    private float mZoomLerpTimeTotal = 0f;
    private float mZoomLerpTimeCurrent = 0f;
    private EaseFunc mZoomEase = null;
    /// <summary>
    /// Ranges from 0, the closest view at the min world size, to 1, the farthest view at the max
    /// size. SetZoom clamps it into that range.
    /// </summary>
    protected float mCurrentZoomNormalized = 0.5f;
    protected float mZoomWorldSizeMax = 1000f;
    protected float mZoomWorldSizeMinMultiplier = 1.0f;
    /// <summary>
    /// Zoom input that has not been applied yet. Zoom adds to it and UpdateZoom drains it
    /// gradually.
    /// </summary>
    protected float mZoomIntensity = 0.0f;
    /// <summary>
    /// Captured when a zoom gesture starts: the screen point and the game point under it.
    /// AdjustZoomFocalPoint uses them to keep that point fixed.
    /// </summary>
    private Vector3 mLockedWorldPoint = Vector3.zero;
    private Vector2 mZoomPointScreenPosition = Vector2.zero;
    /// <summary>
    /// The ± limit applied to mZoomIntensity when Zoom is called with capIntensity.
    /// </summary>
    private float maxIntensity = 0.1f;

    /// <summary>
    /// Init sets this true only for touch input when point zoom is requested.
    /// </summary>
    protected bool mPointZoom = false;

    private Camera mGameCamera;
    private CommonView mView;
    private ControlledEntity mFollowTarget;

    private float mShakeIntensity = 0f;
    private float mShakeDecay = 0f;

    private enum STATE
    {
        Normal = 0,
        Pan = 1,
        Zoom = 2
    }
    private STATE mState = STATE.Normal;
    /// <summary>
    /// Set by UpdateZoom whenever intensity is applied, and cleared by AdjustZoomFocalPoint after
    /// one correction.
    /// </summary>
    private bool mLockOnToPoint = false;

    /// <summary>
    /// Gives a default position and view size. Init later replaces mGamePos with the transform
    /// position.
    /// </summary>
    private void Start()
    {
        mGamePos = new Vector2(2800f, 140);
        GetComponent<Camera>().orthographicSize = 1600;
    }

    /// <summary>
    /// Returns the position, lerp, shake, save and state fields to defaults. It does not touch the
    /// normalized zoom, the world size limits, the zoom intensity or the focal lock fields.
    /// </summary>
    public void Reset()
    {
        mInputDisabled = false;
        mPanVelocity = 0f;
        mGamePos = new Vector2();
        DampenFactor = 5.0f;
        SettingSaveDelay = 1f;
        mInputDisabled = false;
        mPanDirection = Vector3.zero;
        mPanVelocity = 0.0f;
        mScale = Vector2.one;
        mLerpStartPos = new Vector2();
        mLerpTargetPos = new Vector2();
        mLerping = false;
        mLerpTimeTotal = 0f;
        mLerpTimeCurrent = 0f;
        mEaseFunc = null;

        mClientSettingsPath = null;
        mClientSettingSaveTimer = -1f;

        mZoomLerping = false;
        mZoomLerpStart = 0;
        mZoomLerpEnd = 0;
        mZoomLerpTimeTotal = 0f;
        mZoomLerpTimeCurrent = 0f;
        mZoomEase = null;
        mFollowTarget = null;
        mGameCamera = null;
        mView = null;
        mShakeIntensity = 0f;
        mShakeDecay = 0f;
        mState = STATE.Normal;
    }

    /// <summary>
    /// The steps run in order. Reset clears old state, then the current view places the transform,
    /// and only then is mGamePos read from it. RootView.Inst.CurrentView must be non-null here. A
    /// saved zoom, when one exists, is applied immediately; otherwise the zoom stays as it was.
    /// </summary>
    public void Init(CommonView view, Camera gameCamera, float scaleX, float scaleY, GameController controller, float maxZoomSize, string clientSettingsPath, bool pointZoom = false)
    {
        Reset();
        mGameCamera = gameCamera;
        mView = view;

        mZoomIntensity = 0;

        mZoomWorldSizeMax = maxZoomSize;

        mScale.x = scaleX;
        mScale.y = scaleY;

        mPointZoom = InputManager.Inst.IsTouchInput && pointZoom;

        RootView.Inst.CurrentView.InitCameraPosition(transform);

        InputManager.Inst.Register(this);

        mGamePos = transform.position;

        mClientSettingsPath = clientSettingsPath;
        float val;
        if (!string.IsNullOrEmpty(mClientSettingsPath) && ClientSettingsManager.Inst.TryGetSetting(mClientSettingsPath, out val))
        {
            SetZoom(val, true);
        }
    }

    /// <summary>
    /// Writes the zoom only if a save is still counting down, meaning the zoom changed and the
    /// delay had not yet run out.
    /// </summary>
    public void Dispose()
    {
        InputManager.Inst.Unregister(this);

        if (mClientSettingSaveTimer > 0 && !string.IsNullOrEmpty(mClientSettingsPath))
        {
            ClientSettingsManager.Inst.SetSetting(mClientSettingsPath, GetZoom());
        }
        mClientSettingsPath = null;
        mClientSettingSaveTimer = -1;
    }

    public void OnUpdate(float dt)
    {
        // While panning or zooming, a release during the input manager's double-action wait ends
        // the gesture.
        if (mState != STATE.Normal)
        {
            if (InputManager.Inst.IsWaitingForDoubleAction)
                if (InputManager.Inst.IsReleaseAction())
                    Deactivate();
        }

        // A running lerp takes priority over pan inertia. If a follow target exists, the lerp
        // target is refreshed every frame so the camera chases a moving entity.
        if (mLerping)
        {
            if (FollowTarget != null)
            {
                CommonView view = RootView.Inst.CurrentView;
                if (view != null)
                {
                    Vector2 followPos = Vector2.zero;
                    view.GameToScrollPos(FollowTarget.Pos, ref followPos);
                    mLerpTargetPos = followPos;
                }
            }
            LerpToTarget(dt);
            if (RootView.Inst.CurrentView != null && RootView.Inst.CurrentView is MetaView)
                (RootView.Inst.CurrentView as MetaView).UpdatePosText();
        }
        else if (mPanVelocity != 0f)
        {
            PanFollowThrough(dt);
        }
        // Once no lerp runs, the follow target is snapped to every frame through JumpTo.
        if (!mLerping && mFollowTarget != null)
        {
            LookAt(mFollowTarget);
        }

        // UpdateZoom runs first so that AdjustZoomFocalPoint measures against the orthographic
        // size just set.
        UpdateZoom(dt);
        UpdateShake(dt);
        AdjustZoomFocalPoint();

        // The save fires once, when the timer crosses zero. After that the timer is no longer
        // positive until Zoom restarts it.
        if (mClientSettingSaveTimer > 0 && !string.IsNullOrEmpty(mClientSettingsPath))
        {
            mClientSettingSaveTimer -= dt;
            if (mClientSettingSaveTimer <= 0)
            {
                ClientSettingsManager.Inst.SetSetting(mClientSettingsPath, GetZoom());
            }
        }
    }

    /// <summary>
    /// Keeps the pinch point under the fingers after a zoom step, and only for point zoom with no
    /// follow target. Example: the locked game point maps to scroll (100,50), and after zooming the
    /// same screen point maps to (90,45). Adding the difference (10,5) to mGamePos brings the
    /// locked point back under the fingers.
    /// </summary>
    private void AdjustZoomFocalPoint()
    {
        if (mLockOnToPoint && mPointZoom && mFollowTarget == null)
        {
            mLockOnToPoint = false;
            CommonView view = RootView.Inst.CurrentView;
            if (view != null)
            {
                Vector3 hitPoint = Vector3.zero;
                // Screen y is passed unflipped here, the same as the capture in SetState.
                RootView.Inst.CurrentView.ScreenToGamePos(mZoomPointScreenPosition.x, mZoomPointScreenPosition.y, GetComponent<Camera>(), out hitPoint.x, out hitPoint.y);
                Vector2 current = new Vector2(), check = new Vector2();

                view.GameToScrollPos(mLockedWorldPoint, ref current);
                view.GameToScrollPos(hitPoint, ref check);

                Vector3 transformDiff = current - check;
                mGamePos.x += transformDiff.x;
                mGamePos.y += transformDiff.y;
                view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
            }
        }
    }

    /// <summary>
    /// A stronger shake replaces a weaker one, including its decay. A weaker request made while a
    /// stronger shake runs is ignored.
    /// </summary>
    public void CameraShakeCallback(FxObjectEventParams ev)
    {
        if (mShakeIntensity < ev.CameraShakeData.Intensity)
        {
            mShakeDecay = ev.CameraShakeData.Decay;
            mShakeIntensity = ev.CameraShakeData.Intensity;
        }
    }

    /// <summary>
    /// Each axis gets a random offset within ±intensity/2, added directly to mGamePos. Intensity
    /// falls linearly by mShakeDecay per second, so intensity 4 with decay 8 lasts 0.5 s.
    /// </summary>
    public void UpdateShake(float dt)
    {
        if (mShakeIntensity > 0f)
        {
            float x = (UnityEngine.Random.value - 0.5f) * mShakeIntensity;
            float y = (UnityEngine.Random.value - 0.5f) * mShakeIntensity;

            mGamePos.x += x;
            mGamePos.y += y;

            mShakeIntensity -= mShakeDecay * dt;

            CommonView view = RootView.Inst.CurrentView;
            if (view != null)
            {
                view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
            }
        }
    }

    /// <summary>
    /// Takes a scroll-space position as is. JumpTo, by contrast, converts from game space.
    /// </summary>
    public void SetPos(Vector2 pos)
    {
        mGamePos = pos;
        CommonView view = RootView.Inst.CurrentView;
        if (view != null)
        {
            view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
        }
    }

    /// <summary>
    /// Velocity eases toward zero every call, but the camera only moves in Normal state, so the
    /// glide happens after the drag is released. This frame's offset reaches the transform on the
    /// following call.
    /// </summary>
    private void PanFollowThrough(float dt)
    {
        mPanVelocity = Mathf.Lerp(mPanVelocity, 0, dt * DampenFactor);
        if (mState == STATE.Normal)
        {
            CommonView view = RootView.Inst.CurrentView;
            if (view != null)
            {
                view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
                Vector3 offset = mPanDirection * (mPanVelocity * dt);
                mGamePos.x += offset.x;
                mGamePos.y += offset.y;
            }
        }
    }

    /// <summary>
    /// These interface handlers do nothing and return false. Subclasses can override them.
    /// </summary>
    public virtual void OnNGUIPress(Collider collider) { }
    public virtual void OnNGUIEnd() { }
    public virtual bool OnResize() { return false; }
    public virtual bool OnDelay() { return false; }
    public virtual bool OnEnter() { return false; }
    public virtual bool OnLeave() { return false; }
    public virtual bool OnKeyDown(KeyboardEvent k) { return false; }
    public virtual bool OnKeyUp(KeyboardEvent k) { return false; }

    /// <summary>
    /// The capture happens only on entering Zoom. Repeated Zoom calls keep the point chosen at the
    /// start of the gesture.
    /// </summary>
    private void SetState(STATE newState)
    {
        if (newState == STATE.Zoom && mState != newState)
        {
            mZoomPointScreenPosition = InputManager.Inst.AbsoluteCenterPoint;
            RootView.Inst.CurrentView.ScreenToGamePos(mZoomPointScreenPosition.x, mZoomPointScreenPosition.y, GetComponent<Camera>(), out mLockedWorldPoint.x, out mLockedWorldPoint.y);
        }
        mState = newState;
    }

    /// <summary>
    /// Clears the follow target even when input is being re-enabled.
    /// </summary>
    public void DisableInput(bool disabled = true)
    {
        mInputDisabled = disabled;
        ClearFollowTarget();
    }

    public void OnLockedUpdate() { }
    public virtual void OnDown() { }
    public virtual void OnMove() { }
    public virtual void OnUp() { }

    public virtual bool OnLockRemoved()
    {
        SetState(STATE.Normal);
        return true;
    }

    /// <summary>
    /// Clears the follow on both the camera and FleetManager.
    /// </summary>
    public void ClearFollowTarget()
    {
        FollowTarget = null;
        FleetManager.Inst.FollowFleet(null);
    }

    /// <summary>
    /// Returns false while input is disabled or a full-screen dialog is open. During a gesture, a
    /// zoom is checked first, then a pan continuation in Pan state or a deactivate in Zoom state.
    /// Actions that match none of these fall through to the general checks below.
    /// </summary>
    public virtual bool OnInputChanged(int action)
    {
        if (mInputDisabled || UIManager.Inst.IsFullScreenDialogOpen())
        {
            return false;
        }

        if (mState == STATE.Zoom || mState == STATE.Pan) // NOTE: for some reason pinch enabler is not a map action, so this should be fine to check for anytime we're in one of these 2 actions
        {
            // Don't switch tasks on deactivate
            if (IsZoom(action))
            {
                return Zoom(InputManager.Inst.ScaleDelta);
            }
            else if (mState == STATE.Pan)
            {
                // Zoom doesn't conflict with pan 
                if (IsPan(action))
                {
                    // Clear any follow target
                    if (FollowTarget != null)
                    {
                        ClearFollowTarget();
                    }
                    return Pan(InputManager.Inst.TranslateDelta);
                }
            }
            else if (IsDeactivate(action))
            {
                return Deactivate();
            }
        }
        if (IsZoom(action))
        {
            return Zoom(InputManager.Inst.ScaleDelta);
        }
        else if (IsPan(action))
        {
            // Clear any follow target
            if (FollowTarget != null)
            {
                ClearFollowTarget();
            }

            return Pan(InputManager.Inst.TranslateDelta);
        }
        else if (IsDeactivate(action))
        {
            return Deactivate();
        }
        return false;
    }

    bool IsDeactivate(int action)
    {
        return action == (int)InputManager.GameInputAction.Deactivate;
    }

    /// <summary>
    /// A pointer that moved less than 1 screen unit between down and current counts as a background
    /// click. For example, down (200,300) and current (200.5,300) are 0.5 apart. Any other release
    /// returns the state to Normal.
    /// </summary>
    bool Deactivate()
    {
        InputManager.Inst.LastProcessedAction = "Deactivate";
        InputManager.Inst.UnlockMe(this); // will call OnLockRemoved
        // Test for the background being clicked
        if (mState == STATE.Normal && Vector2.Distance(InputManager.Inst.AbsoluteCurrentPosition, InputManager.Inst.AbsoluteDownPosition) < 1f)
        {
            RootView.Inst.OnBackgroundRelease();
        }
        else
        {
            SetState(STATE.Normal);
        }

        return true;
    }

    bool IsPan(int action)
    {
        // Mouse input qualifies on any Pan action. Touch input needs exactly one finger and a
        // drag.
        return (InputManager.Inst.IsMouseInput || (InputManager.Inst.NumberOfFingersDown == 1 && InputManager.Inst.HasBeenDragged())) && action == (int)InputManager.GameInputAction.Pan;
    }

    /// <summary>
    /// Unprojects the current pointer and the pointer minus the scaled offset. Their difference is
    /// the world movement, applied to mGamePos. Speed is that distance per frame, so 3 units in
    /// 0.02 s gives 150 units/s. The direction is then normalized for PanFollowThrough. z is zeroed
    /// first so that depth does not count toward speed.
    /// </summary>
    public bool Pan(Vector2 offset)
    {
        InputManager.Inst.LastProcessedAction = "Pan";

        CommonView view = RootView.Inst.CurrentView;
        if (view != null)
        {
            offset.x *= mScale.x;
            offset.y *= mScale.y;

            if (mGameCamera.orthographic)
            {
                Vector3 before = mGameCamera.ScreenToWorldPoint(InputManager.Inst.AbsoluteCurrentPosition - offset);
                Vector3 after = mGameCamera.ScreenToWorldPoint(InputManager.Inst.AbsoluteCurrentPosition);
                mPanDirection = before - after;
            }
            else if (mView is SectorView)
            {
                SectorView view3d = mView as SectorView;
                Vector3 before = view3d.FromDisplayPos3(InputManager.Inst.AbsoluteCurrentPosition - offset);
                Vector3 after = view3d.FromDisplayPos3(InputManager.Inst.AbsoluteCurrentPosition);
                mPanDirection = before - after;
            }
            mGamePos.x += mPanDirection.x;
            mGamePos.y += mPanDirection.y;
            mPanDirection.z = 0;
            mPanVelocity = mPanDirection.magnitude * (1 / Time.deltaTime);
            mPanDirection.Normalize();
            view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);

            SetState(STATE.Pan);
        }

        return true;
    }

    /// <summary>
    /// An ease ends with a cancelling SetZoom at the end value, which stops the lerp. Otherwise
    /// intensity drains geometrically: with intensity 0.3 and dt 0.02, zoom rises 0.06 and 0.24
    /// remains. SetZoom runs every frame, so limit changes apply at once. Intensity that pushes
    /// past 0 or 1 is used up without moving, because SetZoom clamps.
    /// </summary>
    public void UpdateZoom(float dt)
    {
        if (mZoomLerping)
        {
            mZoomLerpTimeCurrent += dt;

            if (mZoomLerpTimeCurrent >= mZoomLerpTimeTotal)
            {
                SetZoom(mZoomLerpEnd);
            }
            else
            {
                float t = 0;
                if (mZoomEase != null)
                {
                    t = mZoomEase(mZoomLerpTimeCurrent, 0, 1, mZoomLerpTimeTotal);
                }
                else
                {
                    // Default ease out CCD
                    float n = mZoomLerpTimeCurrent / mZoomLerpTimeTotal;
                    // n 0.5 gives t≈0.707.
                    t = Mathf.Sin(n * Mathf.PI / 2);
                }

                SetZoom(Mathf.Lerp(mZoomLerpStart, mZoomLerpEnd, t), false);
            }
        }
        else
        {
            if (Mathf.Abs(mZoomIntensity) > 0.001f)
            {
                float mod = (mZoomIntensity * mZoomDrag * dt);
                mCurrentZoomNormalized += mod;
                mZoomIntensity -= mod;
                mLockOnToPoint = true;
            }
            SetZoom(mCurrentZoomNormalized);
        }
    }

    /// <summary>
    /// A zoom is accepted only when no zoom ease runs, the action is Zoom and not a release, and
    /// the input is either mouse or a dragged touch. The UI hit must also be empty or a collider
    /// that allows zoom-through.
    /// </summary>
    bool IsZoom(int action)
    {
        // Zoom through as long as some transparent collider is hit
        bool zoomThrough = false;
        Collider hitCollider = UICamera.lastHit.collider;
        if (hitCollider != null && hitCollider.gameObject != null)
        {
            ColliderProperties props = hitCollider.gameObject.GetComponent<ColliderProperties>();
            if (props != null)
            {
                zoomThrough = props.AllowsZoomThrough;
            }
        }

        if (mZoomLerping == false && action == (int)InputManager.GameInputAction.Zoom && !InputManager.Inst.IsReleaseAction())
        {
            if ((InputManager.Inst.IsMouseInput || InputManager.Inst.HasBeenDragged()) && (!UICamera.lastHit.collider || zoomThrough))
                return true;
        }
        return false;
    }

    /// <summary>
    /// For the mouse only the sign of delta counts: delta 120 gives -0.3, toward zoom 0. For touch,
    /// delta is converted to world units and divided by the orthographic size. Delta 50, multiplier
    /// 2 and size 500 give 0.2, which is subtracted from intensity. Pan inertia is stopped and the
    /// save timer restarts.
    /// </summary>
    public bool Zoom(float delta, bool capIntensity = false)
    {
        SetState(STATE.Zoom);
        if (InputManager.Inst.IsMouseInput)
        {
            if (Mathf.Abs(delta) != 0)
            {
                float unitDelta = -(delta / Mathf.Abs(delta)) * mMouseWheelSensitivity;
                mZoomIntensity += unitDelta;

                if (capIntensity)
                {
                    if (mZoomIntensity > 0f && mZoomIntensity > maxIntensity)
                    {
                        mZoomIntensity = maxIntensity;
                    }
                    else if (mZoomIntensity < 0f && mZoomIntensity < -maxIntensity)
                    {
                        mZoomIntensity = -maxIntensity;
                    }
                }
            }
        }
        else if (InputManager.Inst.IsTouchInput)
        {
            float d = delta * CurrentZoomSizeMultiplier;
            float zoom = GetComponent<Camera>().orthographicSize;
            float ratio = d / zoom;

            mZoomIntensity -= ratio;
        }

        InputManager.Inst.LastProcessedAction = "Zoom";
        mPanVelocity = 0;

        mClientSettingSaveTimer = SettingSaveDelay;
        return true;
    }

    bool IsMinZoom(int action)
    {
        return action == (int)InputManager.GameInputAction.ZoomMin || action == (int)InputManager.GameInputAction.ZoomMinKey;
    }
    
    /// <summary>
    /// 1 is the farthest zoom. ZoomIn below uses 0, the closest.
    /// </summary>
    public bool ZoomOut()
    {
        SetZoom(1);
        return true;
    }

    bool IsMaxZoom(int action)
    {
        return action == (int)InputManager.GameInputAction.ZoomMax || action == (int)InputManager.GameInputAction.ZoomMaxKey;
    }

    public bool ZoomIn()
    {
        SetZoom(0);
        return true;
    }
    
    public float GetZoom()
    {
        return mCurrentZoomNormalized;
    }

    /// <summary>
    /// min is based on screen height on the web player and 800 elsewhere, scaled by both
    /// multipliers. Example: min 800, max 1000 and zoom 0.5 give 900 world units of view height.
    /// The orthographic size is then 450, since it is half the height, and with Screen.height 900
    /// the multiplier is 1. UpdateZoom passes false for cancelZoomEase so that an ease in progress
    /// keeps running.
    /// </summary>
    public void SetZoom(float zoomNormalized, bool cancelZoomEase = true)
    {
        zoomNormalized = Mathf.Clamp01(zoomNormalized);
        mCurrentZoomNormalized = zoomNormalized;
        float min = 0;
        if (Gfx.Inst.QualitySettings.CurrentDevice == DeviceTypes.DEVICE_WEB_PLAYER)
        {
            min = Screen.height * mZoomWorldSizeMinMultiplier;
        }
        else
        {
            min = 800f * mZoomWorldSizeMinMultiplier;
        }

        // On low end devices where we render at higher resolutions, 
        // the increased number of pixels actually displays more of the map in the same amount of screen space
        min *= Gfx.Inst.QualitySettings.ExtaMinZoomMultiplier;


        float max = Mathf.Max(min, mZoomWorldSizeMax * UltraZoomMaxMultiplier);
        float worldUnitsPerScreenUnit = Mathf.Lerp(min, max, zoomNormalized);

        CurrentZoomSizeMultiplier = worldUnitsPerScreenUnit / Screen.height;  // will accurately convert screen space to world space over finger travel distance in ScrollCamera.Pan() 
        Gfx.Inst.CurrentWorldToScreenVerticalMultiplier = CurrentZoomSizeMultiplier;
        GetComponent<Camera>().orthographicSize = .5f * worldUnitsPerScreenUnit;

        if (cancelZoomEase == true)
        {
            mZoomLerping = false;
            mZoomEase = null;
        }
    }

    /// <summary>
    /// Starts an ease from the current zoom. Pending intensity is cleared so leftover wheel motion
    /// does not resume after the ease. With time 0, the next UpdateZoom jumps straight to the end
    /// value.
    /// </summary>
    public void SetZoom(float zoomNormalised, float time, EaseFunc ease)
    {
        mZoomLerping = true;
        mZoomLerpTimeCurrent = 0;
        mZoomLerpTimeTotal = time;
        mZoomEase = ease;

        mZoomLerpStart = GetZoom();
        mZoomLerpEnd = zoomNormalised;
        mZoomIntensity = 0;
    }

    /// <summary>
    /// The entity position is in game space, and JumpTo converts it.
    /// </summary>
    public void LookAt(ControlledEntity entity)
    {
        JumpTo(entity.Pos);
    }

    /// <summary>
    /// Converts a game position to scroll space and applies it immediately, stopping inertia. It
    /// does nothing without a current view.
    /// </summary>
    public void JumpTo(Vector2 target)
    {
        CommonView view = RootView.Inst.CurrentView;
        if (view == null)
        {
            return;
        }

        mPanVelocity = 0f;

        view.GameToScrollPos(target, ref mGamePos);
        view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
    }

    /// <summary>
    /// Freezes the lerp where it is and leaves mState unchanged.
    /// </summary>
    public void StopLerp()
    {
        mLerping = false;
    }

    /// <summary>
    /// The target is in game space. Any follow target is cleared so it does not override the lerp.
    /// Pan state is not entered during a zoom, so the zoom state and its captured point survive.
    /// </summary>
    public void LerpTo(Vector2 target, float t, EaseFunc easeFunc = null)
    {
        CommonView view = RootView.Inst.CurrentView;
        if (view == null)
        {
            return;
        }

        if (FollowTarget != null)
        {
            ClearFollowTarget();
        }

        mLerpTimeCurrent = 0;
        mLerpTimeTotal = t;
        mLerping = true;
        mLerpStartPos = mGamePos;
        mEaseFunc = easeFunc;

        view.GameToScrollPos(target, ref mLerpTargetPos);

        if (mState != STATE.Zoom)
        {
            SetState(STATE.Pan);
        }
    }

    /// <summary>
    /// The offset is scaled by mScale and added in scroll space. Unlike LerpTo, this needs no view.
    /// </summary>
    public void LerpToOffset(Vector2 offset, float t, EaseFunc easeFunc = null)
    {
        mLerpTimeCurrent = 0;
        mLerpTimeTotal = t;
        mLerping = true;
        mLerpStartPos = mGamePos;
        mEaseFunc = easeFunc;

        offset.x *= mScale.x;
        offset.y *= mScale.y;
        mLerpTargetPos = mGamePos + offset;

        SetState(STATE.Pan);
    }

    /// <summary>
    /// On finishing, the camera snaps to the exact target and returns to Normal unless zooming.
    /// Without a view, time still advances but the position is left untouched. The default ease at
    /// half time covers 0.707 of the distance.
    /// </summary>
    void LerpToTarget(float dt)
    {
        mPanVelocity = 0;
        mLerpTimeCurrent += dt;

        CommonView view = RootView.Inst.CurrentView;
        if (view == null)
        {
            return;
        }

        if (mLerpTimeCurrent >= mLerpTimeTotal)
        {
            mGamePos = mLerpTargetPos;
            mLerping = false;
            mLerpTimeTotal = 0f;
            if (mState != STATE.Zoom)
            {
                SetState(STATE.Normal);
            }
        }
        else
        {
            float percent = 0;
            if (mEaseFunc != null)
            {
                percent = mEaseFunc(mLerpTimeCurrent, 0, 1, mLerpTimeTotal);
            }
            else
            {
                // Default ease out CCD
                float n = mLerpTimeCurrent / mLerpTimeTotal;
                percent = Mathf.Sin(n * Mathf.PI / 2);
            }
            mGamePos = Vector2.Lerp(mLerpStartPos, mLerpTargetPos, percent);
        }

        view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
    }

    /// <summary>
    /// Applies the zoom immediately and cancels any zoom ease.
    /// </summary>
    public void ApplyAnimation(Vector2 pos, float zoom)
    {
        SetZoom(zoom);
    }
}
