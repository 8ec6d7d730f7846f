/*
 * Runs the main civil-war dialog. It binds its context path, finds the war controller by id and,
 * from its buttons, opens the prize dialogs and leaderboards. Init asks the controller for sector
 * points and a rank check, and requests the final top three only after the query delay and while
 * the shop is open. It also marks the war read, logs the open, subscribes to forced disposal and
 * turns on event store music. Each button handler logs an analytics event when the controller is
 * live, then acts; destroy removes the subscription and turns the music off.
 */
using Lib.Engine.UIManagement;
using Game.Entity;
using UnityEngine;
using System.Collections.Generic;

namespace UIControllers.CivilWar
{
	public sealed class WarDialogController : DialogController
	{
        private const string ANALYTIC_DIALOG_NAME = "CIVIL_WAR::main_screen";

        [SerializeField]
		private UITable m_ItemTable;

        [SerializeField]
        private Lib.Engine.Components.ContextPathComponent mContextPath;

        /// <summary>
        /// This stays null when Init finds no war with the given id. Handlers check it before
        /// calling into it.
        /// </summary>
        private Game.Controllers.Base.CivilWarController mCivilWarController;

        /// <summary>
        /// This war id is passed on to the prize dialogs.
        /// </summary>
        private string mId = string.Empty;

        #region Open Dialog

        public void Init(string ctx, string id)
		{
            mContextPath.Path = ctx;
            mId = id;

			UpdateItems();

            // The war is found through BaseControl.FindObj by id. When nothing matches, none of
            // the steps below run and the dialog has no controller.
            Game.Controllers.Base.CivilWarController civWar = Lib.Core.Utils.Singleton<RootView>.Inst.BaseControl.FindObj<Game.Controllers.Base.CivilWarController>(id);
            if (civWar != null)
            {
                civWar.RequestSectorPointsUpdate();
                civWar.CheckForRankUpdate();

                mCivilWarController = civWar;

                // The final top three is requested only once the query delay is complete and the
                // shop is still open.
                if (civWar.IsQueryDelayComplete && !civWar.ShopClosed)
                {
                    civWar.RequestFinalLeaderboardTopThree();
                }

                // The war is marked read only when it is not already read.
                if (!civWar.IsRead)
                {
                    civWar.MarkRead();
                }

                Lib.Core.Utils.Singleton<Lib.Engine.Analytics.AnalyticsService>.Inst.LogUI("open",
                    civWar.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                );

                // Subscribing here means a forced disposal of the war closes this dialog.
                RegisterToControllerEvents();

                Lib.Core.Utils.Singleton<AudioStateMixer>.Inst.ToggleEventStoreMusic(true);
            }
		}

        private void RegisterToControllerEvents()
        {
            // Any earlier subscription is removed first, so the handler is attached once.
            UnregisterFromControllerEvents();

            if (mCivilWarController != null)
            {
                mCivilWarController.OnForceDisposed += OnWarControllerForceDisposed;
            }
        }

