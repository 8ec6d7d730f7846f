/*
 * A tab of the research dialog that holds one filter category, an optional icon sprite and a
 * breadcrumb counter, whose count ResearchItemGroup raises, lowers and resets. InitTab copies the
 * level, dialog and manager from the given manager, sets the first label from a text lookup, and
 * uses the category name as the tab id. SelectTab recolours all labels only when a selected colour
 * is set, then always sets the selected state.
 */
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.TBar.Components;
using UIControllers.Breadcrumb;
using UnityEngine;
using LibMain = Lib.Engine;

namespace Game.UIControllers.ResearchDialogV2.Components
{
    /// <summary>
    /// Interface class to deal with tab focus of extended TabGroupManager objects
    /// </summary>
    public class ResearchTab : Tab
    {
        [SerializeField]
        private UISprite mIcon;

        // A number that pops up when a new type of research is available
        [SerializeField]
        private BreadcrumbCounterController mResearchBreadcrumb;

        /// <summary>
        /// Init with data
        /// </summary>
        /// <param name="tab"></param>
        public void InitTab(TBarHelper.CATEGORY_FILTERS tab, string icon, TabGroupManager manager, DialogController d)
        {
            if (this.mIcon != null)
            {
                this.mIcon.spriteName = icon;
            }
            mTab = tab;

            this.mLevel = manager.mLevel;
            this.mDialogController = d;
            this.mTabGroupManager = manager;
            // The key is built from the lowercased category name, so a category named Alpha is
            // looked up as [/s.unity_research_tab_alpha]; mLabel must have at least one entry.
            this.mLabel[0].text = LibMain.GameData.Context.Root.Process("[/s.unity_research_tab_" + tab.ToString().ToLower() + "]");
            // This id is the enum name, the same string ResearchItemV2.TabName gives, so
            // GetTabByString can find this tab from an item.
            mTabId = tab.ToString();
        }
        private TBarHelper.CATEGORY_FILTERS mTab;
        public TBarHelper.CATEGORY_FILTERS Tab
        {
            get
            {
                return mTab;
            }
        }

        public BreadcrumbCounterController ResearchBreadcrumb
        {
            get
            {
                return this.mResearchBreadcrumb;
            }
        }

        public override void SelectTab(bool selected)
        {
            if (mLabel.Length > 0)
            {
                // A selected colour with all four channels zero counts as unset, and the labels
                // then keep their current colours.
                if (this.mLabelSelectedColour.r != 0 || this.mLabelSelectedColour.g != 0 || this.mLabelSelectedColour.b != 0 || this.mLabelSelectedColour.a != 0)
                {
                    if (selected)
                    {
                        for (int i = 0; i < mLabel.Length; i++)
                        {
                            mLabel[i].color = mLabelSelectedColour;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < mLabel.Length; i++)
                        {
                            // Default colours are indexed per label, so mLabelDefaultColour needs
                            // at least as many entries as mLabel.
                            mLabel[i].color = mLabelDefaultColour[i];
                        }
                    }
                }
            }
            mSelected.Selected = selected;
        }
    }
}
