/*
 * Shows a draggable world-space node through which the player picks either a move destination or a
 * target entity. Integer input actions reach it through IEvent.OnInputChanged, which steps a small
 * state machine: Normal, then Active once the node is tapped and input is locked to it, then
 * Dragging while the pointer moves it. Releasing the pointer ends in SetTarget or SetPosition,
 * which raise OnTarget or OnMove and then call Deactivate to release the lock. NodeState chooses
 * the sprite icon, and LateUpdate pins the node each frame to the tracked entity or to the stored
 * world position.
 */
using UnityEngine;
using Game.Entity;
using Lib.Core.Utils;
using Game.Utils;
using Lib.Engine.Event;
using Lib.Engine.Entity;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Lib.Core.Components;
using Game.Controllers.Managers;
using System;

namespace Game.Entity.Meta.MetaUI
{
public class MetaActionNode : TaldevexBehaviour, IKeyboardEvent, IEvent
{
	public UISprite NodeSprite;

	private bool mIsVisible;
	/// <summary>
	/// Starts true. Clearing it through Draggable also releases any input lock this node holds.
	/// </summary>
	private bool mDraggable = true;
	/// <summary>
	/// Read by UpdateState to choose the icon: normal shows the move icon, and target shows an icon
	/// that depends on TrackingEntity.
	/// </summary>
	private NODE_STATE mNodeState;

	protected Lib.Engine.Entity.Entity mOwnerEntity;
	protected Lib.Engine.Entity.Entity mTrackingEntity;
	protected Lib.Engine.Entity.Entity mHoverEntity;
	/// <summary>
	/// The last position set by SetWorldPosition. It keeps that value while an entity is tracked,
	/// but LateUpdate uses it only when TrackingEntity is null.
	/// </summary>
	protected Vector2 mTargetWorldPosition = Vector2.zero;

	/// <summary>
	/// On tablet platforms the node grows to LargeNodeSize in Activate and shrinks to SmallNodeSize
	/// in Deactivate.
	/// </summary>
	protected static float LargeNodeSize = 2.0f; 
	protected static float SmallNodeSize = 0.5f;

	public enum NODE_STATE
	{ 
		normal,
		target
	}

	public enum INPUT_STATE
	{ 
		Normal,
		Active,
		Dragging,
		DragRotating
	}

	/// <summary>
	/// OnMove is raised by SetPosition with mTargetWorldPosition, and OnTarget by SetTarget with
	/// the newly tracked entity.
	/// </summary>
	public event System.Action<Vector2> OnMove;
	public event System.Action<Lib.Engine.Entity.Entity> OnTarget;

	void IEvent.OnNGUIPress( UnityEngine.Collider collider )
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

	/// <summary>
	/// Returns false without acting while the node is hidden or not draggable, so the action is
	/// left unhandled here. Tests are ordered within each state. In Dragging, for example, action 1
	/// becomes SetTarget when a hover entity exists and SetPosition otherwise. An Active-state
	/// action that matches neither test falls through to the final false.
	/// </summary>
	bool IEvent.OnInputChanged( int action )
	{
		if(!Visible || !Draggable)
		{
			return false;
		}

		if( InputState == INPUT_STATE.Normal )
		{
			if( IsActivate(action) )
			{
				return Activate();
			}
		}
		else if( InputState == INPUT_STATE.Active )
		{
			if( IsNodeDrag(action) )
			{
				return NodeDrag(InputManager.Inst.AbsoluteCurrentPosition);
			}
			else if( IsDeactivate(action) )
			{
				return Deactivate();
			}
		}
		else if( InputState == INPUT_STATE.Dragging )
		{
			if( IsNodeDrag(action) )
			{
				return NodeDrag(InputManager.Inst.AbsoluteCurrentPosition);
			}
			else if( IsSetTarget(action) )
			{
				return SetTarget();
			}
			else if( IsSetPosition(action) )
			{
				return SetPosition();
			}
		}

		// Reached in Normal only when IsActivate failed, so a tap on the node itself is never
		// forwarded.
		if( InputState == INPUT_STATE.Normal && IsClickThrough(action) )
		{
			return ClickThrough(action);
		}

		return false;
	}

