/*
 * Runs the civil-war prize dialog. It asks the war controller for prizes of a given type and
 * builds one scrolling card per prize category when the data arrives. Init writes the type and the
 * event's points into dialog.civilWarPrizes and keeps the war id that prize cards read through
 * CivilWarId. It then requests the prizes and subscribes to the controller. The prize-data
 * callback turns the category list into context keys, orders them by their "order" value and
 * starts on the first claimable one, while the close, back and destroy paths log analytics and
 * drop the subscriptions.
 */
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.CivilWar
{
	public class WarPrizeDialogController : UIControllers.Common.ScrollingCardDialog.ScrollingCardDialogController
	{
        private const string ANALYTIC_DIALOG_NAME = "CIVIL_WAR::prize_screen";

        [SerializeField]
        private GameObject mPrizeCardCardPrefab;

        private CivilWarController mCivilWarController;

        /// <summary>
        /// Prize cards and the info flow read this through CivilWarId. It is empty until Init runs.
        /// </summary>
        private string mCivilWarId = string.Empty;

        public string CivilWarId
        {
            get { return mCivilWarId; }
        }

        public void Init(string type, string id)
        {
            Context dataContext = Context.Root.Get("dialog.civilWarPrizes");
            dataContext["type"] = type;
            // Points are read from the event's parent context by war id and default to "-1" when
            // absent.
            string campaignPoints = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder
                .Append("instances.base.PeakPlay.act.").Append(id).Append(".parentEvent.points").ToString(), "-1");
            dataContext["points"] = campaignPoints;
            mCivilWarId = id;

            CivilWarController civWar = Singleton<RootView>.Inst.GetCivilWarById(id);
            mCivilWarController = civWar;

            // The request is made before the listeners are registered, on the controller stored
            // just above.
            mCivilWarController.RequestPrizes(type);

            RegisterEventListeners();
        }

        protected override void OnTaldevexDestroy()
        {
            // Handlers are removed before the base teardown, so the controller no longer calls
            // into this dialog.
            DeregisterEventListeners();

            base.OnTaldevexDestroy();
        }

        private void RegisterEventListeners()
        {
            // Removing first stops a repeated Init from subscribing the same handlers twice.
            // Removing a handler that was never added leaves a C# event unchanged.
            DeregisterEventListeners();

            if (mCivilWarController != null)
            {
                mCivilWarController.OnShopClosed += HandleOnShopClosed;
                mCivilWarController.OnPrizeData += PrizeData;
                mCivilWarController.OnForceDisposed += OnCivilWarForceDisposed;
            }
        }

        private void DeregisterEventListeners()
        {
            if (mCivilWarController != null)
            {
                mCivilWarController.OnShopClosed -= HandleOnShopClosed;
                mCivilWarController.OnPrizeData -= PrizeData;
                mCivilWarController.OnForceDisposed -= OnCivilWarForceDisposed;
            }
        }

        private void OnCivilWarForceDisposed()
        {
            Close();
        }

        private void HandleOnShopClosed(TimedEncounter encounter, bool playSound)
        {
            // A closed shop shuts the dialog through the back path, so a "back" event is logged
            // rather than "close".
            BackButtonClose();
        }

        public override void Close()
        {
            // The war is looked up by id on every close. The event is logged only when the war is
            // neither null nor disposed, and the base close runs either way.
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

        #region CALLBACKS
        public void PrizeData(string cont, string groups)
        {
            List<string> prizeKeys = new List<string>();

            // groups is a ';'-separated list of categories, each appended to cont. For example,
            // cont "x.y" with "1;2" gives "x.y.1" and "x.y.2".
            string[] categories = groups.Split(';');

            foreach (string category in categories)
            {
                prizeKeys.Add(StringUtil.EmptyStringBuilder.Append(cont).Append(".").Append(category).ToString());
            }

            // Keys are sorted ascending by their order value. A key without one counts as -1 and
            // goes first.
            prizeKeys.Sort(ComparePrizesByOrder);

            // The cards open on the first claimable prize in sorted order.
            InitialiseCardsFromStrings(prizeKeys, null,
                FindCliamablePrizeIdex(prizeKeys)
                );
        }

        private int FindCliamablePrizeIdex(List<string> categoryKeys)
        {
            for (int i = 0; i < categoryKeys.Count; i++)
            {
                // Only a claimable value of exactly 1 matches, and a missing value reads as -1.
                int claimable = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(
                    categoryKeys[i]).Append(".claimable").ToString(), -1);

                if (claimable == 1)
                {
                    return i;
                }
            }

            // With nothing claimable, the first card is shown.
            return 0;
        }

        private static int ComparePrizesByOrder(string x, string y)
        {
            int xOrder = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(
                x).Append(".order").ToString(), -1);

            int yOrder = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(
                y).Append(".order").ToString(), -1);

            return xOrder.CompareTo(yOrder);
        }

        private void HandleOnControllerDisposed()
        {
            Close();
        }

        #endregion
    }
}
