/*
 * One table row in the hull-token equip list. Its data is a context path string, which is bound to
 * the row's path component on creation. The row mirrors selection onto its multi-state button and
 * reports clicks to its owning table with the data and path.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.UIManagement;
using Game.Entity;
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.HullTokenEquipDialog.Common
{
    public class HullTokenEquipHullItem : DynamicTaldevexTableItem
    {
        [SerializeField]
        private MultiStateButton m_MultiStateButton = default;

        private BaseShipController mController;

        #region Properties

        public string DataPath
        {
            // Null when the row's data is not a string.
            get { return this.Data as string; }
        }

        #endregion

        protected override void OnCreate()
        {
            // The path is set before the base creation logic runs.
            PathComponent.Path = DataPath;

            base.OnCreate();
        }

        protected override void OnReturn()
        {
            base.OnReturn();
        }

        #region Public API

        public override void Select()
        {
            if (m_MultiStateButton != null)
            {
                m_MultiStateButton.Selected = true;
            }

            base.Select();
        }

        public override void Deselect()
        {
            if (m_MultiStateButton != null)
            {
                m_MultiStateButton.Selected = false;
            }

            base.Deselect();
        }

        public void OnButtonClicked()
        {
            this.mTable.OnItemClicked(this.Data, DataPath);
        }

        #endregion
    }
}
