/*
 * Holds the references and state for a debug combat-tester dialog: setup and results containers, a
 * status label, a scenario row, an item-selector prefab, summary, overview and export-prefix
 * inputs, and a results table with its row prefab. mState records which of the three DialogState
 * phases the dialog is in.
 */
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.UIManagement;

using Game.Controllers.Fleet;

namespace Game.UIControllers.DebugDialogs
{
    public class DebugCombatTesterDialog : DialogController
    {
        /// <summary>
        /// Names the dialog's phases: Setup, then Waiting, then Results.
        /// </summary>
        private enum DialogState
        {
            Setup,
            Waiting,
            Results
        }

        [SerializeField]
        private UnityEngine.GameObject m_SetupContainer;
        [SerializeField]
        private UnityEngine.GameObject m_ResultsContainer;
        [SerializeField]
        private UILabel m_ResultStatusLabel;

        [SerializeField]
        private DebugCombatTesterRow m_TestScenario;
        [SerializeField]
        private UnityEngine.GameObject m_ItemSelectorPrefab;
        [SerializeField]
        private UIInput m_SummaryLabel;
        [SerializeField]
        private UIInput m_OverviewLabel;
        [SerializeField]
        private UIInput m_ExportPrefixInput;

        [SerializeField]
        private Lib.Engine.Components.GUI.TaldevexTableComponent m_ResultsTable;
        [SerializeField]
        private GameObject m_ResultItemPrefab;

        private DebugSelectDialog mItemSelector;

        private List<DebugSelectDialog.SelectData> mEnemyFleetTargets;

        private DebugCombatTesterRow mCurrentScenenario;

        private DialogState mState;

        private int mTotalBattleResults;

        /// <summary>
        /// Created once per class and shared by every instance.
        /// </summary>
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(DebugCombatTesterDialog));
    }
}
