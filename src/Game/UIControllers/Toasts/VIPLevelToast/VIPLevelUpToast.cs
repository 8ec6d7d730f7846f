/*
 * Shows a VIP rank-up toast and fills a table with the rewards of the new rank, marking which ones
 * are new compared with ranks already held. Init plays the toast chosen by rank. It then passes
 * the vipData entry for that rank through SortModifiersBasedOnPreviousLevels, which resolves the
 * previous ranks through the context VIP table and asks IsExistingReward about each reward. The
 * resulting VIPRewardData list goes to the table, whose rows read it back. When the dialog is
 * destroyed, OnLevelUpToastClosed is raised before the base teardown.
 */
namespace Game.UIControllers.Toasts.VIPLevelToast
{
    using System;
    using System.Collections.Generic;
    using Lib.Core.Logging;
    using Lib.Core.Utils;
    using Lib.Engine.Components;
    using Lib.Engine.Components.GUI;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement;
    using UnityEngine;

    internal class VIPLevelUpToast : DialogController
    {
        [SerializeField]
        ToastDialog m_ToastDialog;
        [SerializeField]
        ContextPathComponent m_PathComponent;
        [SerializeField]
        DynamicTaldevexTableComponent m_DynamicTaldevexTable;
        [SerializeField]
        string[] m_VIPToastAnimationPaths;

        /// <summary>
        /// Raised from OnTaldevexDestroy when the dialog is destroyed, before the base class tears
        /// it down.
        /// </summary>
        public event Action OnLevelUpToastClosed;

        static readonly Logger log = Log.GetLoggerForClass(typeof(VIPLevelUpToast));

        /// <summary>
        /// vipData maps a rank to a pair: a context path (Key) and the reward context paths
        /// (Value). previousRanks is a semicolon separated list of VIP table indices. The path
        /// component gets the Key for currentRank, and the dictionary indexer throws
        /// KeyNotFoundException if that rank is absent.
        /// </summary>
        public void Init(int currentRank, string previousRanks, Dictionary<int, KeyValuePair<string, List<string>>> vipData)
        {
            if (m_PathComponent != null)
            {
                m_PathComponent.Path = vipData[currentRank].Key;
            }

            if (m_ToastDialog != null)
            {
                // Ranks are one-based against m_VIPToastAnimationPaths: with five paths, rank 3
                // plays index 2, while rank 0 or rank 6 falls to the error branch.
                if (currentRank > 0 && currentRank <= m_VIPToastAnimationPaths.Length)
                {
                    m_ToastDialog.ToastTime = 999999f; // defaulting this to something really high so that the toast stays open.
                    m_ToastDialog.AllowToastClose = false;
                    m_ToastDialog.PlayToast(m_VIPToastAnimationPaths[currentRank - 1]);
                }
                else
                {
                    log.Remote("ERROR.VIPLevelUpToast.Init", "Unable to find a corresponding Toast for VIP Rank");
                    log.Error("Unable to find a corresponding Toast for VIP Rank " + currentRank);
                }

                // The reward table is filled even when no toast path matched, and the HUD is
                // suppressed whenever m_ToastDialog is assigned.
                if (m_DynamicTaldevexTable != null)
                {
                    List<VIPRewardData> sortedRewards = SortModifiersBasedOnPreviousLevels(currentRank, previousRanks, vipData);
                    m_DynamicTaldevexTable.AddItems(sortedRewards, false);
                    m_DynamicTaldevexTable.OnDataUpdated(true);
                    m_DynamicTaldevexTable.Reposition();
                }
                Singleton<UIManager>.Inst.SuppressHUD();
            }
        }


