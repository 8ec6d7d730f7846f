/*
 * Drives an on-screen node that marks a ship's ordered destination and turns pointer input on it
 * into move, cancel, attack, strafe-toggle and rotate commands for the owning ship. OnInputChanged
 * receives each input action and dispatches on the current INPUT_STATE (Normal, Active, Dragging,
 * DragRotating) to paired predicate and handler methods, returning true when the action is
 * consumed. Drag-rotating locks the input manager to this node; OnLockedUpdate keeps the drag or
 * rotate arrow following the pointer, and DragRotateEnd or OnLockRemoved ends it. OnUpdate is
 * public and not a Unity message, so it runs only when called; it refreshes visibility from the
 * ship's distance, follows a tracked entity, picks a hover target while dragging, turns the sprite
 * and places the end-direction arrow. Start registers for input, creates the end arrow and
 * subscribes to control-scheme changes, and Dispose and OnTaldevexDestroy undo those
 * subscriptions.
 */
using UnityEngine;
using Game.Entity.Meta.MetaUI;
using Lib.Engine.Event;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Game.Entity.Base;
using Game.Utils;
using Game.Entity.Meta;
using com.belvora.net.proto;

namespace Game.Entity.Combat.CombatUI
{
    /// <summary>
    /// Every CombatActionNode is owned by exactly one Ship.
    /// </summary>
    public sealed class CombatActionNode : MetaActionNode, IKeyboardEvent, IEvent
    {
        /// <summary>
        /// Move and Strafe are aliases with the same underlying values as normal and strafe, so
        /// either spelling compares equal.
        /// </summary>
        public enum MOVE_STATE
        {
            normal, strafe, Move = normal, Strafe = strafe
        }

        /// <summary>
        /// World distance between ship and node that drives both hiding the node and turning a drag
        /// release into a cancel instead of a move.
        /// </summary>
        const float SHIP_TO_NODE_VISIBILITY_THRESHOLD = 30f;
        /// <summary>
        /// A frame-to-frame growth in ship-to-node distance larger than this makes UpdateVisibility
        /// treat the node as reached and hide it.
        /// </summary>
        const float SHIP_WRONG_DIRECTION_HIDE_NODE_DISTANCE = 100f;
        const float MINIMUM_NODE_SIZE_INCHES = 0.1f;

        /// <summary>
        /// Set from the userTriggered argument of SetWorldPosition and cleared whenever Visible is
        /// set false; UpdateVisibility keeps the node hidden while it is false.
        /// </summary>
        [SerializeField]
        bool UserCommandGiven;

        /// <summary>
        /// OnUpdate sets this transform's Z rotation from the look-at angle between the node and
        /// the owning ship.
        /// </summary>
        [SerializeField]
        Transform RotateTarget;

        /// <summary>
        /// Exists only during a drag-rotate: created by the first DragRotate call, then disposed
        /// and nulled in DragRotateEnd.
        /// </summary>
        DirectionalArrow mDirectionalArrow = null;
        /// <summary>
        /// Created once by InitEndDirectionArrow and repositioned by UpdateEndDirectionArrow; its
        /// visibility follows the Visible setter.
        /// </summary>
        DirectionalArrow mEndDirectionArrow = null;

        /// <summary>
        /// Set at the start of Dispose so OnInputChanged ignores any later input.
        /// </summary>
        bool mIsDisposed = false;
        /// <summary>
        /// True under the Web_FB and Web_RTS schemes; while true the Visible setter leaves the
        /// collider's enabled state alone.
        /// </summary>
        bool mControlSchemeDisableNodeCollider = false;

        /// <summary>
        /// True from SetInitialWorldPos until the next SetWorldPosition; it makes the Visible
        /// getter report false and UpdateVisibility hide the node.
        /// </summary>
        bool mIsInitialPos = false;

        /// <summary>
        /// On-screen radius in pixels, recomputed by the Scale setter and used to size and offset
        /// the end-direction arrow.
        /// </summary>
        float mRadius = 0f;
        /// <summary>
        /// Baseline distance used by UpdateVisibility; 0 means no baseline, and it only advances
        /// while the distance is not growing.
        /// </summary>
        float mPreviousDistance = 0f;

        /// <summary>
        /// Combat server id of the enemy under the node while dragging, or -1 when there is no
        /// valid target.
        /// </summary>
        int mEnemyTargetId = -1;

        /// <summary>
        /// Gates the attack icon and IsSetAttackTarget; while false, releasing a drag can only set
        /// a move target or cancel.
        /// </summary>
        bool mEnableDragOntoTargetToAttack = false;

