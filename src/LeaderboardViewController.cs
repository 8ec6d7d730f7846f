/*
 * Drives one tab of a paged leaderboard: it builds row widgets once, fetches the viewer's own row
 * first, then keeps a cached response spanning about a hundred ranks, and writes each page of
 * NumRowsPerPage rows from it into data contexts. Control runs ActivateView, RefreshView, the
 * player query callback, then SetPageTop, which either draws from the cached response or requests
 * a window around the wanted rank and returns; OnFullLeaderBoardData stores the reply and calls
 * SetPageTop again. One page request at a time is tracked in mProcessingUpdateQuery, top-rank
 * requests are held separately, and mIsLoading marks a page still waiting for rows. Page flips
 * write the next page into a second set of rows for the animation, and the main rows are redrawn
 * once it completes.
 */
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;
using Game;
using Game.Controllers;
using Game.Entity;
using Game.Leaderboard;
using Game.UIControllers.Common;
using Lib.Core.Logging;

/// <summary>
/// Acts as the controller the attached page-flip component calls back into, so flip requests are
/// answered with a response that tells it whether to animate.
/// </summary>
public class LeaderboardViewController : ContextComponent, IScrollViewPageFlipController
{
    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(LeaderboardViewController));

    /// <summary>
    /// Planet and sector views rank against the home planet or sector; the Attackable ones are
    /// target lists, which have no pinned top rows and always open at rank 1.
    /// </summary>
    public enum LeaderboardViewType 
    {
        NormalPlanet,
        NormalSector,
        AttackablePlanet,
        AttackableSector,
        Alliance
    }

    [System.Serializable]
    public class BragMessageData : SyviTia
    {
        public string Ident;
        public string MessageId;
    }

    /// <summary>
    /// Used to create every row widget in Init.
    /// </summary>
    [SerializeField] private LeaderboardController MainController;
    [SerializeField] private string TabName;
    [SerializeField] private LeaderboardViewType ViewType;
    
    [SerializeField] private UIWidget TopStretchWidgit;
    [SerializeField] private UITable TopTable;
    [SerializeField] private UIWidget PageStretchWidgit;
    [SerializeField] private UITable PageTable;
    [SerializeField] private UITable PageFlipTable;

    [SerializeField] private ScrollViewPageFlipComponent FlipPageComponent;
    [SerializeField] private UIScrollView ScrollView;
    [SerializeField] private LeaderboardRowController RowPrefab;
    /// <summary>
    /// Each page shows this many rows; Init builds twice as many row widgets so a flip can show the
    /// incoming page beside the current one.
    /// </summary>
    [SerializeField] private int NumRowsPerPage;
    /// <summary>
    /// When fewer than this many cached rows remain past either end of the visible page, SetPageTop
    /// prefetches the next window.
    /// </summary>
    [SerializeField] private int NumLinesToEndForNextQuery;
    [SerializeField] private int NumTopRows = 3;
    /// <summary>
    /// Half of this constant is the spread on each side of the centre rank in RequestLBUpdateQuery;
    /// the full value is also the MapId threshold for target queries.
    /// </summary>
    const int MAX_ROWS_PER_QUERY = 100;
    const int HALF_ROWS_PER_QUERY = 50;
    /// <summary>
    /// Row names are zero-padded so that, for example, row 9 becomes "0009" and sorts before "0010"
    /// in string order.
    /// </summary>
    const string ROW_FORMAT_STR = "0000";        // If you need more than 9999 rows, increase the format string lengths

    /// <summary>
    /// How many rows above the player's rank the page starts when jumping to the player.
    /// </summary>
    [SerializeField] private int PlayerOffsetFromTop;
    [SerializeField] private int MinRankInMainList;
    /// <summary>
    /// Read-only access to the serialized brag message entries.
    /// </summary>
    public LeaderboardViewController.BragMessageData[] GetBragMessages { get { return BragMessages; } }
    [SerializeField] private LeaderboardViewController.BragMessageData[] BragMessages;


    [SerializeField] private bool DelayRequestUpdates;
    [SerializeField] private float DelayRequestTime;

    private bool mDisposed = false;

    private bool IsPlanetView
    {
        get { return ViewType == LeaderboardViewType.AttackablePlanet || ViewType == LeaderboardViewType.NormalPlanet; }
    }

    private bool IsSectorView
    {
        get { return ViewType == LeaderboardViewType.AttackableSector || ViewType == LeaderboardViewType.NormalSector; }
    }

    private bool IsAllianceView
    {
        get { return ViewType == LeaderboardViewType.Alliance; }
    }

    /// <summary>
    /// Any view other than a planet view uses the home sector id.
    /// </summary>
    private int GetHomeMetaId
    {
        get
        {
            return IsPlanetView ? RootView.Inst.HomePlanet : RootView.Inst.HomeSector;
        }
    }

    private bool IsTargetList
    {
        get { return ViewType == LeaderboardViewType.AttackablePlanet || ViewType == LeaderboardViewType.AttackableSector; }
    }

    private bool IsNormalList
    {
        get { return !IsTargetList; }
    }

    private Context mRootContext;
    private Context mTopContext;
    private Context mRowContext;
    /// <summary>
    /// Picks the first rank of the page that shows the player. With NumRowsPerPage 10, offset 3,
    /// MinRankInMainList 1 and 500 rows, a player at rank 57 gives 54, one at 499 gives 496 clamped
    /// to 491 so the last page is full, and one at rank 8 gives 1.
    /// </summary>
    private int PlayerPage
    {
        get
        {
            DebugUtils.Assert(!IsTargetList,  "Player page is not relevant and should not be called when in target list mode");
            if (mUserData != null)
                return mUserData.Index <= NumRowsPerPage ? MinRankInMainList : Mathf.Clamp(mUserData.Index - PlayerOffsetFromTop, MinRankInMainList, mTotalNumRows - NumRowsPerPage + 1);
            return MinRankInMainList;
        }
    }

    /// <summary>
    /// The viewer's own row (player or alliance); null until the first player query answers or
    /// after MoveToPlayer resets it.
    /// </summary>
    private LeaderBoardRow mUserData;
    /// <summary>
    /// Cached window of ranked rows that every page is drawn from; replaced wholesale by each full
    /// or prefetch response.
    /// </summary>
    private OldLeaderboardResponse mLastResponse;

    /// <summary>
    /// The single outstanding page or player request; new requests are only issued while this is
    /// null.
    /// </summary>
    private LeaderboardRequest mProcessingUpdateQuery;
    private LeaderboardRequest mTopRowsUpdateQuery;
    /// <summary>
    /// Cached pinned rows indexed by rank minus one, so ActivateView can rewrite them without a
    /// request.
    /// </summary>
    private LeaderBoardRow[] mTopRowResponses;
    private LeaderboardRowController[] mTopRows;
    private LeaderboardRowController[] mPageRows;
    
    private bool mIsLoading;
    private bool mActiveView;
    private bool mLoadingPlayerData;

    /// <summary>
    /// First rank of the page currently shown.
    /// </summary>
    private int mTopRank;
    private int mTotalNumRows;

    /// <summary>
    /// Alliance views look themselves up by alliance id, all other views by the user id.
    /// </summary>
    public string UserId
    {
        get { return IsAllianceView ? RootView.Inst.AllianceControl.AllianceId : Config.Inst.USER_ID; }
    }

    public LeaderboardViewType GetViewType()
    {
        return ViewType;
    }

    public string GetTabName()
    {
        return TabName;
    }

    /// <summary>
    /// Counts both the visible page rows and the flip rows created in Init.
    /// </summary>
    public int GetMaxRows()
    {
        return NumRowsPerPage*2;
    }

    /// <summary>
    /// Registers as the flip component's controller before the base start runs.
    /// </summary>
    protected override void Start()
    {
        if (FlipPageComponent != null)
        {
            FlipPageComponent.SetController(this);
        }

        base.Start();
    }

    private Call<OldLeaderboardResponse> CreateResponseCallback(Delegate<OldLeaderboardResponse> func)
    {
        return Call<OldLeaderboardResponse>.Make(func);
    }

    /// <summary>
    /// Must run once before ActivateView; it builds the pinned top rows (normal lists only), the
    /// visible page rows and a second page of flip rows, and caches the root, "top" and "rows"
    /// contexts.
    /// </summary>
    public void Init()
    {
        DebugUtils.Assert(mTopRows == null && mPageRows == null, "Leaderboard view initialised more than once");

        // Sized for every view, although target lists never fill it.
        mTopRowResponses = new LeaderBoardRow[NumTopRows];

        mRootContext = Context.Root.Get(FullContextPath);
        mTopContext = mRootContext.Get("top");
        mRowContext = mRootContext.Get("rows");

        if (IsNormalList)
        {
            mTopRows = new LeaderboardRowController[NumTopRows];
            for (int i = 0; i < NumTopRows; i++)
            {
                mTopRowResponses[i] = null;
                // Top rows get no scroll view, as they stay pinned above the scrolling page.
                mTopRows[i] = MainController.NewRow(RowPrefab, TopTable.gameObject, TopStretchWidgit.gameObject,
                    i.ToString(ROW_FORMAT_STR), i.ToString());
                mTopRows[i].Init(null);
            }
        }
        else
        {
            mTopRows = new LeaderboardRowController[0];
        }

        // Page rows use names 0 to NumRowsPerPage-1, matching the context keys SetPageTop writes
        // at offset 0.
        mPageRows = new LeaderboardRowController[NumRowsPerPage];
        for (int i = 0; i < NumRowsPerPage; i++)
        {
            mPageRows[i] = MainController.NewRow(RowPrefab, PageTable.gameObject, PageStretchWidgit.gameObject,
                i.ToString(ROW_FORMAT_STR), i.ToString());
            mPageRows[i].Init(ScrollView);
        }
        
        // Flip rows continue the numbering from NumRowsPerPage, matching the keys SetPageTop
        // writes when called with that offset; their controllers are not kept.
        for (int i = NumRowsPerPage; i < NumRowsPerPage * 2; i++)
        {
            MainController.NewRow(RowPrefab, PageFlipTable.gameObject, PageStretchWidgit.gameObject,
                i.ToString(ROW_FORMAT_STR), i.ToString());
        }

        if(TopTable != null)
            TopTable.repositionNow = true;

        PageTable.repositionNow = true;
        PageFlipTable.repositionNow = true;
        // The flip table stays hidden until the flip component shows it.
        PageFlipTable.gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns ReturnToNormal when the clamp leaves the page where it is. With 25 rows, 10 per page
    /// and MinRankInMainList 1, top rank 11 forward gives 21, clamped to 16; from 16 forward it
    /// gives 16 again, so nothing flips.
    /// </summary>
    public ScrollViewFlipPageResponse OnFlipPage(bool forward)
    {
        int dir = forward ? 1 : -1;
        // The upper bound is the top rank of a full last page, kept at least MinRankInMainList for
        // lists shorter than one page.
        int target = Mathf.Clamp(mTopRank + (NumRowsPerPage * dir),  MinRankInMainList, Mathf.Max(mTotalNumRows - NumRowsPerPage + 1,  MinRankInMainList));
        // not allowed to page here
        if (target == mTopRank)
            return ScrollViewFlipPageResponse.ReturnToNormal;

        // it's possible that we don't need to do anything
        return SetPageTop(target, NumRowsPerPage);

    }


    /// <summary>
    /// Same clamp as OnFlipPage, but the page is drawn straight into the main rows with no
    /// animation.
    /// </summary>
    public void FlipPageNow(bool forward)
    {
        int dir = forward ? 1 : -1;
        int target = Mathf.Clamp(mTopRank + (NumRowsPerPage * dir), MinRankInMainList, Mathf.Max(mTotalNumRows - NumRowsPerPage + 1, MinRankInMainList));
        // not allowed to page here
        if (target == mTopRank)
            return;

        // it's possible that we don't need to do anything
        SetPageTop(target, 0);
    }

    /// <summary>
    /// Copies the page the flip showed back into the main rows at offset 0.
    /// </summary>
    public void OnFlipComplete()
    {
        // if we are loading then we have to do this call when the query resolves
        if(!mIsLoading)
            SetPageTop(mTopRank, 0);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
    }

    /// <summary>
    /// Cancels both outstanding requests so their callbacks do not touch this view after
    /// destruction, and detaches from the flip component.
    /// </summary>
    protected override void OnTaldevexDestroy()
    {
        mDisposed = true;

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

        if (FlipPageComponent != null)
        {
            FlipPageComponent.SetController(null);
            FlipPageComponent = null;
        }

        base.OnTaldevexDestroy();
    }

    /// <summary>
    /// Pinned rows come from the cache where known; missing slots are marked invalid until a
    /// top-rows response fills them.
    /// </summary>
    public void ActivateView()
    {
        if (IsNormalList)
        {
            for (int i = 0; i < NumTopRows; i++)
            {
                Context r = mTopContext.Get(i.ToString());
                if (mTopRowResponses[i] != null)
                    mTopRowResponses[i].WriteToContext(r);
                else
                    r["valid"] = 0;
            }
        }
        // Must be set before RefreshView, which asserts it, and before any request, since requests
        // are only issued while the view is active.
        mActiveView = true;

        // request the user data, or if we already have it be sure we are going to display the correct page
        RefreshView();
    }

    /// <summary>
    /// Clears the player row and every page and flip row, then either starts the player query or,
    /// with player data already known, redraws the current page.
    /// </summary>
    private void RefreshView()
    {
        DebugUtils.Assert(mActiveView, "Leaderboard view controller is refreshing but is not active");

        mRootContext["player.valid"] = 0;

        for (int i = 0; i < NumRowsPerPage * 2; i++)
            mRowContext.Get(i.ToString())["valid"] = 0;

        // Without player data, the player query must be the first request; its callback sets the
        // row total that later window queries are clamped to.
        if (mUserData == null)
        {
            // we alreayd have one of these coming in let it resolve
            if (!mLoadingPlayerData)
            {
                DebugUtils.Assert(mProcessingUpdateQuery == null, "Player data should be the first request. Currently processing query: ", mProcessingUpdateQuery != null ? mProcessingUpdateQuery.Query : "null");
                SetLoadingStatus(true);
                mLoadingPlayerData = true;
                if (IsAllianceView)
                {
                    // When the alliance id is the string "0", only rank 1 is requested instead of
                    // querying by alliance.
                    if (UserId == "0")
                        mProcessingUpdateQuery = Singleton<LeaderboardRequestManager>.Inst.RequestAllianceLeaderboard(1, 1, CreateResponseCallback(OnInitialUserDataRecieved));
                    else
                        mProcessingUpdateQuery = Singleton<LeaderboardRequestManager>.Inst.RequestAllianceLeaderboardByAlliance(UserId, 1, CreateResponseCallback(OnInitialUserDataRecieved));
                }
                else
                {
                    mProcessingUpdateQuery = Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboardByPlayer(GetHomeMetaId, UserId, 1, CreateResponseCallback(OnInitialUserDataRecieved));
                }
            }
        }
        else
        {
            // While a page request is pending, its callback redraws the page, so no redraw happens
            // here.
            mUserData.WriteToContext(mRootContext.Get("player"));
            if (!mIsLoading)
                SetPageTop(mTopRank);
        }
    }

    public void DeactivateView()
    {
    }

    /// <summary>
    /// Handles the first player query: it records the total, fills the player and any pinned rows
    /// it contains, then opens the first page.
    /// </summary>
    public void OnInitialUserDataRecieved(OldLeaderboardResponse data)
    {
        DebugUtils.Assert(mLoadingPlayerData, "OnInitialUserDataRecieved: Recieved unexpected callback");
        DebugUtils.Assert(mProcessingUpdateQuery != null, "OnInitialUserDataRecieved: mProcessingUpdateQuery is null");
        DebugUtils.Assert(mProcessingUpdateQuery.Query == data.OriginalQuery, "OnInitialUserDataRecieved: Query response is unexpected");
        // Cleared before SetPageTop below, since no cached response exists yet and SetPageTop
        // issues a full window request only while this is null.
        mProcessingUpdateQuery = null;
        mLoadingPlayerData = false;

        mTotalNumRows = data.TotalNumRows;

        // A response starting below rank 1 cannot hold the pinned rows, so they are fetched with
        // their own request.
        if (data.NumRows == 0 || data.GetRank(0) != 1)
        {
            RequestTopThreeRows();
        }
            
        UpdateLocalAndTopThreePlayers(data);

        // Target lists open at rank 1; normal lists open on the page that shows the player.
        if(IsTargetList)
            SetPageTop(1);
        else
            SetPageTop(PlayerPage);
    }

    /// <summary>
    /// Does nothing for target lists or inactive views; the reply is handled by the same method
    /// that handles the player query.
    /// </summary>
    private void RequestTopThreeRows()
    {
        if (!IsTargetList && mActiveView)
        {
            if (IsAllianceView)
            {
                mTopRowsUpdateQuery =
                    Singleton<LeaderboardRequestManager>.Inst.RequestAllianceLeaderboard(1,NumTopRows,
                        CreateResponseCallback(UpdateLocalAndTopThreePlayers));
            }
            else
            {
                mTopRowsUpdateQuery =
                    Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboard(GetHomeMetaId, 1, NumTopRows,
                        CreateResponseCallback(UpdateLocalAndTopThreePlayers));
            }
        }
    }

    /// <summary>
    /// Used for player, top-rows, full and prefetch responses alike: any rows ranked within
    /// NumTopRows update the pinned rows, and the viewer's row, if present, replaces mUserData.
    /// </summary>
    private void UpdateLocalAndTopThreePlayers(OldLeaderboardResponse data)
    {
        mTopRowsUpdateQuery = null;

        if (IsNormalList)
        {
            int numRows = data.NumRows;
            for (int i = 0; i < numRows; i++)
            {
                int row = data.GetRank(i);
                // Only ranks within the pinned range are copied. The cache is indexed by rank, so
                // each row lands in its own top slot whatever the response starts at.
                if (row <= NumTopRows)
                {
                    LeaderBoardRow leaderBoardRow = CreateLeaderBoardRow(data, i);
                    log.Info("Updating top context ", row - 1);
                    leaderBoardRow.WriteToContext(mTopContext.Get((row - 1).ToString()));
                    DebugUtils.Assert(row - 1 < mTopRowResponses.Length, "UpdateLocalAndTopThreePlayers: i is greater than the top row responses");
                    mTopRowResponses[row - 1] = leaderBoardRow;
                }
            }
        }

        // Store data from the top three of leader board
        int userIndex = data.FindUser(UserId);
        // A null row from CreateLeaderBoardRow is stored but not written to the context.
        if (userIndex != -1)
        {
            log.Info("Updating player data");
            mUserData = CreateLeaderBoardRow(data, userIndex);
            if (mUserData != null)
                mUserData.WriteToContext(mRootContext.Get("player"));
        }

    }

    /// <summary>
    /// Builds a rank window of about a hundred ranks around topRank, shifted inward at the edges.
    /// With 500 rows, topRank 20 gives -30 to 70, shifted to 1 to 100; topRank 480 gives 430 to
    /// 530, shifted to 401 to 501.
    /// </summary>
    private LeaderboardRequest RequestLBUpdateQuery(int topRank, Call<OldLeaderboardResponse> callback)
    {
        // Normally center the rows in the list around this rank outside of the view.
        // But if we are too close to the edges we need to make sure we still get a full list of rows.
        int minIndex = topRank - HALF_ROWS_PER_QUERY;
        int maxIndex = topRank + HALF_ROWS_PER_QUERY;
        if (minIndex < 1)
        {
            maxIndex += Mathf.Abs(minIndex);
            minIndex = 1;
        }

        // The upper bound is capped at one past the row total, and the lower bound moves down by
        // the excess without going below 1.
        if (maxIndex > mTotalNumRows)
        {
            minIndex = Mathf.Max(minIndex - (maxIndex - (mTotalNumRows + 1)), 1);
            maxIndex = mTotalNumRows + 1;
        }

        // Target lists use the home planet unless the current view is a MetaView whose controller
        // MapId is at least MAX_ROWS_PER_QUERY.
        if (IsTargetList)
        {
            int homeId = RootView.Inst.HomePlanet;
            if (RootView.Inst.CurrentView is MetaView && RootView.Inst.CurrentView.Controller != null && RootView.Inst.CurrentView.Controller.MapId >= MAX_ROWS_PER_QUERY )
            {
                homeId = RootView.Inst.CurrentView.Controller.MapId;
            }
            return Singleton<LeaderboardRequestManager>.Inst.RequestTargetsLeaderboard(homeId, minIndex, maxIndex, callback);
        }

        if (IsAllianceView)
            return Singleton<LeaderboardRequestManager>.Inst.RequestAllianceLeaderboard(minIndex, maxIndex, callback);
        
        return Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboard(GetHomeMetaId, minIndex, maxIndex, callback);
    }

    /// <summary>
    /// Mirrors the loading flag into the root context for the UI.
    /// </summary>
    private void SetLoadingStatus(bool loading)
    {
        mIsLoading = loading;
        mRootContext["loading"] = loading ? 1 : 0;
    }

    /// <summary>
    /// Draws the page starting at topRank into row contexts starting at rowOffset, or requests rows
    /// when the cache cannot supply them. Returns ReturnToNormal when nothing can be shown,
    /// ReturnToNormalImmediate while rows are loading, and DoFlipAnimation once the page is
    /// written.
    /// </summary>
    private ScrollViewFlipPageResponse SetPageTop(int topRank, int rowOffset = 0)
    {
        if (topRank <= 0)
            return ScrollViewFlipPageResponse.ReturnToNormal;

        // Stored before any request so the response callback redraws this rank.
        mTopRank = topRank;

        int responseStartRank = 0;
        int queryStart = 0, queryEnd = 0;

        if (mLastResponse != null)
        {
            // query is weird gets NO data?!? Implies cache is out of Date
            if (mLastResponse.NumRows == 0)
            {
                // An empty cached response marks the list as being at both ends and draws nothing.
                mRootContext["isAtBottom"] = 1;
                mRootContext["isAtTop"] = 1;
                return ScrollViewFlipPageResponse.ReturnToNormal;
            }

            responseStartRank = mLastResponse.GetRowIndex(0);

            // queryStart and queryEnd are offsets into the cached rows; a cache starting at rank
            // 401 with topRank 410 and 10 rows per page gives 9 and 19.
            queryStart = topRank - responseStartRank;
            queryEnd = queryStart + NumRowsPerPage;
        }

        // if not loaded all the rows get new data all centered around the update query
        if (mLastResponse == null || topRank < mLastResponse.GetRowIndex(0) || (queryEnd > mLastResponse.NumRows && responseStartRank + queryEnd < mLastResponse.TotalNumRows))
        {
            // Null out all visible rows in this update
            for (int i = 0; i < NumRowsPerPage; i++)
                mRowContext.Get(i.ToString())["valid"] = 0;
            // The loading flag makes OnFlipComplete and RefreshView leave the redraw to the
            // full-data callback.
            SetLoadingStatus(true);

            // When a request is already pending, its reply redraws the page at mTopRank.
            if (mProcessingUpdateQuery == null && mActiveView)
            {
                mProcessingUpdateQuery = RequestLBUpdateQuery(topRank, CreateResponseCallback(OnFullLeaderBoardData));
            }

            return ScrollViewFlipPageResponse.ReturnToNormalImmediate;
        }
        else
        {
            // Near the end of the list the cached rows may not fill the page, so the copy stops at
            // the last cached row.
            queryEnd = Mathf.Min(queryEnd, mLastResponse.NumRows);
            // if there is no update ongoing we should try to get some
            if (mProcessingUpdateQuery == null && mActiveView)
            {
                int bottomRank = mLastResponse.GetRowIndex(0);
                int topRankOfResp = mLastResponse.GetRowIndex(mLastResponse.NumRows - 1);

                // Count of cached rows left after the page. With rows 1 to 100 cached, 10 per
                // page, a threshold of 5 and topRank 88, this is 3, so a window centred on rank
                // 100 (50 to 150) is prefetched while more than 100 rows exist.
                int bufferInRespBot = mLastResponse.NumRows - queryEnd;

                // Each proposed bound equals the current edge only when the cache already reaches
                // the list's end or rank 1, which skips a prefetch in that direction.
                int proposedTopUpdate = Mathf.Min(topRankOfResp + HALF_ROWS_PER_QUERY, mLastResponse.TotalNumRows);
                int proposedBottonUpdate = Mathf.Max(bottomRank - HALF_ROWS_PER_QUERY, 1);

                if (bufferInRespBot < NumLinesToEndForNextQuery && proposedTopUpdate != topRankOfResp)
                {
                    mProcessingUpdateQuery = RequestLBUpdateQuery(topRankOfResp, CreateResponseCallback(OnUpdateLeaderBoardData));
                }
                else if (queryStart < NumLinesToEndForNextQuery && proposedBottonUpdate != bottomRank)
                {
                    mProcessingUpdateQuery = RequestLBUpdateQuery(bottomRank, CreateResponseCallback(OnUpdateLeaderBoardData));
                }
            }
        }


        int resultCounter = 0;
        // Rows alternate borderAlt 1 and 0 starting with 1 on the page's first row.
        for (int i = queryStart; i < queryEnd; i++)
        {
            Context r = mRowContext.Get((rowOffset + resultCounter).ToString());
            mLastResponse.WriteToContext(i, r);
            r["borderAlt"] = (resultCounter % 2 == 0) ? 1 : 0;
            
            resultCounter++;
        }

        // Slots the cache could not fill are marked invalid.
        for (; resultCounter < NumRowsPerPage; resultCounter++)
            mRowContext.Get((rowOffset + resultCounter).ToString())["valid"] = 0;

            // The end flags are only updated for the main rows, not for pages written into the
            // flip rows.
            if (rowOffset == 0)
            {
                // With a cache starting at rank 401 and queryEnd 100 out of 500 rows, 401 + 100
                // exceeds 500, so the page is at the bottom.
                mRootContext["isAtBottom"] = (responseStartRank + queryEnd > mLastResponse.TotalNumRows) ? 1 : 0;
                mRootContext["isAtTop"] = (mTopRank == MinRankInMainList) ? 1 : 0;
                
            }

        SetLoadingStatus(false);

        return ScrollViewFlipPageResponse.DoFlipAnimation;
    }

    /// <summary>
    /// Handles prefetch replies; a null pending request means it was cancelled, and the reply is
    /// ignored.
    /// </summary>
    private void OnUpdateLeaderBoardData(OldLeaderboardResponse data)
    {
        if (mProcessingUpdateQuery == null)
            return;

        mProcessingUpdateQuery = null;

        // Using update override results in stalling the user because the mIsLoading flag is set during a pre-emptive load.
        // fixed this by making this call a full update
        if (mIsLoading)
        {
            // A page is waiting for rows, so the reply is treated as a full load, which redraws
            // it.
            OnFullLeaderBoardData(data);
        }
        else
        {
            log.Info("Pre-emptive request for Leader Board data '", data.OriginalQuery, "' yielded ", data.NumRows, " of ", mTotalNumRows, " rows");

            // Otherwise the cache is swapped silently; the visible page is not redrawn until the
            // next SetPageTop.
            mTotalNumRows = data.TotalNumRows;
            mLastResponse = data;

            UpdateLocalAndTopThreePlayers(data);
            OnNewLeaderBoardData(data);
        }
    }


    /// <summary>
    /// Replaces the player row when the response contains the viewer.
    /// </summary>
    public void OnNewLeaderBoardData(OldLeaderboardResponse data)
    {
        int userIndex = data.FindUser(UserId);
        if (userIndex != -1)
        {
            mUserData = CreateLeaderBoardRow(data, userIndex);
            if (mUserData != null)
                mUserData.WriteToContext(mRootContext.Get("player"));
        }
    }

    /// <summary>
    /// Caches a window requested by SetPageTop and redraws the page at mTopRank from it.
    /// </summary>
    private void OnFullLeaderBoardData(OldLeaderboardResponse data)
    {
        if (IsPlanetView || IsSectorView)
        {
            // An empty normal planet or sector response is not cached; the pending request and
            // loading state are cleared so a later SetPageTop can request the window again.
            if (data.NumRows == 0 && !IsTargetList)
            {
                log.Remote("ERROR.LeaderBoardDialog.onFullLeaderBoardData", "No data returned for leader board query: ", data.OriginalQuery);
                mProcessingUpdateQuery = null;
                SetLoadingStatus(false);
                return;
            }
        }

        mProcessingUpdateQuery = null;

        log.Info("Leader Board Query '", data.OriginalQuery, "' returned ", data.NumRows, " of ", data.TotalNumRows, " rows");

        // Top and player rows are refreshed from every window that contains them.
        UpdateLocalAndTopThreePlayers(data);

        mTotalNumRows = data.TotalNumRows;
        mLastResponse = data;



        // SetPageTop returns early on an empty cache without clearing loading, so it is cleared
        // here.
        if (mLastResponse.NumRows == 0)
        {
            SetLoadingStatus(false);
        }

        SetPageTop(mTopRank);
    }


    /// <summary>
    /// Only acts once a window has been cached.
    /// </summary>
    public void MoveToTopOfLeaderboard()
    {
        if (mLastResponse != null)
        {
            SetPageTop(MinRankInMainList);
        }
    }


    /// <summary>
    /// Returns an alliance or player row according to the view, or null when the response is of the
    /// other kind, the index is out of range, or the player item is invalid.
    /// </summary>
    private LeaderBoardRow CreateLeaderBoardRow(OldLeaderboardResponse data, int index)
    {
        LeaderBoardRow row = null;
        
        if(IsAllianceView)
            row = new AllianceLeaderBoardRow();
        else
            row = new PlayerLeaderBoardRow();

        return row.Init(data, index) ? row : null;
    }

    /// <summary>
    /// Forces page flip
    /// </summary>
    public void MoveToPlayer()
    {
        // Does nothing until both the cache and the player row exist.
        if (mLastResponse != null && mUserData != null)
        {
                // When the cached window holds the viewer, the player page is drawn from it or
                // requested.
                if (mLastResponse.FindUser(UserId) != -1)
                    SetPageTop(PlayerPage);
                else
                {
                    if(mProcessingUpdateQuery != null)
                    {
                        Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mProcessingUpdateQuery);
                        mProcessingUpdateQuery = null;
                    }

                    // Otherwise the cache and player row are dropped and RefreshView restarts with
                    // a fresh player query, which then opens the player page.
                    mUserData = null;
                    mLastResponse = null;
                    RefreshView();
                }
        }
    }

    /// <summary>
    /// Common wrapper so the view can hold either a player or an alliance row.
    /// </summary>
    private abstract class LeaderBoardRow : SyviTia
    {
        public abstract int Index { get; }
        public abstract void WriteToContext(Context context);
        public abstract bool Init(OldLeaderboardResponse data, int index);
    }

    private class AllianceLeaderBoardRow : LeaderBoardRow
    {
        private AllianceSearchResult mRow;

        public override bool Init(OldLeaderboardResponse data, int index)
        {
            // Returns false unless the response is an alliance response and the index is within
            // its rows.
            AllianceLeaderboardResponse allianceData = data as AllianceLeaderboardResponse;
            if (allianceData != null)
            {
                AllianceSearchResult[] allRows = allianceData.Rows;
                int numRows = allRows.Length;
                if (index >= 0 && index < numRows)
                {
                    mRow = allRows[index];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Alliance rows report their rank.
        /// </summary>
        public override int Index
        {
            get { return mRow.Rank; }
        }

        /// <summary>
        /// Default values of the player item type are written first, then the alliance result's own
        /// fields over them.
        /// </summary>
        public override void WriteToContext(Context context)
        {
            OldPlayerLeaderBoardItem.WriteDefaultsToContext(context);
            mRow.WriteToContext(context);
        }
    }

    private class PlayerLeaderBoardRow : LeaderBoardRow
    {
        private OldPlayerLeaderBoardItem mRow;

        // Attempts to intiailize this leader board row with the given leader board response data and row/index
        // Returns true if this leaderboard row is able to be initialized; returns false if the specified row is
        // not valid.
        public override bool Init(OldLeaderboardResponse data, int index)
        {
            // Returns false unless the response is a player response, the index is within its rows
            // and that row is valid.
            OldPlayerLeaderboardResponse normalData = data as OldPlayerLeaderboardResponse;
            if (normalData != null)
            {
                OldPlayerLeaderBoardItem[] allRows = normalData.Rows;
                int numRows = allRows.Length;
                if (index >= 0 && index < numRows)
                {
                    OldPlayerLeaderBoardItem row = allRows[index];
                    if(row.IsValid)
                    {
                        mRow = row;
                        return true;
                    }
                }
            }

            return false;
        }

        public override int Index
        {
            // PlayerPage reads this value as the player's position in the list.
            get { return mRow.Index; }
        }

        /// <summary>
        /// Default values of the alliance result type are written first, then the player item's own
        /// fields over them.
        /// </summary>
        public override void WriteToContext(Context context)
        {
            AllianceSearchResult.WriteDefaultsToContext(context);
            mRow.WriteToContext(context);
        }
    }

    
}
