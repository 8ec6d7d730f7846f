/*
 * Fills the stacking bonuses dialog. InitDialog binds the dialog to the context path it is given.
 * It then adds one table row per non-empty key of the ContextList found at that path, each row
 * receiving the full path of its entry. FleetBonusesDialogInitData only carries that path.
 */
using UnityEngine;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using Lib.Engine.UIManagement;
using Lib.Engine;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace UIControllers.FleetManagerDialogV2.Components.StackingBonuses
{
    internal class FleetBonusesDialogController : DialogController, IPropertyInitialisableDialog<FleetBonusesDialogInitData>
    {
        [SerializeField] private ContextPathComponent m_PathComponent;
        [SerializeField] private DynamicTaldevexTableComponent m_DynamicTaldevexTable;

        private ContextList mBonusesContext;

        public void InitDialog(FleetBonusesDialogInitData data)
        {
            // Null when the path is missing or does not hold a ContextList; the table then stays
            // empty.
            mBonusesContext = Context.Root.Exists(data.ContextPath) as ContextList;

            if (m_PathComponent != null)
            {
                m_PathComponent.Path = data.ContextPath;
            }

            if (m_DynamicTaldevexTable != null && mBonusesContext != null)
            {
                foreach(string key in mBonusesContext.Keys)
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        // Example: key "k" under "/dialog.StackingBonuses" gives the row path
                        // "/dialog.StackingBonuses.k"; the table is told of new data after each
                        // row is added.
                        m_DynamicTaldevexTable.AddItem(StringUtil.EmptyStringBuilder.Append(data.ContextPath).Append(".").Append(key).ToString());
                        m_DynamicTaldevexTable.OnDataUpdated(false);
                    }
                }
            }
        }
    }

    internal class FleetBonusesDialogInitData : DialogInitProperties
    {
        private string mContextPath;

        public string ContextPath
        {
            get {return mContextPath;}
            set {mContextPath = value;}
        }
    }
}