        /// <summary>
        /// When true, the end arrow uses mOverwriteServerRotation instead of a computed direction;
        /// SetWorldPosition clears it.
        /// </summary>
        bool mOverwriteServerRotationForEndArrow = false;

        Vector2 mOverwriteServerRotation = Vector2.zero;

        /// <summary>
        /// Chooses LargeNodeSize or SmallNodeSize on non-mobile devices and, on DeviceTypes_IPad,
        /// is required for input when the owner is selected.
        /// </summary>
        bool mIsPrimarySelected = false;

        MOVE_STATE mMoveState = MOVE_STATE.normal;

        /// <summary>
        /// Single-entry cache for ScreenToWorldOptimised, keyed by the exact screen coordinates.
        /// </summary>
        Vector2 mLastScreenSpacePosition;
        Vector2 mLastWorldSpacePosition;

        /// <summary>
        /// Finishes an interrupted rotate so its arrow is disposed and a valid rotation is still
        /// issued, then resets to Normal from any state, including Dragging.
        /// </summary>
        bool IEvent.OnLockRemoved()
        {
            if (InputState == INPUT_STATE.DragRotating)
            {
                DragRotateEnd();
            }

            InputState = INPUT_STATE.Normal;

            return true;
        }

        /// <summary>
        /// Keeps a drag following the absolute pointer and refreshes the rotate arrow while the
        /// input manager holds this node as its lock.
        /// </summary>
        void IEvent.OnLockedUpdate()
        {
            if (InputState == INPUT_STATE.Dragging)
            {
                NodeDrag(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
            }
            else if (InputState == INPUT_STATE.DragRotating)
            {
                DragRotate();
            }
        }

        void IEvent.OnNGUIPress(Collider collider) { }
        void IEvent.OnNGUIEnd() { }

        /// <summary>
        /// Ignores input after disposal or without a sprite, and ignores a hidden node unless an
        /// interaction is already under way, so a node hidden mid-drag still finishes.
        /// </summary>
        bool IEvent.OnInputChanged(int action)
        {
            if (mIsDisposed || NodeSprite == null)
            {
                return false;
            }

            if (!Visible && InputState == INPUT_STATE.Normal)
            {
                return false;
            }

            // Bail early if two fingers are down.
            if (!Singleton<InputManager>.Inst.HasBeenDragged() && Singleton<InputManager>.Inst.NumberOfFingersDown > 1)
            {
                // Locking input to the scroll camera hands the multi-finger gesture to it rather
                // than letting it start a node drag.
                Singleton<InputManager>.Inst.NGUIInput = InputManager.NGUI_STATE.None;
                Singleton<InputManager>.Inst.SetLocked(Singleton<RootView>.Inst.CurrentView.ScrollCamera);
                return false;
            }

            // On DeviceTypes_IPad, a node whose ship is selected reacts only when it is the
            // primary selection, so overlapping nodes of a selected group don't compete.
            if (Singleton<Gfx>.Inst.QualitySettings.CurrentDevice == DeviceTypes.DeviceTypes_IPad &&  mOwnerEntity.IsSelected && !mIsPrimarySelected)
            {
                return false;
            }

            // Order inside each state matters: in Normal a short tap is tested before rotate and
            // drag, and in Dragging an attack release is tested before a move release so a valid
            // enemy under the node wins.
            if (InputState == INPUT_STATE.Normal)
            {
                if (IsActivate(action))
                {
                    return Activate();
                }
                else if (IsDragRotate(action))
                {
                    return DragRotate();
                }
                else if (IsNodeDrag(action))
                {
                    return NodeDrag(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                }
            }
            else if (InputState == INPUT_STATE.Active)
            {
                if (IsNodeDrag(action))
                {
                    return NodeDrag(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                }
                else if (IsToggleStrafe(action))
                {
                    // Flips the ship's current Strafe flag rather than setting a fixed value.
                    return ToggleStrafe(!ShipOwner.Strafe);
                }
                else if (IsDragRotate(action))
                {
                    return DragRotate();
                }
                else if (IsDeactivate(action))
                {
                    return Deactivate();
                }
            }
            else if (InputState == INPUT_STATE.Dragging)
            {
                if (IsNodeDrag(action))
                {
                    return NodeDrag(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                }
                else if (IsSetAttackTarget(action))
                {
                    return SetAttackTarget();
                }
                else if (IsSetMoveTarget(action))
                {
                    return SetMoveTarget();
                }
            }
            else if (InputState == INPUT_STATE.DragRotating)
            {
                if (IsDragRotate(action))
                {
                    return DragRotate();
                }
                else if (IsDragRotateEnd(action))
                {
                    return DragRotateEnd();
                }
            }

            return false;
        }

        #region MonoBehavior interface

        /// <summary>
        /// Unsubscribing before subscribing keeps the handler from being attached twice if Start
        /// runs again for the same object.
        /// </summary>
        private void Start()
        {
            Singleton<InputManager>.Inst.RegisterNGUIForActions(this);

            InitEndDirectionArrow();

            // Required to update the node in the first frame.
            InputMap.OnSchemeChanged -= OnControlSchemeChanged;
            InputMap.OnSchemeChanged += OnControlSchemeChanged;
            OnControlSchemeChanged(InputMap.GetCurrentScheme());

            // Applied last so mRadius is computed once the node is attached to its UI root.
            Scale = MetaActionNode.SmallNodeSize;
        }

        /// <summary>
        /// Setting the same X scale returns early and leaves mRadius unchanged. The radius is half
        /// the sprite width in UI units, times the scale, times Screen.height over the UIRoot
        /// manualHeight (768 if no UIRoot is found); for example width 64, scale 1.5, screen height
        /// 1536 and manualHeight 768 give 32 × 1.5 × 2 = 96 pixels.
        /// </summary>
        public override float Scale
        {
            set
            {
                float current = gameObject.transform.localScale.x;

                if (current == value)
                {
                    return;
                }

                gameObject.transform.localScale = new Vector3(value, value, value);

                if (NodeSprite != null)
                {
                    float mh = 768f;

                    GameObject go = NGUITools.GetRoot(this.gameObject);

                    if (go != null)
                    {
                        UIRoot r = go.GetComponent<UIRoot>();
                        if (r != null)
                        {
                            mh = r.manualHeight;
                        }
                    }

                    mRadius = NodeSprite.width / 2f;

                    mRadius *= gameObject.transform.localScale.x;
                    mRadius *= Screen.height / mh;
                }
            }
        }

        public float Radius
        {
            get { return mRadius; }
        }

        /// <summary>
        /// Acts only when the flag actually changes; reassigning Visible to itself reruns the
        /// setter so sprite, end arrow and, when the flag allows, the collider follow the new
        /// scheme.
        /// </summary>
        private void OnControlSchemeChanged(ControlScheme cs)
        {
            GameInputMap.Scheme scheme = (GameInputMap.Scheme)cs.schemeId;

            if (scheme == GameInputMap.Scheme.Web_FB || scheme == GameInputMap.Scheme.Web_RTS)
            {
                if (!mControlSchemeDisableNodeCollider)
                {
                    mControlSchemeDisableNodeCollider = true;

                    Visible = Visible;
                }
            }
            else
            {
                if (mControlSchemeDisableNodeCollider)
                {
                    mControlSchemeDisableNodeCollider = false;

                    Visible = Visible;
                }
            }
        }

        /// <summary>
        /// Undoes the scheme subscription and action registration made in Start.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            InputMap.OnSchemeChanged -= OnControlSchemeChanged;
            Singleton<InputManager>.Inst.UnregisterNGUIForActions(this);
        }

        /// <summary>
        /// mIsDisposed is set before base.Dispose so input arriving during teardown is dropped; the
        /// arrows are disposed after it, and the null checks matter because the rotate arrow only
        /// exists mid-rotate.
        /// </summary>
        public override void Dispose()
        {
            InputMap.OnSchemeChanged -= OnControlSchemeChanged;

            mIsDisposed = true;

            base.Dispose();

            if (mEndDirectionArrow != null)
            {
                mEndDirectionArrow.Dispose();
                mEndDirectionArrow = null;
            }

            if (mDirectionalArrow != null)
            {
                mDirectionalArrow.Dispose();
                mDirectionalArrow = null;
            }

            Destroy(gameObject);
        }

        /// <summary>
        /// The getter reports false while at the initial position or without a sprite, otherwise
        /// the sprite's enabled flag. Setting false also clears UserCommandGiven, so the node stays
        /// hidden in UpdateVisibility until SetWorldPosition is called with userTriggered true.
        /// </summary>
        public override bool Visible
        {
            get
            {
                return !mIsInitialPos && NodeSprite != null ? NodeSprite.enabled : false;
            }

            set
            {
                if (NodeSprite != null)
                {
                    NodeSprite.enabled = value;
                }

                if (!mControlSchemeDisableNodeCollider)
                {
                    GetComponent<Collider>().enabled = value;
                }

                if (!value)
                {
                    UserCommandGiven = false;
                }

                if (mEndDirectionArrow != null)
                {
                    mEndDirectionArrow.Visible = value;
                }
            }
        }

        /// <summary>
        /// Write-only; the override stays in force until the next SetWorldPosition.
        /// </summary>
        public Vector2 OverwriteServerRotation
        {
            set
            {
                mOverwriteServerRotationForEndArrow = true;
                mOverwriteServerRotation = value;
            }
        }

        /// <summary>
        /// The getter casts mOwnerEntity to Ship. The setter tags the GameObject with
        /// "combatActionNode." plus the controller's TutorialTag, so a tag "lead" gives
        /// "combatActionNode.lead", and removes the tag when there is no owner, controller or tag.
        /// </summary>
        public Ship ShipOwner
        {
            get
            { 
                return (Ship)mOwnerEntity;
            }

            set
            {
                mOwnerEntity = value;

                if (value != null && value.ShipController != null && string.IsNullOrEmpty(value.ShipController.TutorialTag) == false)
                {
                    gameObject.SetScriptId(StringUtil.EmptyStringBuilder.Append("combatActionNode.").Append(value.ShipController.TutorialTag).ToString());
                }
                else
                {
                    gameObject.RemoveScriptId();
                }
            }
        }

        /// <summary>
        /// Assigning the current value does nothing; otherwise the node grows to LargeNodeSize when
        /// primary and shrinks to SmallNodeSize when not, except on mobile devices.
        /// </summary>
        public bool PrimarySelected
        {
            set
            {
                if (mIsPrimarySelected == value)
                {
                    return;
                }

                mIsPrimarySelected = value;

                if (Singleton<GfxQualitySettings>.Inst.CurrentDevice != DeviceTypes.DeviceTypes_Mobile)
                {
                    if (mIsPrimarySelected)
                    {
                        Scale = LargeNodeSize;
                    }
                    else
                    {
                        Scale = SmallNodeSize;
                    }
                }
            }
        }

        private void RequestMakePrimarySelected()
        {
            ShipOwner.RequestMakePrimarySelected();
        }

        /// <summary>
        /// A hovered ModuleComponent is replaced by its owning module, so targeting and id lookup
        /// work on the whole module. EnemyTargetId becomes -1 for null or dead entities and for
        /// anything EntityToCombatServerId rejects.
        /// </summary>
        public override Lib.Engine.Entity.Entity HoverEntity
        {
            get
            {
                return mHoverEntity;
            }

            set
            {
                if (value is ModuleComponent)
                {
                    value = (value as ModuleComponent).ModuleOwner;
                }

                mHoverEntity = value;

                EnemyTargetId = mHoverEntity != null && IsEntityAlive(mHoverEntity) ? EntityToCombatServerId(mHoverEntity) : -1;
            }
        }

        public override Lib.Engine.Entity.Entity TrackingEntity
        {
            get
            {
                return mTrackingEntity;
            }

            set
            {
                mTrackingEntity = value;
            }
        }

        /// <summary>
        /// Write-only; the HoverEntity setter also assigns it.
        /// </summary>
        public int EnemyTargetId
        {
            set
            {
                mEnemyTargetId = value;
            }
        }

        public MOVE_STATE MoveState
        {
            get
            {
                return mMoveState;
            }

            set
            {
                mMoveState = value;
            }
        }

        /// <summary>
        /// Visibility is updated first so the hover test below sees this frame's Visible. A tracked
        /// module is followed at its grid centre point and other entities at Pos; only the drawn
        /// position moves, not mTargetWorldPosition.
        /// </summary>
        public void OnUpdate()
        {
            if (NodeSprite == null)
            {
                return;
            }

            UpdateVisibility();

            if (mTrackingEntity != null)
            {
                if (mTrackingEntity is Module)
                {
                    UpdateWorldPosition(((Module)mTrackingEntity).ModuleCenterPointFromGridPosition());
                }
                else
                {
                    UpdateWorldPosition(mTrackingEntity.Pos);
                }
            }

            // The hover target is taken only while a visible node is being dragged and is cleared
            // otherwise, so an old target cannot carry into a later release.
            if (Visible && InputState == INPUT_STATE.Dragging)
            {
                HoverEntity = EntityManager.Inst.CurrentMode.InputCurrentTarget;
            }
            else
            {
                HoverEntity = null;
            }

            // Rotate the Action Node
            if (mOwnerEntity != null &&
                RotateTarget != null)
            {
                // Converts the look-at rotation from radians to degrees and maps it into 0 to 360
                // for inputs above -360 degrees; for example -π/2 gives -90, then 270, and the
                // sprite is set to Z -270.
                float angle = (Mathf.Rad2Deg * (RootView.Inst.CurrentView as CombatView).GetLookatRotation(WorldPosition, mOwnerEntity.Pos) + 360f) % 360f;
                RotateTarget.rotation = Quaternion.Euler(0, 0, -angle);
            }

            UpdateNodeState();
            UpdateEndDirectionArrow();
        }

        /// <summary>
        /// The attack icon wins when drag-to-attack is enabled and there is an enemy id or a
        /// tracked entity; otherwise the icon follows mMoveState.
        /// </summary>
        private void UpdateNodeState()
        {
            if (mEnableDragOntoTargetToAttack && (mEnemyTargetId != -1 || mTrackingEntity != null))
            {
                SetAttackIcon();
            }
            else
            {
                if (mMoveState == MOVE_STATE.normal)
                {
                    SetMoveIcon();
                }
                else if (mMoveState == MOVE_STATE.strafe)
                {
                    SetActionIcon();
                }
            }
        }

        /// <summary>
        /// Uses hysteresis around SHIP_TO_NODE_VISIBILITY_THRESHOLD: a visible node hides once the
        /// ship is closer than 30, and a hidden node shows once it is farther than 30. While the
        /// distance grows the baseline is kept; a jump over 100 forces the distance to 0 and hides
        /// the node. For example, baseline 200 and distance 350 differ by 150, so the node hides,
        /// while baseline 200 and distance 250 leave it visible with the baseline still at 200.
        /// </summary>
        public void UpdateVisibility()
        {
            if (NodeSprite != null)
            {
                if (!UserCommandGiven || mTrackingEntity != null || mIsInitialPos)
                {
                    Visible = false;
                    return;
                }

                if ( ShipOwner == null )
                {
                    Visible = false;
                    return;
                }
                
                float distance = Vector2.Distance(ShipOwner.Pos, WorldPosition);

                // We don't want to hide when the distance will decrease in the next frame
                if (distance > mPreviousDistance && mPreviousDistance != 0)
                {
                    // We do want to hide when the nodes distance gets very large 
                    // (basically when it makes the ships wrong direction).
                    if (Mathf.Abs(distance - mPreviousDistance) > SHIP_WRONG_DIRECTION_HIDE_NODE_DISTANCE)
                    {
                        distance = 0;
                    }
                }
                else
                {
                    mPreviousDistance = distance;
                }

                if (Visible)
                {
                    if (distance < SHIP_TO_NODE_VISIBILITY_THRESHOLD)
                    {
                        Visible = false;
                        mPreviousDistance = 0;
                    }
                }
                else
                {
                    if (distance > SHIP_TO_NODE_VISIBILITY_THRESHOLD)
                    {
                        Visible = true;
                    }

                    // A hidden node always drops its baseline, so tracking restarts from the frame
                    // it becomes visible.
                    mPreviousDistance = 0;
                }
            }
        }

        /// <summary>
        /// Does nothing if the arrow already exists, so repeated calls keep a single arrow.
        /// </summary>
        public void InitEndDirectionArrow()
        {
            if (mEndDirectionArrow == null)
            {
                mEndDirectionArrow = new DirectionalArrow();
                mEndDirectionArrow.Init(false);
                mEndDirectionArrow.widthToHeightRatio = 1;
                mEndDirectionArrow.dullUnderMinLength = false;
            }
        }

        /// <summary>
        /// When strafing, the direction is the controller's Direction minus 45 degrees turned into
        /// a unit vector, so Direction 90 gives (0.707, 0.707); an override is used as given.
        /// Otherwise it runs from ship to node, or the override, and is normalized, becoming zero
        /// if the node sits on the ship. The arrow starts one size past the node and is one size
        /// long, where size is Radius times the camera zoom multiplier; Radius 20 and multiplier
        /// 0.5 put it from 10 to 20 units out.
        /// </summary>
        public void UpdateEndDirectionArrow()
        {
            if (ShipOwner == null ||
                mEndDirectionArrow == null)
            {
                return;
            }

            Vector2 endRotation;

            if (ShipOwner.Strafe)
            {
                if (mOverwriteServerRotationForEndArrow)
                {
                    endRotation = mOverwriteServerRotation;
                }
                else
                {
                    float rad = ((ShipOwner.ShipController.Direction - 45f) % 360f);
                    rad = rad * Mathf.Deg2Rad;
                    endRotation.x = Mathf.Cos(rad);
                    endRotation.y = Mathf.Sin(rad);
                }
            }
            else
            {
                if (mOverwriteServerRotationForEndArrow)
                {
                    endRotation = mOverwriteServerRotation;
                }
                else
                {
                    endRotation = WorldPosition - ShipOwner.Pos;
                }

                endRotation.Normalize();
            }

            float size = Radius * Singleton<RootView>.Inst.CurrentView.ScrollCamera.CurrentZoomSizeMultiplier;

            Vector2 start = WorldPosition + endRotation * size;
            Vector2 end = start + endRotation * size;

            mEndDirectionArrow.SetStartAndEnd(start, end);
        }

        /// <summary>
        /// Positions the node as a user move but then marks it initial, which keeps it hidden until
        /// the next SetWorldPosition.
        /// </summary>
        public void SetInitialWorldPos(Vector2 worldPosition)
        {
            SetWorldPosition(worldPosition, true);
            mIsInitialPos = true;
        }

        /// <summary>
        /// Resets hover, tracking, the rotation override and the distance baseline so the new spot
        /// starts fresh; passing userTriggered false leaves the node hidden in UpdateVisibility.
        /// </summary>
        public override void SetWorldPosition(Vector2 worldPosition, bool userTriggered = true)
        {
            mIsInitialPos = false;

            HoverEntity = null;
            TrackingEntity = null;
            mOverwriteServerRotationForEndArrow = false;
            
            NGUIHelper.AttachToWorldPosition(gameObject, worldPosition);

            mTargetWorldPosition = worldPosition;

            mPreviousDistance = 0;

            if (Singleton<GfxQualitySettings>.Inst.CurrentDevice != DeviceTypes.DeviceTypes_Mobile)
            {
                if (mIsPrimarySelected)
                {
                    Scale = LargeNodeSize;
                }
                else
                {
                    Scale = SmallNodeSize;
                }
            }

            UserCommandGiven = userTriggered;
        }

        /// <summary>
        /// Moves only the drawn node and leaves mTargetWorldPosition and the command flags
        /// untouched.
        /// </summary>
        private void UpdateWorldPosition(Vector2 worldPosition)
        {
            NGUIHelper.AttachToWorldPosition(gameObject, worldPosition);
        }

        #endregion
        
        #region Input Functionality
        protected override bool IsActivate(int action)
        {
            // A hit counts as a tap only when the pointer moved less than 5 from where it went
            // down; larger moves fall through to drag handling.
            return action == (int)GameInputMap.HitInput.input_hitActivate && Singleton<InputManager>.Inst.GetDistanceFromDownPoint() < 5;
        }

        /// <summary>
        /// Re-applies LargeNodeSize after the base deactivation for a primary node on non-mobile
        /// devices, and always reports the action as consumed.
        /// </summary>
        public override bool Deactivate()
        {
            base.Deactivate();
            
            if (Singleton<GfxQualitySettings>.Inst.CurrentDevice != DeviceTypes.DeviceTypes_Mobile && mIsPrimarySelected)
            {
                Scale = LargeNodeSize;
            }

            return true;
        }

        /// <summary>
        /// Refuses the drag when the UI camera blocks interaction or the combat view has node
        /// dragging disabled. Otherwise it makes this ship primary, enters Dragging and moves the
        /// node under the pointer.
        /// </summary>
        public override bool NodeDrag(Vector2 screenPosition)
        {
            if (!UICamera.CanInteractWith(this.gameObject))
            {
                return false;
            }

            if (RootView.Inst.CurrentView is CombatView && (RootView.Inst.CurrentView as CombatView).CombatNodeDragDisabled == true)
            {
                return false;
            }

            Singleton<InputManager>.Inst.LastProcessedAction = "Drag node";

            if (!mIsPrimarySelected)
            {
                RequestMakePrimarySelected();
            }

            InputState = INPUT_STATE.Dragging;

            SetWorldPositionFromScreenPosition(screenPosition);

            /* This allows double time to dragging a node away from the ship so that we make up for the jerky frames in
             ship movement. This allows dragging to appear in tandem with the ship instead of lagging behind within a
             frame or two. */
            ShipOwner.HandleSelectedWhenActionNodeMoved(WorldPosition - ShipOwner.Pos);

            return true;
        }

        /// <summary>
        /// A release is a move target only while the combat view allows movement.
        /// </summary>
        private bool IsSetMoveTarget(int action)
        {
            if (RootView.Inst.CurrentView is CombatView && (RootView.Inst.CurrentView as CombatView).MovementDisabled == true)
            {
                return false;
            }

            return action == (int)GameInputMap.HitInput.input_hitUp;
        }

        /// <summary>
        /// Whichever branch runs ends with Deactivate, leaving the drag.
        /// </summary>
        public bool SetMoveTarget()
        {
            // If move to the ship destination, cancel the command instead.
            float dist = Vector2.Distance(WorldPosition, ShipOwner.Pos);
            if (dist < SHIP_TO_NODE_VISIBILITY_THRESHOLD)
            {
                Singleton<InputManager>.Inst.LastProcessedAction = "Cancel command";

                ShipOwner.CancelAction();
                
            }
            else
            {
                // Any other release selects this ship if needed and sends every selected ship to
                // its own node.
                Singleton<InputManager>.Inst.LastProcessedAction = "Set new move target: " + WorldPosition;
            
                ShipOwner.SelectOnlyThisShipIfNotSelected();

                ShipOwner.MoveSelectedShipsToTheirNode();
            }

            Deactivate();

            return true;
        }

        /// <summary>
        /// Needs drag-to-attack enabled and a valid enemy id, so with no target the same release
        /// falls through to IsSetMoveTarget.
        /// </summary>
        bool IsSetAttackTarget(int action)
        {
            if (!mEnableDragOntoTargetToAttack)
            {
                return false;
            }
                        
            return action == (int)GameInputMap.HitInput.input_hitUp && mEnemyTargetId != -1;
        }

        /// <summary>
        /// Sends both the server id and the hovered entity, then leaves the drag through
        /// Deactivate.
        /// </summary>
        public bool SetAttackTarget()
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "Set new Attack target: " + mEnemyTargetId;

            ShipOwner.SelectOnlyThisShipIfNotSelected();

            ShipOwner.SetAttackTargetTo(mEnemyTargetId, mHoverEntity);

            Deactivate();

            return true;
        }

        /// <summary>
        /// A long right hold toggles strafe only while movement is allowed and the node is not
        /// tracking an entity.
        /// </summary>
        private bool IsToggleStrafe(int action)
        {
            if (RootView.Inst.CurrentView is CombatView && (RootView.Inst.CurrentView as CombatView).MovementDisabled == true)
            {
                return false;
            }
            
            return action == (int)GameInputMap.HitInput.input_hitRightLongHold && mTrackingEntity == null;
        }

        public bool ToggleStrafe(bool strafe)
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "Toggle Strafe: " + strafe;

            ShipOwner.HandleActionNodeStrafeToggle(strafe);

            Deactivate();

            return true;
        }

        /// <summary>
        /// Unlike ToggleStrafe, sets the flag directly and reissues the move with the node's
        /// WorldPosition, without deactivating the node.
        /// </summary>
        public void SetStrafe(bool strafe)
        {
            ShipOwner.Strafe = strafe;

            ShipOwner.MoveOnlyThisByRelativeVector(WorldPosition);
        }

        /// <summary>
        /// Outside a rotate, only the right-button camera-lock actions start one; during a rotate,
        /// only their swipe variants continue it.
        /// </summary>
        private bool IsDragRotate(int action)
        {
            if (RootView.Inst.CurrentView is CombatView && (RootView.Inst.CurrentView as CombatView).MovementDisabled == true)
            {
                return false;
            }

            // Do not let a tracking node rotate, as we want to handle things differently in that situation.
            if (mTrackingEntity != null)
            {
                return false;
            }

            if (InputState != INPUT_STATE.DragRotating)
            {
                return action == (int)GameInputMap.HitInput.input_hitRightVertLockCamera ||
                    action == (int)GameInputMap.HitInput.input_hitRightHorizLockCamera;
            }
            else if (InputState == INPUT_STATE.DragRotating)
            {
                return action == (int)GameInputMap.HitInput.input_hitRightVertLockCameraSwipe ||
                    action == (int)GameInputMap.HitInput.input_hitRightHorizLockCameraSwipe;
            }

            return false;

        }

        /// <summary>
        /// The first call enters DragRotating, creates the rotate arrow, locks input to this node
        /// and shows the combat view indicator at the pointer; later calls stretch the arrow from
        /// the node to the pointer.
        /// </summary>
        public bool DragRotate()
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "Drag Rotate From Node";
            
            if (InputState != INPUT_STATE.DragRotating)
            {
                InputState = INPUT_STATE.DragRotating;

                mDirectionalArrow = new DirectionalArrow();
                mDirectionalArrow.Init(true);

                Singleton<InputManager>.Inst.SetLocked(this);

                GetCombatView().TriggerIndicator(ScreenToWorldOptimised(Singleton<InputManager>.Inst.AbsoluteCurrentPosition));
            }
            else
            {
                mDirectionalArrow.SetStartAndEnd(WorldPosition, ScreenToWorldOptimised(Singleton<InputManager>.Inst.AbsoluteCurrentPosition));
            }

            return true;
        }

