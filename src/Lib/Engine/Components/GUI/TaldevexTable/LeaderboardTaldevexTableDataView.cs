/*
 * Windowed row source for a leaderboard whose full length is only known as a number (TotalItems).
 * Only one snapshot of up to mSnapshotSize rows is materialised as LeaderboardRowData. Any other
 * index yields its 1-based rank as an int, shifted past the top ranks that are separated into an
 * optional child view shown in IsolatedTable. When a drag ends, the view estimates how far the
 * user has scrolled into the snapshot and raises RequestNewData. Feeding results back goes through
 * SetOffset, which rebuilds the snapshot and refreshes the table.
 */
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using UnityEngine;
using System;

namespace Lib.Engine.Components.GUI.TaldevexTable
{
	public class LeaderboardTaldevexTableDataView : Disposable, ITaldevexTableDataView
	{
		private static Logger log = Log.GetLoggerForClass(typeof(LeaderboardTaldevexTableDataView));

		/// <summary>
		/// Raised from the drag handler with the proposed window start as a view index; the view
		/// never loads rows itself.
		/// </summary>
		public event Action<int> RequestNewData;

		private int mTotalItems;

		private int mHalfSnapshotSize;
		private int mSeparatedTopItemCount;
		private int mSnapshotSize = 100;
		/// <summary>
		/// -1 means no snapshot is active, so GetItem falls back to rank numbers.
		/// </summary>
		private int mCurrentVisPosition = -1;
		/// <summary>
		/// -1 means the window end is not yet known; the drag handler computes it when it first
		/// needs it.
		/// </summary>
		private int mCurrentVisMax = -1;
		private int mDataOffset;

		/// <summary>
		/// Rows of the current window; entry k belongs to view index mCurrentVisPosition + k.
		/// </summary>
		private List<LeaderboardRowData> Data = new List<LeaderboardRowData>();

		private LeaderboardTaldevexTableDataView mSeparatedTopItemDataView;
		
		private bool mTestMode = false;
		
		public int TotalItems
		{
			set
			{
				int oldTotalItems = mTotalItems;
				mTotalItems = value;

				// The table is repositioned only when the total actually changes, and emptied when
				// it drops to zero.
				if (oldTotalItems != mTotalItems)
				{
					Table.Reposition();
					
					if (mTotalItems == 0)
					{
						Table.Clear(true);
					}
				}

				if (mSeparatedTopItemDataView != null)
				{
					// Example: with 2 total rows and 3 separated ranks, the child gets 2; with 500
					// total rows it gets 3.
					mSeparatedTopItemDataView.TotalItems = (mTotalItems == 0) ? 0 : Mathf.Min(mTotalItems, mSeparatedTopItemCount);
				}
			}
			get { return mTotalItems; }
		}

		public override void Dispose()
		{
			// Removes the handlers that Init attached to both the scroll view and its vertical
			// scroll bar.
			if (Table.ScrollView != null)
			{
				Table.ScrollView.verticalScrollBar.onDragFinished -= HandleOnDragFinished;
				Table.ScrollView.onDragFinished -= HandleOnDragFinished;
			}

			base.Dispose();
		}

		public struct LeaderboardRowData
		{
			public int GlobalPositionIndex;
			public int LocalContextIndex;
		}
		

		public DynamicTaldevexTableComponent Table { get; set; }
		public DynamicTaldevexTableComponent IsolatedTable { get; set; }

		public int Count
		{
			// Example: 500 total with 3 separated gives 497 rows in this table; the result never
			// goes below 0.
			get { return Mathf.Max(mTotalItems - mSeparatedTopItemCount, 0); }
		}

		public object this[int key]
		{
			get { return GetItem(key); }
		}

		public object GetItem(int index)
		{
			if (Data == null || Data.Count == 0)
			{
				// Falls back to the rank as an int: with 3 separated ranks, index 0 gives rank 4.
				return index + 1 + mSeparatedTopItemCount;
			}

            if (mCurrentVisPosition == -1)
            {
                return index + 1 + mSeparatedTopItemCount;
            }
			
			var visibleIndex = index - mCurrentVisPosition;
			
			// Only rows inside the current window that were actually built come from the snapshot;
			// anything else falls back to its rank.
			if (index >= mCurrentVisPosition && index < mCurrentVisPosition + mSnapshotSize && visibleIndex < Data.Count)
			{
				return Data[visibleIndex];
			}

            return index + 1 + mSeparatedTopItemCount;
		}

		public string GetType(int index)
		{
			log.Remote("ERROR.LeaderboardTaldevexTableDataView.GetType", "GetType(index) is currently unsupported on LeaderboardTaldevexTableDataView");
			return string.Empty;
		}

		public object GetItem(object obj)
		{
			log.Remote("ERROR.LeaderboardTaldevexTableDataView.GetItem", "GetItem(object) is currently unsupported on LeaderboardTaldevexTableDataView");
			
			return null;
		}

		public bool Contains(object obj)
		{
			log.Remote("ERROR.LeaderboardTaldevexTableDataView.Contains", "Contains is currently unsupported on LeaderboardTaldevexTableDataView");
			
			return false;
		}

		public void Clear()
		{
			mCurrentVisPosition = -1;
			mCurrentVisMax = -1;

			TotalItems = 0;

			if (mSeparatedTopItemDataView != null)
			{
				mSeparatedTopItemDataView.Clear();
			}
            
			Data = new List<LeaderboardRowData>();
		}

		public void AddItem(object obj)
		{
			log.Remote("ERROR.LeaderboardTaldevexTableDataView.AddItem", "AddItem is unsupported on LeaderboardTaldevexTableDataView");
		}

