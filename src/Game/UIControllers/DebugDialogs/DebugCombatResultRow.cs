/*
 * Displays one row of combat-test results, with one side for the player fleet and one for the
 * enemy template. SetPlayerData fills the side chosen by player: the name with the level in
 * brackets, the remaining health as a percent, and the SD value. It also colours the SD label red
 * above 20 and tints the side's sprite with the win colour when health is above 0. SetTime writes
 * the given string to the time label.
 */
using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Game.UIControllers.DebugDialogs
{
    public class DebugCombatResultRow : MonoBehaviour
    {
        [SerializeField]
        private UILabel m_PlayerNameLabel;
        [SerializeField]
        private UILabel m_TemplateLabel;
        [SerializeField]
        private UILabel m_PlayerHealthLabel;
        [SerializeField]
        private UILabel m_PlayerSDLabel;
        [SerializeField]
        private UILabel m_TemplateHealthLabel;
        [SerializeField]
        private UILabel m_TemplateSDLabel;
        [SerializeField]
        private UILabel m_TimeLabel;
        [SerializeField]
        private UISprite m_PlayerSprite;
        [SerializeField]
        private UISprite m_TemplateSprite;
        [SerializeField]
        private Color m_WinColour;
        [SerializeField]
        private Color m_LoseColour;

        public void SetPlayerData(bool player, string name, int level, float health, float SD)
        {
            if (player)
            {
                m_PlayerNameLabel.text = name + " (" + level + ")";
                m_PlayerHealthLabel.text = "Remaining Health : " + health + " %";
                m_PlayerSDLabel.text = "SD: " + SD;
                // An SD of exactly 20 keeps the label's existing colour; only values above 20 turn
                // it red.
                if(SD > 20.0f)
                {
                    m_PlayerSDLabel.color = Color.red;
                }

                // Health of 0 or below counts as a loss and uses m_LoseColour.
                m_PlayerSprite.color = (health > 0) ? m_WinColour : m_LoseColour;
            }
            else
            {
                m_TemplateLabel.text = name + " (" + level + ")";
                m_TemplateHealthLabel.text = "Remaining Health : " + health + " %";
                m_TemplateSDLabel.text = "SD: " + SD;
                if (SD > 20.0f)
                {
                    m_TemplateSDLabel.color = Color.red;
                }

                m_TemplateSprite.color = (health > 0) ? m_WinColour : m_LoseColour;
            }
        }

        public void SetTime(string time)
        {
            m_TimeLabel.text = time;
        }
    }
}
