/*
 * Keeps a row of quick-select buttons in step with the card manager's groups. On every group
 * change it walks the cards in slot order, collects each group that has adjacent cards, and shows
 * one button per group, labelled with its 1-based number. A click parses that label back into a
 * group and asks the manager to select its ships. The group-selected and card-selected callbacks
 * then set each button's selected state. The label text is the only link between a button and its
 * group.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Components;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCardGroupQuickSelectController : TaldevexBehaviour
    {
        [SerializeField]
        private CombatCardManager m_CardManager;
        [SerializeField]
        private GameObject[] m_Buttons;
        [SerializeField]
        private UILabel[] m_ButtonLabels;

        private void Awake()
        {
            // Removing each handler before adding it keeps exactly one subscription, even if Awake
            // runs again.
            m_CardManager.OnGroupChangedCallback -= OnGroupChanged;
            m_CardManager.OnGroupChangedCallback += OnGroupChanged;

            m_CardManager.OnGroupSelectedCallback -= OnGroupSelected;
            m_CardManager.OnGroupSelectedCallback += OnGroupSelected;

            m_CardManager.OnCardSelectedCallback -= OnGroupUnselected;
            m_CardManager.OnCardSelectedCallback += OnGroupUnselected;
        }

        protected override void OnTaldevexDestroy()
        {
            m_CardManager.OnGroupChangedCallback -= OnGroupChanged;
            m_CardManager.OnGroupSelectedCallback -= OnGroupSelected;
            m_CardManager.OnCardSelectedCallback -= OnGroupUnselected;

            base.OnTaldevexDestroy();
        }

        private void OnGroupChanged()
        {
            List<CombatCard> cards = m_CardManager.CombatCards;

            List<int> groups = new List<int>();
            
            int lastGroup = -1;
            for (int i = 0; i < cards.Count; i++)
            {
                // Cards are visited in slot order rather than list order: i is cast to CARD_ORDER
                // and mapped to a card index.
                int index = m_CardManager.GetCardIndexBySlotOrder((CombatCardManager.CARD_ORDER)i);
                int group = (int)cards[index].Group;
                // A group is recorded at its second adjacent card, unless it was the last one
                // recorded. For example, groups 0,0,NONE,1,2,2 in slot order give [0,2]. Group 1
                // has a single card, so it gets no button.
                if (cards[index].Group != CombatCardGroupManager.GROUPS.NONE && lastGroup == group && (groups.Count == 0 || groups[groups.Count - 1] != group))
                {
                    groups.Add(group);
                }
                lastGroup = group;
            }

            // Buttons past the number of groups are hidden and their tween reset. m_ButtonLabels
            // must be at least as long as m_Buttons.
            for (int i = 0; i < m_Buttons.Length; i++)
            {
                var tweenPos = m_Buttons[i].GetComponent<TweenPosition>();
                bool hasGroup = i < groups.Count;
                m_Buttons[i].SetActive(hasGroup);
                if (hasGroup)
                {
                    // The label is 1-based, so group 2 shows "3".
                    m_ButtonLabels[i].text = (groups[i] + 1).ToString();

                    if (tweenPos != null)
                        tweenPos.PlayForward();
                }
                else
                {
                    if (tweenPos != null)
                        tweenPos.ResetToBeginning();
                }
            }
        }

        public void OnItemClicked(int id)
        {
            // id is the 1-based button position. A label of "3" becomes 2, which is THIRD. The
            // label must hold a number, or int.Parse throws.
            CombatCardGroupManager.GROUPS group = (CombatCardGroupManager.GROUPS)(int.Parse(m_ButtonLabels[id - 1].text) - 1);
            Debug.Log("OnItemClicked: " + id + " - " + group);
            m_CardManager.SelectAllShipsInGroup(group);
        }

        private void OnGroupSelected(int group)
        {
            for (int i = 0; i < m_Buttons.Length; i++)
            {
                // A button is matched to the group by comparing its label text with the group
                // shifted to 1-based.
                bool selected = m_ButtonLabels[i].text == (group + 1).ToString();
                m_Buttons[i].GetComponent<global::Game.UIControllers.Common.SimpleButton>().Button.Selected = selected;
            }
        }

        /// <summary>
        /// This is hooked to card selection, so picking a single card clears every group button.
        /// </summary>
        private void OnGroupUnselected()
        {
            for (int i = 0; i < m_Buttons.Length; i++)
            {
                m_Buttons[i].GetComponent<global::Game.UIControllers.Common.SimpleButton>().Button.Selected = false;
            }
        }
    }
}