        /// <summary>
        /// Returns the current rank's rewards with new ones first, each group ordered by context
        /// path. If the VIP table is not found under the context root, the list stays empty.
        /// </summary>
        public static List<VIPRewardData> SortModifiersBasedOnPreviousLevels(int currentRank, string previousRanks, Dictionary<int, KeyValuePair<string, List<string>>> vipData)
        {
            KeyValuePair<string, List<string>> currentVIP = vipData[currentRank];

            List<VIPRewardData> finalSortedData = new List<VIPRewardData>();

            Context vipTable = Context.Root.Exists("/instances.base.VIP.table") as Context;

            if (vipTable != null)
            {
                // Note: Because ranks may not start with 1, this is a safer way to get the previous levels
                string[] previousRankIndices = previousRanks.Split(';');

                List<KeyValuePair<string, List<string>>> previousLevelsVIP = new List<KeyValuePair<string, List<string>>>();

                for (int i = 0; i < previousRankIndices.Length; i++)
                {
                    int previousRank = 0;
                    // Each index is read as "<index>.rank" from the VIP table to get a rank
                    // number, which then keys vipData. An index the table can't resolve is skipped
                    // silently, while a rank missing from vipData is logged and skipped.
                    if (!string.IsNullOrEmpty(previousRankIndices[i]) &&
                        vipTable.TryGetValue(StringUtil.EmptyStringBuilder.Append(previousRankIndices[i]).Append(".rank").ToString(), out previousRank))
                    {
                        KeyValuePair<string, List<string>> prevRankData;
                        if (vipData.TryGetValue(previousRank, out prevRankData))
                            previousLevelsVIP.Add(prevRankData);
                        else
                        {
                            log.Error("Falied to find data for VIP Rank: ", previousRank, ", here is the list of all previous Rnaks: ", previousRanks, "Current Key", previousRankIndices[i]);
                            log.Remote("ERROR.VipLevelUpToast.SortModifiersBasedOnPreviousLevels", "Falied to find data in VIP System");
                        }
                    }
                }

                for (int i = 0; i < currentVIP.Value.Count; i++)
                {
                    // A reward is new only when IsExistingReward finds no matching description in
                    // any previous rank.
                    finalSortedData.Add(new VIPRewardData(currentVIP.Value[i], !IsExistingReward(currentVIP.Value[i], previousLevelsVIP)));
                }
            }

            // New rewards sort before old ones because b.NewReward.CompareTo(a.NewReward) is
            // negative when a is new and b is not. Equal flags fall back to string.Compare on the
            // paths, so "a.x" comes before "b.y".
            finalSortedData.Sort((a,b) =>
            {
                if (a.NewReward == b.NewReward)
                {
                    return string.Compare(a.ContextPath, b.ContextPath);
                }

                return b.NewReward.CompareTo(a.NewReward);
            });

            return finalSortedData;
        }

        protected override void OnTaldevexDestroy()
        {
            if (OnLevelUpToastClosed != null)
            {
                OnLevelUpToastClosed();
            }
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Two rewards count as the same when their ".desc" values under the context root match,
        /// not their paths. An empty description on a previous reward never matches, so a current
        /// reward whose description is missing or empty is always treated as new. The outer break
        /// stops scanning ranks after the first hit.
        /// </summary>
        static bool IsExistingReward(string reward, List<KeyValuePair<string, List<string>>> previousVIPLevels)
        {
            bool rewardExists = false;
            
            string decoratorName = Context.Root.GetValueOrElse(reward + ".desc", string.Empty);

            foreach (KeyValuePair<string, List<string>> rankData in previousVIPLevels)
            {
                if (rewardExists)
                {
                    break;
                }

                for (int i = 0; i < rankData.Value.Count; i++)
                {
                    string prevDecoratorName = Context.Root.GetValueOrElse(rankData.Value[i] + ".desc", string.Empty);
                    if (!string.IsNullOrEmpty(prevDecoratorName) && decoratorName == prevDecoratorName)
                    {
                        rewardExists = true;
                        break;
                    }
                }
            }
            return rewardExists;
        }
        /// <summary>
        /// Row payload for the reward table: the reward's context path and whether it is new at
        /// this rank.
        /// </summary>
        public struct VIPRewardData
        {
            readonly string contextPath;
            readonly bool newReward;

            public VIPRewardData(string path, bool isNew)
            {
                contextPath = path;
                newReward = isNew;
            }

            public string ContextPath
            {
                get
                {
                    return contextPath;
                }
            }

            public bool NewReward
            {
                get
                {
                    return newReward;
                }
            }
        }
    }
}
