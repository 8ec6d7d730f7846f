/*
 * Sets a sprite's name and tint from a ContextDamageIconData asset, using values from the bound
 * context, which is [type] by default.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Logger = Lib.Core.Logging.Logger;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
    [AddComponentMenu("Context/Context Damage Icon")]
    public class ContextDamageIcon : ContextBindComponent
    {
        private static Logger log = Log.GetLoggerForClass(typeof(ContextDamageIcon));

        [SerializeField] private UISprite m_Sprite;
        [SerializeField] private ContextDamageIconData m_Data;
        [SerializeField] private string m_BindString = "[type]";

        public override string GetBindString()
        {
            return m_BindString;
        }

        protected override void UpdateValue(Context context)
        {
            // Without a sprite there is nothing to update, so the object's hierarchy path is
            // logged to help find the broken setup.
            if (m_Sprite == null)
            {
                log.Error("Context Damage Icon (",
                    StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject,
                        '/').ToString(), ") is missing Sprite!");
                return;
            }

            ContextDamageIconData.IconData iconData = m_Data.GetIconData(context);
            ContextDamageIconData.ColourData colourData = m_Data.m_DefaultColour;

            // The colour lookup runs only when the chosen icon asks for it. Otherwise the asset's
            // default colour is used, which is white unless changed in the asset.
            if (iconData.HasColour)
            {
                colourData = m_Data.GetColourData(context);
            }

            m_Sprite.spriteName = iconData.Sprite;
            m_Sprite.color = colourData.Colour;
        }
    }
}