	public NODE_STATE NodeState
	{
		get { return mNodeState;}
		// Every assignment refreshes the icon, even when the state does not change.
		set{ mNodeState = value; UpdateState();}
	}

	public bool Draggable
	{
		get { return mDraggable; }
		set{ mDraggable = value; if( !mDraggable ) InputManager.Inst.UnlockMe( this );}
	}

	public virtual float Scale
	{
		set
		{
			gameObject.transform.localScale = new Vector3( value, value, value ); 
		}
	}

	private void Start()
	{
		InputManager.Inst.RegisterNGUIForActions(this);
	}

	protected override void OnTaldevexDestroy()
	{
		InputManager.Inst.UnregisterNGUIForActions(this);
		base.OnTaldevexDestroy();
	}

	public virtual void Dispose()
	{
		InputManager.Inst.UnlockMe( this );
	}

	public Lib.Engine.Entity.Entity OwnerEntity
	{
		get{ return mOwnerEntity; }
		// A null owner hides the node, and the Visible setter then deactivates it.
		set{ mOwnerEntity = value; if( mOwnerEntity == null) Visible = false; }
	}

	public virtual Lib.Engine.Entity.Entity TrackingEntity
	{
		get{ return mTrackingEntity; }
		// A null value only clears the field. A non-null value may play a voice cue and then
		// switches to target state. The cue plays only when the owner is a MetaFleet and the node
		// was not already in target state.
		set
		{
			this.mTrackingEntity = value;
		
			if(this.mTrackingEntity != null)
			{
				MetaFleet fleet = this.OwnerEntity as MetaFleet;
				
				if(fleet != null && this.NodeState != NODE_STATE.target)
                {
					MetaObject tempTarget = this.mTrackingEntity as MetaObject;

					if (tempTarget != null && tempTarget.GetMetaObjectController != null)
                    {
						// Bookmarks get no voice cue
						if (tempTarget is MetaBookmark)
                        {

                        } 
						else if (tempTarget is MetaBase && tempTarget.GetMetaObjectController.IsOwnedByLocalPlayer )
                        {
							// The local player's own base gets the return-to-base cue.
							VoiceActor.Inst.Play( fleet.VoiceActorInt, "vofleetreturntobase", fleet,MathUtils.ToVector3(fleet.RenderPos) );
                        }
						else if (!tempTarget.GetMetaObjectController.IsOwnedByLocalPlayer )
                        {
							// For objects not owned by the local player, fleets outside the
							// "destroyedvega" state and bases get the attack cue, planets get the
							// enter cue, and warp gates get the warp cue. Any other type plays
							// nothing.
							if((tempTarget is MetaFleet && (tempTarget as MetaFleet).CurrentState != "destroyedvega") || tempTarget is MetaBase)
								VoiceActor.Inst.Play( fleet.VoiceActorInt, "vofleetattack", fleet,MathUtils.ToVector3(fleet.RenderPos) );
                            else if( tempTarget is MetaPlanet )
								VoiceActor.Inst.Play( fleet.VoiceActorInt, "vofleetplanetenter", fleet, MathUtils.ToVector3(fleet.RenderPos) );
							else if( tempTarget is WarpGate || tempTarget is AlienWarpGate )
								VoiceActor.Inst.Play( fleet.VoiceActorInt, "vofleetwarp", fleet,MathUtils.ToVector3(fleet.RenderPos) );
						}
					}
                }

				// Assigned after the cue checks, so those checks still see the earlier state.
				// Assigning it also updates the icon for the new target.
				NodeState = NODE_STATE.target;
			}
		}
	}

	public virtual Lib.Engine.Entity.Entity HoverEntity
	{
		get{ return mHoverEntity; }
		set
		{ 
			// Rejects null, an entity whose Id is "root", and the owner itself, so the node can
			// never hover over or target its own entity.
			if(value == null || value.Id == "root" || value == OwnerEntity)
			{
				mHoverEntity = null;
			}
			else
			{
				mHoverEntity = value;
			}
		}
	}
	
