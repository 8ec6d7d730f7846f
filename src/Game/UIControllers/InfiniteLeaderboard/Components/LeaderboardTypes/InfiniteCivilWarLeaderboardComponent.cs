/*
 * Civil-war leaderboards: the board id is a prefix for the board type plus the war id. The owner
 * whose row is looked up first is the alliance, the player or the sector. Range, owner lookup and
 * top-row requests go to the request manager's civil-war calls. Controller must be set before
 * SetBoardType, because the owner ids come from it.
 */
using UnityEngine;
using Game.Entity;
using Game.Leaderboard;
using Lib.Core.Logging;
using Game.UIControllers.InfiniteLeaderboard.Components;
using Lib.Core.Process;
using Game.Controllers.Base;
using Lib.Core.Utils;

namespace Game.UIControllers.InfiniteLeaderboard.Components.LeaderboardTypes
{
	public class InfiniteCivilWarLeaderboardComponent : InfiniteLeaderboardComponent
	{
		/// <summary>
		/// For example, war 12 on a CW_Player board becomes "PW_12".
		/// </summary>
		public const string PLAYER_BOARD = "PW_";
		public const string SECTOR_BOARD = "SW_";
		public const string ALLIANCE_BOARD = "AW_";

		private static Logger log = Log.GetLoggerForClass(typeof(InfiniteCivilWarLeaderboardComponent));

		private string mCurrentWarId;
		private string mCurrentPlayerId;
		private string mAllianceId;
		private string mSectorId;

		private global::Game.Controllers.Base.CivilWarController mController;

		/// <summary>
		/// Alliance and sector ids come from the controller's "alliId" and "secId" context values,
		/// falling back to the user's own alliance and home sector.
		/// </summary>
		public global::Game.Controllers.Base.CivilWarController Controller
		{
			set
			{
				mController = value;
				mCurrentPlayerId = Singleton<Config>.Inst.USER_ID;
				mAllianceId = mController.CurrentContext.GetValueOrElse("alliId", Singleton<RootView>.Inst.AllianceControl.AllianceId);
				mSectorId = mController.CurrentContext.GetValueOrElse("secId", Singleton<RootView>.Inst.HomeSector.ToString());
			}
		}



		/// <summary>
		/// For an unsupported type, the error is logged, mCurrentWarId keeps its previous value and
		/// the owner id is empty. The base overload returns early when type and map are unchanged,
		/// so changing only warId does not reload the board.
		/// </summary>
		public void SetBoardType(LeaderboardType type, int map, int warId, int maxCount)
		{
			string ownerId = string.Empty;

			switch (type)
			{
				case LeaderboardType.CW_Alliance:
					mCurrentWarId = ALLIANCE_BOARD + warId;
					ownerId = mAllianceId;
					break;
				case LeaderboardType.CW_Player:
					mCurrentWarId = PLAYER_BOARD + warId;
					ownerId = mCurrentPlayerId;
					break;
				case LeaderboardType.CW_Sector:
					mCurrentWarId = SECTOR_BOARD + warId;
					ownerId = mSectorId;
					break;
				default:
					log.Error("InfiniteCivilWarLeaderboardComponent.SetBoardType", "Invalid leaderboard type selected : ", mLeaderboardType.ToString());
					break;
			}

			SetBoardType(type, map, ownerId, maxCount);
		}

		protected override LeaderboardRequest RequestLBUpdateQuery(int topRank, Call<ILeaderboardResponse> callback)
		{
			// FromValue is the first rank and ToValue is the row count, both clamped by the base
			// against the total rows.
			Range retRange = CalculateStartAndEndPoints(topRank);

			switch (mLeaderboardType)
			{
				// Global Leaderboards
				case LeaderboardType.CW_Player:
				case LeaderboardType.CW_Sector:
				case LeaderboardType.CW_Alliance:
					return Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardRange(mCurrentWarId, retRange.FromValue, retRange.ToValue, callback);
				default:
					log.Error("InfiniteCivilWarLeaderboardComponent.GetUserLocationUpdateQuery", "Invalid leaderboard type selected : ", mLeaderboardType.ToString());
					break;
			}

			return null;
		}

		/// <summary>
		/// Each board type looks up its owner's row, using the stored id when it is set and the
		/// user's own alliance, id or home sector otherwise.
		/// </summary>
		protected override LeaderboardRequest GetUserLocationUpdateQuery()
		{
			switch (mLeaderboardType)
			{
				case LeaderboardType.CW_Alliance:
					return Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardId(mCurrentWarId, !string.IsNullOrEmpty(mAllianceId) ? mAllianceId : Singleton<RootView>.Inst.AllianceControl.AllianceId, CreateResponseCallback(OnInitialUserDataRecieved));
				case LeaderboardType.CW_Player:
					return Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardId(mCurrentWarId, !string.IsNullOrEmpty(mCurrentPlayerId) ? mCurrentPlayerId : Singleton<Config>.Inst.USER_ID, CreateResponseCallback(OnInitialUserDataRecieved));
				case LeaderboardType.CW_Sector:
					return Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardId(mCurrentWarId, !string.IsNullOrEmpty(mSectorId) ? mSectorId : Singleton<RootView>.Inst.HomeSector.ToString(), CreateResponseCallback(OnInitialUserDataRecieved));
				default:
					log.Error("InfiniteCivilWarLeaderboardComponent.GetUserLocationUpdateQuery", "Invalid leaderboard type selected : ", mLeaderboardType.ToString());
					break;
			}

			return null;
		}

		protected override LeaderboardRequest RequestTopThreeRows()
		{
			switch (mLeaderboardType)
			{
				//Global Leaderboards
				case LeaderboardType.CW_Player:
				case LeaderboardType.CW_Sector:
				case LeaderboardType.CW_Alliance:
					// Requests ranks 1 to mNumTopRows. UpdateLocalAndTopThreePlayers writes them
					// and clears mTopRowsUpdateQuery.
					return Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardRange(mCurrentWarId, 1, mNumTopRows, CreateResponseCallback(UpdateLocalAndTopThreePlayers));
				default:
					log.Error("InfiniteCivilWarLeaderboardComponent.GetUserLocationUpdateQuery", "Invalid leaderboard type selected : ", mLeaderboardType.ToString());
					break;
			}

			return null;
		}
	}
}
