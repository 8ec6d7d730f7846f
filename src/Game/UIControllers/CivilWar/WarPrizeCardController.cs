/*
 * Fills one card of the civil-war prize dialog from its context path and handles the card's claim
 * and info buttons. Init splits the path into the card id and group and resolves prize and text
 * theme paths the same way the prize button does. It then creates one prize item per indexed entry
 * under "prize" and sets the event-active flag. The war is found through the open
 * WarPrizeDialogController's CivilWarId, so Init and both button handlers rely on that dialog
 * being open. The info button queues the prize info dialog and, once it loads, passes it this
 * card's index and context path.
 */
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Entity;
using UnityEngine;
using Game.Controllers;
using Game.Controllers.Base;
using System.Collections.Generic;

namespace Game.UIControllers.CivilWar
{
	public class WarPrizeCardController : UIControllers.Common.ScrollingCardDialog.ScrollingCardController
	{
        private const string ANALYTIC_DIALOG_NAME = "CIVIL_WAR::prize_screen";

        #region PRIZE THEME
        private const string DEFAULT_PRIZE_THEME = "CIV_PRIZE_THEME_DEFAULT";
        private const string PRIZE_THEME_ROOT_PATH = "dialog.civilWarPrizeTheme";
        private const string PRIZE_THEME_DEFAULT_REDIRECT = ">!/dialog.civilWarPrizeTheme.CIV_PRIZE_THEME_DEFAULT";
        #endregion

        #region PRIZE TEXT THEME
        private const string DEFAULT_PRIZE_TEXT_THEME = "CIV_PRIZE_THEME_DEFAULT";
        private const string PRIZE_TEXT_THEME_ROOT_PATH = "dialog.civilWarPrizeTextTheme";
        private const string PRIZE_TEXT_THEME_DEFAULT_REDIRECT = ">!/dialog.civilWarPrizeTextTheme.CIV_PRIZE_THEME_DEFAULT";
        #endregion

        [SerializeField]
		private UITable PrizeTable;

		[SerializeField]
		private GameObject mPrizeItemPrefab;

        /// <summary>
        /// This is the card position given to Init, forwarded to the info dialog.
        /// </summary>
        private int mIndex;
        /// <summary>
        /// This is the second-to-last path segment, used as the group id when claiming and in
        /// analytics. It stays empty when the path has two or fewer segments.
        /// </summary>
        private string mGroup = string.Empty;

        #region ScrollingCardController Overrides
        public override void Init(int index, ObjectController controller)
        {
            base.Init(index, controller);
        }