	public Vector2 WorldPosition
	{
		get 
		{ 
			return mTargetWorldPosition;
		}
	}

	public Vector2 ScreenPosition
	{
		get 
		{ 
			// Converts the stored world position, not the tracked entity's position.
			return Camera.main.WorldToScreenPoint ( WorldPosition ); 
		}
	}

	public virtual bool Visible
	{
		get { return mIsVisible; }
		// Hiding the node always calls Deactivate, which resets InputState and unlocks input even
		// if the node was not active.
		set { NGUITools.SetActive( gameObject, value ); mIsVisible = value; if( !value ) Deactivate(); }
	}

	protected void LateUpdate()
	{
		if( !Visible )
			return;

		if (this.mTrackingEntity != null)
		{
			// While tracking, the node follows the entity's current position instead of the stored
			// one.
			NGUIHelper.AttachToWorldPosition( gameObject, this.mTrackingEntity.Pos);
		}
		else
		{
			NGUIHelper.AttachToWorldPosition( gameObject, this.mTargetWorldPosition);
		}

		// During a drag, the hover entity comes from the current mode's input target. The icon
		// changes only when that hover entity changes.
		if( Visible && InputState == INPUT_STATE.Dragging )
		{
			Lib.Engine.Entity.Entity oldHover = HoverEntity;
			// Use the interaction target on the current navigation mode
			HoverEntity = EntityManager.Inst.CurrentMode.InputCurrentTarget;
			if( HoverEntity != oldHover )
				SetIconForTarget( HoverEntity );
		}
	}

	private void UpdateState()
	{
		switch( mNodeState )
		{
		case NODE_STATE.normal:
			SetMoveIcon();
			break;
		case NODE_STATE.target:
			SetIconForTarget( TrackingEntity );
			break;
		}
	}

	/// <summary>
	/// A MetaFleet or MetaBase owned by the local player gets the action icon, and one owned by
	/// anyone else gets the attack icon. Every other object, including null, gets the move icon.
	/// </summary>
	public void SetIconForTarget( Lib.Engine.Entity.Entity obj )
	{
		if( obj is MetaFleet || obj is MetaBase )
		{
			if( (obj as MetaObject).GetMetaObjectController.IsOwnedByLocalPlayer )
			{
				SetActionIcon();
			}
			else
			{
				SetAttackIcon();
			}
		}
		else
		{
			SetMoveIcon();
		}
	}

	protected void SetMoveIcon()
	{
		NodeSprite.spriteName = "ui_icons_combat_move";
	}

	protected void SetAttackIcon()
	{
		NodeSprite.spriteName = "ui_icons_combat_attack";
	}

	protected void SetActionIcon()
	{
		NodeSprite.spriteName = "ui_icons_combat_strafe";
	}

	/// <summary>
	/// Converts the screen point with the main camera, then passes both the world and screen
	/// coordinates through the current view's FromDisplayPos. Because it ends in SetWorldPosition,
	/// it also clears tracking and hover.
	/// </summary>
	public void SetWorldPositionFromScreenPosition(Vector2 screenPosition)
	{
		Vector2 worldPosition = Camera.main.ScreenToWorldPoint(screenPosition);
		
		float px, py;
		RootView.Inst.CurrentView.FromDisplayPos(worldPosition.x, worldPosition.y, screenPosition.x, screenPosition.y, out px, out py);
		this.SetWorldPosition (new Vector2(px, py));
	}

	//set world position - default is user triggered
	public virtual void SetWorldPosition(Vector2 worldPosition, bool userTriggered = true)
	{
		// Snaps the node into place right away, instead of waiting for LateUpdate.
		NGUIHelper.AttachToWorldPosition( gameObject, worldPosition);
		
		TrackingEntity = null;
		HoverEntity = null;
		mTargetWorldPosition = worldPosition;
		// Leaves target state, so the icon returns to the move icon.
		NodeState = NODE_STATE.normal;
		
	}

	/// <summary>
	/// Starts as Normal, the enum's default value.
	/// </summary>
	public INPUT_STATE InputState { get; protected set; }

	protected bool IsClickThrough( int action )
	{
		// Only actions 6 and 9 are forwarded to the navigation mode.
		return action == 6 || action == 9;
	}