        private void UnregisterFromControllerEvents()
        {
            if (mCivilWarController != null)
            {
                mCivilWarController.OnForceDisposed -= OnWarControllerForceDisposed;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            UnregisterFromControllerEvents();

            // This switches the music off, pairing with the switch-on in Init.
            Lib.Core.Utils.Singleton<AudioStateMixer>.Inst.ToggleEventStoreMusic(false);
        }

        private void OnWarControllerForceDisposed()
        {
            Close();
        }

        public override void Close()
        {
            // The close is logged only for a live controller, and the base close runs either way.
            if (!Lib.Core.Process.Disposable.IsNullOrDisposed(mCivilWarController))
            {
                Lib.Core.Utils.Singleton<Lib.Engine.Analytics.AnalyticsService>.Inst.LogUI("close",
                    mCivilWarController.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                );
            }

            base.Close();
        }

        public override void CloseAll()
        {
            if (!Lib.Core.Process.Disposable.IsNullOrDisposed(mCivilWarController))
            {
                Lib.Core.Utils.Singleton<Lib.Engine.Analytics.AnalyticsService>.Inst.LogUI("close",
                    mCivilWarController.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                );
            }

            base.CloseAll();
        }

        public override void BackButtonClose()
        {
            if (!Lib.Core.Process.Disposable.IsNullOrDisposed(mCivilWarController))
            {
                Lib.Core.Utils.Singleton<Lib.Engine.Analytics.AnalyticsService>.Inst.LogUI("back",
                    mCivilWarController.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                );
            }

            base.BackButtonClose();
        }

        public void HandleOnPlayerPrizes()
        {
            if (!Lib.Core.Process.Disposable.IsNullOrDisposed(mCivilWarController))
            {
                Lib.Core.Utils.Singleton<Lib.Engine.Analytics.AnalyticsService>.Inst.LogUI("view_prizes_player",
                    mCivilWarController.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                );
            }

            // The spawned prize dialog receives the type code "p" and this dialog's war id. The
            // alliance and sector handlers below pass "a" and "s".
            Lib.Core.Utils.Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnCivilWarPrizeDialog("p", mId);
        }

        public void HandleOnAlliancePrizes()
        {
            if (!Lib.Core.Process.Disposable.IsNullOrDisposed(mCivilWarController))
            {
                Lib.Core.Utils.Singleton<Lib.Engine.Analytics.AnalyticsService>.Inst.LogUI("view_prizes_alliance",
                    mCivilWarController.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                );
            }

            Lib.Core.Utils.Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnCivilWarPrizeDialog("a", mId);
        }
		
		public void HandleOnSectorPrizes()
        {
            if (!Lib.Core.Process.Disposable.IsNullOrDisposed(mCivilWarController))
            {
                Lib.Core.Utils.Singleton<Lib.Engine.Analytics.AnalyticsService>.Inst.LogUI("view_prizes_sector",
                    mCivilWarController.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                );
            }

            Lib.Core.Utils.Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnCivilWarPrizeDialog("s", mId);
        }

        public void HandleOnPlayerLeaderboardClick()
        {
            OpenLeaderboard("Player");
        }

        public void HandleOnAllianceLeaderboardClick()
        {
            OpenLeaderboard("Alliance");
        }

        public void HandleOnSectorLeaderboardClick()
        {
            OpenLeaderboard("Sector");
        }

        private void OpenLeaderboard(string target)
        {
            if (!Lib.Core.Process.Disposable.IsNullOrDisposed(mCivilWarController))
            {
                // The view event is logged before the state check, so it is logged even when no
                // leaderboard opens.
                Lib.Core.Utils.Singleton<Lib.Engine.Analytics.AnalyticsService>.Inst.LogUI("view_leaderboard",
                    mCivilWarController.GetAnalyticsDesc(
                        new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME))
                );
            }

            // The state is isActive from this dialog's context, or -2 when absent.
            int state = GetState();

            // A leaderboard opens when the state is 2, or when the state is 1 and the war's
            // context has lbEarlyView set to 1. Any other state, such as -2, opens nothing.
            if (mCivilWarController != null && (state == 2 || (state == 1 && mCivilWarController.CurrentContext.GetValueOrElse("lbEarlyView", 0) == 1)))
            {
                // A rank check runs only for state 2, not for the early view.
                if (state == 2)
                {
                    mCivilWarController.CheckForRankUpdate();
                }

                Lib.Core.Utils.Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnCivilWarLeaderboard(target, mCivilWarController);
            }
        }

        private void OnLeaderboardOpen()
        {
        }

        private void UpdateItems()
        {
        }

        private int GetState()
        {
            // Get on the root context uses the path bound in Init, so this expects Init to have
            // run.
            return Lib.Engine.GameData.Context.Root.Get(mContextPath.Path).GetValueOrElse("isActive", -2);
        }

        /// <summary>
        /// This exposes the controller found in Init, which is null when none was found.
        /// </summary>
        public Game.Controllers.Base.CivilWarController CivWarController
        {
            get
            {
                return mCivilWarController;
            }
        }
        #endregion
    }
}
