/*
 * Drives a scrolling leaderboard table that loads rows a page at a time through the leaderboard
 * request manager and writes them into the "/dialog.leaderboard" context tree, where the row views
 * read them. Init must run first to bind the table's data view and the dialog context.
 * SetBoardType then resets all state and calls RefreshData, which always begins with a lookup of
 * the current owner's own row. That response sets the total row count, fills the top-rank rows and
 * picks the first page, either centred on the owner's rank or starting from the top. Later pages
 * are requested when the data view raises RequestNewData, and subclasses supply the actual
 * requests by overriding the virtual query methods, which return null here.
 */
using UnityEngine;
using System;
using Lib.Core.Utils;
using Game.Entity;
using Game.Leaderboard;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Lib.Core.Components;
using Game.UIControllers.InfiniteLeaderboard.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components.GUI.TaldevexTable;
using Game.Event;

namespace Game.UIControllers.InfiniteLeaderboard.Components
{
	public class InfiniteLeaderboardComponent : TaldevexBehaviour
	{
		public enum LeaderboardType
		{
			Planet,
			Sector,
			Targets,
			Alliance,
			CW_Player,
			CW_Sector,
			CW_Alliance
		}

		/// <summary>
		/// FromValue is the first rank to fetch. CalculateStartAndEndPoints fills ToValue with a
		/// row count, not an end rank.
		/// </summary>
		protected struct Range
		{
			public int FromValue;
			public int ToValue;
		}

		private static Logger log = Log.GetLoggerForClass(typeof(InfiniteLeaderboardComponent));

		[SerializeField] private DynamicTaldevexTableComponent m_Table = null;
		[SerializeField] private DynamicTaldevexTableComponent m_TopTable = null;
		[SerializeField] private string m_ContextSubPath = null;
		[SerializeField] private bool m_DelayRequestUpdates;
		[SerializeField] private float m_DelayRequestTime;
		[SerializeField] private float m_DelayResponseTime;

		/// <summary>
		/// MAX_ROWS_PER_QUERY is the page size given to the data view. HALF_ROWS_PER_QUERY is used
		/// to centre the first page on the owner's rank.
		/// </summary>
		protected const int MAX_ROWS_PER_QUERY = 100;
		protected const int HALF_ROWS_PER_QUERY = 50;

		protected int mNumTopRows = 3;
		/// <summary>
		/// A value of -1 means no cap. Any other value limits the total row count through
		/// SetTotalRows.
		/// </summary>
		private int mMaxRowCap = -1;

		private LeaderboardTaldevexTableDataView mLeaderboardView;

		private ILeaderboardRow mUserData;

		/// <summary>
		/// Holds the one outstanding owner lookup or page request. It is cancelled before it is
		/// replaced or the component is torn down.
		/// </summary>
		private LeaderboardRequest mProcessingUpdateQuery;
		private LeaderboardRequest mTopRowsUpdateQuery;

		private bool mLoadingPlayerData;

		private Context mLeaderboardRowContext;
		private Context mTopRowsContext;
		private Context mLeaderboardDialogContext;

		protected LeaderboardType mLeaderboardType;
		protected int mCurrentMap;

		public const string LEADERBOARD_CONTEXT = "/dialog.leaderboard";
		public const string LEADERBOARD_USER_CONTEXT = "/leaderboard";

		protected int mTotalNumRows;
		private string mPlayerId;
		private bool mFirstLoad;

		/// <summary>
		/// Alliance boards rank alliances, so the alliance id identifies the user on those boards.
		/// </summary>
		protected string UserId { get { return mLeaderboardType == LeaderboardType.Alliance ? Singleton<RootView>.Inst.AllianceControl.AllianceId : Singleton<Config>.Inst.USER_ID; } }
		protected int GetHomeMetaId { get { return mLeaderboardType == LeaderboardType.Planet ? Singleton<RootView>.Inst.HomePlanet : Singleton<RootView>.Inst.HomeSector; } }


		public string CurrentUserId
		{
			get { return mPlayerId; }
		}

		private bool mDisposed;

		/// <summary>
		/// Mirrors the flag into the dialog context's "loading" value so the UI can follow it. It
		/// needs Init to have set mLeaderboardDialogContext.
		/// </summary>
		public bool LoadingPlayerData
		{
			set 
			{
				mLoadingPlayerData = value;
				mLeaderboardDialogContext["loading"] = mLoadingPlayerData ? 1 : 0;
			}
		}

