/*
 * Shows a close button only after a delay. The component disables itself in Awake, so Update runs
 * only while a timer is active. StartTimer hides the button, resets the elapsed time and enables
 * the component. Update adds Time.deltaTime until the elapsed time exceeds m_CloseTime, then shows
 * the button and disables itself again. Pressing the button either invokes the inspector-assigned
 * event or closes the dialog and, when a popup name is set, opens a message-box popup.
 */
using System;

using UnityEngine;
using UnityEngine.Events;

using Lib.Core.Components;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.Common
{
    public class CloseButtonTimerComponent : TaldevexBehaviour
    {
        [SerializeField]
        private float m_CloseTime = 60.0f;

        [SerializeField]
        private GameObject m_ButtonContainer;

        [SerializeField]
        private DialogController m_DialogController;

        [SerializeField]
        private string m_PopupString = "mbcd";

        [SerializeField]
        private bool m_AutoStart = false;

        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField]
        private ButtonClickedEvent m_ButtonClickedEvent;

        private float mCurrentTime = 0.0f;

        private void Awake()
        {
            // Disabled behaviours get no Update calls, so the timer does not run until StartTimer.
            enabled = false;

            ShowButton(false);

            if (m_AutoStart)
            {
                StartTimer();
            }
        }

        private void Update()
        {
            // The check is strictly greater. With the default of 60, the button appears on the
            // first frame after the elapsed time passes 60 seconds.
            if (mCurrentTime > m_CloseTime)
            {
                enabled = false;
                ShowButton(true);
            }
            else
            {
                mCurrentTime += Time.deltaTime;
            }
        }

        public void StartTimer()
        {
            ShowButton(false);

            enabled = true;
            mCurrentTime = 0.0f;
        }

        private void ShowButton(bool visible)
        {
            m_ButtonContainer.SetActive(visible);
        }

        public void OnCloseButtonPressed()
        {
            // Only listeners assigned in the inspector count. Listeners added at runtime alone do
            // not stop the dialog from closing.
            if (m_ButtonClickedEvent != null && m_ButtonClickedEvent.GetPersistentEventCount() > 0)
            {
                m_ButtonClickedEvent.Invoke();
                return;
            }

            m_DialogController.BackButtonClose();

            // An empty popup name closes the dialog without any follow-up popup.
            if (!string.IsNullOrEmpty(m_PopupString))
            {
                SpawnConfirmPopup();
            }
        }

        private void SpawnConfirmPopup()
        {
            ContextPathComponent contextPath = m_DialogController.GetComponent<ContextPathComponent>();
            // The popup name is used both as the popup id and as the last part of its context
            // path. The dialog's context path is passed when it has a ContextPathComponent, and an
            // empty string otherwise.
            GameEventManager.Inst.AddPopupDialog(m_PopupString, "/dialog.messagebox." + m_PopupString, null, contextPath != null ? contextPath.FullContextPath : string.Empty, string.Empty);
        }
    }
}