        public override void Init(int index, string contextPath)
        {
            base.Init(index, contextPath);
            mIndex = index;

            Context dataContext = Context.Root.Get(contextPath);
            string[] ctxComponents = contextPath.Split('.');
            int compCount = ctxComponents.Length;
            // The last segment is the card id and the one before it is the group, so "w.g.3" gives
            // CardId "3" and group "g". Paths of two or fewer segments leave both unchanged.
            if (compCount > 2)
            {
                CardId = ctxComponents[compCount - 1];
                mGroup = ctxComponents[compCount - 2];
            }

            //THEME
            string themeName = dataContext.GetValueOrElse("theme",
                string.Empty);

            string prizeText = dataContext.GetValueOrElse("text",
                                    string.Empty);

            // The theme falls back to the default redirect when it is unset or when its node under
            // dialog.civilWarPrizeTheme does not exist.
            if (string.IsNullOrEmpty(themeName))
            {
                dataContext["prizeTheme"]
                    = PRIZE_THEME_DEFAULT_REDIRECT;
            }
            else
            {
                string prizeTheme = StringUtil.EmptyStringBuilder
                    .Append(PRIZE_THEME_ROOT_PATH).Append('.').Append(themeName).ToString();

                Context themeContext = Context.Root.Exists(prizeTheme) as Context;

                if (themeContext != null)
                {
                    dataContext["prizeTheme"]
                        = StringUtil.EmptyStringBuilder.Append(">!/").Append(prizeTheme).ToString();
                }
                else
                {
                    dataContext["prizeTheme"]
                        = PRIZE_THEME_DEFAULT_REDIRECT;
                }
            }

            //TEXT
            if (string.IsNullOrEmpty(prizeText))
            {
                dataContext["textTheme"]
                    = PRIZE_TEXT_THEME_DEFAULT_REDIRECT;
            }
            else
            {
                // A named text theme is used only if its node exists under
                // dialog.civilWarPrizeTextTheme. Otherwise the text default redirect is written.
                string textTheme = StringUtil.EmptyStringBuilder
                    .Append(PRIZE_TEXT_THEME_ROOT_PATH).Append('.').Append(prizeText).ToString();

                Context themeContext = Context.Root.Exists(textTheme) as Context;

                if (themeContext != null)
                {
                    dataContext["textTheme"]
                        = StringUtil.EmptyStringBuilder.Append(">!/").Append(textTheme).ToString();
                }
                else
                {
                    dataContext["textTheme"]
                        = PRIZE_TEXT_THEME_DEFAULT_REDIRECT;
                }
            }

            //POPULATE REWARD ITEMS 
            Lib.Engine.GameData.Context rewardContext = dataContext.Get("prize");

            // This is the index of the reward entry. Entries are keyed "0", "1" and so on under
            // prize.
            int rewardCount = 0;
            string rewardContextPath;

            // The body runs once for index 0, then repeats while the next index exists. Entries
            // must therefore be contiguous: with 0, 1 and 3, the loop stops after 1 and entry 3 is
            // never shown.
            do
            {
                rewardContextPath = StringUtil.EmptyStringBuilder
                    .Append("/").Append(ContextPath).Append(".prize.").Append(rewardCount.ToString()).ToString();

                // Each index is checked against the full path before an item is created, so a
                // missing index 0 creates no item.
                if (Context.Root.Exists(rewardContextPath) != null)
                {
                    GameObject itemGO = NGUITools.AddChild(PrizeTable.gameObject, mPrizeItemPrefab.gameObject);

                    // The item is bound to the reward's own context path, built with a leading
                    // "/".
                    itemGO.SetContext(rewardContextPath);

                    Context rewardDetails = rewardContext.Get(rewardCount.ToString());

                    // The item name is its order zero-padded to seven digits, so name order
                    // matches numeric order. Order 42 becomes "0000042" and sorts before
                    // "0000100". A missing order gives "0000000".
                    itemGO.name = rewardDetails.GetValueOrElse("order", 0).ToString("0000000");

                    PrizeCardItemController sfcMessage = itemGO.GetComponent<PrizeCardItemController>();
                    if (sfcMessage != null)
                    {
                        // Quantity is read as a string and defaults to "0" when absent.
                        string quantity = rewardDetails.GetValueOrElse("quantity",
                            "0");

                        sfcMessage.Init(quantity);
                    }
                }

                ++rewardCount;
            } while (rewardContext.Exists(rewardCount.ToString()) != null || rewardCount == 100);

            // The war id comes from the open prize dialog, not from this card's path.
            WarPrizeDialogController warPrizeDialog = Singleton<UIManager>.Inst.GetOpenDialogOfType<WarPrizeDialogController>();
            CivilWarController civWar = Singleton<RootView>.Inst.GetCivilWarById(warPrizeDialog.CivilWarId);
            // This sets the same flag as the prize button: 0 once the query delay is complete, 1
            // otherwise.
            if (civWar.IsQueryDelayComplete)
            {
                dataContext["eventActive"] = 0;
            }
            else
            {
                dataContext["eventActive"] = 1;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
        }

        protected override void RegisterControllerEvents()
        {
            base.RegisterControllerEvents();
        }



        protected override void UnregisterControllerEvents()
        {
            base.UnregisterControllerEvents();
        }
        #endregion


        private void LoadPrizeList()
        {
        }

        #region CALLBACKS
        public void OnClaimButtonPressed()
        {
            WarPrizeDialogController warPrizeDialog = Singleton<UIManager>.Inst.GetOpenDialogOfType<WarPrizeDialogController>();
            CivilWarController civWar = Singleton<RootView>.Inst.GetCivilWarById(warPrizeDialog.CivilWarId);

            // The claim is logged with the friendly group name and the card id as tier. It then
            // claims using the group and card id parsed in Init.
            Singleton<AnalyticsService>.Inst.LogUI("claim_prize",
                civWar.GetAnalyticsDesc(
                    new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME),
                    new KeyValuePair<string, object>("LeaderboardType", CivilWarController.GroupIdToFriendlyName(mGroup)),
                    new KeyValuePair<string, object>("PrizeTier", CardId)
                ));

            civWar.ClaimWarPrize(mGroup, CardId);
        }

        public void OnInfoButtonPressed()
        {
            // The info dialog loads asynchronously, and its Init runs in
            // OnCivilWarPrizeInfoLoaded. The analytics below are logged only when the prize dialog
            // is open and its war is neither null nor disposed.
            Singleton<UIManager>.Inst.QueueDialog("CivilWarPrizeInfo", "UIAssets/Prefabs/CivilWar/CivilWarPrizeInfoDialog.prefab",
                Call<GameObject>.Make(OnCivilWarPrizeInfoLoaded));

            WarPrizeDialogController warPrizeDialog = Singleton<UIManager>.Inst.GetOpenDialogOfType<WarPrizeDialogController>();

            if (warPrizeDialog != null)
            {
                CivilWarController civWar = Singleton<RootView>.Inst.GetCivilWarById(warPrizeDialog.CivilWarId);

                if (!Disposable.IsNullOrDisposed(civWar))
                {
                    Singleton<AnalyticsService>.Inst.LogUI("prize_info",
                        civWar.GetAnalyticsDesc(
                            new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME),
                            new KeyValuePair<string, object>("LeaderboardType", CivilWarController.GroupIdToFriendlyName(mGroup)),
                            new KeyValuePair<string, object>("PrizeTier", CardId)
                        ));
                }
            }
        }

        private void OnCivilWarPrizeInfoLoaded(UnityEngine.GameObject obj)
        {
            // A null object means there is nothing to initialise.
            if (obj != null)
            {
                WarPrizeInfoDialog warPrizeDialog = obj.GetComponent<WarPrizeInfoDialog>();

                // Passing this card's index and context path makes the info dialog parse the same
                // ids and list the same rewards.
                warPrizeDialog.Init(mIndex, mContextPath);
            }
        }

        private void OnPrizeInfoPopupLoaded(UnityEngine.GameObject obj)
        {

        }
        #endregion
    }
}
