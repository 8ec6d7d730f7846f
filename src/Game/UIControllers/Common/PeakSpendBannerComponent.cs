/*
 * Sets the sprite of a cost modifier banner's highlight background, using either the serialized
 * default or a name pushed in through SpriteName, which is applied at once.
 */
using UnityEngine;
using Game.UIControllers.Common.ContextComponents;

namespace Game.UIControllers.Common
{
    public class PeakSpendBannerComponent : ContextCostModifierComponent
    {
        [SerializeField]
        private UISprite m_HighlightButtonBG;

        public string SpriteName
        {
            set
            {
                m_SpriteName = value;
                UpdateSpriteName();
            }
        }

        [SerializeField]
        private string m_SpriteName = "ui_button_btn_default_hover";

        private void UpdateSpriteName()
        {
            if (m_HighlightButtonBG != null)
            {
                m_HighlightButtonBG.spriteName = m_SpriteName;
            }
        }

        protected override void Awake()
        {
            // The serialized name is applied before the base Awake runs.
            UpdateSpriteName();
            base.Awake();
        }
    }
}
