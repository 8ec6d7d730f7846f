/*
 * Pages through alliance search results shown in two tables. It keeps one cached window of server
 * rows in mLastResponse, writes the visible page into the row contexts under "rows", and asks
 * MainController for a new window when the page leaves the cache or nears its edge. RefreshResults
 * first fetches only the total count. That reply calls SetPageTop(0), which requests a full
 * window. Later replies go through OnFullAllianceSearchData or OnUpdateSearchData, which store the
 * window and redraw. During a page flip, OnFlipPage fills the hidden flip rows and OnFlipComplete
 * refills the main rows. Init must run first, because it creates the contexts and rows these calls
 * use.
 */
using UnityEngine;
using System;
using Game.Entity;
using Game.Comms.Messages;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Game.UIControllers.Common;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers.AllianceDialog.Components.Join;
using Game.Controllers.Base;

public class AllianceSearchController : ContextComponent, IScrollViewPageFlipController {
    static private Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(AllianceSearchController));

    // -------------------------------------------------------------------------------------------------
    #region Constants

    private const int TOP_INDEX = 0;
    private const int MAX_ROWS_PER_QUERY = 100;
    /// <summary>
    /// Half-width of the rank window requested around a rank, so each request spans up to 100
    /// ranks; it is also the step used to test whether more rows exist beyond the cache.
    /// </summary>
    private const int HALF_ROWS_PER_QUERY = 50;
    /// <summary>
    /// Zero-pads row indices to four digits for the rows built in Init, e.g. 7 becomes "0007".
    /// </summary>
    private const string ROW_FORMAT_STR = "0000";

    #endregion

    // -------------------------------------------------------------------------------------------------
    #region Editor Set Variables / Properties

    [SerializeField]
    Game.UIControllers.AllianceDialog.Components.Join.AllianceJoinContent MainController;
    [SerializeField]
    UIWidget PageStretchWidgit;
    [SerializeField]
    UITable PageTable;
    [SerializeField]
    UITable PageFlipTable;
    [SerializeField]
    ScrollViewPageFlipComponent FlipPageComponent;
    [SerializeField]
    UIScrollView ScrollView;
    /// <summary>
    /// Rows per visible page. Main-table row keys run from 0 to NumRowsPerPage-1, and flip-table
    /// keys from NumRowsPerPage to 2*NumRowsPerPage-1.
    /// </summary>
    [SerializeField]
    int NumRowsPerPage;
    /// <summary>
    /// When fewer than this many cached rows lie past either edge of the page, SetPageTop starts a
    /// prefetch of the neighbouring window.
    /// </summary>
    [SerializeField]
    int NumLinesToEndForNextQuery;

    /// <summary>
    /// The root "refineSearch" flag is set when a reply's TotalNumRows reaches this value.
    /// </summary>
    public int MaxSearchResults { get; set; }
    [SerializeField]
    bool DelayRequestUpdates;
    [SerializeField]
    float DelayRequestTime;

    public string UserId { get { return Singleton<RootView>.Inst.AllianceControl.AllianceId; } }

    #endregion

    // -------------------------------------------------------------------------------------------------
    #region Class Variables

    private bool mDisposed = false;

    private Context mRootContext;
    private Context mTopContext;
    private Context mRowContext;

    /// <summary>
    /// The single cached window. Its Index is the absolute rank of Rows[0], so a page position maps
    /// into Rows by subtracting it.
    /// </summary>
    private AllianceSearchResponse mLastResponse;
    /// <summary>
    /// The request awaiting a reply, or null. SetPageTop issues a new one only when this is null,
    /// so at most one is outstanding.
    /// </summary>
    private AllianceSearchRequest mProcessingUpdateQuery;

    /// <summary>
    /// Holds controllers for the main-table rows only; flip-table rows are created in Init but not
    /// kept.
    /// </summary>
    private AllianceSearchRowController[] mPageRows;

    /// <summary>
    /// True while the page waits on a full window; OnUpdateSearchData reads it to treat a prefetch
    /// reply as the full one.
    /// </summary>
    private bool mIsLoading;
    /// <summary>
    /// Absolute rank of the first row on the visible page.
    /// </summary>
    private int mTopIndex;
    /// <summary>
    /// Total matching rows from the latest reply; it bounds page flips and request windows.
    /// </summary>
    private int mTotalNumRows;
    #endregion
    
    // -------------------------------------------------------------------------------------------------
    #region Initialisation / Destruction

    public int GetMaxRows()
    {
        return NumRowsPerPage * 2; // Double to allow page-flip pages
    }

    protected override void Start() {
        if (FlipPageComponent != null) {
            // Gives the flip component this IScrollViewPageFlipController to call.
            FlipPageComponent.SetController(this);
        }

        base.Start();
    }

    private Call<AllianceSearchResponse> CreateResponseCallback(Delegate<AllianceSearchResponse> func)
    {
        return Call<AllianceSearchResponse>.Make(func);
    }

    public void Init() {
        // Row contexts and row objects are created once; a second call would duplicate them.
        DebugUtils.Assert(mPageRows == null, "Alliance search initialised more than once");

        mRootContext = Context.Root.Get(FullContextPath);
        mRowContext = mRootContext.Get("rows");

        mPageRows = new AllianceSearchRowController[NumRowsPerPage];
        for (int i = 0; i < NumRowsPerPage; ++i) {
            // Each row gets its index both zero-padded and plain; the plain form matches the keys
            // SetPageTop and ClearResults look up in mRowContext.
            mPageRows[i] = MainController.NewRow(PageTable.gameObject, PageStretchWidgit.gameObject, i.ToString(ROW_FORMAT_STR), i.ToString());
            mPageRows[i].Init(ScrollView);
        }

        // The second set of rows, keyed from NumRowsPerPage onward, lives in PageFlipTable, which
        // starts hidden.
        for (int i = NumRowsPerPage; i < (NumRowsPerPage * 2); ++i) {
            MainController.NewRow(PageFlipTable.gameObject, PageStretchWidgit.gameObject, i.ToString(ROW_FORMAT_STR), i.ToString());
        }

        PageTable.repositionNow = true;
        PageFlipTable.repositionNow = true;
        PageFlipTable.gameObject.SetActive(false);
    }

    #endregion

    // -------------------------------------------------------------------------------------------------
    #region IScrollViewPageFlipController

    public ScrollViewFlipPageResponse OnFlipPage(bool forward)
    {
        int flipDir = forward ? +1 : -1;
        // Moves one page and clamps to the last full page. E.g. with 10 per page and 25 total,
        // forward from 10 gives 20, clamped to 15; forward again from 15 stays at 15, so no flip
        // happens.
        int desiredIndex = Mathf.Clamp(mTopIndex + (NumRowsPerPage * flipDir), 0, Mathf.Max(mTotalNumRows - NumRowsPerPage, 0));
        if (desiredIndex == mTopIndex) {
            return ScrollViewFlipPageResponse.ReturnToNormal;
        }

        // Offset NumRowsPerPage writes the new page into the flip-table rows and leaves the main
        // rows untouched until OnFlipComplete.
        return SetPageTop(desiredIndex, NumRowsPerPage);
    }

    public void FlipPageNow(bool forward)
    {
        int flipDir = forward ? +1 : -1;
        int desiredIndex = Mathf.Clamp(mTopIndex + (NumRowsPerPage * flipDir), 0, Mathf.Max(mTotalNumRows - NumRowsPerPage, 0));
        if (desiredIndex == mTopIndex) {
            return;
        }

        // Unlike OnFlipPage, this writes straight into the main rows.
        SetPageTop(desiredIndex);
    }

    public void OnFlipComplete()
    {
        // Redraws the main rows at the new top. This is skipped while a full window loads, because
        // that reply's handler redraws.
        if (!mIsLoading) {
            // Perform final data insert
            SetPageTop(mTopIndex);
        }
    }

    #endregion

    // -------------------------------------------------------------------------------------------------
    #region MonoBehaviour

    protected override void OnEnable()
    {
        base.OnEnable();
    }
    
    protected override void OnDisable()
    {
        base.OnDisable();
    }

    protected override void OnTaldevexDestroy()
    {
        mDisposed = true;

        if (mProcessingUpdateQuery != null) {
            // Hands the pending request to MainController for cancelling and detaches from the
            // flip component before base teardown.
            MainController.CancelRequest(mProcessingUpdateQuery);
            mProcessingUpdateQuery = null;
        }

        if (FlipPageComponent != null) {
            FlipPageComponent.SetController(null);
            FlipPageComponent = null;
        }

        base.OnTaldevexDestroy();
    }
    #endregion

    // -------------------------------------------------------------------------------------------------
    #region Search (Data Handling)
    
    public void ClearResults()
    {
        // Invalidates both the main and flip row contexts, all 2 * NumRowsPerPage keys.
        for (int i = 0; i < (NumRowsPerPage * 2); i++) {
            mRowContext.Get(i.ToString())["valid"] = 0;
        }

        if (mProcessingUpdateQuery != null) {
            MainController.CancelRequest(mProcessingUpdateQuery);
            mProcessingUpdateQuery = null;
        }
        mLastResponse = null;

        mTopIndex = 0;
        mTotalNumRows = 0;
        SetLoadingStatus(false);

        // With nothing cached, the list counts as both at the top and at the bottom.
        mRootContext["isAtBottom"] = 1;
        mRootContext["isAtTop"] = 1;
    }

    public void RefreshResults()
    {
        ClearResults();

        // mTotalNumRows is zero here, so RequestResultsUpdate collapses the window to start 0, end
        // 0. OnInitialAllianceSearchData takes only TotalNumRows from that reply.
        mProcessingUpdateQuery = RequestResultsUpdate(0, CreateResponseCallback(OnInitialAllianceSearchData));

        if (mProcessingUpdateQuery != null) {
            SetLoadingStatus(true);
        }
    }

    /// <summary>
    /// Builds a window of up to 100 ranks centred on topRank, shifted to fit within
    /// 0..mTotalNumRows. E.g. with 500 total, topRank 20 gives -30..70, moved to 0..100; topRank
    /// 480 gives 430..530, moved to 400..500. Callers treat a null result as no request issued.
    /// </summary>
    private AllianceSearchRequest RequestResultsUpdate(int topRank, Call<AllianceSearchResponse> callback)
    {
        int requestStart = topRank - (HALF_ROWS_PER_QUERY);
        int requestEnd = topRank + (HALF_ROWS_PER_QUERY);

        if (requestStart < 0) {
            requestEnd += Mathf.Abs(requestStart);
            requestStart = 0;
        }

        if (requestEnd >= mTotalNumRows) {
            requestStart = Mathf.Max(requestStart - (requestEnd - mTotalNumRows), 0);
            requestEnd = mTotalNumRows;
        }

        return MainController.RequestResults(requestStart, requestEnd, callback);
    }

    private void SetLoadingStatus(bool loading)
    {
        mIsLoading = loading;
        mRootContext["loading"] = (loading ? 1 : 0);
    }

    /// <summary>
    /// Shows the page starting at absolute rank topIndex in row keys from rowOffset onward, or
    /// starts a full load when the cache can't supply it. Returns DoFlipAnimation only after
    /// writing rows, ReturnToNormalImmediate when a full load began, and ReturnToNormal for a
    /// negative index, an empty result or a failed prefetch.
    /// </summary>
    private ScrollViewFlipPageResponse SetPageTop(int topIndex, int rowOffset = 0)
    {
        if (topIndex < 0) {
            return ScrollViewFlipPageResponse.ReturnToNormal;
        }

        // Store Top Index
        mTopIndex = topIndex;

        // Calculate ranges
        int rowStart = 0;
        int rowEnd = 0;
        int rowIndex = 0;
        // rowIndex is the page's start inside Rows, and rowEnd is one past its last row, both
        // relative to the cached window.
        if (mLastResponse != null) {
            if (mLastResponse.NumRows == 0) {
                mRootContext["isAtBottom"] = 1;
                mRootContext["isAtTop"] = 1;
                return ScrollViewFlipPageResponse.ReturnToNormal;
            }

            rowStart = mLastResponse.Index;
            rowIndex = (topIndex - rowStart);
            // A rowEnd past NumRows while more rows exist on the server forces a full load. E.g.
            // Index 0, 100 rows of 500, 10 per page, top 95: rowIndex 95, rowEnd 105 > 100, and 0
            // + 100 < 500.
            rowEnd = rowIndex + NumRowsPerPage;
        }

        // Perform query/insert depending on suitability of the last response
        if (mLastResponse == null || topIndex < mLastResponse.Index || (rowEnd > mLastResponse.NumRows && (rowStart + mLastResponse.NumRows) < mLastResponse.TotalNumRows)) {
            // We need to perform a new 'Full' search, either because we have no results, we have only side-ways results or we have only half the required results

            for (int i = 0; i < NumRowsPerPage; i++) {
                // Only the main page keys are blanked, whatever rowOffset is.
                mRowContext.Get(i.ToString())["valid"] = 0;
            }

            SetLoadingStatus(true);

            // If a request is already pending, no second one is sent; because mIsLoading is now
            // true, even a prefetch reply will be drawn as the full window.
            if (mProcessingUpdateQuery == null) {
                mProcessingUpdateQuery = RequestResultsUpdate(topIndex, CreateResponseCallback(OnFullAllianceSearchData));
                if (mProcessingUpdateQuery == null) {
                    ClearResults();
                }
            }

            return ScrollViewFlipPageResponse.ReturnToNormalImmediate;
        }

        // Limit row count to rows that we have
        rowEnd = Mathf.Min(rowEnd, mLastResponse.NumRows);

        // Otherwise check if we are within the *Next Id* range to perform a proactive search
        if (mProcessingUpdateQuery == null) {
            // dataLower and dataUpper are the absolute ranks of the first and last cached rows.
            // nextMax equals dataUpper only when dataUpper is the last rank, and nextMin equals
            // dataLower only when the window starts at 0; either case means nothing more to fetch
            // that way.
            int dataLower = mLastResponse.Index;
            int dataUpper = mLastResponse.Index + (mLastResponse.NumRows - 1);

            // endCount is the number of cached rows below the page. E.g. with 100 rows, rowEnd 95,
            // a threshold of 10 and 500 total, 5 < 10, so the window around rank 99 is requested,
            // i.e. 49..149.
            int endCount = mLastResponse.NumRows - rowEnd;
            int nextMax = Mathf.Min(dataUpper + (HALF_ROWS_PER_QUERY), mLastResponse.TotalNumRows - 1);
            int nextMin = Mathf.Max(dataLower - (HALF_ROWS_PER_QUERY), 0);

            bool requestFailed = false;
            if (endCount < NumLinesToEndForNextQuery && nextMax != dataUpper) {
                mProcessingUpdateQuery = RequestResultsUpdate(dataUpper, CreateResponseCallback(OnUpdateSearchData));
                requestFailed = (mProcessingUpdateQuery == null);
            }
            else if (rowIndex < NumLinesToEndForNextQuery && nextMin != dataLower) {
                // The upward check uses rowIndex, the number of cached rows above the page.
                mProcessingUpdateQuery = RequestResultsUpdate(dataLower, CreateResponseCallback(OnUpdateSearchData));
                requestFailed = (mProcessingUpdateQuery == null);
            }

            // A prefetch that could not be issued resets everything and cancels the flip.
            if (requestFailed) {
                ClearResults();
                return ScrollViewFlipPageResponse.ReturnToNormal;
            }
        }

        // Otherwise if all is well, output what we have
        int x = 0;
        // Target keys count up from rowOffset, independent of the row's position in Rows.
        for (int i = rowIndex; i < rowEnd; i++) {
            Context cxt = mRowContext.Get((rowOffset + x).ToString());
            mLastResponse.WriteToContext(i, cxt);

            bool invited = false;
            // A row is marked invited when any BaseAllianceInviteController found by BaseControl
            // has the same AllianceId.
            foreach (var invite in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BaseAllianceInviteController>()) {
                if (invite.AllianceId == mLastResponse.Rows[i].AllianceId) {
                    invited = true;
                    break;
                }
            }
            cxt["invited"] = (invited ? 1 : 0);
            cxt["requested"] = (Singleton<RootView>.Inst.AllianceControl.HasUserRequestedInvite(mLastResponse.Rows[i].AllianceId) ? 1 : 0);
            // Alternates per written row: the 1st, 3rd, 5th... rows get 1.
            cxt["borderAlt"] = ((x % 2) == 0) ? 1 : 0;
            x++;
        }
        for (; x < NumRowsPerPage; x++) { // Clear remainder
            mRowContext.Get((rowOffset + x).ToString())["valid"] = 0;
        }

        // Only the main page updates the edge flags. rowStart + rowEnd is the absolute rank one
        // past the last shown row.
        if (rowOffset == 0) {
            
            mRootContext["isAtBottom"] = (rowStart + rowEnd) >= mLastResponse.TotalNumRows ? 1 : 0;
            mRootContext["isAtTop"] = mTopIndex == 0 ? 1 : 0;
        }

        SetLoadingStatus(false);

        return ScrollViewFlipPageResponse.DoFlipAnimation;
    }

    private void OnUpdateSearchData(AllianceSearchResponse data)
    {
        // A reply arriving after the pending request was cleared is ignored.
        if (mProcessingUpdateQuery == null) return;

        mProcessingUpdateQuery = null;

        // A full load is waiting, so this window is used to draw the page.
        if (mIsLoading) {
            OnFullAllianceSearchData(data);
            return; // We 'have' a full search response now, no need to update the 'Prefetch'
        }
        else {
            log.Info("Pre-emptive request for search data '", data.SearchKey, "' yielded ", data.NumRows, " of ", mTotalNumRows, " rows");
            // Otherwise the window replaces the cache without redrawing, and the next SetPageTop
            // reads from it.
            mTotalNumRows = data.TotalNumRows;
            mLastResponse = data;

            mRootContext["refineSearch"] = (data.TotalNumRows >= MaxSearchResults) ? 1 : 0;
            OnNewAllianceSearchData(data);
        }
    }

    public void OnNewAllianceSearchData(AllianceSearchResponse data)
    {
    }

    private void OnFullAllianceSearchData(AllianceSearchResponse data)
    {
        mProcessingUpdateQuery = null;

        log.Info("Alliance search '", data.SearchKey, "' returned ", data.NumRows, " of ", data.TotalNumRows, " rows");
        mTotalNumRows = data.TotalNumRows;
        mLastResponse = data;

        mRootContext["refineSearch"] = (data.TotalNumRows >= MaxSearchResults) ? 1 : 0;

        // SetPageTop returns early on zero rows without clearing the loading flag, so it is
        // cleared here.
        if (mLastResponse.NumRows == 0) {
            SetLoadingStatus(false);
        }

        // Redraws at the top index that started the load.
        SetPageTop(mTopIndex);
    }

    private void OnInitialAllianceSearchData(AllianceSearchResponse data)
    {
        mProcessingUpdateQuery = null;

        log.Info("Alliance search initial data '", data.SearchKey, "' returned ", data.NumRows, " of ", data.TotalNumRows, " rows");

        // Only the total is kept. mLastResponse is still null, so SetPageTop(0) starts the full
        // window request.
        mTotalNumRows = data.TotalNumRows;

        // Kick off search for rows within the scroll lengths
        SetPageTop(0);
    }

    public void MoveToTop()
    {
        // Without a cached window there is nothing to move within.
        if (mLastResponse != null) {
            SetPageTop(0);
        }
    }

    #endregion
}
