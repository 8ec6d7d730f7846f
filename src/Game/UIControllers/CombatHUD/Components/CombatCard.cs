/*
 * A ship's combat card, registered with the InputManager, turns input action codes into a select
 * (tap), a double-tap lock-select or, for draggable cards, a drag-and-drop between slots and
 * groups. Pick-up locks input to the card, moves it under the drag root and raises its widget
 * depths by 500. Each drag step moves the card by the cursor's movement, records the card it
 * overlaps and lets the CombatCardManager shift slots. Drop unlocks input, regroups the ship
 * according to what it landed on, reparents the card to its slot, lowers the depths and tweens it
 * back to the slot origin. Group membership lives in CombatCardGroupManager, and CombatCardManager
 * updates tabs and slots, so Init must supply both before input arrives. Update marks the card
 * dead when its health fill reaches 0, and a dead or escaped card no longer raises select or
 * double-tap events.
 */
using Game.Entity;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Event;
using UnityEngine;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCard : TaldevexBehaviour, IKeyboardEvent, IEvent
    {
        /// <summary>
        /// Action codes that OnInputChanged receives are matched against these by the Is* helpers
        /// below.
        /// </summary>
        private const int TOUCH_CLICK = 10;
        private const int TWO_TOUCH_CLICK = 11;
        private const int DOWN_HOLD = 12;
        private const int DRAGGING = 13;

        [SerializeField]
        private ContextPathComponent mContextPathComponent = null;
        [SerializeField]
        private UISprite mSelectedIndicator = null;
        [SerializeField]
        private UISprite mDead = null;
        [SerializeField]
        private UISprite mEscaped = null;
        [SerializeField]
        private UISprite mHealthBar = null;
        [SerializeField]
        private UISprite mHealthBarGroup = null;
        [SerializeField]
        private UISprite mShieldBarGroup = null;
        [SerializeField]
        private TweenPosition mPositionTween = null;
        [SerializeField]
        private bool mIsDraggable = true;
        [SerializeField]
        private UILabel mGroupLabel = null;
        
        public enum CARD_GROUP_POS
        {
            LEFT,
            RIGHT,
            MIDDLE,
            NONE
        }
        public enum CARD_STATE
        {
            NORMAL,
            SELECTED,
            DRAGGING
        }
        public delegate void OnCombatCardClicked(int shipIndex);
        /// <summary>
        /// Static, so one subscriber hears every card; the argument is the card's ship index, and
        /// the double-tap event below works the same way.
        /// </summary>
        public static event OnCombatCardClicked onCombatCardClicked;
        public delegate void OnCombatCardDoubleTap( int shipIndex );
        public static event OnCombatCardDoubleTap onCombatCardDoubleTap;
        public float VALID_DRAG_DISTANCE = 5.0f;
        private CARD_STATE mState;
        /// <summary>
        /// Cursor position in UI world space at the previous drag step; each step moves the card by
        /// the difference from it.
        /// </summary>
        private Vector3 mLastViewSpacePosition;
        private int mShipIndex;
        private int mSlotIndex;
        private EventDelegate mOnTweenFinished;
        /// <summary>
        /// Bounds for the slot's x while it follows the cursor; they are set from outside through
        /// MaxDragX and MinDragX.
        /// </summary>
        private float mMaxDragX;
        private float mMinDragX;
        private CARD_GROUP_POS mCardGroupPos = CARD_GROUP_POS.NONE;
        private CombatCardGroupManager.GROUPS mGroup;
        private CombatCardManager mCombatCardManager;
        private CombatCardGroupManager mGroupManager;
        private UIWidget[] mWidgets;
        /// <summary>
        /// The card under the cursor at the latest drag step, or null; OnDropCard reads it to
        /// decide the regrouping.
        /// </summary>
        private CombatCard mCurrentCollision;
        /// <summary>
        /// Set by Update on zero health or by OnShipEscape and never cleared here.
        /// </summary>
        private bool mDeadFlag = false;

        /// <summary>
        /// These IEvent members do nothing; OnInputChanged is the only one acting on input.
        /// </summary>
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

        /// <summary>
        /// Returns true when the action is consumed. A draggable card that is dragging keeps moving
        /// on drag or hold and drops on release; otherwise hold is checked before taps, so a hold
        /// always picks the card up, even on a dead card. A card that can't be dragged handles only
        /// taps.
        /// </summary>
        bool IEvent.OnInputChanged(int action)
        {
            if ( mIsDraggable )
            {
                if ( mState == CARD_STATE.DRAGGING )
                {
                    if ( IsDragging(action) || IsPickUpCombatCard( action ) )
                    {
                        onDragCard();
                        return true;
                    }
                    else if ( Singleton<InputManager>.Inst.IsReleaseAction() )
                    {
                        OnDropCard();
                        return true;
                    }
                }
                else
                {
                    if ( IsPickUpCombatCard( action ) )
                    {
                        Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(gameObject);

                        OnPickUpCard();
                        return true;
                    }
                    else if ( IsSelectAllCombatCards( action ) && !mDeadFlag )
                    {
                        Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(gameObject);

                        LockSelect();
                        return true;
                    }
                    else if ( IsSelectCombatCard( action ) && !mDeadFlag )
                    {
                        Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(gameObject);

                        OnCardSelect();
                        return true;
                    }
                    else if ( Singleton<InputManager>.Inst.IsReleaseAction() )
                    {
                        // A release while not dragging also runs the full drop, which puts the
                        // card back on its slot.
                        OnDropCard();
                        return true;
                    }
                }
            }
            else
            {
                if ( IsSelectAllCombatCards( action ) && !mDeadFlag )
                {
                    Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(gameObject);

                    LockSelect();
                    return true;
                }
                else if ( IsSelectCombatCard( action ) && !mDeadFlag )
                {
                    Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(gameObject);

                    OnCardSelect();
                    return true;
                }

            }
            return false;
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

        public bool Draggable
        {
            get
            {
                return mIsDraggable;
            }
            set
            {
                mIsDraggable = value;
            }
        }

        public int ShipIndex
        {
            get
            {
                return mShipIndex;
            }
            set
            {
                mShipIndex = value;
            }
        }
        public int SlotIndex
        {
            get
            {
                return mSlotIndex;
            }
        }

        public CARD_GROUP_POS CardGroupPos
        {
            get
            {
                return mCardGroupPos;
            }
            set
            {
                // Only a real change marks the manager's groups dirty; before Init there is no
                // manager, so the setter just stores the value.
                if (mCardGroupPos != value)
                {
                    mCardGroupPos = value;
                    if(mCombatCardManager != null)
                    {
                        mCombatCardManager.MarkGroupsAsDirty();
                    }
                }           
            }
        }

        public float MaxDragX
        {
            set
            {
                mMaxDragX = value;
            }
        }

        public float MinDragX
        {
            set
            {
                mMinDragX = value;
            }
        }

        public bool IsDead
        {
            get { return mDeadFlag; } 
        }

        public CombatCardGroupManager.GROUPS Group
        {
            get
            {
                return mGroup;
            }
            set
            {
                mGroup = value;
                // The label is 1-based: group value 0 shows "1".
                mGroupLabel.text = ((int)mGroup+1).ToString();
                if(mCombatCardManager != null)
                {
                    mCombatCardManager.OnGroupChanged();
                }
            }
        }

        void Start()
        {
            // Registration routes actions to OnInputChanged; OnTaldevexDestroy undoes it.
            Singleton<InputManager>.Inst.RegisterNGUIForActions( this );
            if ( mIsDraggable )
            {
                // The tween hookup and mWidgets exist only if the card was draggable at Start, and
                // the pick-up and drop code uses both.
                mOnTweenFinished = new EventDelegate( this, "OnTweenFinished" );
                mPositionTween.onFinished.Add( mOnTweenFinished );
                // true includes inactive children, so every widget gets the depth shift during a
                // drag.
                mWidgets = GetComponentsInChildren<UIWidget>(true);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            // Releases the input lock in case the card is destroyed while being dragged.
            Singleton<InputManager>.Inst.UnlockMe( this );
            Singleton<InputManager>.Inst.UnregisterNGUIForActions( this );

            if( mIsDraggable )
            {
                mPositionTween.onFinished.Remove( mOnTweenFinished );
            }
            
        }

        void Update()
        {
            // A fill of exactly 0 counts as death; the flag makes this run once and it also clears
            // any selection.
            if( mHealthBar.fillAmount == 0 && !mDeadFlag )
            {
                NGUITools.SetActive( mDead.gameObject, true );
                mDeadFlag = true;
                mState = CARD_STATE.NORMAL;
                NGUITools.SetActive( mSelectedIndicator.gameObject, false );
            }
        }

        public void OnShipEscape()
        {
            // Escape hides the health and shield bars and sets the same dead flag, so the card
            // stops raising select events.
            NGUITools.SetActive( mEscaped.gameObject, true );
            NGUITools.SetActive( mHealthBarGroup.gameObject, false );
            NGUITools.SetActive( mShieldBarGroup.gameObject, false );
            mDeadFlag = true;
            mState = CARD_STATE.NORMAL;
            NGUITools.SetActive( mSelectedIndicator.gameObject, false );
        }

        public void Init( string contextPath, int shipIndex, int slotIndex, CombatCardGroupManager.GROUPS group, CombatCardManager c, CombatCardGroupManager groupManager )
        {
            mContextPathComponent.Path = contextPath;
            mShipIndex = shipIndex;
            mSlotIndex = slotIndex;
            // Uses the property so the group label is drawn; mCombatCardManager is assigned only
            // afterwards, so on a first Init no OnGroupChanged call is made.
            Group = group;
            mCombatCardManager = c;
            mGroupManager = groupManager;
        }

        public void TweenToNewPosition( Vector3 newPos )
        {
            mPositionTween.ResetToBeginning();
            // Starts from the current local position; OnDropCard passes zero, which is the slot's
            // origin after reparenting.
            mPositionTween.from = transform.localPosition;
            mPositionTween.to = newPos;
            mPositionTween.PlayForward();
        }

        void OnTweenFinished()
        {
            // Runs when the position tween ends, e.g. after a drop's settle tween, and replaces
            // the NORMAL state that OnDropCard set when it started the tween.
            mState = CARD_STATE.SELECTED;
        }

        public void ToggleSelect( bool selected )
        {
            if ( selected )
            {
                mState = CARD_STATE.SELECTED;
            }
            else
            {
                mState = CARD_STATE.NORMAL;
            }
            NGUITools.SetActive( mSelectedIndicator.gameObject, selected );
        }

        public void OnCardSelect()
        {
            if( onCombatCardClicked != null && !mDeadFlag )
            {
                onCombatCardClicked(mShipIndex);
            }


        }

        public void RemoveAndAddShipFromToGroup(CombatCardGroupManager.GROUPS g)
        {

            // The old group's tabs are updated with the removal result before the ship joins g,
            // and the new group's tabs with the add result after Group is changed.
            bool r = mGroupManager.RemoveShipFromGroup( mGroup, mShipIndex );
            mCombatCardManager.EnableTabsInGroup( mGroup, r );
            bool e = mGroupManager.AddShipToGroup( g, mShipIndex );
            Group = g;
            mCombatCardManager.EnableTabsInGroup( mGroup, e );
        }

        public void RemoveShipFromGroupAddToEmpty()
        {
            // Runs before the removal so the tab anchors are updated while the group count still
            // includes this card.
            RemoveShipFromGroupTab();           
            bool r = mGroupManager.RemoveShipFromGroup( mGroup, mShipIndex );
            mCombatCardManager.EnableTabsInGroup( mGroup, r );

            CombatCardGroupManager.GROUPS g = mGroupManager.AddToEmptyGroup( mShipIndex );
            // When no empty group is free (NONE), Group keeps its old value.
            if (g != CombatCardGroupManager.GROUPS.NONE)
            {
                Group = g;
                mCombatCardManager.EnableTabsInGroup( mGroup, true );
                CardGroupPos = CARD_GROUP_POS.NONE;
                // If this runs during a pick-up, the manager is told the drag is now in the new
                // group.
                if(mState == CARD_STATE.DRAGGING)
                {
                    mCombatCardManager.DraggingCard(mGroup,true);
                }
            }
        }

        private void RemoveShipFromGroupTab()
        {
            // Anchors are changed only when the group holds more than this one card.
            if (mGroupManager.GetNumberInGroup(mGroup) > 1)
            {
                mCombatCardManager.UpdateTabAnchorsRemove( Group,mSlotIndex,CardGroupPos  );
            }
        }

        void OnDropCard()
        {
            mCombatCardManager.IsDragging = false;
            Singleton<InputManager>.Inst.UnlockMe( this );
            // The manager places the dropped slot and returns a group when the drag has already
            // started a new one, otherwise NONE.
            CombatCardGroupManager.GROUPS g = mCombatCardManager.SetDroppedCardSlotPosition( mSlotIndex );

            //If we are on top of another card make new group or add to existing one
            if ( mCurrentCollision != null )
            {
                // A drop on another card joins its group. If that card was on its own (NONE), the
                // two form a pair with opposite sides: when this card comes out LEFT the other
                // becomes RIGHT, and in any other case the other becomes LEFT.
                RemoveAndAddShipFromToGroup(mCurrentCollision.Group);
                if (mCurrentCollision.CardGroupPos == CARD_GROUP_POS.NONE)
                {
                    CardGroupPos = mCombatCardManager.GetGroupRelativeCardPos(Group, SlotIndex, mCurrentCollision.SlotIndex);
                    if(CardGroupPos == CARD_GROUP_POS.LEFT)
                    {
                        mCurrentCollision.CardGroupPos = CARD_GROUP_POS.RIGHT;
                    }
                    else
                    {
                        mCurrentCollision.CardGroupPos = CARD_GROUP_POS.LEFT;
                    }
                }
                else
                {
                    // Landing on a MIDDLE card makes this one MIDDLE too. Otherwise both positions
                    // are worked out against each other, unless this card comes out MIDDLE.
                    if(mCurrentCollision.CardGroupPos == CARD_GROUP_POS.MIDDLE)
                    {
                        CardGroupPos = CARD_GROUP_POS.MIDDLE;
                    }
                    else
                    {
                        CardGroupPos = mCombatCardManager.GetGroupRelativeCardPos( Group, SlotIndex, mCurrentCollision.SlotIndex );
                        if(CardGroupPos != CARD_GROUP_POS.MIDDLE)
                        {
                            mCurrentCollision.CardGroupPos = mCombatCardManager.GetGroupRelativeCardPos( mCurrentCollision.Group, mCurrentCollision.SlotIndex, SlotIndex );
                        }
                    }                 
                }
            }
                //If we started a new group already by dragging over several cards do not reposition
            else if ( g != CombatCardGroupManager.GROUPS.NONE )
            {
                // A group started during the drag is joined with this card as MIDDLE.
                RemoveAndAddShipFromToGroup( g );
                CardGroupPos = CARD_GROUP_POS.MIDDLE;
            }
                //If there is a group already and we dragged out of the group into empty space move out of group
            else if( CardGroupPos != CARD_GROUP_POS.NONE )
            {
                // A drop into empty space takes a grouped card out of its group position.
                CardGroupPos = CARD_GROUP_POS.NONE;
            }

            gameObject.transform.parent = mCombatCardManager.GetSlotTransform( mSlotIndex );
            // A depth above 500 means the pick-up raise is still applied, e.g. 10 became 510 and
            // goes back to 10; only the first widget is checked.
            if ( mWidgets[0].depth > 500 )
            {
                for ( int i = 0; i < mWidgets.Length; i++ )
                {
                    mWidgets[i].depth = mWidgets[i].depth - 500;
                }
            }
            NGUITools.MarkParentAsChanged( gameObject );
            // The card is now a child of its slot, so zero local position settles it on the slot.
            TweenToNewPosition( new Vector3( 0, 0, 0 ) );
            mCombatCardManager.DraggingCard(mGroup,false);
            mState = CARD_STATE.NORMAL;
        }

        void OnPickUpCard()
        {
            if ( mPositionTween.enabled )
            {
                // Stops a running settle tween so it does not fight the drag movement.
                mPositionTween.enabled=false;
            }
            mCombatCardManager.IsDragging = true;
            // Locks input to this card so later actions come here until OnDropCard calls UnlockMe.
            Singleton<InputManager>.Inst.SetLocked( this );
            mState = CARD_STATE.DRAGGING;

            // This is the baseline for the first drag step's movement.
            mLastViewSpacePosition = UICamera.mainCamera.ScreenToWorldPoint( new Vector3( Input.mousePosition.x, Input.mousePosition.y, 0 ) );

            // A card in a group with other members is moved to an empty group; a lone card only
            // tells the manager that its group is being dragged.
            if ( mGroupManager.GetNumberInGroup( mGroup ) > 1 )
            {
                RemoveShipFromGroupAddToEmpty();
            }
            else
            {
                mCombatCardManager.DraggingCard(mGroup,true);
            }

            if(UIDragDropRoot.root != null) {
                // Reparenting to the drag root, together with the +500 depth, draws the card above
                // the others while it moves.
                gameObject.transform.parent = UIDragDropRoot.root;
            }

            for ( int i = 0; i < mWidgets.Length; i++ )
            {
                mWidgets[i].depth = mWidgets[i].depth + 500;
            }
            NGUITools.MarkParentAsChanged( gameObject );
        }

        public void onDragCard()
        {
            // A drag action that arrives before a pick-up starts the pick-up first, then moves the
            // card in the same call.
            if ( mState != CARD_STATE.DRAGGING )
            {
                OnPickUpCard();
            }

            if ( mState == CARD_STATE.DRAGGING )
            {
                Vector3 currentViewSpacePosition = UICamera.mainCamera.ScreenToWorldPoint( new Vector3( Input.mousePosition.x, Input.mousePosition.y, 0 ) );
                // Movement since the last step, e.g. the cursor going from x 0.20 to 0.25 moves
                // the card 0.05.
                Vector3 velocity = currentViewSpacePosition - mLastViewSpacePosition;
                
                if(mCombatCardManager.mCardFixedY)
                {
                    // With a fixed Y, vertical cursor motion is dropped, and below the collision
                    // test uses the card's own y.
                    velocity.y = 0;
                }

                transform.position += velocity;
                mLastViewSpacePosition = currentViewSpacePosition;
                
                if(mCombatCardManager.mCardFixedY)
                {
                    currentViewSpacePosition.y = this.transform.position.y;
                }

                CombatCard cam;
                cam = mCombatCardManager.CollideWithCard( currentViewSpacePosition, this );

                // A null result clears the earlier collision, so a drop away from cards does not
                // join a group.
                if ( cam != null )
                {
                    mCurrentCollision = cam;
                }
                else
                {
                    mCurrentCollision = null;
                }

                //Slot Card Position on top of Cursor during drag
                if( !mCombatCardManager.mCardSlotSnap)
                {
                    Transform slot = mCombatCardManager.GetSlotTransform(mSlotIndex);
                    float slotPositionY = slot.position.y;
                    float slotPositionX = slot.position.x;

                    if(currentViewSpacePosition.x >= mMinDragX && currentViewSpacePosition.x <= mMaxDragX )
                    {
                        mCombatCardManager.SetSlotPosition(mSlotIndex, new Vector3(currentViewSpacePosition.x, slotPositionY, 0));
                    }
                    else if(currentViewSpacePosition.x < mMinDragX && slotPositionX != mMinDragX)
                    {
                        mCombatCardManager.SetSlotPosition(mSlotIndex, new Vector3(mMinDragX, slotPositionY, 0));
                    }
                    else if(currentViewSpacePosition.x > mMaxDragX && slotPositionX != mMaxDragX)
                    {
                        mCombatCardManager.SetSlotPosition(mSlotIndex, new Vector3(mMaxDragX, slotPositionY, 0));
                    }
                }
                // Runs on every drag step, even when snapping is on.
                mCombatCardManager.ShiftSlots( mSlotIndex, currentViewSpacePosition );
            }
        }

        void LockSelect()
        {
            if ( onCombatCardDoubleTap != null && !mDeadFlag )
            {
                onCombatCardDoubleTap( mShipIndex );
            }
        }

        private bool IsSelectCombatCard( int action )
        {
            return action == TOUCH_CLICK;
        }

        private bool IsSelectAllCombatCards( int action )
        {
            return action == TWO_TOUCH_CLICK;
        }

        private bool IsPickUpCombatCard( int action )
        {
            return action == DOWN_HOLD;
        }
        private bool IsDragging( int action )
        {
            return action == DRAGGING;
        }

        /// <summary>
        /// Keyboard events are not handled; both methods return false.
        /// </summary>
        public bool OnKeyDown( KeyboardEvent k )
        {
            return false;
        }

        public bool OnKeyUp( KeyboardEvent k )
        {
            return false;
        }
    }
}