		public void RemoveItem(object obj)
		{
			log.Remote("ERROR.LeaderboardTaldevexTableDataView.RemoveItem", "RemoveItem is unsupported on LeaderboardTaldevexTableDataView");
		}

		public void OnVisualsChanged()
		{
		}

		/// <summary>
		/// Must run after Table (and IsolatedTable when isolatedNumber &gt; 0) are set, since both
		/// are used here. Example: snapshotSize 100 gives a half size of 50, which the drag handler
		/// uses to centre the window.
		/// </summary>
		public void Init(int snapshotSize, int isolatedNumber)
		{
			mSnapshotSize = snapshotSize;
			mHalfSnapshotSize = mSnapshotSize / 2;
			mSeparatedTopItemCount = isolatedNumber;

			// Set up Top Taldevex Table.
			if (isolatedNumber > 0)
			{
				mSeparatedTopItemDataView = new LeaderboardTaldevexTableDataView();
				IsolatedTable.Data = mSeparatedTopItemDataView;
				// A child with no separated ranks of its own makes no further child, and its Count
				// equals its own TotalItems.
				mSeparatedTopItemDataView.Init(isolatedNumber, 0); // Top Taldevex Table Must Always be zero!
				mSeparatedTopItemDataView.TotalItems = (mTotalItems == 0) ? 0 : Mathf.Min(mTotalItems, isolatedNumber);
			}
			
			if (Table.ScrollView != null)
			{
				// Removing before adding keeps repeated Init calls from attaching the handler
				// twice.
				Table.ScrollView.onDragFinished -= HandleOnDragFinished;
				Table.ScrollView.onDragFinished += HandleOnDragFinished;
				
				Table.ScrollView.verticalScrollBar.onDragFinished -= HandleOnDragFinished;
				Table.ScrollView.verticalScrollBar.onDragFinished += HandleOnDragFinished;

			}
			
			mCurrentVisPosition = 0;
		}

		public void RefreshCounts()
		{
			// Dropping the window makes GetItem return plain rank numbers until new data is
			// displayed.
			mCurrentVisPosition = -1;

			if (mSeparatedTopItemDataView != null)
			{
				mSeparatedTopItemDataView.TotalItems = (mTotalItems == 0) ? 0 : Mathf.Min(mTotalItems, mSeparatedTopItemCount);
			}
		}

		public void DisplaySubData()
		{
			if (mSeparatedTopItemDataView != null)
			{
				mSeparatedTopItemDataView.SetOffset(0);
			}
		}

		public void SetOffset(int dataOffset)
		{
			// Converts a 1-based rank into a view index past the separated ranks. Example: rank 51
			// with 3 separated gives 47; anything at or below 4 gives 0.
			mDataOffset = Math.Max(dataOffset - 1 - mSeparatedTopItemCount, 0);

			DisplayNewData(mDataOffset);
		}
		
		void HandleOnDragFinished ()
		{
			// With no visible rows there is nothing to measure.
			if (Table.GetVisualCount() == 0)
			{
				return;
			}

			var topPos = Table.GetTopVisualItem();
			var middlePos = Table.GetMiddleVisualItem();

			var visCount = Table.GetVisualCount();

			// Centres a new window on the middle visible row. Example: middle row 120 with half
			// size 50 gives 70, clamped into the row range.
			var newPos = Mathf.Clamp(middlePos - mHalfSnapshotSize, 0, Count - 1);
			if (newPos == mCurrentVisPosition)
			{
				return;
			}

			float percent = 0f;

			if (newPos > mCurrentVisPosition)
			{
				if (mCurrentVisMax == -1)
				{
					mCurrentVisMax = Mathf.Clamp(newPos + mSnapshotSize, 0, Count);
				}

				// Scrolling forward measures how close the bottom of the view is to the window
				// end. Example: top 110, 10 visible, window end 147 gives 120/147 ≈ 0.82, which
				// triggers a request.
				percent = (topPos + visCount) / (float)mCurrentVisMax;
			}
			else
			{
				// Scrolling back measures how near the top of the view is to the window start.
				// Example: window start 47, top row 60, snapshot 100 gives 1 − 0.13 = 0.87.
				percent = 1f - ((topPos - mCurrentVisPosition) / (float)mSnapshotSize);
			}

			if (percent > 0.8f && RequestNewData != null)
			{
				RequestNewData(newPos);
			}
		}

		private void DisplayNewData(int pos)
		{
			mCurrentVisPosition = pos;

			Data = new List<LeaderboardRowData>();

			// Window end in view rows, used later by the drag handler; the loop bound below is
			// clamped to the full total instead.
			mCurrentVisMax = Mathf.Clamp(pos + mSnapshotSize, 0, Count); 
			var max = (float)Mathf.Clamp(pos + mSnapshotSize, 0, mTotalItems);
			
			for(int i = mCurrentVisPosition; i < max; i++)
			{
				var index = i;
				
				// Indices below the separated count belong to the child view. Example: pos 0 with
				// 3 separated makes Data[0] hold LocalContextIndex 3 and GlobalPositionIndex 4,
				// matching the rank GetItem would give for index 0.
				if(index >= mSeparatedTopItemCount)
				{
					Data.Add(new LeaderboardRowData()	{LocalContextIndex = index - mCurrentVisPosition, GlobalPositionIndex = index + 1});
				}
			}

			if (mSeparatedTopItemDataView != null && mCurrentVisPosition < mSeparatedTopItemCount)
			{
				// The child's offset of pos + 1 maps back to index pos in the child, because the
				// child has no separated ranks.
				mSeparatedTopItemDataView.SetOffset(pos + 1);
			}

			Table.ScrollPosition = -1f;
			Table.RefreshVisibleItems();
		}
	}
}