		/// <summary>
		/// Cancels both pending requests so their callbacks cannot write into contexts after
		/// destruction. It then clears the leaderboard data under "/dialog".
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			mDisposed = true;
			mLeaderboardRowContext = null;

			if (mProcessingUpdateQuery != null)
			{
				Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mProcessingUpdateQuery);
				mProcessingUpdateQuery = null;
			}

			if(mTopRowsUpdateQuery != null)
			{
				Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mTopRowsUpdateQuery);
				mTopRowsUpdateQuery = null;
			}

			Context.Root.Get("/dialog").ClearData("leaderboard");

			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// The response delay is pushed onto the shared request manager only when delaying is
		/// enabled and the time is positive. The table's data is detached before the new view is
		/// attached, and the view gets pages of 100 rows plus numTopRows rows shown in m_TopTable.
		/// </summary>
		public void Init(int numTopRows)
		{
			if (m_DelayRequestUpdates && m_DelayResponseTime > 0)
			{
				Singleton<LeaderboardRequestManager>.Inst.mDelayTime = m_DelayResponseTime;
			}

			mLeaderboardDialogContext = Context.Root.Get(LEADERBOARD_CONTEXT);
			mLeaderboardDialogContext["loading"] = 1;
			mLeaderboardDialogContext["hasPlayer"] = 0;

			mLeaderboardRowContext = Context.Root.Get(LEADERBOARD_CONTEXT + "." + m_ContextSubPath);
			mTopRowsContext = mLeaderboardRowContext.Get("top");

			m_Table.Clear(true);
			m_Table.Data = null;

			mLeaderboardView = new LeaderboardTaldevexTableDataView();
			m_Table.Data = mLeaderboardView;

			mLeaderboardView.IsolatedTable = m_TopTable;
			mNumTopRows = numTopRows;

			mLeaderboardView.Init(MAX_ROWS_PER_QUERY, mNumTopRows);
			mLeaderboardView.RequestNewData += HandleOnNewDataRequest;
		}

		private void ClearRequest(LeaderboardRequest r)
		{
			if (r != null)
			{
				Singleton<LeaderboardRequestManager>.Inst.CancelRequest(r);
				r = null;
			}
		}

		/// <summary>
		/// Returns early when both type and map are unchanged, even if playerId or maxRowCap
		/// differ. Otherwise it cancels both requests, clears the old rows from the context,
		/// fetches the row contexts again, forgets the owner's row, scrolls to the top and starts a
		/// new lookup.
		/// </summary>
		public void SetBoardType(LeaderboardType type, int map, string playerId, int maxRowCap = -1)
		{
			if (mLeaderboardType == type && map == mCurrentMap) return;

			if (mProcessingUpdateQuery != null)
			{
				Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mProcessingUpdateQuery);
				mProcessingUpdateQuery = null;
			}

			if (mTopRowsUpdateQuery != null)
			{
				Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mTopRowsUpdateQuery);
				mTopRowsUpdateQuery = null;
			}

			mMaxRowCap = maxRowCap;
			mPlayerId = playerId;

			Context.Root.Get(LEADERBOARD_CONTEXT).ClearData(m_ContextSubPath);

			mLeaderboardRowContext = Context.Root.Get(LEADERBOARD_CONTEXT + "." + m_ContextSubPath);
			mTopRowsContext = mLeaderboardRowContext.Get("top");

			mLeaderboardType = type;
			mCurrentMap = map;

			mUserData = null;
			mLeaderboardDialogContext["hasPlayer"] = 0;

			LoadingPlayerData = false;
			mLeaderboardView.Clear();
			m_Table.Clear(true);
			m_Table.ScrollPosition = 0f;

			RefreshData();
		}

		/// <summary>
		/// Raised by the data view for an index that has no data yet. Any pending page request is
		/// dropped in favour of the new one.
		/// </summary>
		private void HandleOnNewDataRequest (int visibleIndex)
		{
			ClearRequest(mProcessingUpdateQuery);
			mProcessingUpdateQuery = RequestLBUpdateQuery(visibleIndex, CreateResponseCallback(OnFullLeaderBoardData));
		}

		/// <summary>
		/// Starts the owner lookup only when no owner row is known and no lookup is already
		/// running. The assert enforces that the lookup is the first request on a fresh board.
		/// </summary>
		public void RefreshData()
		{
			if(mUserData == null && !mLoadingPlayerData)
			{
				DebugUtils.Assert(mProcessingUpdateQuery == null, "Player data should be the first request. Currently processing query: ", mProcessingUpdateQuery != null ? mProcessingUpdateQuery.Query : "null");
				LoadingPlayerData = true;
				mProcessingUpdateQuery = GetUserLocationUpdateQuery();
			}
		}

		/// <summary>
		/// mFirstLoad lets OnFullLeaderBoardData scroll to the top if the owner is not found. The
		/// top rows are fetched separately when the lookup response is empty or does not start at
		/// rank 1. For example, an owner at rank 230 gives a first page from 180, and rank 1200
		/// with 1000 total rows gives 950. A rank of 20 gives -30, which CalculateStartAndEndPoints
		/// raises to 1.
		/// </summary>
		protected void OnInitialUserDataRecieved(ILeaderboardResponse data)
		{
			DebugUtils.Assert(mLoadingPlayerData, "OnInitialUserDataRecieved: Recieved unexpected callback");
			DebugUtils.Assert(mProcessingUpdateQuery != null, "OnInitialUserDataRecieved: mProcessingUpdateQuery is null");
			DebugUtils.Assert(mProcessingUpdateQuery.Query == data.OriginalQuery, "OnInitialUserDataRecieved: Query response is unexpected");

			mFirstLoad = true;

			ClearRequest(mProcessingUpdateQuery);

			LoadingPlayerData = false;
	
			mTotalNumRows = SetTotalRows(data.TotalNumRows);
			mLeaderboardView.RefreshCounts();
			mLeaderboardView.TotalItems = mTotalNumRows;

			UpdateLocalAndTopThreePlayers(data);

			if (data.NumRows == 0 || data.GetRank(0) != 1)
			{
				mTopRowsUpdateQuery = RequestTopThreeRows();
			}

			if ((mLeaderboardType == LeaderboardType.Targets) || (mUserData == null))
			{
				mProcessingUpdateQuery = RequestLBUpdateQuery(0, CreateResponseCallback(OnFullLeaderBoardData));
			}
			else
			{
				int firstIndex = 0;
				if (mUserData != null)
				{
					if (mUserData.Rank > mTotalNumRows)
					{
						firstIndex = mTotalNumRows - HALF_ROWS_PER_QUERY;
					}
					else
					{
						firstIndex = mUserData.Rank - HALF_ROWS_PER_QUERY;
					}
				}

				mProcessingUpdateQuery = RequestLBUpdateQuery(firstIndex, CreateResponseCallback(OnFirstData));
			}
		}

		/// <summary>
		/// Scrolls to the owner before the page is written, but only when the owner's rank is not
		/// within the top rows.
		/// </summary>
		private void OnFirstData(ILeaderboardResponse data)
		{
			if (mUserData != null && mUserData.Rank >= mNumTopRows)
			{
				JumpToItem(mUserData.Rank);
			}

			OnFullLeaderBoardData(data);
		}

		/// <summary>
		/// For example, a cap of 500 with 1200 rows on the server yields 500.
		/// </summary>
		private int SetTotalRows(int totalDataRows)
		{
			return mMaxRowCap == -1 ? totalDataRows : Mathf.Min(mMaxRowCap, totalDataRows);
		}

		private void DisplayOutOfBoundsUser(int firstIndex, int numSnapshotRows)
		{
			// Copy my data to the last row if our range exceeds the total row count AND I exceed the total row count
			if(mUserData != null)
			{
				// If my range is 99 - 199(last == 198), and anything above 99 is past the end of world count, and I am past the end of world count
				if(firstIndex + numSnapshotRows >= mTotalNumRows && mUserData.Index > mTotalNumRows)
				{
					// Set my data out at the very end
					mUserData.WriteToContext(mLeaderboardRowContext.Get((numSnapshotRows-1).ToString()));
				}
			}
		}

		/// <summary>
		/// Called when the full ranklist has been recieved AFTER the user search 
		/// </summary>
		private void OnFullLeaderBoardData(ILeaderboardResponse data)
		{
			// Order matters: the owner and top rows are updated, then the totals, then every row
			// is written. The method returns on an empty board before GetRank(0) is read.
			// SetOffset maps the page's local indices to global ranks starting at the first rank
			// returned.
			ClearRequest(mProcessingUpdateQuery);

			log.Info("Leader Board Query '", data.OriginalQuery, "' returned ", data.NumRows, " of ", data.TotalNumRows, " rows");

			UpdateLocalAndTopThreePlayers(data);

			mTotalNumRows = SetTotalRows(data.TotalNumRows);
			mLeaderboardView.TotalItems = mTotalNumRows;

			data.WriteAllToContext(mLeaderboardRowContext);

			// We don't want to handle it if we have return and empty ranklist
			if (mTotalNumRows == 0) return;

			int firstRank = data.GetRank(0);

			DisplayOutOfBoundsUser(firstRank, data.NumRows);

			mLeaderboardView.SetOffset(firstRank);

			// Scrolls to the top only on the first page after a lookup that did not find the
			// owner.
			if (mUserData == null && mFirstLoad)
			{
				JumpToTop();
			}

			mFirstLoad = false;
		}

		protected void UpdateLocalAndTopThreePlayers(ILeaderboardResponse data)
		{
			// Also used as the top-rows request callback, so receiving any response ends that
			// request.
			mTopRowsUpdateQuery = null;
			// This function should be called as the pre-request check..to see if the current user data exists within this set of rows
			int myIndex = data.FindUser(mPlayerId);

			// Write my row to the context if it exists...
			if (myIndex != -1)
			{
				if (data != null)
				{
					mUserData = data.GetRow(myIndex);

					mLeaderboardDialogContext["hasPlayer"] = mUserData == null ? 0 : 1;
				}
			}

			// Top three always show
			if (mNumTopRows > 0)
			{
				int numRows = data.NumRows;
				bool writtenTop = false;

				// Each row ranked within the top rows goes to "top.(rank-1)", so rank 2 is written
				// to "top.1". The data view shows them only if at least one was written.
				for (int i = 0; i < numRows; i++)
				{
					int rank = data.GetRank(i);

					if(rank <= mNumTopRows)
					{
						writtenTop = true;
						data.WriteToContext(i, mTopRowsContext.Get((rank - 1).ToString()));
					}
				}

				if (writtenTop)
				{
					mLeaderboardView.DisplaySubData();
				}
			}
		}

		/// <summary>
		/// For example, topRank 0 gives ranks from 1 with a count of 100. With 130 rows, topRank 80
		/// gives a count of 51, covering ranks 80 to 130. A start past the end still requests at
		/// least 1 row.
		/// </summary>
		protected Range CalculateStartAndEndPoints(int topRank)
		{
			int firstStart = topRank;
			int secondStart = MAX_ROWS_PER_QUERY;

			if (firstStart < 1)
			{
				firstStart = 1;
			}

			if (firstStart + secondStart > mTotalNumRows)
			{
				secondStart = Mathf.Max(1, mTotalNumRows - firstStart + 1);
			}

			Range retRange;
			retRange.FromValue = firstStart;
			retRange.ToValue = secondStart;

			return retRange;
		}

		#region Polymorph Methods

		protected virtual LeaderboardRequest RequestLBUpdateQuery(int topRank, Call<ILeaderboardResponse> callback)
		{ return null; }

		protected virtual LeaderboardRequest GetUserLocationUpdateQuery()
		{ return null; }

		protected virtual LeaderboardRequest RequestTopThreeRows()
		{ return null; }

		/// <summary>
		/// Wraps a handler as a callback. Subclasses may override this.
		/// </summary>
		protected virtual Call<ILeaderboardResponse> CreateResponseCallback(Delegate<ILeaderboardResponse> func)
		{
			return Call<ILeaderboardResponse>.Make(func);
		}

		#endregion

		#region button handlers

		/// <summary>
		/// If the owner is unknown, it cancels the pending request and restarts the lookup. An
		/// owner ranked below the top rows is scrolled to. Otherwise the owner is already in the
		/// top table, so the list is centred on its first item.
		/// </summary>
		public void LocatePlayer()
		{
			if (mUserData == null)
			{
				if (mProcessingUpdateQuery != null)
				{
					Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mProcessingUpdateQuery);
					mProcessingUpdateQuery = null;
				}

				mUserData = null;
				mLeaderboardDialogContext["hasPlayer"] = 0;

				RefreshData();
			}
			else if (mUserData.Rank > mNumTopRows)
			{
				JumpToItem(mUserData.Rank);
			}
			else
			{
				m_Table.JumpToItem(0, DynamicTaldevexTableComponent.Alignment.CENTRE);
			}
		}

		public void JumpToTop()
		{ m_Table.JumpToItem(0, DynamicTaldevexTableComponent.Alignment.CENTRE); }

		/// <summary>
		/// The main table excludes the top rows, so rank 50 with 3 top rows maps to item 46. The
		/// result is never below 0.
		/// </summary>
		public void JumpToItem(int item)
		{ m_Table.JumpToItem(Mathf.Max(0, item - mNumTopRows - 1), DynamicTaldevexTableComponent.Alignment.CENTRE); }

		#endregion
	}
}
