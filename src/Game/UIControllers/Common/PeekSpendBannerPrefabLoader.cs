/*
 * Configures each banner instance this loader creates by copying its category, highlight sprite
 * name and visual dependency button onto the PeakSpendBannerComponent on the instance's root
 * object.
 */
using Game.UIControllers.Common.ContextComponents;
using Lib.Engine.Components;
using UnityEngine;

/*
 * Peek Spend notification banner, to be instantiated and repeated on different platforms with peak spend opportunities
 */
namespace Game.UIControllers.Common
{
    public class PeekSpendBannerPrefabLoader : WidgetPrefabLoader
    {
        [SerializeField]
        private Common.MultiStateButton.MultiStateButton m_VisualDependencyButton;

        [Tooltip("This string should match with the expected category strings in CostModifier.cs")]
        [SerializeField]
        private string m_Category = string.Empty;

        [SerializeField]
        private string m_SpriteName = "ui_button_btn_default_hover";

        protected override void OnPrefabInstantiated(GameObject newObj)
        {
            base.OnPrefabInstantiated(newObj);
            // Only the root of the new object is searched; if the component is not there, the
            // instance is left unconfigured.
            var costModifierComponent = newObj.GetComponent<PeakSpendBannerComponent>();
            if (costModifierComponent != null)
            {
                costModifierComponent.Category = m_Category;
                costModifierComponent.SpriteName = m_SpriteName;
                costModifierComponent.VisualDependencyButton = m_VisualDependencyButton;
            }
        }
    }
}
