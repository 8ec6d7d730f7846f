/*
 * Holds one slot's place in the card row and moves the slot by replaying its TweenPosition between
 * two local positions.
 */
using UnityEngine;
using Lib.Core.Components;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCardSlot : TaldevexBehaviour
    {
        public TweenPosition mTween;

        CombatCardManager.CARD_ORDER mOrder;
        public CombatCardManager.CARD_ORDER Order
        {
            get { return mOrder; }
            set { mOrder = value; }
        }

        public void TweenToNewPositionFrom(Vector3 oldPos, Vector3 newPos)
        {
            // Resetting first lets the tween restart from the new start point even if it was
            // already running.
            mTween.ResetToBeginning();
            mTween.from = oldPos;
            mTween.to = newPos;
            mTween.PlayForward();
        }

        public bool TweenIsRunning()
        {
            return mTween.enabled;
        }


    }
}
