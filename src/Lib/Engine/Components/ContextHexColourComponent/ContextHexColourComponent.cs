/*
 * Colours a UIWidget from a hex string produced by processing the bound context text. If parsing
 * fails, or the colour is white while m_ShowIfWhite is off, m_DefaultColour is applied unchanged,
 * including its own alpha. Otherwise the parsed colour is applied and its alpha is then replaced
 * by m_Alpha. SetBindString swaps the source and forces a rebind, and a context menu action copies
 * the widget's current colour into the default.
 */
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components.ContextHexColourComponent
{
    [RequireComponent(typeof(UIWidget))]
    [AddComponentMenu("Context/Context Hex Colour Component")]
    public class ContextHexColourComponent : ContextBindComponent
    {
        [SerializeField]
        private string m_SourceColour = string.Empty;
        [SerializeField]
        private Color m_DefaultColour = Color.white;
        /// <summary>
        /// When false, a result equal to Color.white is treated as no colour, and the default is
        /// used.
        /// </summary>
        [SerializeField]
        private bool m_ShowIfWhite = false;
        [SerializeField]
        private float m_Alpha = 1f;

        private UIWidget mWidget;
        public UIWidget Widget
        {
            get
            {
                if(mWidget == null)
                {
                    mWidget = GetComponent<UIWidget>();
                }
                return mWidget;
            }
        }

        public void SetBindString(string path)
        {
            m_SourceColour = path;
            ForceFullRebind();
        }

        public override string GetBindString()
        {
            return m_SourceColour;
        }

        protected override void UpdateValue(Context context)
        {
            string colour = context.Process(m_SourceColour);
            Color newColour;
            // The white check uses Color equality with Color.white, and it runs only after a
            // successful parse.
            if(!ColorUtils.TryHexToColor(colour, out newColour) || (!m_ShowIfWhite && newColour == Color.white))
            {
                newColour = m_DefaultColour;
                Widget.color = newColour;
            }
            else
            {
                Widget.color = newColour;
                // Alpha is written after color because assigning color also sets the widget's
                // alpha.
                Widget.alpha = m_Alpha;
            }
        }

        [ContextMenu("Copy Colour Value From Widget")]
        public void CopyDefaultColourFromWidget()
        {
            m_DefaultColour = Widget.color;
        }
    }
}