        /// <summary>
        /// Any release ends a rotate, whatever the action value.
        /// </summary>
        private bool IsDragRotateEnd(int action)
        {
            return Singleton<InputManager>.Inst.IsReleaseAction();
        }

        /// <summary>
        /// Unlocks input first so focus returns even if no rotation is issued. Only an arrow of
        /// valid length rotates the selected ships toward the pointer, using a fresh
        /// ScreenToWorldPoint rather than the cache; the arrow is disposed in every case.
        /// </summary>
        public bool DragRotateEnd()
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "Drag Rotate End from Node";

            InputState = INPUT_STATE.Normal;

            Singleton<InputManager>.Inst.UnlockMe(this);

            if (mDirectionalArrow.ValidLength)
            {
                CombatView cv = (CombatView)RootView.Inst.CurrentView;

                Vector2 screenToWorldCurrentInput = (Vector2)Camera.main.ScreenToWorldPoint((Vector3)Singleton<InputManager>.Inst.AbsoluteCurrentPosition);

                if (cv != null)
                {
                    cv.SelectOnlyThisShipIfNotSelected(ShipOwner);
                    cv.RotateSelectedShipsToAngle(cv.GetLookatRotation(WorldPosition, screenToWorldCurrentInput));
                }
            }

            mDirectionalArrow.Dispose();
            mDirectionalArrow = null;

