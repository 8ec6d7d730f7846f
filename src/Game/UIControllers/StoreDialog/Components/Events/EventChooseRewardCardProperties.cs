/*
 * A relay on the reward card prefab. Its UI_ methods, bound to the card's buttons, raise the
 * matching event with the card itself as the argument. Start removes the brag button on platforms
 * where PlatformComms.CanBrag is false.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Game.Entity;

namespace Game.UIControllers.StoreDialog.Components.Events
{
    public sealed class EventChooseRewardCardProperties : TaldevexBehaviour
    {
        public event EventCardPropertyEvent OnBragButtonClick;
        public event EventCardPropertyEvent OnInfoButtonClick;
        public event EventCardPropertyEvent OnClaimButtonClick;

        [UnityEngine.SerializeField]
        private UnityEngine.GameObject m_InfoButton;
        [UnityEngine.SerializeField]
        private UnityEngine.GameObject m_BragButton;

        public void Start()
        {
            if (!Singleton<RootView>.Inst.PlatformComms.CanBrag && m_BragButton != null)
            {
                UnityEngine.Object.Destroy(m_BragButton);
                m_BragButton = null;
            }
        }

        /// <summary>
        /// Called by the popup's PrizeComponents to show or hide the info button. Does nothing when
        /// no info button is assigned.
        /// </summary>
        public void SetInfoButtonActive(bool active)
        {
            if (m_InfoButton != null)
            {
                m_InfoButton.SetActive(active);
            }
        }
        public void UI_OnBragButtonClick()
        {
            // Each click handler does nothing when nothing is subscribed.
            if (OnBragButtonClick != null)
            {
                OnBragButtonClick(this);
            }
        }

        public void UI_OnInfoButtonClick()
        {
            if (OnInfoButtonClick != null)
            {
                OnInfoButtonClick(this);
            }
        }

        public void UI_OnClaimButtonClick()
        {
            if (OnClaimButtonClick != null)
            {
                OnClaimButtonClick(this);
            }
        }
    }
}
