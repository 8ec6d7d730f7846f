/*
 * Runs the civil war leaderboard dialog. It picks a usable war controller, shows either a
 * too-early placeholder or the leaderboard, and switches between the player, sector and alliance
 * boards as tabs are enabled. Init must run first: it reads each board's row count from the
 * controller's context, subscribes to tab changes and to the controller's disposal, and opens the
 * requested tab. Views, closes, back presses and navigation presses are reported to analytics with
 * the dialog name and, where one is set, the board's type and id.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.InfiniteLeaderboard.Components;
using Game.UIControllers.InfiniteLeaderboard.Components.LeaderboardTypes;
using UnityEngine;

namespace Game.UIControllers.CivilWar.Leaderboard
{
	public class CivilWarLeaderboard : DialogController
	{
		/// <summary>
		/// The row counts stay -1 until they are read from the controller's context, and -1 is also
		/// the fallback when a count is missing.
		/// </summary>
		private int mPlayerCount = -1;
		private int mSectorCount = -1;
		private int mAllianceCount = -1;

		private const string ANALYTIC_DIALOG_NAME = "CIVIL_WAR::leaderboard";

		[SerializeField] private InfiniteCivilWarLeaderboardComponent m_LeaderboardComponent;
		[SerializeField] private TabControllerComponent m_TabController;

		[SerializeField] private GameObject m_TooEarlyContainer;
		[SerializeField] private GameObject m_LBContainer;

		private CivilWarController mController;
		private string mCurrentLeaderboardSection = String.Empty;
		private string mCurrentLbAnalyticsType = String.Empty;
		private string mCurrentLbAnalyticsId = String.Empty;

		/// <summary>
		/// Holds the last analytics event sent, so repeated find_me and page_top reports can be
		/// dropped.
		/// </summary>
		private string mLastEvent = string.Empty;
		
		public void Init(string section, CivilWarController warController)
		{
			if (warController == null)
			{
				// When no controller is passed in, the base is searched for a war that is active
				// and whose event has completed.
				mController = GetValidCivilWar();
			}
			else
			{
				// A supplied controller is used only when it is active and either its query delay
				// is over or the context flag lbEarlyView equals 1. Otherwise the dialog shows the
				// too-early view.
				if (warController.IsActive && (warController.IsQueryDelayComplete || warController.CurrentContext.GetValueOrElse("lbEarlyView", 0) == 1) )
				{
					mController = warController;
				}
				else
				{
					mController = null;
				}
			}

			if (mController == null)
			{
				m_TooEarlyContainer.SetActive(true);
				m_LBContainer.SetActive(false);
			}
			else
			{
				m_LeaderboardComponent.Controller = mController;
				GetLeaderboardCounts();

				m_TooEarlyContainer.SetActive(false);
				m_LBContainer.SetActive(true);

				RegisterEventListeners();

				m_LeaderboardComponent.Init(3);
				// Player is written as the tab before any tab handler runs, so the context holds a
				// tab name from the start.
				Context.Root["dialog.leaderboard.tab"] = "Player";

				// Other sections are opened through the tab controller, while Player is handled
				// directly. Because mCurrentLeaderboardSection starts empty, this first call is
				// not skipped as a repeat.
				if (section != "Player")
				{
					m_TabController.SetTab(section);
				}
				else
				{
					HandleOnTabEnabled("Player");
				}
			}
		}

		public override void Close()
		{
			if (!Disposable.IsNullOrDisposed(mController))
			{
				// Close, CloseAll and BackButtonClose each log their analytics event before the
				// base close runs. They skip the event when the controller is missing or disposed.
				Singleton<AnalyticsService>.Inst.LogUI("close", mController.GetAnalyticsDesc(new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME)));
			}
			base.Close();
		}

		public override void CloseAll()
		{
			if (!Disposable.IsNullOrDisposed(mController))
			{
				Singleton<AnalyticsService>.Inst.LogUI("close", mController.GetAnalyticsDesc(new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME)));
			}
			base.CloseAll();
		}

		public override void BackButtonClose()
		{
			if (!Disposable.IsNullOrDisposed(mController))
			{
				Singleton<AnalyticsService>.Inst.LogUI("back", mController.GetAnalyticsDesc(new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME)));
			}
			base.BackButtonClose();
		}

		private CivilWarController GetValidCivilWar()
		{
			// There are situations in the flow of events where the baseControl could be null.
			if( Singleton<RootView>.Inst.BaseControl == null )
			{
				return null;
			}

			CivilWarController civilWarController = Singleton<RootView>.Inst.BaseControl.FindObj<CivilWarController>( civ => civ.IsActive && civ.EventCompleted );

			return civilWarController;
		}

		private void GetLeaderboardCounts()
		{
			GetCount("p", out mPlayerCount);
			GetCount("s", out mSectorCount);
			GetCount("a", out mAllianceCount);
		}

		private void GetCount(string key, out int rows)
		{
			// For example, key "p" reads "p.maxRows" and falls back to -1.
			rows = mController.CurrentContext.GetValueOrElse(key + ".maxRows", -1);
		}

		protected override void OnTaldevexDestroy()
		{
			DeregisterEventListeners();
			base.OnTaldevexDestroy();
		}

		private void HandleOnControllerDispose()
		{
			// When the controller is disposed, the dialog closes as if Back had been pressed.
			BackButtonClose();
		}

		private void RegisterEventListeners()
		{
			// Removing the handlers first stops a repeated Init from subscribing them twice, since
			// removing a handler that is not attached does nothing.
			DeregisterEventListeners();
			m_TabController.OnTabEnabled += HandleOnTabEnabled;
			if (mController != null)
			{
				mController.OnDisposed += HandleOnControllerDispose;
			}
		}

		private void DeregisterEventListeners()
		{
			m_TabController.OnTabEnabled -= HandleOnTabEnabled;
			if (mController != null)
			{
				mController.OnDisposed -= HandleOnControllerDispose;
			}
		}
		
		private void HandleOnTabEnabled(string tabName)
		{
			// Enabling the tab that is already current does nothing: the board is not reset and no
			// duplicate view event is logged.
			if (tabName == mCurrentLeaderboardSection)
			{
				return;
			}

			mCurrentLeaderboardSection = tabName;
			Context.Root["dialog.leaderboard.tab"] = tabName;
			// The analytics type and id are cleared first. A tab name outside the three cases
			// therefore logs its view with empty values and leaves the board unchanged.
			mCurrentLbAnalyticsType = string.Empty;
			mCurrentLbAnalyticsId = string.Empty;
			switch (tabName)
			{

				case "Player":
					m_LeaderboardComponent.SetBoardType(InfiniteLeaderboardComponent.LeaderboardType.CW_Player, 0, mController.SchedulerId, mPlayerCount);
					// For example, scheduler id 7 gives analytics id "PW_7" with type "user". The
					// sector and alliance boards use the prefixes "SW_" and "AW_".
					mCurrentLbAnalyticsId = "PW_" + mController.SchedulerId;
					mCurrentLbAnalyticsType = "user";
					break;
		
				case "Sector":
					m_LeaderboardComponent.SetBoardType(InfiniteLeaderboardComponent.LeaderboardType.CW_Sector, 0, mController.SchedulerId, mSectorCount);
					mCurrentLbAnalyticsId = "SW_" + mController.SchedulerId;
					mCurrentLbAnalyticsType = "sector";
					break;
		
				case "Alliance":
					m_LeaderboardComponent.SetBoardType(InfiniteLeaderboardComponent.LeaderboardType.CW_Alliance, 0, mController.SchedulerId, mAllianceCount);
					mCurrentLbAnalyticsId = "AW_" + mController.SchedulerId;
					mCurrentLbAnalyticsType = "alliance";
					break;
			}

			if (!Disposable.IsNullOrDisposed(mController))
			{
				// Recording view here lets the next find_me or page_top press be logged again.
				mLastEvent = "view";
				Singleton<AnalyticsService>.Inst.LogUI("view", mController.GetAnalyticsDesc(new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME), new KeyValuePair<string, object>("LeaderboardType", mCurrentLbAnalyticsType), new KeyValuePair<string, object>("LeaderboardId", mCurrentLbAnalyticsId)));
			}
		}

		public void OnFindMePressed()
		{
			// Repeated presses log only once until another event comes between them, but the
			// locate action runs on every press. For example, the presses find_me, find_me,
			// page_top, find_me log three events.
			if (!Disposable.IsNullOrDisposed(mController) && mLastEvent!="find_me")
			{
				mLastEvent = "find_me";
				Singleton<AnalyticsService>.Inst.LogUI("find_me", mController.GetAnalyticsDesc(new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME), new KeyValuePair<string, object>("LeaderboardType", mCurrentLbAnalyticsType), new KeyValuePair<string, object>("LeaderboardId", mCurrentLbAnalyticsId)));
			}
			m_LeaderboardComponent.LocatePlayer();
		}

		public void OnTopOfPagePressed()
		{
			if (!Disposable.IsNullOrDisposed(mController) && mLastEvent!="page_top")
			{
				mLastEvent = "page_top";
				Singleton<AnalyticsService>.Inst.LogUI("page_top", mController.GetAnalyticsDesc(new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME), new KeyValuePair<string, object>("LeaderboardType", mCurrentLbAnalyticsType), new KeyValuePair<string, object>("LeaderboardId", mCurrentLbAnalyticsId)));
			}
			m_LeaderboardComponent.JumpToTop();
		}
	}
}
