/*
 * Shows alliance search results in the diplomacy dialog as a paged scroll view. Results are
 * fetched through MainController in windows of about a hundred ranks, and each page of
 * NumRowsPerPage rows is drawn from the cached window. Init must run once before any paging; it
 * builds the visible page rows and a second set of rows for the flip table used during page-flip
 * animations. RefreshResults first learns the total row count, then SetPageTop redraws from the
 * cache, re-requests when the page leaves it, or prefetches a neighbouring window when few cached
 * rows remain. Only one request is tracked at a time, in mProcessingUpdateQuery.
 */
using System;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.AllianceDialog.Components.Join;
using Game.UIControllers.Common;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.AllianceDialog.Components.Diplomacy
{
    public class AllianceDiplomacySearchController : ContextComponent,
                                                    IScrollViewPageFlipController
    {
        private const int TOP_INDEX = 0;
        private const int MAX_ROWS_PER_QUERY = 100;
        /// <summary>
        /// Half the width of a requested window; RequestResultsUpdate asks for this many ranks on
        /// each side of the target rank.
        /// </summary>
        private const int HALF_ROWS_PER_QUERY = 50;
        /// <summary>
        /// Zero-pads row object names, so row 7 is named "0007", while its context key stays "7".
        /// </summary>
        private const string ROW_FORMAT_STR = "0000";

        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(AllianceDiplomacySearchController));

        [SerializeField]
        private AllianceDiplomacyContent MainController;
        [SerializeField]
        private UIWidget PageStretchWidgit;
        [SerializeField]
        private UITable PageTable;
        [SerializeField]
        private UITable PageFlipTable;
        [SerializeField]
        private ScrollViewPageFlipComponent FlipPageComponent;
        [SerializeField]
        private UIScrollView ScrollView;
        [SerializeField]
        private int NumRowsPerPage;
        /// <summary>
        /// How few cached rows may remain above or below the shown page before SetPageTop starts a
        /// prefetch.
        /// </summary>
        [SerializeField]
        private int NumLinesToEndForNextQuery;
        [SerializeField]
        private UnityEngine.GameObject m_NoSearchResultsFound;

        [SerializeField]
        private bool DelayRequestUpdates = false;
        [SerializeField]
        private float DelayRequestTime;

        private bool mDisposed;

        private Context mRootContext;
        private Context mTopContext;
        private Context mRowContext;

        /// <summary>
        /// Cached window of results: Index is the absolute rank of its first row, NumRows how many
        /// rows it holds, and TotalNumRows the full result count.
        /// </summary>
        private AllianceSearchResponse mLastResponse;
        /// <summary>
        /// The one request in flight; null means a new request may be started, and ClearResults
        /// cancels it.
        /// </summary>
        private AllianceSearchRequest mProcessingUpdateQuery;
        private DiplomacyRowController[] mPageRows;
        private bool mIsLoading = false;
        /// <summary>
        /// Absolute rank of the first row on the visible page.
        /// </summary>
        private int mTopIndex;
        private int mTotalNumRows;

        public int MaxSearchResults { get; set; }

        public string UserId
        {
            get { return RootView.Inst.AllianceControl.AllianceId; }
        }

        /// <summary>
        /// Counts the page rows plus the flip-table rows that Init creates.
        /// </summary>
        public int GetMaxRows()
        {
            return this.NumRowsPerPage * 2;
        }

        protected override void Start()
        {
            if (this.FlipPageComponent != null)
            {
                // Registers this controller as the source of page data before the base start logic
                // runs.
                this.FlipPageComponent.SetController(this);
            }

            base.Start();
        }

        private Call<AllianceSearchResponse> CreateResponseCallback(Delegate<AllianceSearchResponse> func)
        {
            return Call<AllianceSearchResponse>.Make(func);
        }

        public void Init()
        {
            // mPageRows is only assigned here, so a second call would create duplicate rows.
            DebugUtils.Assert(mPageRows == null, "Alliance search initialised more than once");

            mRootContext = Context.Root.Get(FullContextPath);
            mRowContext = mRootContext.Get("rows");

            mPageRows = new DiplomacyRowController[NumRowsPerPage];

            // Create our page table rows
            for (int n = 0; n < NumRowsPerPage; ++n)
            {
                // Row n is bound to context key n.ToString(), the same key SetPageTop and
                // ClearResults use through mRowContext.
                mPageRows[n] = MainController.NewRow(this.PageTable.gameObject, this.PageStretchWidgit.gameObject, n.ToString(ROW_FORMAT_STR), n.ToString());
                mPageRows[n].Init(this.ScrollView);
            }

            // Create additional rows for the flip table
            for (int n = NumRowsPerPage; n < NumRowsPerPage * 2; ++n)
            {
                // Flip rows use context keys NumRowsPerPage and up, which SetPageTop fills when
                // called with that rowOffset; they are not kept in mPageRows, so SetupRadioButtons
                // skips them.
                MainController.NewRow(this.PageFlipTable.gameObject, this.PageStretchWidgit.gameObject, n.ToString(ROW_FORMAT_STR), n.ToString());
            }

            this.PageTable.repositionNow = true;
            this.PageFlipTable.repositionNow = true;
            // The flip table stays hidden until a flip animation shows it.
            this.PageFlipTable.gameObject.SetActive(false);
        }

        public ScrollViewFlipPageResponse OnFlipPage(bool forward)
        {
            int step = forward ? 1 : -1;
            // Moves one page and clamps to the last full page; with 10 rows per page, 25 results
            // and top 10, forward gives 20, clamped to 15.
            int topIndex = UnityEngine.Mathf.Clamp(mTopIndex + (NumRowsPerPage * step), 0, UnityEngine.Mathf.Max(mTotalNumRows - NumRowsPerPage, 0));

            if (topIndex == mTopIndex)
            {
                // Already at the first or last page, so no flip happens.
                return ScrollViewFlipPageResponse.ReturnToNormal;
            }

            // Fills the flip-table rows, at offset NumRowsPerPage, so the animation can show the
            // next page while the current one stays visible.
            return SetPageTop(topIndex, NumRowsPerPage);
        }

        public void FlipPageNow(bool forward)
        {
            int step = forward ? 1 : -1;
            int topIndex = UnityEngine.Mathf.Clamp(mTopIndex + (NumRowsPerPage * step), 0, UnityEngine.Mathf.Max(mTotalNumRows - NumRowsPerPage, 0));

            if (topIndex == mTopIndex)
            {
                return;
            }

            // Writes straight into the visible rows with no animation; the flip response is
            // ignored.
            SetPageTop(topIndex, 0);
        }

        public void OnFlipComplete()
        {
            if (!mIsLoading)
            {
                // Redraws the new top page into the visible rows once the animation finishes;
                // while a request is pending, its callback does this redraw instead.
                SetPageTop(mTopIndex);
            }
        }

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
            // Marks the component as disposed before cancelling the pending request and detaching
            // from the flip component.
            mDisposed = true;

            if (mProcessingUpdateQuery != null)
            {
                MainController.CancelRequest(mProcessingUpdateQuery);
                mProcessingUpdateQuery = null;
            }

            if (this.FlipPageComponent != null)
            {
                this.FlipPageComponent.SetController(null);
                this.FlipPageComponent = null;
            }

            base.OnTaldevexDestroy();
        }

        public void ClearResults()
        {
            // Clear all the old results
            for (int p = 0; p < NumRowsPerPage * 2; ++p)
            {
                // Invalidates both the page rows and the flip rows.
                mRowContext.Get(p.ToString())["valid"] = 0;
            }

            if (mProcessingUpdateQuery != null)
            {
                MainController.CancelRequest(mProcessingUpdateQuery);
                mProcessingUpdateQuery = null;
            }

            mLastResponse = null;
            mTopIndex = 0;
            mTotalNumRows = 0;
            // Resets the loading flag and the "loading" context value together.
            SetLoadingStatus(false);

            mRootContext["isAtBottom"] = 1;
            mRootContext["isAtTop"] = 1;
            
        }

        public void RefreshResults()
        {
            ClearResults();
            SetupRadioButtons();
            // Rows from the first response are not drawn; OnInitialAllianceSearchData only takes
            // its total count and then lets SetPageTop request the real window.
            mProcessingUpdateQuery = RequestResultsUpdate(TOP_INDEX, CreateResponseCallback(OnInitialAllianceSearchData));

            // Special case: if the query is null, that means we aren't getting any data so just stop loading
            if (mProcessingUpdateQuery != null)
            {
                SetLoadingStatus(true);
            }
           
        }

        private AllianceSearchRequest RequestResultsUpdate(int topRank, Call<AllianceSearchResponse> callback)
        {
            // Centres a window of twice HALF_ROWS_PER_QUERY on topRank and then shifts it to stay
            // within 0..mTotalNumRows.
            int minRank = topRank - HALF_ROWS_PER_QUERY;
            int maxRank = topRank + HALF_ROWS_PER_QUERY;

            if (minRank < 0)
            {
                // Near the start the window is pushed down: topRank 20 with 300 results gives min
                // -30, so the range becomes 0..100.
                maxRank += Mathf.Abs(minRank);
                minRank = 0;
            }

            if (maxRank >= mTotalNumRows)
            {
                // Near the end the window is pushed up: topRank 280 with 300 results gives
                // 230..330, which becomes 200..300.
                minRank = Mathf.Max(minRank - (maxRank - mTotalNumRows), 0);
                maxRank = mTotalNumRows;
            }

            return MainController.RequestResults(minRank, maxRank, callback);
        }

        private void SetLoadingStatus(bool loading)
        {
            mIsLoading = loading;
            mRootContext["loading"] = loading ? 1 : 0;
        }

        private ScrollViewFlipPageResponse SetPageTop(int topIndex, int rowOffset = 0)
        {
            // A negative top means there is no page to show, so the scroll view just returns to
            // rest.
            if (topIndex < 0)
            {
                // No flip this time
                return ScrollViewFlipPageResponse.ReturnToNormal;
            }

            mTopIndex = topIndex;

            int numRows = 0;
            int offset = 0;
            int endIndex = 0;

            MainController.EnableSearchRows(true);

            if (mLastResponse != null)
            {
                // A cached response with no rows shows the no-results object and marks the view as
                // being at both the top and the bottom.
                if (mLastResponse.NumRows == 0)
                {
                    // No results to display
                    mRootContext["isAtBottom"] = 1;
                    mRootContext["isAtTop"] = 1;
                    if (m_NoSearchResultsFound != null)
                    {
                        m_NoSearchResultsFound.SetActive(true);
                    }
                    return ScrollViewFlipPageResponse.ReturnToNormal;
                }
                else
                {
                    if (m_NoSearchResultsFound != null)
                    {
                        m_NoSearchResultsFound.SetActive(false);
                    }
                }

                offset = mLastResponse.Index;
                // Despite its name, numRows is the position of the page's first row inside the
                // cached window, and endIndex is one past its last row.
                numRows = topIndex - offset;
                endIndex = numRows + NumRowsPerPage;
            }

            // Re-requests when nothing is cached, when the page starts before the cached window,
            // or when it runs past the cached rows while more results exist. With Index 0, NumRows
            // 100, Total 300 and 10 rows per page, top 95 gives endIndex 105, so a new window is
            // requested.
            if (mLastResponse == null ||
                (topIndex < mLastResponse.Index || (endIndex > mLastResponse.NumRows && (offset + endIndex) < mLastResponse.TotalNumRows)))
            {
                // We have to re-request data
                for (int n = 0; n < NumRowsPerPage; ++n)
                {
                    // Only the visible page rows are blanked while waiting; the flip rows keep
                    // their contents.
                    mRowContext.Get(n.ToString())["valid"] = 0;
                }

                SetLoadingStatus(true);

                if (mProcessingUpdateQuery == null)
                {
                    // The pending request is reused if one is already in flight; its handler
                    // redraws at mTopIndex because loading is now set.
                    mProcessingUpdateQuery = RequestResultsUpdate(topIndex, CreateResponseCallback(OnFullAllianceSearchData));

                    // Special case: if the query is null, that means we aren't getting any data so just stop loading
                    if (mProcessingUpdateQuery == null)
                    {
                        // A null request means no data will arrive, so the view is reset instead
                        // of staying in the loading state.
                        ClearResults();
                    }
                }

                // Skips the flip animation, since there is no data to show yet.
                return ScrollViewFlipPageResponse.ReturnToNormalImmediate;
            }

            // Keeps a short last page inside the cached rows; the remaining row slots are blanked
            // further down.
            endIndex = Mathf.Min(endIndex, mLastResponse.NumRows);

            if (mProcessingUpdateQuery == null)
            {
                int queryMin = mLastResponse.Index;
                int queryMax = mLastResponse.Index + mLastResponse.NumRows - 1;
                // extraLines counts the cached rows below the page, and numRows counts those above
                // it.
                int extraLines = mLastResponse.NumRows - endIndex;
                // updateMax differs from queryMax only when the server has rows beyond the cache,
                // and updateMin differs from queryMin only when rows exist before it; otherwise no
                // prefetch is started.
                int updateMax = Mathf.Min(queryMax + AllianceDiplomacySearchController.HALF_ROWS_PER_QUERY, mLastResponse.TotalNumRows - 1);
                int updateMin = Mathf.Max(queryMin - AllianceDiplomacySearchController.HALF_ROWS_PER_QUERY, 0);

                // Run a query for more data if we're getting close to the end of our data
                bool needClear = false;
                if (extraLines < NumLinesToEndForNextQuery && updateMax != queryMax)
                {
                    // Prefetches a window centred on the last cached rank while the current page
                    // is still drawn from the old cache.
                    mProcessingUpdateQuery = RequestResultsUpdate(queryMax, CreateResponseCallback(OnUpdateSearchData));
                    needClear = mProcessingUpdateQuery == null;
                }
                else if (numRows < NumLinesToEndForNextQuery && updateMin != queryMin)
                {
                    mProcessingUpdateQuery = RequestResultsUpdate(queryMin, CreateResponseCallback(OnUpdateSearchData));
                    needClear = mProcessingUpdateQuery == null;
                }

                if (needClear)
                {
                    ClearResults();
                    return ScrollViewFlipPageResponse.ReturnToNormal;
                }
            }

            // Fill all the rows we want to show
            int rowIndex = 0;
            // Copies each cached row n into row slot rowOffset + rowIndex, which is the visible
            // rows when rowOffset is 0 and the flip rows when it is NumRowsPerPage.
            for (int n = numRows; n < endIndex; ++n, ++rowIndex)
            {
                Context context = mRowContext.Get((rowOffset + rowIndex).ToString());
                mLastResponse.WriteToContext(n, context);

                bool invited = false;
                // Marks the row as invited when any open invite controller refers to the same
                // alliance id.
                foreach (BaseAllianceInviteController invite in RootView.Inst.BaseControl.FindAllObjectsOf<BaseAllianceInviteController>())
                {
                    if (invite.AllianceId == mLastResponse.Rows[n].AllianceId)
                    {
                        invited = true;
                        break;
                    }
                }

                context["invited"] = invited ? 1 : 0;
                context["requested"] = RootView.Inst.AllianceControl.HasUserRequestedInvite(mLastResponse.Rows[n].AllianceId) ? 1 : 0;
                // Alternates the border style, starting with 1 on the first row of the page.
                context["borderAlt"] = (rowIndex % 2) == 0 ? 1 : 0;
            }

            // Clear any other rows if we need to fill the flip page with dummy rows
            for (; rowIndex < NumRowsPerPage; ++rowIndex)
            {
                mRowContext.Get((rowOffset + rowIndex).ToString())["valid"] = 0;
            }

            // Top and bottom flags describe only the visible page, so a flip-page fill leaves them
            // alone.
            if (rowOffset == 0)
            {
                // Bottom is reached when the page ends at the last result overall, not just at the
                // end of the cache.
                mRootContext["isAtBottom"] = (offset + endIndex >= mLastResponse.TotalNumRows) ? 1 : 0;
                mRootContext["isAtTop"] = (mTopIndex == 0) ? 1 : 0;
            }
            SetLoadingStatus(false);

            SetupRadioButtons(); // for alliance radio buttons
            
            MainController.UpdateRelationshipContext(RootView.Inst.AllianceControl.GetDiplomacyRelationsCount());

            return ScrollViewFlipPageResponse.DoFlipAnimation;
        }

        private void OnUpdateSearchData(AllianceSearchResponse data)
        {
            // This is our query, so set it to null to indicate we're ok to start another one
            if (mProcessingUpdateQuery == null)
            {
                return;
            }

            mProcessingUpdateQuery = null;

            // Is the request we make still loading?
            if (mIsLoading)
            {
                // The page is still waiting for rows, so the prefetched data is handled as a full
                // response and redrawn.
                OnFullAllianceSearchData(data);
            }
            else
            {
                log.Info("Pre-emptive request for search data '", data.SearchKey, "' yielded ", data.NumRows, " of ", mTotalNumRows, " rows");

                // We have to check the count here because this is a query for us making sure we have the latest alliance information
                mTotalNumRows = data.TotalNumRows;
                // Otherwise the cache is swapped silently; the current page keeps showing until
                // the next SetPageTop.
                mLastResponse = data;

                // Sets the refine-search flag when the result count reaches MaxSearchResults.
                mRootContext["refineSearch"] = data.TotalNumRows >= MaxSearchResults ? 1 : 0;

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

            mRootContext["refineSearch"] = data.TotalNumRows >= MaxSearchResults ? 1 : 0;

            if (mLastResponse.NumRows == 0)
            {
                // SetPageTop returns early for empty results without clearing the loading state,
                // so it is cleared here.
                SetLoadingStatus(false);
            }

            // Redraws into the visible rows at the rank that was waiting for data.
            SetPageTop(mTopIndex);
        }

        private void SetupRadioButtons()
        {
            for (int n = 0; n < NumRowsPerPage; ++n)
            {
                // Only the visible page rows are set up here, because the flip rows are not kept
                // in mPageRows.
                mPageRows[n].InitRadioButtons();
                mPageRows[n].CheckFeatureFlag();
            }
        }
        private void OnInitialAllianceSearchData(AllianceSearchResponse data)
        {
            mProcessingUpdateQuery = null;

            log.Info("Alliance search initial data '", data.SearchKey, "' returned ", data.NumRows, " of ", data.TotalNumRows, " rows");

            // mLastResponse stays null, so SetPageTop below requests a window sized by this total
            // and draws it in OnFullAllianceSearchData.
            mTotalNumRows = data.TotalNumRows;

            SetPageTop(TOP_INDEX);
        }

        public void MoveToTop()
        {
            // Only move to top if we have data otherwise, we're in limbo. Stay here.
            if (mLastResponse != null)
            {
                // Even with cached data, this can start a new request if rank 0 lies outside the
                // cached window.
                SetPageTop(TOP_INDEX);
            }
        }
    }
}
