/*
 * Holds tables that map context values to damage icon sprites and colours. Each lookup names a
 * context key. GetIconData and GetColourData scan the lookups in order, read that key from the
 * given context, and return the first entry whose Value equals the read value. If nothing matches
 * they return the default.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
    [CreateAssetMenu(fileName = "Damage Icon Data", menuName = "VEGA/UI/Damage Icon Data")]
    public class ContextDamageIconData : ScriptableObject
    {
        [System.Serializable]
        public struct IconData
        {
            public string Value;
            public string Sprite;
            /// <summary>
            /// When false, ContextDamageIcon skips the colour lookup and uses m_DefaultColour.
            /// </summary>
            public bool HasColour;
        }

        [System.Serializable]
        public struct ColourData
        {
            public string Value;
            public Color Colour;
        }

        [System.Serializable]
        public struct IconLookup
        {
            public string ContextValue;
            public IconData[] Values;
        }

        [System.Serializable]
        public struct ColourLookup
        {
            public string ContextValue;
            public ColourData[] Values;
        }

        public ColourLookup[] m_ColourData;
        public IconLookup[] m_IconData;
        /// <summary>
        /// Returned when no lookup matches; its sprite name is empty by default.
        /// </summary>
        public IconData m_DefaultIcon = new IconData() {Sprite = string.Empty, HasColour = false};
        public ColourData m_DefaultColour = new ColourData() {Colour = Color.white};

        public IconData GetIconData(Context c)
        {
            int n = m_IconData.Length;
            for (int i = 0; i < n; ++i)
            {
                IconLookup data = m_IconData[i];
                string value;
                // Lookups whose key is absent from the context are skipped. The first matching
                // lookup and entry win, so their order in the asset sets the priority.
                if (c.TryGetValue(data.ContextValue, out value))
                {
                    int m = data.Values.Length;
                    for (int j = 0; j < m; ++j)
                    {
                        IconData subItem = data.Values[j];
                        if (value == subItem.Value)
                        {
                            return subItem;
                        }
                    }
                }
            }
            return m_DefaultIcon;
        }

        public ColourData GetColourData(Context c)
        {
            int n = m_ColourData.Length;
            for (int i = 0; i < n; ++i)
            {
                ColourLookup data = m_ColourData[i];
                string value;
                // Same first-match search as GetIconData, run over the colour tables.
                if (c.TryGetValue(data.ContextValue, out value))
                {
                    int m = data.Values.Length;
                    for (int j = 0; j < m; ++j)
                    {
                        ColourData subItem = data.Values[j];
                        if (value == subItem.Value)
                        {
                            return subItem;
                        }
                    }
                }
            }

            return m_DefaultColour;
        }
    }
}
