/*
 * Picks one of three sprite pairs, an icon and a background, for a Tech or Blueprint item from its
 * bound context. A completed item shows the ready state. Otherwise a cb value of 1 shows the alert
 * state, and anything else shows the lock state. The bind string names the same fields that
 * UpdateValue reads.
 */
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
    public class ContextConditionalStatusSprite : ContextBindComponent
    {
        [System.Serializable]
        private struct SpriteState
        {
            [SerializeField]
            internal string SpriteName;
            [SerializeField]
            internal string SpriteBGName;
        }

        private const string BIND_STRING = "[completedItem.cb][cur][cb][tag]";

        [SerializeField]
        private UISprite m_StatusIcon;
        [SerializeField]
        private UISprite m_StatusBackground;

        [SerializeField]
        private SpriteState m_ReadyState;

        [SerializeField]
        private SpriteState m_AlertState;

        [SerializeField]
        private SpriteState m_LockState;

        public override string GetBindString()
        {
            return BIND_STRING;
        }

        protected override void UpdateValue(Context context)
        {
            string tag = context.GetValueOrElse("tag", string.Empty);

            // A context with no tag, or with a tag other than Tech or Blueprint, leaves the
            // sprites as they were.
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }

            if (tag == "Tech")
            {
                // A missing value defaults to -1, which never equals 1, so absent fields fall
                // through to the lock state.
                if (context.GetValueOrElse("completedItem.cb", -1) == 1)
                {
                    SetSpriteState(m_ReadyState);
                }
                else if (context.GetValueOrElse("cb", -1) == 1)
                {
                    SetSpriteState(m_AlertState);
                }
                else
                {
                    SetSpriteState(m_LockState);
                }
            }
            else if (tag == "Blueprint")
            {
                if (context.GetValueOrElse("completedItem.cb", -1) == 1)
                {
                    SetSpriteState(m_ReadyState);
                }
                else if (context.GetValueOrElse("cb", -1) == 1)
                {
                    SetSpriteState(m_AlertState);
                }
                else
                {
                    SetSpriteState(m_LockState);
                }
            }
        }

        /// <summary>
        /// Each sprite is optional, and a null one is simply left alone.
        /// </summary>
        private void SetSpriteState(SpriteState state)
        {
            if (m_StatusIcon != null)
            {
                m_StatusIcon.spriteName = state.SpriteName;
            }
            if (m_StatusBackground != null)
            {
                m_StatusBackground.spriteName = state.SpriteBGName;
            }
        }
    }
}
