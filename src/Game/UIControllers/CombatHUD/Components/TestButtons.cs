/*
 * Two test buttons toggle the card manager's slot snapping flag and fixed pitch flag, and each
 * shows a highlight sprite while its flag is true. Start matches the sprites to the current flags
 * and hooks the clicks. The delegates are kept in fields so the same instances can be removed on
 * destroy.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.CombatHUD.Components
{
    public class TestButtons : TaldevexBehaviour
    {
        public UIButton mFixedY;    // perspective pitch
        public UIButton mSnapSlot;  // snap to slots

        public UISprite mFixedYSelected; // the highlighted sprite to represent this pitch
        public UISprite mSnapSlotSelected; // the highlighted sprite to represent this pitch

        public CombatCardManager mCombatCardManager;

        private EventDelegate mSlotClicked;
        private EventDelegate mFixedYClicked;

        void Start()
        {
            NGUITools.SetActive(mSnapSlotSelected.gameObject, mCombatCardManager.mCardSlotSnap);
            NGUITools.SetActive(mFixedYSelected.gameObject, mCombatCardManager.mCardFixedY);

            // NGUI resolves these delegates by method name, so renaming the handlers breaks the
            // clicks.
            mSlotClicked = new EventDelegate(this, "OnSnapClicked");
            mFixedYClicked = new EventDelegate(this, "OnFixedYClicked");
            mFixedY.onClick.Add(mFixedYClicked);
            mSnapSlot.onClick.Add(mSlotClicked);
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            mFixedY.onClick.Remove(mFixedYClicked);
            mSnapSlot.onClick.Remove(mSlotClicked);
        }

        void OnSnapClicked()
        {
            mCombatCardManager.mCardSlotSnap = !mCombatCardManager.mCardSlotSnap;
            NGUITools.SetActive(mSnapSlotSelected.gameObject, mCombatCardManager.mCardSlotSnap);
        }

        void OnFixedYClicked()
        {
            mCombatCardManager.mCardFixedY = !mCombatCardManager.mCardFixedY;
            NGUITools.SetActive(mFixedYSelected.gameObject, mCombatCardManager.mCardFixedY);
        }
    }
}
