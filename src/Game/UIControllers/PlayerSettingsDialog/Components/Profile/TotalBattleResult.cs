/*
 * Holds the labels of a nemesis or domination panel and switches between two views.
 * HasOpponent(true) shows the name, id and attack count and hides the no-opponent label, and false
 * does the reverse.
 */
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
    public class TotalBattleResult : TaldevexBehaviour
    {   
        public UILabel mOpponentName;
        public UILabel mOpponentId;
        public UILabel mTotalSuccessfulAttacks;
        public UILabel mNoOpponent;
        
        public void HasOpponent(bool hasOpponent)
        {
            NGUITools.SetActive(mOpponentName.gameObject, hasOpponent);
            NGUITools.SetActive(mOpponentId.gameObject, hasOpponent);
            NGUITools.SetActive(mTotalSuccessfulAttacks.gameObject, hasOpponent);
            NGUITools.SetActive(mNoOpponent.gameObject, !hasOpponent);
        }
    }
}
