/*
 * Fills a player-choosing dialog with one row per alliance member that passes two rank filters. It
 * then reports the chosen row's player id through OnPickPlayerClick and closes. Callers load the
 * dialog, call Init and subscribe to the event, and each row's pick callback leads back to
 * OnPickClick.
 */
using Game.Controllers.Alliance;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine;
using Lib.Engine.UIManagement;
using System;
using UnityEngine;

namespace Game.AlliancePlayerPicker.AllianceDialog
{
    public class AlliancePlayerPicker : DialogController
    {
        #region Variables

        [SerializeField]
        private GameObject RowPrefab;

        [SerializeField]
        private UITable Table;

        [SerializeField]
        private UIWidget ScrollView;
        #endregion

        public event Action<string> OnPickPlayerClick;

        public void Init(bool noLeader, bool onlyMembers)
        {
            var members = Singleton<RootView>.Inst.AllianceControl.FindAllObjectsOf<AllianceMemberController>();
            var memberLst = new System.Collections.Generic.List<AllianceMemberController>(members);
            
            foreach (AllianceMemberController member in memberLst)
            {
                // Skips leaders when noLeader is set, and anyone but plain members when
                // onlyMembers is set; with both true, only MEMBER-rank players get rows.
                if ((noLeader && member.Rank == AllianceRankController.DefaultLevels.LEADER) ||
                    (onlyMembers && member.Rank != AllianceRankController.DefaultLevels.MEMBER))
                {
                    continue;
                }

                var go = NGUITools.AddChild(Table.gameObject, RowPrefab.gameObject);
                go.SetContext(member.FullContextStr);
                NGUITools.AdjustDepth(go, ScrollView.depth);

                var controller = go.GetComponent<PlayerItemRowController>();
                controller.OnPick += OnPickClick;
            }

            // Lays the table out once, after every row has been added.
            Table.Reposition();
        }

        public void OnPickClick(PlayerItemRowController c)
        {
            string playerId;
            if (c.CurrentContext.TryGetValue("playerId", out playerId) && this.OnPickPlayerClick != null)
            {
                OnPickPlayerClick(playerId);
            }

            // Closes even when no playerId is found or nobody listens, so a pick always dismisses
            // the dialog.
            this.Close();
        }
    }
}
