/*
 * Shows highlight objects when the modifier for a category cuts time, reading
 * /modifiers.<category>.NONE.value from the root context. The highlights are also gated on an
 * optional MultiStateButton: its ButtonEnabled must be true, and its OnActiveStateChanged event
 * triggers a new evaluation. Awake subscribes and evaluates once. mHasAwakeBeenCalled makes the
 * setters leave rebinding and re-subscribing to Awake until it has run.
 */
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using UnityEngine;
using UnityEngine.Serialization;

namespace Game.UIControllers.Common.ContextComponents
{
    public class ContextCostModifierComponent : ContextBindComponent
    {
        public string Category
        {
            set
            {
                m_Category = value;
                // Before Awake the new category is only stored, and Awake's own evaluation picks
                // it up.
                if (mHasAwakeBeenCalled)
                {
                    ForceFullRebind();
                }
            }
        }

        public MultiStateButton.MultiStateButton VisualDependencyButton
        {
            get { return m_VisualDependencyButton; }
            set
            {
                // After Awake the handler is moved from the old button to the new one, so only the
                // current button triggers updates.
                if (mHasAwakeBeenCalled)
                {
                    UnRegisterToVisualDependencyButton();
                    m_VisualDependencyButton = value;
                    RegisterToVisualDependencyButton();
                }
                else
                {
                    m_VisualDependencyButton = value;
                }
            }
        }

        [SerializeField]
        private string m_Category;
        [SerializeField]
        private GameObject[] m_HighlightObjects;

        [FormerlySerializedAs("mVisualDependencyButton")]
        [SerializeField]
        private MultiStateButton.MultiStateButton m_VisualDependencyButton;

        [SerializeField]
        private ContextPathComponent m_PathComponent;

        private bool mHasAwakeBeenCalled;

        protected override void Awake()
        {
            base.Awake();
            RegisterToVisualDependencyButton();
            UpdateValue(null);
            mHasAwakeBeenCalled = true;
        }

        protected override void OnTaldevexDestroy()
        {
            UnRegisterToVisualDependencyButton();
            base.OnTaldevexDestroy();
        }

        private void RegisterToVisualDependencyButton()
        {
            if (m_VisualDependencyButton != null)
            {
                // Removing the handler first keeps it from being added twice if registration runs
                // again for the same button.
                UnRegisterToVisualDependencyButton();
                m_VisualDependencyButton.OnActiveStateChanged += HandleOnButtonStateChange;
            }
        }

        private void UnRegisterToVisualDependencyButton()
        {
            if (m_VisualDependencyButton != null)
            {
                m_VisualDependencyButton.OnActiveStateChanged -= HandleOnButtonStateChange;
            }
        }

        private void HandleOnButtonStateChange()
        {
            UpdateValue(null);
        }

        public override string GetBindString()
        {
            // Binds to modType under the same modifier path that UpdateValue reads.
            return Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("[/modifiers.").Append(m_Category).Append(
                ".NONE.value.modType]").ToString();
        }

        /// <summary>
        /// The context argument is never read, which is why Awake and the button handler can pass
        /// null.
        /// </summary>
        protected override void UpdateValue(Context context)
        {
            bool showHighlightParent = true;
            if (m_VisualDependencyButton != null)
            {
                showHighlightParent = m_VisualDependencyButton.ButtonEnabled;
            }

            string path = "/modifiers." + m_Category + ".NONE.value";
            Context modifiers = Context.Root.Exists(path) as Context;
            if (modifiers != null)
            {
                // A missing time defaults to 1.0, which gives no highlight. Any value below 1.0,
                // such as 0.8, counts as a reduction.
                float time = modifiers.GetValueOrElse("time", 1.0f);

                bool showHighlight = (time < 1.0f);
                // For refitship, an overweight ship (isOverweight of 1 at this component's context
                // path) suppresses the highlight.
                if (m_Category == "refitship")
                {
                    Context shipInfo = Context.Root.Exists(FullContextPath) as Context;
                    if (shipInfo != null)
                        if (shipInfo.GetValueOrElse("isOverweight", 0) == 1)
                            showHighlight = false;
                }
                foreach(GameObject go in m_HighlightObjects)
                {
                    if (go != null)
                        go.SetActive(showHighlight && showHighlightParent);
                }

                // Points the optional path component at the modifier entry that was found.
                if (m_PathComponent != null)
                {
                    m_PathComponent.Path = path;
                }
            }
            else
            {
               // Without a modifier entry, all highlights are hidden whatever the button state.
               foreach(GameObject go in m_HighlightObjects)
               {
                   if (go != null)
                        go.SetActive(false);
               }
            }
        }
    }
}