            return true;
        }

        /// <summary>
        /// Returns -1 for null, Root, the player's own ships, any module when the local user owns
        /// the base, and any other entity type; USER_ID is converted with Convert.ToInt32 for the
        /// base-owner check.
        /// </summary>
        private int EntityToCombatServerId(Lib.Engine.Entity.Entity e)
        {
            int id = -1;

            if (e != null && !(e is Root))
            {
                if (e is Module)
                {
                    // check if I'm the base owner
                    if (RootView.Inst.CombatControl.BaseOwner != System.Convert.ToInt32(Config.Inst.USER_ID))
                    {
                        id = ((Module)e).ServerIdInt;
                    }
                }
                else if (e is Ship)
                {
                    if (!((Ship)e).ShipController.IsPlayerShip())
                    {
                        id = ((Ship)e).ServerIdInt;
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// A module is alive when it has combat control with Health not 0, a ship when it is not
        /// dying; every other entity counts as dead.
        /// </summary>
        private bool IsEntityAlive(Lib.Engine.Entity.Entity e)
        {
            if (e != null && !(e is Root))
            {
                if (e is Module)
                {
                    return ((Module)e).CombatModuleControl != null && ((Module)e).CombatModuleControl.Health != 0;
                }
                else if (e is Ship)
                {
                    return !((Ship)e).IsDying;
                }
            }

            return false;
        }

        /// <summary>
        /// Reuses the last result only on an exact float match of both screen coordinates; any
        /// other position replaces the single cached entry.
        /// </summary>
        private Vector2 ScreenToWorldOptimised(Vector2 screenPos)
        {
            // These conversions happen so damn often there is a totally unnecessary performance hit for doing this more than once per screen position.
            if (mLastScreenSpacePosition.x == screenPos.x && mLastScreenSpacePosition.y == screenPos.y)
            {
                return mLastWorldSpacePosition;
            }

            mLastScreenSpacePosition = screenPos;
            mLastWorldSpacePosition = (Vector2)Camera.main.ScreenToWorldPoint((Vector3)screenPos);

            return mLastWorldSpacePosition;
        }

        /// <summary>
        /// Casts the current view directly, for callers already in a combat view.
        /// </summary>
        public CombatView GetCombatView()
        {
            return (CombatView)RootView.Inst.CurrentView;
        }
        #endregion
    }
}
