/*
 * Represents one row of the event store tab list, where the row's Data is a context path string.
 * On creation the row binds its context path component to that path. A click forwards the path to
 * the owning table, and selection changes are mirrored onto the row's multi-state buttons.
 */
namespace Game.UIControllers.StoreDialog.Components.Events
{
    #region Using Statements
    using UnityEngine;
    using Lib.Engine.Components.GUI;
    using Lib.Engine.Components;
    using global::Game.UIControllers.Common.MultiStateButton;
    #endregion

    /// <summary>
    /// Handles a tab item within event store tabs list.
    /// </summary>
    public class EventTableItem : DynamicTaldevexTableItem
    {
        #region Inspector Attributes

        [SerializeField]
        private ContextPathComponent m_RootContextPath;

        [SerializeField]
        private MultiStateButton[] m_MultiStateButtons;
        #endregion

        #region Public methods

        protected override void OnCreate()
        {
            base.OnCreate();
            // The cast throws InvalidCastException if Data is anything other than a string or
            // null.
            m_RootContextPath.Path = (string)Data;
        }

        public void OnButtonClicked()
        {
            // The same path string is passed as both the item data and its key.
            mTable.OnItemClicked(this.Data, (string)this.Data);
        }
        #endregion

        #region Private methods
        
        /// <summary>
        /// Null entries in the inspector array are skipped, so unassigned slots do not throw.
        /// </summary>
        private void SetSelectedState(bool selected)
        {
            foreach (var button in m_MultiStateButtons)
            {
                if (button != null)
                {
                    button.Selected = selected;
                }
            }
        }

        public override void Select()
        {
            base.Select();
            SetSelectedState(true);
        }

        public override void Deselect()
        {
            base.Deselect();
            SetSelectedState(false);
        }
        #endregion
    }    
}
