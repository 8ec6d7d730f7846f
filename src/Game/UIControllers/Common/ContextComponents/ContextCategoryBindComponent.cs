/*
 * Shows an item's category as an icon sprite and a label by looking up an entry under /categories.
 * in the root context. On each update the processed override string is tried first. It wins only
 * if it names a category that has both an image and a name; otherwise the processed bind string is
 * used. When neither produces a category, the icon and label are hidden, but only if
 * m_DisableIfEmpty is set. SetCategory is public, so callers can also set a category directly.
 */
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
    [AddComponentMenu("Context/Context Category Bind Component")]
    public class ContextCategoryBindComponent : ContextBindComponent
    {
        /// <summary>
        /// SetCategory appends the category name to this prefix to form the lookup path.
        /// </summary>
        private const string CATEGORY_PATH = "/categories.";

        [SerializeField] private string m_BindString = "[type.tag]";
        [SerializeField] private string m_OverrideString = "[type.invCategory]";
        [SerializeField] private UISprite m_IconSprite;
        [SerializeField] private ContextLabelComponent m_LabelComponent;
        [SerializeField] private ContextLabelComponent m_TypeDescriptionContextLabel;
        [SerializeField] private bool m_DisableIfEmpty;

        public string BindString
        {
            get { return m_BindString; }

            set
            {
                // Skips ForceFullRebind when the value has not changed.
                if (m_BindString == value)
                {
                    return;
                }

                m_BindString = value;
                ForceFullRebind();
            }
        }

        public void OverrideImage(string spriteName)
        {
            if (m_IconSprite != null && !string.IsNullOrEmpty(spriteName))
            {
                m_IconSprite.spriteName = spriteName;
            }
        }

        public override string GetBindString()
        {
            return BindString;
        }

        protected override void UpdateValue(Context context)
        {
            // With neither an icon nor a label assigned there is nothing to show, so the lookup is
            // skipped.
            if (m_IconSprite == null && m_LabelComponent == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(m_OverrideString))
            {
                bool failure = false;
                string overrideString = context.Process(m_OverrideString, ref failure);
                // A processing failure, an empty result or a category without both an image and a
                // name falls through to the bind string rather than hiding anything.
                if (!failure && !string.IsNullOrEmpty(overrideString) && SetCategory(overrideString))
                {
                    return;
                }
            }

            string bindString = context.Process(m_BindString);
            if (string.IsNullOrEmpty(bindString))
            {
                UpdateVisibility(false);
                return;
            }

            if (!SetCategory(bindString))
            {
                UpdateVisibility(false);
            }
        }

        public bool SetCategory(string category)
        {
            // The as cast turns any result that is not a Context into null, which makes the method
            // return false.
            Context categoryContext = Context.Root.Exists(CATEGORY_PATH + category) as Context;
            if (categoryContext != null)
            {
                string spriteName = categoryContext.GetValueOrElse("image", string.Empty);
                string tagName = categoryContext.GetValueOrElse("name", string.Empty);
                // The type description is written as soon as the category exists, even if the
                // category then fails the image and name check below.
                if (m_TypeDescriptionContextLabel != null)
                {
                    string typeDescription = categoryContext.GetValueOrElse("typeDescription", string.Empty);
                    if (string.IsNullOrEmpty(typeDescription))
                        m_TypeDescriptionContextLabel.SetText(string.Empty);
                    else
                        m_TypeDescriptionContextLabel.SetText(typeDescription);
                }
                // Both image and name must be non-empty for the category to count. Only then are
                // the icon and label set, and, with m_DisableIfEmpty, shown again after an earlier
                // hide.
                if (!string.IsNullOrEmpty(spriteName) && !string.IsNullOrEmpty(tagName))
                {
                    if (m_IconSprite != null)
                    {
                        m_IconSprite.spriteName = spriteName;
                        if (m_DisableIfEmpty)
                        {
                            m_IconSprite.gameObject.SetActive(true);
                        }
                    }
                    if (m_LabelComponent != null)
                    {
                        m_LabelComponent.SetText(tagName);
                        if (m_DisableIfEmpty)
                        {
                            m_LabelComponent.gameObject.SetActive(true);
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        private void UpdateVisibility(bool visible)
        {
            if (m_DisableIfEmpty)
            {
                if (m_IconSprite != null)
                {
                    m_IconSprite.gameObject.SetActive(visible);
                }
                if (m_LabelComponent != null)
                {
                    m_LabelComponent.gameObject.SetActive(visible);
                }
            }
        }
    }
}