	/// <summary>
	/// Replays the action on the current navigation mode as a down followed by the action itself.
	/// It always returns true, so the action counts as handled.
	/// </summary>
	public virtual bool ClickThrough( int action )
	{
		EntityManager.Inst.CurrentMode.OnDown();
		EntityManager.Inst.CurrentMode.OnInputChanged( action );
		return true;
	}

	/// <summary>
	/// Accepts action 28 only if the pointer stayed within 5 units of its down point. A distance of
	/// 3 activates the node, and a distance of 6 does not.
	/// </summary>
	protected virtual bool IsActivate( int action )
	{
		return action == 28 && InputManager.Inst.GetDistanceFromDownPoint() < 5.0f;
	}

	/// <summary>
	/// Clears any previous target and locks input to this node, so that later actions are routed to
	/// OnInputChanged in the Active state.
	/// </summary>
	public virtual bool Activate()
	{
		TrackingEntity = null;
		HoverEntity = null;
		NodeState = NODE_STATE.normal;
		InputManager.Inst.LastProcessedAction = "Activate Node";
		InputState = INPUT_STATE.Active;

		InputManager.Inst.SetLocked( this );
		
		if( Gfx.Inst.QualitySettings.IsAnyTabletPlatform() )
		{
			Scale = LargeNodeSize;
		}
		return true;
	}

	protected bool IsDeactivate( int action )
	{
		return action == 1;
	}
	
	public virtual bool Deactivate()
	{
		// Appends rather than replaces, so a full sequence is recorded, for example "Set New
		// Target Deactivate Node".
		InputManager.Inst.LastProcessedAction += " Deactivate Node";
		InputState = INPUT_STATE.Normal;
		HoverEntity = null;

		InputManager.Inst.UnlockMe( this );

		if( Gfx.Inst.QualitySettings.IsAnyTabletPlatform() )
		{
			Scale = SmallNodeSize;
		}
		return true;
	}

	protected bool IsNodeDrag( int action )
	{
		// The drag action is 2 in CombatView and 3 in any other view. Either one counts only after
		// the pointer has been dragged.
		if( RootView.Inst.CurrentView is CombatView )
			return action == 2 && InputManager.Inst.HasBeenDragged();

		return action == 3 && InputManager.Inst.HasBeenDragged();
	}

	/// <summary>
	/// Called for each drag action. It moves the node under the pointer, and through
	/// SetWorldPosition it also clears any tracked entity. A target is therefore chosen only at
	/// release, from the hover entity.
	/// </summary>
	public virtual bool NodeDrag( Vector2 screenPosition )
	{
		InputManager.Inst.LastProcessedAction = "Drag Node";
		InputState = INPUT_STATE.Dragging;
		SetWorldPositionFromScreenPosition( screenPosition );
		return true;
	}

	private bool IsSetTarget( int action )
	{
		return action == 1 && HoverEntity != null;
	}

	/// <summary>
	/// Making the hover entity the tracked entity can play a voice cue and switch to target state.
	/// OnTarget is raised before Deactivate clears the hover entity.
	/// </summary>
	public bool SetTarget()
	{
		InputManager.Inst.LastProcessedAction = "Set New Target";
		TrackingEntity = HoverEntity;
		
		if( OnTarget != null )
			OnTarget( this.mTrackingEntity );

		Deactivate();
		return true;
	}

	private bool IsSetPosition( int action )
	{
		return action == 1 && HoverEntity == null;
	}

	/// <summary>
	/// Reports the position left by the last drag, then returns to normal state and releases input.
	/// </summary>
	public bool SetPosition()
	{
		InputManager.Inst.LastProcessedAction = "Set New Move Position";
		if( OnMove != null )
			OnMove( mTargetWorldPosition  );

		NodeState = NODE_STATE.normal;
		Deactivate();
		return true;
	}
	
	//--------------------------------------------------------
	// IKeyboardEvent
	public bool OnKeyDown(KeyboardEvent k)
	{
		return false;
	}

	public bool OnKeyUp(KeyboardEvent k)
	{
		return false;
	}
}
}
