using System;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Descriptor;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game.Controllers.Managers
{
	/// <summary>
	/// Keeps the base's battle results, answers the rivalry questions about them (nemesis,
	/// dominated opponent) and fetches full battle reports from the base server on request.
	/// </summary>
	public class BattleResultManager : Singleton<BattleResultManager>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(BattleResultManager));

		private struct PendingReport
		{
			public BattleResultController Controller;
			public Call<BattleResultResponse> Callback;
		}

		private List<BattleResultController> mResults = new List<BattleResultController>();
		private Dictionary<string, PendingReport> mPendingReports = new Dictionary<string, PendingReport>();
		private int mNextRequestId;

		public override void Dispose()
		{
			mResults.Clear();
			mPendingReports.Clear();
			base.Dispose();
		}

		public void Register(BattleResultController controller)
		{
			if (controller != null && !mResults.Contains(controller))
			{
				mResults.Add(controller);
			}
		}

		/// <summary>
		/// Removes the result and drops its unanswered report requests.
		/// </summary>
		public void Deregister(BattleResultController controller)
		{
			if (mResults.Remove(controller))
			{
				List<string> dropped = new List<string>();
				foreach (KeyValuePair<string, PendingReport> pending in mPendingReports)
				{
					if (pending.Value.Controller == controller)
					{
						dropped.Add(pending.Key);
					}
				}
				for (int i = 0; i < dropped.Count; ++i)
				{
					mPendingReports.Remove(dropped[i]);
				}
			}
		}

		/// <summary>
		/// Nothing here listens for a result's change: the rivalry questions read the results when
		/// they are asked.
		/// </summary>
		public void BattleResultDataChanged()
		{
		}

		/// <summary>
		/// Asks the server for the full report of the battle. The callback gets it once the "blr"
		/// answer with the returned request id arrives.
		/// </summary>
		public string RequestBattleReport(BattleResultController controller, Call<BattleResultResponse> callback)
		{
			string requestId = (++mNextRequestId).ToString();
			mPendingReports[requestId] = new PendingReport { Controller = controller, Callback = callback };
			Singleton<RootView>.Inst.BaseComms.RequestBattleLogDetailsRep(controller.Id, requestId);
			return requestId;
		}

		/// <summary>
		/// The server's answer to RequestBattleReport. loaded is 1 when data holds the report.
		/// </summary>
		public void OnBattleResultLoaded(BattleResultController controller, string requestId, int loaded, string data)
		{
			PendingReport pending;
			if (!mPendingReports.TryGetValue(requestId, out pending))
			{
				log.Warn("Battle report ", requestId, " arrived for ", controller.Id, " but was not requested");
				return;
			}
			mPendingReports.Remove(requestId);

			if (loaded != 1 || string.IsNullOrEmpty(data))
			{
				log.Error("Battle report ", requestId, " for ", controller.Id, " could not be loaded");
				return;
			}

			BattleResultResponse response = new BattleResultResponse();
			response.Controller = controller;
			response.Data = BattleResultDescr.LoadFromJSON(data, controller.Id);
			response.ScoreDelta = response.Data.GetLocalPlayerResult().scoreDelta;
			if (pending.Callback != null)
			{
				pending.Callback.Process(response);
			}
		}

		/// <summary>
		/// The opponent who has won most attacks on the player; null when nobody has.
		/// </summary>
		public string GetNemisis()
		{
			return MostFrequentOpponent(IsSuccessfulAttackOnPlayer);
		}

		/// <summary>
		/// The opponent the player has won most attacks against; null when there is none.
		/// </summary>
		public string GetDominating()
		{
			return MostFrequentOpponent(IsSuccessfulAttackByPlayer);
		}

		public BattleResultController GetMostRecentSummaryOfAttackByOpponentId(string opponentId)
		{
			return MostRecent(r => !r.CurrentPlayerAttacker && r.AttackerId == opponentId);
		}

		public BattleResultController GetMostRecentSummaryOfAttackByPlayerAgainst(string opponentId)
		{
			return MostRecent(r => r.CurrentPlayerAttacker && r.OpponentId == opponentId);
		}

		public int GetNumOfSucessfullAttacksByOpponentAgainstPlayer(string opponentId)
		{
			return Count(r => IsSuccessfulAttackOnPlayer(r) && r.OpponentId == opponentId);
		}

		public int GetNumOfSuccessfulAttacksByPlayerAgainst(string opponentId)
		{
			return Count(r => IsSuccessfulAttackByPlayer(r) && r.OpponentId == opponentId);
		}

		private static bool IsSuccessfulAttackOnPlayer(BattleResultController result)
		{
			return !result.CurrentPlayerAttacker && !result.CurrentPlayerWinner && result.WinnerId == result.AttackerId;
		}

		private static bool IsSuccessfulAttackByPlayer(BattleResultController result)
		{
			return result.CurrentPlayerAttacker && result.CurrentPlayerWinner;
		}

		private string MostFrequentOpponent(Predicate<BattleResultController> match)
		{
			Dictionary<string, int> counts = new Dictionary<string, int>();
			string best = null;
			int bestCount = 0;
			for (int i = 0; i < mResults.Count; ++i)
			{
				BattleResultController result = mResults[i];
				if (result.IsDisposed || !match(result) || string.IsNullOrEmpty(result.OpponentId))
				{
					continue;
				}
				int count;
				counts.TryGetValue(result.OpponentId, out count);
				counts[result.OpponentId] = ++count;
				if (count > bestCount)
				{
					bestCount = count;
					best = result.OpponentId;
				}
			}
			return best;
		}

		/// <summary>
		/// The matching result with the smallest time since the battle.
		/// </summary>
		private BattleResultController MostRecent(Predicate<BattleResultController> match)
		{
			BattleResultController best = null;
			for (int i = 0; i < mResults.Count; ++i)
			{
				BattleResultController result = mResults[i];
				if (!result.IsDisposed && match(result) && (best == null || result.TimeSince < best.TimeSince))
				{
					best = result;
				}
			}
			return best;
		}

		private int Count(Predicate<BattleResultController> match)
		{
			int count = 0;
			for (int i = 0; i < mResults.Count; ++i)
			{
				if (!mResults[i].IsDisposed && match(mResults[i]))
				{
					++count;
				}
			}
			return count;
		}
	}
}
