/*
 * Renders one row of the mystery box contents table. The row is an item row when its data is
 * MysteryBoxItemData and a title row for any other data, and the two roots are toggled to match.
 * Item rows point the path component at the item's context, adding a leading slash where needed,
 * and set the label, adding the maximum quantity for coins. The info button reads type and tag
 * from that context and opens box info for boxes or item info for everything else.
 */
#region Using

using Game.UIControllers.Common.ContextComponents;
using Game.Utils;

using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;

using UnityEngine;

#endregion

namespace Game.UIControllers.MysteryBox
{
    /// <summary>
    /// Component for displaying a single line in the list of mystery box contents.
    /// </summary>
    [RequireComponent(typeof(ContextPathComponent))]
    public sealed class MysteryBoxContentsLine : DynamicTaldevexTableItem
    {
        #region Fields

        [SerializeField]
        private ContextCategoryBindComponent m_BoxItemRoot;
        [SerializeField]
        private GameObject m_TitleItemRoot;
        [SerializeField]
        private UILabel m_TitleLabel;
        [SerializeField]
        private ContextLabelComponent m_LabelComponent;

        /// <summary>
        /// Set only for item rows; title rows keep it empty, which makes OnInfoClick do nothing.
        /// </summary>
        private string mContextPath = string.Empty;

        #endregion // Fields

        #region DynamicTaldevexTableItem

        protected override void OnCreate()
        {
            base.OnCreate();

            bool isBoxItem = this.Data is MysteryBoxItemData;
            if (m_BoxItemRoot != null)
            {
                m_BoxItemRoot.gameObject.SetActive(isBoxItem);
            }
            if (m_TitleItemRoot != null)
            {
                m_TitleItemRoot.SetActive(!isBoxItem);
            }

            if (isBoxItem)
            {
                MysteryBoxItemData boxItemData = (MysteryBoxItemData)this.Data;
                // Paths are made absolute: "objects.x" becomes "/objects.x" and "/objects.x" is
                // kept. A lone "/" fails the length test and becomes "//".
                if (boxItemData.ContextPath.Length > 1 && boxItemData.ContextPath[0] == '/')
                {
                    mContextPath = boxItemData.ContextPath;
                }
                else
                {
                    mContextPath = StringUtil.EmptyStringBuilder.Append('/').Append(boxItemData.ContextPath).ToString();
                }

                this.PathComponent.Path = mContextPath;

                // Coins rows get a second line with "X " followed by the Max value formatted
                // through StringUtil; every other item shows only the name template.
                if (m_LabelComponent != null && boxItemData.ItemType == "Coins")
                {
                    m_LabelComponent.SetText("[nameAndLevel]\n" + "X " +StringUtil.FormatNumberPlacesStr(boxItemData.Max.ToString()));
                }
                else
                {
                    m_LabelComponent.SetText("[nameAndLevel]");
                }
            }
            else
            {
                // Title rows show the data's ToString text.
                m_TitleLabel.text = this.Data.ToString();
            }
        }
        #endregion // DynamicTaldevexTableItem

        public void OnInfoClick()
        {
            if (!string.IsNullOrEmpty(mContextPath))
            {
                Context pathContext = Context.Root.Get(mContextPath);
                string type = pathContext.GetValueOrElse("type", string.Empty);
                string tag = pathContext.GetValueOrElse("tag", string.Empty);

                // A tag of "MysteryBox" opens that box's contents info with a count of 1; any
                // other tag opens the item info for /objects.<type>.
                if (tag == "MysteryBox")
                {
                    Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(type, string.Empty, 1);
                }
                else
                {
                    Singleton<GameEventManager>.Inst.SpawnItemInfoPopup("/objects." + type);
                }
            }
        }
    }
}
