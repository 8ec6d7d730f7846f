/*
 * Shows the rewards of one civil-war prize tier in a popup and lets the player claim it. The prize
 * card calls Init once the popup has loaded. Init points the context path component at the card's
 * path and takes the card, group and war ids from its last three segments. It then adds one prize
 * item per indexed reward entry, using the same loop as the prize card. Those ids drive the close,
 * back and claim handlers, which look the war up again each time and skip analytics when it is
 * null or disposed.
 */
using UnityEngine;
using Lib.Core.Process;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Lib.Engine.Analytics;
using System.Collections.Generic;
using Lib.Engine.UIManagement;
using Lib.Engine.Components;

namespace Game.UIControllers.CivilWar
{
    class WarPrizeInfoDialog : DialogController
    {
        private const string ANALYTIC_DIALOG_NAME = "CIVIL_WAR::prize_info";

        [SerializeField]
        private UITable PrizeTable;

        [SerializeField]
        private GameObject mPrizeItemPrefab;

        [SerializeField]
        private ContextPathComponent m_ContextPath;

        /// <summary>
        /// The ids default to "-1" and keep that value when the path has two or fewer segments.
        /// </summary>
        private string mCardId = "-1";
        private string mGroupId = "-1";
        private string mCivilWarId = "-1";

        #region DialogController Overrides
        public void Init(int index, string contextPath)
        {
            Context dataContext = Context.Root.Get(contextPath);
            m_ContextPath.Path = contextPath;
            string[] ctxComponents = contextPath.Split('.');
            int compCount = ctxComponents.Length;
            // For "w.g.3" the card id is "3", the group "g" and the war id "w". With exactly three
            // segments, the war id is the first segment.
            if (compCount > 2)
            {
                mCardId = ctxComponents[compCount - 1];
                mGroupId = ctxComponents[compCount - 2];
                mCivilWarId = ctxComponents[compCount - 3];
            }

            //POPULATE REWARD ITEMS 
            Lib.Engine.GameData.Context rewardContext = dataContext.Get("prize");

            int rewardCount = 0;
            string rewardContextPath;

            // The body runs once for index 0, then continues while the next index exists under
            // prize. Only a contiguous run of entries starting at 0 is listed.
            do
            {
                rewardContextPath = StringUtil.EmptyStringBuilder
                    .Append("/").Append(contextPath).Append(".prize.").Append(rewardCount.ToString()).ToString();

                // The full path is checked before creating an item, so a missing index 0 adds
                // nothing.
                if (Context.Root.Exists(rewardContextPath) != null)
                {
                    GameObject itemGO = NGUITools.AddChild(PrizeTable.gameObject, mPrizeItemPrefab.gameObject);

                    itemGO.SetContext(rewardContextPath);

                    Context rewardDetails = rewardContext.Get(rewardCount.ToString());

                    // The zero-padded order becomes the item name, so order 7 becomes "0000007"
                    // and names sort in numeric order.
                    itemGO.name = rewardDetails.GetValueOrElse("order", 0).ToString("0000000");

                    PrizeCardItemController prizeCard = itemGO.GetComponent<PrizeCardItemController>();
                    if (prizeCard != null)
                    {
                        // Quantity is passed on as a string and is "0" when absent.
                        string quantity = rewardDetails.GetValueOrElse("quantity",
                            "0");

                        prizeCard.Init(quantity);
                    }
                }

                ++rewardCount;
            } while (rewardContext.Exists(rewardCount.ToString()) != null || rewardCount == 100);
        }

        public override void Close()
        {
            // Logging is skipped when the lookup gives a null or disposed war, but the base close
            // still runs.
            CivilWarController civWar = Singleton<RootView>.Inst.GetCivilWarById(mCivilWarId);
            if (!Disposable.IsNullOrDisposed(civWar))
            {
                Singleton<AnalyticsService>.Inst.LogUI("close",
                    civWar.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                    );
            }

            base.Close();
        }

        public override void CloseAll()
        {
            CivilWarController civWar = Singleton<RootView>.Inst.GetCivilWarById(mCivilWarId);
            if (!Disposable.IsNullOrDisposed(civWar))
            {
                Singleton<AnalyticsService>.Inst.LogUI("close",
                    civWar.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                    );
            }

            base.CloseAll();
        }

        public override void BackButtonClose()
        {
            CivilWarController civWar = Singleton<RootView>.Inst.GetCivilWarById(mCivilWarId);
            if (!Disposable.IsNullOrDisposed(civWar))
            {
                Singleton<AnalyticsService>.Inst.LogUI("back",
                    civWar.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                    );
            }

            base.BackButtonClose();
        }

        /// <summary>
        /// This claims using the ids parsed in Init. Nothing happens if the event lookup returns
        /// null or a disposed controller.
        /// </summary>
        public void OnClaimButtonPressed()
        {
            CivilWarController civWar = Singleton<RootView>.Inst.GetCivilWarById(mCivilWarId);
            if (Disposable.IsNullOrDisposed(civWar))
            {
                return;
            }

            // The group id goes through GroupIdToFriendlyName for the LeaderboardType field, while
            // PrizeTier is the raw card id.
            Singleton<AnalyticsService>.Inst.LogUI("claim_prize", 
                civWar.GetAnalyticsDesc(
                    new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME),
                    new KeyValuePair<string, object>("LeaderboardType", CivilWarController.GroupIdToFriendlyName(mGroupId)),
                    new KeyValuePair<string, object>("PrizeTier", mCardId)
            ));

            civWar.ClaimWarPrize(mGroupId, mCardId);
        }
        #endregion
    }
}
