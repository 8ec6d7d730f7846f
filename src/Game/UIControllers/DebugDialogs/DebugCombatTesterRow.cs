/*
 * Holds the scene references and state for one combat-tester scenario row: the enemy target table
 * and its row prefab, the iteration-count and import-filename inputs, and the fleet select buttons
 * and label. Private fields keep the chosen player fleet, enemy fleets, iterations, selected
 * targets, ProxyFleet list and the parent DebugCombatTesterDialog.
 */
using System.Collections.Generic;
using UnityEngine;

using Lib.Core.Utils;

using Game.Controllers.Fleet;

namespace Game.UIControllers.DebugDialogs
{
    public class DebugCombatTesterRow : MonoBehaviour
    {
        [SerializeField]
        private Lib.Engine.Components.GUI.TaldevexTableComponent m_EnemyTargetTable;
        [SerializeField]
        private GameObject m_EnemyTargetRowPrefab;

        [SerializeField]
        private UIInput m_IterationCount;
        [SerializeField]
        private UIInput m_ImportFilenameInput;
        [SerializeField]
        private UIWidget[] m_FleetSelectButtons;
        [SerializeField]
        private UILabel m_FleetSelectLabel;

        private string PlayerFleet;
        private List<string> EnemyFleets;
        private int Iterations;

        private List<DebugSelectDialog.SelectData> mSelectedTargets;

        private List<DebugSelectDialog.SelectData> mEnemyFleetTargets;
        private List<ProxyFleet> mSelectedFleets;

        private DebugCombatTesterDialog mParentDialog;
    }
}
