/*
 * Shows one row of the store menu for a StorePageItemData. On creation it points its page and
 * theme path components at the data's paths before the base creation runs. A click hands the data
 * to the table, which raises the selection event that the controller handles. The info button
 * shows a popup with the theme's title and description.
 */
#region Using

using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;

using UnityEngine;

#endregion

namespace Game.UIControllers.MultiStoreMenu
{
    /// <summary>
    /// Store Menu Page Item.
    /// </summary>
    internal class StorePageItem : DynamicTaldevexTableItem
    {
        #region Fields

        [SerializeField]
        private ContextPathComponent m_ThemePathComponent;

        #endregion

        #region Properties
        /// <summary>
        /// The cast throws if the table holds data of any other type.
        /// </summary>
        public StorePageItemData PageData { get { return (StorePageItemData)this.Data; } }
        #endregion // Properties

        protected override void OnCreate()
        {
            mPathComponent.Path = this.PageData.PageContextPath;
            m_ThemePathComponent.Path = this.PageData.ThemeContextPath;

            base.OnCreate();
        }

        public void OnStorePageClick()
        {
            mTable.OnItemClicked(this.Data, m_ThemePathComponent.Path);
        }

        public void OnInfoClick()
        {
            string description = Context.Scratch.Process(Context.Root.GetValueOrElse(m_ThemePathComponent.FullContextPath + ".description", string.Empty));
            string title = Context.Scratch.Process(Context.Root.GetValueOrElse(m_ThemePathComponent.FullContextPath + ".title", string.Empty));
            // A popup is shown when either the dialog tag or the description is non-empty, so a
            // tagged page with no description still opens an empty-bodied popup.
            if (!string.IsNullOrEmpty(this.PageData.DialogTag) || !string.IsNullOrEmpty(description))
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog("StorePageInfo", title, description, GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue));
            }
        }
    }
}
