/*
 * Builds and runs the combat HUD's row of ship cards. On Start it creates one card for each player
 * ship whose ShipWasSpawned is false, places card i under slot i, applies each ship's group, and
 * subscribes to card, tab and view events. Each card keeps its SlotIndex, while its place in the
 * row is the slot's Order. Dragging, grouping and keyboard shifting change those orders and tween
 * each slot to mSlotPositions[order]. Group membership lives in CombatCardGroupManager and is
 * copied back to the ship controllers by OnGroupChanged, and tab anchors are refreshed through
 * UpdateCardPositionsForAllGroups, either at once or over the frames after MarkGroupsAsDirty.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Lib.Core.Components;
using Game.Entity;
using Game.Entity.Combat;
using Game.Controllers;
using Game.Controllers.Combat;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCardManager : TaldevexBehaviour
    {
        /// <summary>
        /// Raised at the end of OnGroupChanged, after every ship controller and ship view has been
        /// given its card's group.
        /// </summary>
        public Action OnGroupChangedCallback;
        /// <summary>
        /// Raised by SelectAllShipsInGroup with the group's int value, before that group's ships
        /// are selected.
        /// </summary>
        public Action<int> OnGroupSelectedCallback;
        /// <summary>
        /// Raised after selection changes made from a card click, a double tap, select-all, or an
        /// individual selection in the scene.
        /// </summary>
        public Action OnCardSelectedCallback;

        /// <summary>
        /// A slot's position in the row, counted from the left. FIRST..SIXTH are cast to and from
        /// 0..5 and used as indices into mSlotPositions and into the list from GetOrderedCardList.
        /// </summary>
        public enum CARD_ORDER
        {
            FIRST,
            SECOND,
            THIRD,
            FOURTH,
            FIFTH,
            SIXTH,
            NONE,
        }

        public GameObject mCombatCardPrefab;
        public UITable mLayoutTable;
        public CombatCardGroupManager mCombatCardGroups;
        /// <summary>
        /// If left empty in the inspector, Start fills it from child components. Cards are created
        /// only in the first mPlayerShips.Count slots.
        /// </summary>
        public CombatCardSlot[] mSlots;
        /// <summary>
        /// When true, ShiftSlots also tweens the dragged slot to the home position of the order it
        /// has just taken.
        /// </summary>
        public bool mCardSlotSnap;
        public bool mCardFixedY;

        CombatController mCombatController;
        CombatView mCombatView;
        List<CombatShipController> mPlayerShips;
        /// <summary>
        /// Local positions of the slots captured in Start in slot-array order, so mSlotPositions[k]
        /// is the resting position for order k.
        /// </summary>
        List<Vector3> mSlotPositions;
        List<int> mSelectedCards;
        List<CombatCard> mCombatCards;
        /// <summary>
        /// Highest slot index in use (player ship count minus one). Slot scans stop here so that
        /// unused slots are ignored.
        /// </summary>
        int mMaxSlotIndex;
        /// <summary>
        /// Group of the most recent selection, which ShiftShipSelection steps away from.
        /// </summary>
        CombatCardGroupManager.GROUPS mPreviousSelectionsGroup = CombatCardGroupManager.GROUPS.NONE;

        public List<CombatCard> CombatCards
        {
            get { return mCombatCards; }
        }

        bool mIsDragging;

        /// <summary>
        /// While a drag is in progress, enabled tabs switch to re-anchoring every update so they
        /// can follow the moving card. SetTabsAnchorOnEnable does nothing until the flag is
        /// cleared.
        /// </summary>
        public bool IsDragging
        {
            set
            {
                mIsDragging = value;
                for (int i = 0, imax = mCombatCardGroups.mTabs.Length; i < imax; ++i)
                {
                    if (mCombatCardGroups.mTabs[i].enabled && mIsDragging)
                    {
                        mCombatCardGroups.mTabs[i].SetAnchorOnUpdate();
                    }
                }
            }
            get { return mIsDragging; }
        }

        /// <summary>
        /// Restores enable-time anchoring on every enabled tab, and is called only once all slot
        /// tweens have stopped.
        /// </summary>
        void SetTabsAnchorOnEnable()
        {
            if (mIsDragging)
            {
                return;
            }

            for (int i = 0, imax = mCombatCardGroups.mTabs.Length; i < imax; ++i)
            {
                if (mCombatCardGroups.mTabs[i].enabled)
                {
                    mCombatCardGroups.mTabs[i].SetAnchorOnEnable();
                }
            }
        }


        void Start()
        {
            mSlotPositions = new List<Vector3>();
            mSelectedCards = new List<int>();
            mCombatCards = new List<CombatCard>();

            mLayoutTable.enabled = false;

            // mCombatView stays null when the current view is not a CombatView, which is why the
            // selection methods check it.
            if (RootView.Inst.CurrentView is CombatView)
            {
                mCombatView = RootView.Inst.CurrentView as CombatView;
            }

            RootView.Inst.SetHUDInCombatMode(true);

            if (RootView.Inst.CurrentController is CombatController)
            {
                mCombatController = RootView.Inst.CurrentController as CombatController;
                // Registers this manager on a static field of CombatView so the view can reach the
                // card row.
                CombatView.combatCardManager = this;

                mPlayerShips = new List<CombatShipController>();
                foreach (CombatShipController ship in mCombatController.Ships)
                {
                    if (ship.IsPlayerShip() && !ship.ShipWasSpawned)
                    {
                        mPlayerShips.Add(ship);
                    }
                }

                // With no player ships, no cards are built and no events are subscribed, but
                // OnGroupChanged below still runs over the empty card list.
                if (mPlayerShips.Count != 0)
                {
                    if (mSlots == null || mSlots.Length == 0)
                    {
                        mSlots = GetComponentsInChildren<CombatCardSlot>();
                    }

                    foreach (CombatCardSlot slot in mSlots)
                    {
                        mSlotPositions.Add(slot.transform.localPosition);
                    }

                    for (int i = 0; i < mSlots.Length; ++i)
                    {
                        // Slots past the ship count get no card, and the tab of the group with the
                        // same index is disabled.
                        if (i < mPlayerShips.Count)
                        {
                           
							GameObject shipChild = NGUITools.AddChild(mSlots[i].gameObject, mCombatCardPrefab);
                            CombatCard combatCardComponent = shipChild.GetComponent<CombatCard>();
                            if (combatCardComponent != null)
                            {
                                CombatShipController serverShip = mPlayerShips[i];
                                // A ship with a negative GroupIndex starts in a group of its own
                                // that matches its position. For example, the third ship with
                                // GroupIndex -1 goes into group 2.
                                int shipGroup = serverShip.GroupIndex >= 0 ? serverShip.GroupIndex : i;
                                combatCardComponent.Init(serverShip.FullContextStr.Replace("instances.combat.", string.Empty), i, i, (CombatCardGroupManager.GROUPS)shipGroup, this, mCombatCardGroups);
                                mCombatCardGroups.AddShipToGroup((CombatCardGroupManager.GROUPS)shipGroup, i);
                                mSlots[i].Order = (CARD_ORDER)i;
                                mCombatCards.Add(combatCardComponent);
                                combatCardComponent.Draggable = true;
                            }
                        }
                        else
                        {
                            mCombatCardGroups.EnableTabForGroup((CombatCardGroupManager.GROUPS)i, false);
                        }
                    }

                    // Anchors are computed first. AdjustOrder then pulls each grouped card next to
                    // another member of its group so that every group is contiguous in the row.
                    UpdateCardPositionsForAllGroups();

                    for (int i = (int)CombatCardGroupManager.GROUPS.START; i <= (int)CombatCardGroupManager.GROUPS.FIFTH; ++i)
                    {
                        List<int> cardsInGroup = mCombatCardGroups.GetShipsInGroupList((CombatCardGroupManager.GROUPS)i);
                        foreach (int cardIndex in cardsInGroup)
                        {
                            AdjustOrder(mCombatCards[cardIndex].Group, mCombatCards[cardIndex]);
                        }

                    }

                    // MaxGroups is also used in GetGroupRelativeCardPos as the highest order in
                    // use.
                    mCombatCardGroups.MaxGroups = (mPlayerShips.Count - 1);

                    mMaxSlotIndex = (mPlayerShips.Count - 1);

                    // Cards can be dragged only between the world x of the first slot and the
                    // world x of the last slot in use.
                    float minx = mSlots[0].gameObject.transform.position.x;
                    float maxx = mSlots[mMaxSlotIndex].gameObject.transform.position.x;

                    for (int i = 0; i < mCombatCards.Count; ++i)
                    {
                        mCombatCards[i].MaxDragX = maxx;
                        mCombatCards[i].MinDragX = minx;
                    }

                    // These are static events, and each one is removed again in OnTaldevexDestroy.
                    CombatView.onShipSelectedInScene += ToggleSelectShip;
                    CombatView.OnShipEscaped += HandleOnShipEscaped;
                    CombatView.onSelectAllShips += HandleonSelectAllShips;
                    CombatCard.onCombatCardClicked += SelectSingleShip;
                    CombatCard.onCombatCardDoubleTap += SelectAndCenterOnShip;
                    CombatCardGroupTab.onCombatCardTabClicked += SelectAllShipsInGroup;
                }
            }
            
            OnGroupChanged();
        }

        /// <summary>
        /// The bool argument is not used; select-all only raises the card-selection callback.
        /// </summary>
        void HandleonSelectAllShips (bool selectAll)
        {
            if (OnCardSelectedCallback != null)
            {
                OnCardSelectedCallback();
            }
        }

        /// <summary>
        /// A frame countdown, where -1 means idle. MarkGroupsAsDirty sets it to 11, so Update
        /// refreshes the anchors at counts 9, 6, 3 and 0 (four times over twelve frames) and then
        /// stops.
        /// </summary>
        int mUpdateInNumFrames = -1;
        void Update()
        {
            if (mUpdateInNumFrames < 0)
            {
                return;
            }

            //to avoid constantly resetting the transitions, we wait a few frames while the update is obtaining new positions and then update only on frame 3
            if (mUpdateInNumFrames % 3 == 0)
            {
                UpdateCardPositionsForAllGroups();
            }

            --mUpdateInNumFrames;
        }

        /// <summary>
        /// Lets the EntityHUD know must update its group positions.
        /// </summary>
        public void MarkGroupsAsDirty()
        {
            mUpdateInNumFrames = 11;
        }

        /// <summary>
        /// Ships outside mPlayerShips (for example spawned ships) give -1 and are ignored.
        /// Otherwise the player-ship index is used directly as the card index.
        /// </summary>
        void HandleOnShipEscaped(Ship ship)
        {
            int shipIndex = GetShipCardIndex(ship);
            if (shipIndex == -1)
            {
                return;
            }

            mCombatCards[shipIndex].OnShipEscape();
        }

        /// <summary>
        /// The events are static and would otherwise keep calling this manager after it has been
        /// destroyed.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            CombatCard.onCombatCardClicked -= SelectSingleShip;
            CombatCard.onCombatCardDoubleTap -= SelectAndCenterOnShip;
            CombatCardGroupTab.onCombatCardTabClicked -= SelectAllShipsInGroup;
            CombatView.onShipSelectedInScene -= ToggleSelectShip;
            CombatView.onSelectAllShips -= HandleonSelectAllShips;
            CombatView.OnShipEscaped -= HandleOnShipEscaped;
        }

        /// <summary>
        /// Marks the matching card as selected or deselected, then records an order in
        /// mCurrentSelected and a group in mPreviousSelectionsGroup, which ShiftShipSelection uses
        /// as its starting point.
        /// </summary>
        void ToggleSelectCardByShipIndex(int index, bool select)
        {
            for (int i = 0, imax = mCombatCards.Count; i < imax; ++i)
            {
                if (mCombatCards[i].ShipIndex == index)
                {
                    mCombatCards[i].ToggleSelect(select);
                    mCurrentSelected = mSlots[mCombatCards[index].SlotIndex].Order;

                    mPreviousSelectionsGroup = mCombatCards[index].Group;
                    break;
                }
            }
        }

        /// <summary>
        /// Tests the dragged card c, placed at pos, against every other card using rectangles the
        /// size of c's collider. It returns the first card whose rectangle centre falls inside c's
        /// rectangle, or null if none does. For example, with a 100x50 collider at (0,0), a card at
        /// (40,10) has its centre at (90,35) and is hit, while a card at (60,10) has its centre at
        /// (110,35) and is not.
        /// </summary>
        public CombatCard CollideWithCard(Vector3 pos, CombatCard c)
        {
            if (mCombatCards[0] != null)
            {
                Vector3 compSize = c.GetComponent<Collider>().bounds.size;
                Rect card = new Rect(pos.x, pos.y, compSize.x, compSize.y);
                for (int i = 0; i < mCombatCards.Count; ++i)
                {
                    if (mCombatCards[i].gameObject == c.gameObject)
                    {
                        continue;
                    }

                    Vector3 slotPos = mCombatCards[i].transform.position;

                    Vector3 slotCenter = new Rect(slotPos.x, slotPos.y, compSize.x, compSize.y).center;
                    
                    if (card.Contains(slotCenter))
                    {
                        return mCombatCards[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reorders the row while a slot is dragged. When the card overlaps another slot in use and
        /// has moved past that slot's x in the direction of travel, the dragged slot takes that
        /// slot's order. The slots in between each move one step back toward the dragged slot's old
        /// order. Only the first such slot is handled. For example, with the dragged slot at order
        /// 4 and the hit slot at order 1, the dragged slot becomes 1, the slots at 3 and 2 become 4
        /// and 3, and the hit slot becomes 2.
        /// </summary>
        public void ShiftSlots(int slotIndex, Vector3 cardPos)
        {
            if (mSlots != null)
            {
                CombatCardSlot colSlot = mSlots[slotIndex];

                UIWidget sWidget = colSlot.GetComponent<UIWidget>();

                Vector3 slotPos = colSlot.transform.position;
                // The rectangle takes the slot's y rather than the card's, so only horizontal
                // movement decides the overlap.
                Rect card = new Rect(cardPos.x, slotPos.y, sWidget.width, sWidget.height);

                for (int i = 0; i <= mMaxSlotIndex; ++i)
                {
                    if (i == slotIndex)
                    {
                        continue;
                    }

                    Vector3 slotPos2 = mSlots[i].transform.position;
                    Rect slot = new Rect(slotPos2.x, slotPos2.y, sWidget.width, sWidget.height);

                    if (card.Overlaps(slot))
                    {
                        if (((int)colSlot.Order > (int)mSlots[i].Order && cardPos.x <= slotPos2.x) ||
                            ((int)colSlot.Order < (int)mSlots[i].Order && cardPos.x >= slotPos2.x))
                        {
                            int previousSlotOrder = (int)colSlot.Order;
                            int diff = (int)colSlot.Order - (int)mSlots[i].Order;

                            mSlots[slotIndex].Order = mSlots[i].Order;

                            //iterate through all the slots so that we may shift the others accordingly
                            for (int j = 0; j < Mathf.Abs(diff) - 1; ++j)
                            {
                                // Walks outward from the dragged slot's old order. With diff 3 and
                                // old order 4, it fetches orders 3 and 2 and gives them 4 and 3.
                                int cardIndex = GetCardIndexBySlotOrder((CARD_ORDER)(diff > 0 ? previousSlotOrder - (j + 1) : previousSlotOrder + (j + 1)));
                                int slotNewOrder = (diff > 0 ? previousSlotOrder - j : previousSlotOrder + j);

                                mSlots[cardIndex].Order = (CARD_ORDER)slotNewOrder;
                                mSlots[cardIndex].TweenToNewPositionFrom(mSlots[cardIndex].transform.localPosition, mSlotPositions[slotNewOrder]);
                            }

                            // The hit slot lands one step from the dragged slot's new order. With
                            // an old order of 1 and diff -3, it gets 1 - (-2) = 3.
                            int finalSlotOrder = (diff > 0 ? previousSlotOrder - (diff - 1) : previousSlotOrder - (diff + 1));
                            mSlots[i].Order = (CARD_ORDER)finalSlotOrder;
                            mSlots[i].TweenToNewPositionFrom(mSlots[i].transform.localPosition, mSlotPositions[finalSlotOrder]);

                            if (mCardSlotSnap)
                            {
                                previousSlotOrder = (int)mSlots[slotIndex].Order;
                                mSlots[slotIndex].TweenToNewPositionFrom(mSlots[slotIndex].transform.localPosition, mSlotPositions[previousSlotOrder]);
                            }

                            break;
                        }
                    }
                }
            }
        }

        public void SetSlotPosition(int index, Vector3 position)
        {
            mSlots[index].transform.position = position;
        }

        public Transform GetSlotTransform(int index)
        {
            return mSlots[index].transform;
        }

        /// <summary>
        /// Decides where a card will sit in a group after it lands beside the card in
        /// colliderSlotIndex. If the card's order is greater than the collider's, the card is on
        /// the right. It is MIDDLE when the card at order+1 is also in the group, and RIGHT
        /// otherwise. If not, the card is on the left, and it is MIDDLE when the card at order-1 is
        /// in the group, and LEFT otherwise.
        /// </summary>
        public CombatCard.CARD_GROUP_POS GetGroupRelativeCardPos(CombatCardGroupManager.GROUPS group, int currentSlotIndex, int colliderSlotIndex)
        {
            int cardOrder = (int)mSlots[currentSlotIndex].Order;
            int index = -1;

            bool hasMiddle = false;
            if ((int)mSlots[currentSlotIndex].Order > (int)mSlots[colliderSlotIndex].Order)
            {

                if (cardOrder < mCombatCardGroups.MaxGroups)
                {
                    index = GetCardIndexBySlotOrder((CARD_ORDER)(cardOrder + 1));
                    if (index != -1 && mCombatCards[index].Group == group)
                    {
                        hasMiddle = true;
                    }
                }

                if (hasMiddle)
                {
                    return CombatCard.CARD_GROUP_POS.MIDDLE;
                }
                return CombatCard.CARD_GROUP_POS.RIGHT;

            }
            else
            {
                if (cardOrder > 0)
                {
                    index = GetCardIndexBySlotOrder((CARD_ORDER)(cardOrder - 1));
                    if (index != -1 && mCombatCards[index].Group == group)
                    {
                        hasMiddle = true;
                    }
                }

                if (hasMiddle)
                {
                    return CombatCard.CARD_GROUP_POS.MIDDLE;
                }
                return CombatCard.CARD_GROUP_POS.LEFT;
            }
        }

        public void UpdateTabAnchorsAdd(CombatCardGroupManager.GROUPS group, int slot, CombatCard.CARD_GROUP_POS pos)
        {
            mCombatCardGroups.UpdateTabAnchors(group, mSlots[slot].transform, pos);
        }

        /// <summary>
        /// When an edge card (LEFT or RIGHT) leaves a group, same-group neighbours at orders one
        /// below and one above take over that edge if GetNumberInGroup reports more than two.
        /// Otherwise their marker is set to NONE. A MIDDLE card changes no neighbour.
        /// </summary>
        public void UpdateTabAnchorsRemove(CombatCardGroupManager.GROUPS group, int slot, CombatCard.CARD_GROUP_POS pos)
        {
            if (pos == CombatCard.CARD_GROUP_POS.MIDDLE)
            {
                return;
            }

            int cardsInGroup = mCombatCardGroups.GetNumberInGroup(group);

            int order = (int)mSlots[slot].Order;
            int index = -1;

            if (slot <= mMaxSlotIndex && slot > 0)
            {
                index = GetCardIndexBySlotOrder((CARD_ORDER)(order - 1));
                if (index != -1 && mCombatCards[index].Group == group)
                {
                    if (cardsInGroup > 2)
                    {
                        mCombatCards[index].CardGroupPos = pos;
                    }
                    else
                    {
                        mCombatCards[index].CardGroupPos = CombatCard.CARD_GROUP_POS.NONE;
                    }
                }
            }
            if (slot >= 0 && slot < mMaxSlotIndex)
            {
                index = GetCardIndexBySlotOrder((CARD_ORDER)(order + 1));
                if (index != -1 && mCombatCards[index].Group == group && mCombatCards[index].Group == group)
                {
                    if (cardsInGroup > 2)
                    {
                        mCombatCards[index].CardGroupPos = pos;
                    }
                    else
                    {
                        mCombatCards[index].CardGroupPos = CombatCard.CARD_GROUP_POS.NONE;
                    }
                }
            }
        }

        /// <summary>
        /// Maps an order to a slot index and then to a card index, returning -1 when no slot in use
        /// holds that order.
        /// </summary>
        public int GetCardIndexBySlotOrder(CARD_ORDER order)
        {
            return GetCardIndexBySlotIndex(GetSlotIndexByOrder(order));
        }

        int GetSlotIndexByOrder(CARD_ORDER order)
        {
            for (int i = 0; i <= mMaxSlotIndex; ++i)
            {
                if (mSlots[i].Order == order)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the card whose SlotIndex is slot, or returns -1 if no card has it.
        /// </summary>
        int GetCardIndexBySlotIndex(int slot)
        {
            for (int i = 0, imax = mCombatCards.Count; i < imax; ++i)
            {
                if (mCombatCards[i].SlotIndex == slot)
                {
                    return i;
                }
            }
            return -1;
        }


        /// <summary>
        /// Tweens the dropped slot back to the home position of its order. It then looks at the
        /// slots in use at orders one below and one above, and returns their group only if both
        /// exist and share it. For example, with a drop at order 2 and orders 1 and 3 both in group
        /// 0, it returns group 0. With different groups, a single neighbour, or a bad index, it
        /// returns NONE.
        /// </summary>
        public CombatCardGroupManager.GROUPS SetDroppedCardSlotPosition(int index)
        {
            if (index < mSlots.Length && index >= 0 && mSlots[index] != null)
            {
                int order = (int)mSlots[index].Order;
                mSlots[index].TweenToNewPositionFrom(mSlots[index].transform.localPosition, mSlotPositions[order]);

                CombatCardGroupManager.GROUPS group = CombatCardGroupManager.GROUPS.NONE;
                for (int i = 0; i <= mMaxSlotIndex; ++i)
                {
                    if ((int)mSlots[i].Order == ((int)mSlots[index].Order + 1) || (int)mSlots[i].Order == ((int)mSlots[index].Order - 1))
                    {
                        if (group == CombatCardGroupManager.GROUPS.NONE)
                        {
                            // Card i is read for slot i, which relies on card i having been
                            // created in slot i.
                            group = mCombatCards[i].Group;
                        }
                        else if (group == mCombatCards[i].Group)
                        {
                            return mCombatCards[i].Group;
                        }
                        else
                        {
                            return CombatCardGroupManager.GROUPS.NONE;
                        }

                    }
                }
            }
            return CombatCardGroupManager.GROUPS.NONE;
        }

        /// <summary>
        /// The tab of the dragged card's group receives the inverse of the dragging flag, and all
        /// anchors are then recomputed.
        /// </summary>
        public void DraggingCard(CombatCardGroupManager.GROUPS group, bool dragging)
        {
            mCombatCardGroups.DraggingTabForGroup(group, !dragging);
            UpdateCardPositionsForAllGroups();
        }

        public void EnableTabsInGroup(CombatCardGroupManager.GROUPS group, bool enable)
        {
            mCombatCardGroups.EnableTabForGroup(group, enable);
        }

        void SelectAllCards(bool select)
        {
            for (int i = 0, imax = mCombatCards.Count; i < imax; ++i)
            {
                mCombatCards[i].ToggleSelect(select);
            }
        }

        /// <summary>
        /// If the double-tapped ship was not already selected, the whole selection is cleared
        /// first. A ship that was already selected keeps the rest of the selection. The callback
        /// fires even when CentreOnShip skips a dead card.
        /// </summary>
        void SelectAndCenterOnShip(int shipIndex)
        {
            Ship ship = (Ship)mCombatView.GetEntityFromController(mPlayerShips[shipIndex]);

            if (!ship.IsSelected)
            {
                mCombatView.UnselectAllShips(false, null);
            }

            CentreOnShip(shipIndex);

            if (OnCardSelectedCallback != null)
            {
                OnCardSelectedCallback();
            }
        }

        /// <summary>
        /// Does nothing for a dead card or when there is no combat view. Otherwise it selects the
        /// ship in the scene and on its card, then scrolls the camera to it.
        /// </summary>
        void CentreOnShip(int shipIndex)
        {
            if (mCombatView != null && !mCombatCards[shipIndex].IsDead)
            {
                Ship ship = (Ship)mCombatView.GetEntityFromController(mPlayerShips[shipIndex]);

                mCombatView.SelectShip(ship, true, true, false);
                ToggleSelectCardByShipIndex(shipIndex, true);
                mCombatView.ScrollToShip(ship, true, 0.25f);
            }
        }

        /// <summary>
        /// Mirrors a selection made in the scene onto the matching card. The callback is raised
        /// only when the input manager's last processed action is SelectShipIndividual.
        /// </summary>
        public void ToggleSelectShip(Ship s, bool select)
        {
            for (int i = 0; i < mPlayerShips.Count; ++i)
            {
                if (mPlayerShips[i] == s.Controller)
                {
                    ToggleSelectCardByShipIndex(i, select);
                    if (Lib.Core.Utils.Singleton<Lib.Engine.Event.InputManager>.Inst.LastProcessedAction == "SelectShipIndividual")
                    {
                        if (OnCardSelectedCallback != null)
                        {
                            OnCardSelectedCallback();
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Index of the ship in mPlayerShips, found by comparing controllers, which is also its
        /// card index. Returns -1 for ships that have no card.
        /// </summary>
        public int GetShipCardIndex(Ship s)
        {
            for (int i = 0; i < mPlayerShips.Count; ++i)
            {
                if (mPlayerShips[i] == s.Controller)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Clears all ship and card selection, then selects the given ship unless its card is dead.
        /// The callback still fires when nothing ends up selected. Indices at or above the player
        /// ship count are ignored.
        /// </summary>
        void SelectSingleShip(int shipIndex)
        {

            if (mCombatView != null && shipIndex < mPlayerShips.Count)
            {
                mCombatView.UnselectAllShips(false, null);
                SelectAllCards(false);
                if (!mCombatCards[shipIndex].IsDead)
                {
                    Ship ship = (Ship)mCombatView.GetEntityFromController(mPlayerShips[shipIndex]);

                    mCombatView.SelectShip(ship, true, true, false);
                    ToggleSelectCardByShipIndex(shipIndex, true);
                    mSelectedCards.Add(shipIndex);
                }
                if (OnCardSelectedCallback != null)
                {
                    OnCardSelectedCallback();
                }
            }
        }

        /// <summary>
        /// Copies each card's group into its ship controller. The view is notified only when the
        /// value actually changes, while the ship entity is always given the group as a 1-based
        /// number (group 0 is passed as 1).
        /// </summary>
        public void OnGroupChanged()
        {
            for (int i = 0, imax = mCombatCards.Count; i < imax; ++i)
            {
                CombatShipController curr = mPlayerShips[mCombatCards[i].ShipIndex];
                if (curr.GroupIndex != (int)mCombatCards[i].Group)
                {
                    mCombatView.OnGroupChanged((int)curr.ServerIndex, (int)mCombatCards[i].Group);
                    curr.GroupIndex = (int)mCombatCards[i].Group;
                }
                Ship ship = (Ship)mCombatView.GetEntityFromController(curr);
                if (ship != null)
                {
                    ship.OnShipGroupChanged((int)mCombatCards[i].Group + 1);
                }
            }

            if (OnGroupChangedCallback != null)
            {
                OnGroupChangedCallback();
            }

        }

        public void SelectAllShipsInGroup(CombatCardGroupManager.GROUPS group)
        {
            // Rejects NONE and any value outside START..FIFTH before the current selection is
            // cleared.
            if (group < CombatCardGroupManager.GROUPS.START || group > CombatCardGroupManager.GROUPS.FIFTH)
            {
                return;
            }

            mCombatView.UnselectAllShips(false, null);
            SelectAllCards(false);

            int[] ships = mCombatCardGroups.GetShipsInGroup(group);
            if (OnGroupSelectedCallback != null)
            {
                OnGroupSelectedCallback((int)group);
            }

            for (int i = 0; i < ships.Length; ++i)
            {
                SelectShip(ships[i]);
            }
            mCombatController.IsAGroupCurrentlySelected(true);
        }

        /// <summary>
        /// Unlike SelectSingleShip, this does not clear the selection first, so repeated calls add
        /// up to a group selection. Dead cards are skipped.
        /// </summary>
        void SelectShip(int shipIndex)
        {

            if (mCombatView != null && shipIndex < mPlayerShips.Count && !mCombatCards[shipIndex].IsDead)
            {
                Ship ship = (Ship)mCombatView.GetEntityFromController(mPlayerShips[shipIndex]);

                mCombatView.SelectShip(ship, true, true, false);
                ToggleSelectCardByShipIndex(shipIndex, true);
                mSelectedCards.Add(shipIndex);
            }
        }


        /// <summary>
        /// groupNumber is 1-based and is capped at the card count. For example, 8 with four cards
        /// becomes group index 3. The method returns early if the conversion gives NONE.
        /// </summary>
        public void AddShipToGroup(Ship ship, int groupNumber)
        {
            if (groupNumber > mCombatCards.Count)
            {
                groupNumber = mCombatCards.Count;
            }

            CombatCardGroupManager.GROUPS group = (CombatCardGroupManager.GROUPS)(groupNumber - 1);

            if (group == CombatCardGroupManager.GROUPS.NONE)
            {
                return;
            }

            int shipIndex = GetShipCardIndex(ship);

            for (int i = 0; i < mCombatCards.Count; ++i)
            {
                if (mCombatCards[i].ShipIndex == shipIndex)
                {
                    //ensure UI state is set so the middle card is able to change groups, specially if we are moving card from in the middle of the group
                    if (mCombatCards[i].Group != group && mCombatCards[i].CardGroupPos == CombatCard.CARD_GROUP_POS.MIDDLE)
                    {
                        // Moves the middle card to the last order before it leaves its group, so
                        // the remaining members close up and stay next to each other.
                        List<CombatCard> orderedCards = GetOrderedCardList();
                        orderedCards.Remove(mCombatCards[i]);
                        orderedCards.Add(mCombatCards[i]);
                        SetCardsToThisOrder(orderedCards);
                    }

                    // The card first leaves its group for the empty pool, then joins the target
                    // group, and AdjustOrder moves it next to its new group.
                    mCombatCards[i].RemoveShipFromGroupAddToEmpty();
                    mCombatCards[i].RemoveAndAddShipFromToGroup(group);

                    AdjustOrder(group, mCombatCards[i]);
                }
            }
        }

        public void UpdateCardPositionsForAllGroups()
        {
            for (int i = (int)CombatCardGroupManager.GROUPS.START; i <= (int)CombatCardGroupManager.GROUPS.FIFTH; ++i)
            {
                UpdateCardPositionOnGroup((CombatCardGroupManager.GROUPS)i);
            }
        }

        /// <summary>
        /// Among the cards in the group, the one with the lowest order is marked LEFT, the one with
        /// the highest order RIGHT, and the rest MIDDLE. A lone card gets NONE. Every member's tab
        /// anchor is then updated. For example, members at orders 1, 2 and 3 become LEFT, MIDDLE
        /// and RIGHT.
        /// </summary>
        public void UpdateCardPositionOnGroup(CombatCardGroupManager.GROUPS group)
        {
            if (group == CombatCardGroupManager.GROUPS.NONE)
            {
                return;
            }
            int min = mCombatCards.Count;
            int minIndex = -1;
            int max = 0;
            int maxIndex = -1;

            int[] isOnGroup = new int[mCombatCards.Count];
            for (int i = 0; i < mCombatCards.Count; ++i)
            {
                if (mCombatCards[i].Group == group)
                {
                    int order = (int)mSlots[mCombatCards[i].SlotIndex].Order;
                    if (order > max)
                    {
                        max = order;
                        maxIndex = i;
                    }

                    if (order < min)
                    {
                        min = order;
                        minIndex = i;
                    }
                    isOnGroup[i] = (int)CombatCard.CARD_GROUP_POS.MIDDLE;
                }
                else
                {
                    // -1 marks cards outside the group, whose CardGroupPos is left unchanged
                    // below.
                    isOnGroup[i] = -1;
                }
            }

            // Because max starts at 0 and the test is strict, a single member at order 0 sets only
            // minIndex. Taking the larger index still finds that member.
            if (maxIndex == -1 || minIndex == -1 || maxIndex == minIndex)
            {
                int index = Mathf.Max(minIndex, maxIndex);
                if (index >= 0)
                {
                    isOnGroup[index] = (int)CombatCard.CARD_GROUP_POS.NONE;
                }
            }
            else
            {
                isOnGroup[maxIndex] = (int)CombatCard.CARD_GROUP_POS.RIGHT;
                isOnGroup[minIndex] = (int)CombatCard.CARD_GROUP_POS.LEFT;
            }

            for (int i = 0; i < mCombatCards.Count; ++i)
            {
                if (isOnGroup[i] != -1)
                {
                    mCombatCards[i].CardGroupPos = (CombatCard.CARD_GROUP_POS)isOnGroup[i];
                }

                if (mCombatCards[i].Group == group)
                {
                    mCombatCardGroups.UpdateTabAnchors(group, mSlots[mCombatCards[i].SlotIndex].transform, mCombatCards[i].CardGroupPos);
                }
            }
        }

        /// <summary>
        /// Does nothing if the group has at most one card or if the card already has a group member
        /// at an adjacent order. Otherwise it looks left for the nearest group member and inserts
        /// the card just before it, or, failing that, looks right and inserts the card just before
        /// the nearest member there. For example, with the card at order 4 and a member at order 1,
        /// the card moves to order 1 and the member moves to 2.
        /// </summary>
        public void AdjustOrder(CombatCardGroupManager.GROUPS group, CombatCard card)
        {
            bool shouldAdjust = true;
            CARD_ORDER currentOrder = mSlots[card.SlotIndex].Order;
            int cardsInGroup = 0;

            for (int i = 0, imax = mCombatCards.Count; i < imax; ++i)
            {
                CARD_ORDER slotOrder = mSlots[mCombatCards[i].SlotIndex].Order;
                if (mCombatCards[i].Group == group)
                {
                    ++cardsInGroup;
                    if ((int)slotOrder - 1 == (int)currentOrder || (int)slotOrder + 1 == (int)currentOrder)
                    {
                        shouldAdjust = false;
                    }
                }
            }

            if (cardsInGroup <= 1 || !shouldAdjust)
            {
                return;
            }

            List<CombatCard> orderedCards = GetOrderedCardList();
            bool foundGroupCard = false;
            int destinationIndex = -1;

            if (currentOrder != CombatCardManager.CARD_ORDER.FIRST)
            {
                for (int i = (int)currentOrder - 1; i >= 0; --i)
                {
                    if (orderedCards[i].Group == group)
                    {
                        foundGroupCard = true;
                        destinationIndex = i + 1;
                        break;
                    }
                }
            }
            if (destinationIndex == -1 && currentOrder != CombatCardManager.CARD_ORDER.SIXTH)
            {
                for (int i = (int)currentOrder + 1; i <= 5; ++i)
                {
                    if (orderedCards[i].Group == group)
                    {
                        destinationIndex = i - 1;
                        break;
                    }
                }
            }

            if (destinationIndex == -1)
            {
                return;//should not happen, but can happen when we have at least cards in previous slots from 2 different groups, 
                // like 1, 2 and 0(being dragged).... we cant move to slot 1 even though 1 is in the same group since our default behavior is to
                //move it to the left, which leads to this INVALID state. If any change ever happens, this method will be called again anyway. 
            }

            orderedCards.Remove(card);
            if (foundGroupCard)
            {
                // Removing the card shifts the later entries left by one, and this decrement then
                // puts the card at the found member's old index, just ahead of it.
                --destinationIndex;
            }
            orderedCards.Insert(destinationIndex, card);
            SetCardsToThisOrder(orderedCards);
        }

        /// <summary>
        /// Returns a list where index k holds the card whose slot has order k. Entries stay null
        /// for any order that no card holds.
        /// </summary>
        public List<CombatCard> GetOrderedCardList()
        {
            List<CombatCard> orderedCards = new List<CombatCard>();
            for (int i = 0; i < mCombatCards.Count; ++i)
            {
                orderedCards.Add(null);
            }
            for (int i = 0; i < mCombatCards.Count; ++i)
            {
                orderedCards[(int)mSlots[mCombatCards[i].SlotIndex].Order] = mCombatCards[i];
            }

            return orderedCards;
        }

        /// <summary>
        /// Gives the card at list index i the order i, and tweens only the slots whose order
        /// actually changes.
        /// </summary>
        public void SetCardsToThisOrder(List<CombatCard> orderedCards)
        {
            for (int i = 0; i < orderedCards.Count; ++i)
            {
                CombatCardSlot slot = mSlots[orderedCards[i].SlotIndex];
                if ((int)slot.Order != i)
                {
                    slot.Order = (CARD_ORDER)i;
                    slot.TweenToNewPositionFrom(slot.transform.localPosition, mSlotPositions[(int)slot.Order]);
                }
            }
        }

        /// <summary>
        /// groupNumber is 1-based and, unlike in AddShipToGroup and CreateGroup, is not capped.
        /// Every member returns to the empty pool with its edge marker cleared, and the row order
        /// is not changed.
        /// </summary>
        public void EmptyGroup(int groupNumber)
        {
            CombatCardGroupManager.GROUPS group = (CombatCardGroupManager.GROUPS)(groupNumber - 1);
            if (group == CombatCardGroupManager.GROUPS.NONE)
            {
                return;
            }

            for (int i = 0; i < mCombatCards.Count; ++i)
            {
                if (mCombatCards[i].Group == group)
                {
                    mCombatCards[i].RemoveShipFromGroupAddToEmpty();
                    mCombatCards[i].CardGroupPos = CombatCard.CARD_GROUP_POS.NONE;
                }
            }
        }

        /// <summary>
        /// Adds each listed ship to the group and crosses it off a snapshot of the group's previous
        /// members. Previous members that are not in the list then leave the group and are moved
        /// one by one to the end of the row. For example, if the group held cards 0 and 2 and the
        /// list holds cards 2 and 3, card 0 leaves and moves to the last order.
        /// </summary>
        public void CreateGroup(List<Ship> ships, int groupNumber)
        {
            if (groupNumber > mCombatCards.Count)
            {
                groupNumber = mCombatCards.Count;
            }
            CombatCardGroupManager.GROUPS group = (CombatCardGroupManager.GROUPS)(groupNumber - 1);
            if (group == CombatCardGroupManager.GROUPS.NONE)
            {
                return;
            }

            int[] oldGroup = mCombatCardGroups.GetShipsInGroup(group);
            for (int i = 0; i < ships.Count; ++i)
            {
                AddShipToGroup(ships[i], groupNumber);
                int shipNumber = GetShipCardIndex(ships[i]);
                for (int j = 0; j < oldGroup.Length; ++j)
                {
                    if (oldGroup[j] == shipNumber)
                    {
                        oldGroup[j] = -1;
                    }
                }
            }

            if (oldGroup.Length == 0)
            {
                return;
            }

            List<CombatCard> orderedCards = GetOrderedCardList();
            for (int i = 0; i < oldGroup.Length; ++i)
            {
                if (oldGroup[i] != -1)
                {
                    mCombatCards[oldGroup[i]].RemoveShipFromGroupAddToEmpty();
                    orderedCards.Remove(mCombatCards[oldGroup[i]]);
                    orderedCards.Add(mCombatCards[oldGroup[i]]);
                    SetCardsToThisOrder(orderedCards);
                }
            }
        }

        /// <summary>
        /// Order of the most recently selected card, from which ShiftShipSelection steps.
        /// </summary>
        CARD_ORDER mCurrentSelected = CARD_ORDER.FIRST;

        public void ShiftShipSelection(int dir)
        {
            CombatCardGroupManager.GROUPS group = mPreviousSelectionsGroup;
            // Steps through orders, wrapping between the last used order and FIRST, until it reaches
            // a different group; it gives up after one step per card.
            for (int i = 0; (group == mPreviousSelectionsGroup || group == CombatCardGroupManager.GROUPS.NONE) && i < mCombatCards.Count; ++i)
            {
                mCurrentSelected = (CARD_ORDER)((int)mCurrentSelected + dir);
                // Steps that go past the last slot in use wrap to FIRST, and steps that go before
                // FIRST wrap to the last slot in use.
                if ((int)mCurrentSelected > mMaxSlotIndex)
                {
                    mCurrentSelected = CARD_ORDER.FIRST;
                }
                else if ((int)mCurrentSelected < (int)CARD_ORDER.FIRST)
                {
                    mCurrentSelected = (CARD_ORDER)mMaxSlotIndex;
                }
                int index = GetCardIndexBySlotOrder(mCurrentSelected);
                if (index != -1 && index < mCombatCards.Count)
                {
                    group = mCombatCards[index].Group;
                }
            }

            // If every step stayed in the same group, that group is selected again. For example,
            // with the last selection in group 0 at order 1 and group 1 at order 2, a dir of 1
            // selects group 1.
            if (group != CombatCardGroupManager.GROUPS.NONE)
            {
                SelectAllShipsInGroup(group);
                mPreviousSelectionsGroup = group;
            }
        }

        /// <summary>
        /// Called as each slot tween ends, and tab anchoring is restored only when no slot's tween
        /// is still running.
        /// </summary>
        public void OnSlotCardTweenFinished()
        {
            for (int i = 0; i < mSlots.Length; ++i)
            {
                if (mSlots[i].TweenIsRunning())
                {
                    return;
                }
            }
            SetTabsAnchorOnEnable();
        }
    }
}
