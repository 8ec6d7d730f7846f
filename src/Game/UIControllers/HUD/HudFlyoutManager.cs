/*
 * Coordinates the serialized flyout buttons by subscribing to each one's OnFlyoutOpened and
 * force-closing every other button when one opens. On Awake it also writes none to hud.flyoutState
 * if that value does not exist yet. It lets callers open a flyout by its name, which goes through
 * the button's normal toggle and therefore through the same close-the-others event.
 */
using UnityEngine;
using Lib.Core.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.HUD
{
    public class HudFlyoutManager : TaldevexBehaviour
    {
        [SerializeField]
        private HudFlyoutButton[] m_FlyoutButtons;

        protected virtual void Awake()
        {
            RegisterButtonListeners();

            if (Context.Root.Exists("hud.flyoutState") == null)
            {
                Context.Root["/hud.flyoutState"] = "none";
            }
        }

        protected override void OnTaldevexDestroy()
        {
            UnregisterButtonListeners();
            base.OnTaldevexDestroy();
        }

        private void RegisterButtonListeners()
        {
            // Unsubscribing first keeps a repeated registration from attaching the handler twice
            // to the same button.
            UnregisterButtonListeners();

            for (int i = 0; i < m_FlyoutButtons.Length; i++)
            {
                m_FlyoutButtons[i].OnFlyoutOpened += HandleOnFlyoutOpened;
            }
        }

        private void UnregisterButtonListeners()
        {
            for (int i = 0; i < m_FlyoutButtons.Length; i++)
            {
                m_FlyoutButtons[i].OnFlyoutOpened -= HandleOnFlyoutOpened;
            }
        }

        public void HandleOnFlyoutOpened(HudFlyoutButton button)
        {
            for (int i = 0; i < m_FlyoutButtons.Length; i++)
            {
                if (m_FlyoutButtons[i] != button)
                {
                    m_FlyoutButtons[i].ForceCloseExpansion();
                }
            }
        }

        /// <summary>
        /// Opens only the first button whose FlyoutName matches, and no match does nothing. If that
        /// button's one-second wait blocks the toggle, nothing opens.
        /// </summary>
        public void OpenFlyout(string name)
        {
            foreach (HudFlyoutButton button in m_FlyoutButtons)
            {
                if (button.FlyoutName == name)
                {
                    button.SetOpenState(true);
                    break;
                }
            }
        }
    }
}
