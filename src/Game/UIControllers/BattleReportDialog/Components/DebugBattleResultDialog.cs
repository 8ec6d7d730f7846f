/*
 * Holds inspector references to a BattleResultDialogController and a ten-line JSON text field; the
 * class shown has no behaviour of its own.
 */
using Game.Descriptor;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.BattleReportDialog.Components {
    public class DebugBattleResultDialog : TaldevexBehaviour {
        [SerializeField]
        private BattleResultDialogController Controller;

        [SerializeField, Multiline(10)]
        private string JSONData;
    }
}
