/*
 * Shows a long list of data items as a scrolling grid. It builds visuals only for the items in or
 * near the visible window and recycles the others through a stack pool. Data arrives through Data,
 * AddItem or AddItems. Reposition then sizes the content in CalculateVisibleArea, restores any
 * stored scroll position and calls DisplayItems. DisplayItems turns the panel offset into an index
 * window and fills both ends of mVisualItems through ShowItem, relying on that list staying sorted
 * by DataIndex with no gaps. Update calls DisplayItems every frame unless the base class has a
 * pending update counting down to a Reposition. Clicks and double-presses go to m_ItemAction first
 * and then to the public events.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI.TaldevexTable;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Engine.Components.GUI
{
	public class DynamicTaldevexTableComponent : TaldevexTableComponent
	{
		/// <summary>
		/// Pairs a data index with the visual built for it. The default value, kept in mEmptyItem,
		/// has a null Visual, so IsValid lets ShowItem's callers tell "already shown" apart from a
		/// real item.
		/// </summary>
		public struct VisualItem
		{
			public object Data;
			public int DataIndex;
			public DynamicTaldevexTableItem Visual;

			public bool IsValid()
			{
				return Visual != null;
			}

			public bool IsVisible()
			{
				return DataIndex != -1;
			}
		}

		/// <summary>
		/// TOP shares 0 with LEFT and BOTTOM shares 2 with RIGHT, so one value works on either
		/// scroll axis. CalculateAlignmentPosition only switches on LEFT and RIGHT, so TOP and
		/// BOTTOM land in those cases.
		/// </summary>
		public enum Alignment
		{
			LEFT = 0,
			TOP = 0,
			CENTRE = 1,
			RIGHT = 2,
			BOTTOM = 2
		}

		private static Logger log = global::Lib.Core.Logging.Log.GetLoggerForClass(typeof(DynamicTaldevexTableComponent));

		/// <summary>
		/// Rows built beyond each edge of the visible window. GetItemDimensions multiplies this by
		/// m_Columns into mObjectOverflow.
		/// </summary>
		[SerializeField]
		private int m_RowOverflow = 2;

		[SerializeField]
		protected bool m_StretchIfOneColumn;

		[SerializeField]
		protected GameObject m_TableItemPrefab;

		[SerializeField]
		private DynamixTaldevexTableSelectedItemAction m_ItemAction;

		[SerializeField]
		private GameObject m_NoItemAlert;

		/// <summary>
		/// Shown in place of m_NoItemString whenever TotalNonFilteredItems was set above zero.
		/// </summary>
		[SerializeField]
		private string m_NoItemFilterString = "[/s.sort_all_items_filtered]";

		[SerializeField]
		private string m_NoItemString;

		protected UIWidget mBackgroundHitWidget;

		protected Vector2 mItemDimensions = Vector2.zero;

		private ITaldevexTableDataView mDataView;

		/// <summary>
		/// Index window from the last DisplayItems pass. DisplayItems returns early while it is
		/// unchanged, and -1 forces the next pass to rebuild.
		/// </summary>
		private int mPrevStart = -1;

		private int mPrevEnd = -1;

		private int mTotalNonFilteredItems;

		private Vector2 mPanelDimensions;

		/// <summary>
		/// Items that fit across and down the panel. Both stay zero until CalculateVisibleArea has
		/// run, and DisplayItems treats that as nothing to show.
		/// </summary>
		private int mNumX;

		private int mNumY;

		/// <summary>
		/// Inactive visuals waiting for reuse. CreateVisualItemFromPool pops one before it
		/// instantiates a new prefab copy.
		/// </summary>
		private Stack<DynamicTaldevexTableItem> mPoolStack = new Stack<DynamicTaldevexTableItem>();

		/// <summary>
		/// Shown visuals, ordered by DataIndex and contiguous. DisplayItems trims and extends only
		/// at the two ends.
		/// </summary>
		private List<VisualItem> mVisualItems;

		private VisualItem mEmptyItem = default(VisualItem);

		private bool mInitialised;

		private Vector2 mOldPanelSize;

		private Vector4 mOldBaseClipRegion;

		/// <summary>
		/// Data count at the last CalculateVisibleArea. Setting it to -1 defeats that method's
		/// "nothing changed" early return.
		/// </summary>
		private int lastCount = -1;

		/// <summary>
		/// Scroll bar value to restore. The value -1 means none is stored, and SetScrollbarPosition
		/// then leaves the bar alone.
		/// </summary>
		private float mStoredScrollerPosition = -1f;

		private int mObjectOverflow;

		/// <summary>
		/// Holds a JumpToItem request made before any visuals existed. DisplayItems replays it
		/// after a fill.
		/// </summary>
		private int mStartingPosition = -1;

		private Alignment mStartingAlignment = Alignment.CENTRE;

		private ContextLabelComponent mNoItemLabel;

		private UIScrollView mScrollView;

		/// <summary>
		/// Data flagged while it had no visual. ShowItem flags the visual when one is built for it
		/// and drops the entry.
		/// </summary>
		private List<object> mFlaggedItems = new List<object>();

		public ITaldevexTableDataView Data
		{
			get
			{
				return mDataView;
			}
			// Gives the view a back-reference to this table. The first assignment also runs Init,
			// which sets up the hit widget and the visual list.
			set
			{
				mDataView = value;
				if (mDataView != null)
				{
					mDataView.Table = this;
				}
				if (!Initialised)
				{
					Init();
				}
			}
		}

		public int TotalNonFilteredItems
		{
			set
			{
				mTotalNonFilteredItems = value;
			}
		}

		public GameObject TableItemPrefab
		{
			set
			{
				m_TableItemPrefab = value;
			}
		}

		public bool Initialised
		{
			get
			{
				return mInitialised;
			}
		}

		public object UserData { get; set; }

		public UIScrollView ScrollView
		{
			// Looked up lazily and cached. ScrollPosition and JumpToItem read the cached field, so
			// the getter must have run first.
			get
			{
				if (mScrollView == null)
				{
					mScrollView = m_Panel.GetComponent<UIScrollView>();
				}
				return mScrollView;
			}
		}

		public float ScrollPosition
		{
			// Reads the cached scroll view only, so this returns 0 until the ScrollView getter has
			// filled the cache or when the matching bar is absent.
			get
			{
				if (mScrollView != null)
				{
					if (m_Direction == Direction.Vertical && mScrollView.verticalScrollBar != null)
					{
						return mScrollView.verticalScrollBar.value;
					}
					if (m_Direction == Direction.Horizontal && mScrollView.horizontalScrollBar != null)
					{
						return mScrollView.horizontalScrollBar.value;
					}
				}
				return 0f;
			}
			set
			{
				// Only stores the value. The next Reposition applies it through
				// SetScrollbarPosition, and only if there is data.
				mStoredScrollerPosition = value;
			}
		}

		public string NoItemString
		{
			// mNoItemLabel is found by UpdateNoItemAlert, so this setter needs that method to have
			// run with an alert object assigned.
			set
			{
				m_NoItemString = value;
				if (mTotalNonFilteredItems > 0)
				{
					mNoItemLabel.SetText(m_NoItemFilterString);
				}
				else
				{
					mNoItemLabel.SetText(m_NoItemString);
				}
			}
		}

		public event Action<object, string> OnItemSelected;
		public event Action<object, string> OnItemDoublePress;
		public event Action<object> OnItemRemoved;

		/// <summary>
		/// If Data was set before Awake, the item sizes are worked out again now that the base
		/// class is awake.
		/// </summary>
		protected override void Awake()
		{
			UpdateNoItemAlert();
			base.Awake();
			if (Initialised)
			{
				RefreshDisplayedItems();
			}
		}

		protected override void OnEnable()
		{
			if (mBackgroundHitWidget != null)
			{
				mBackgroundHitWidget.ResizeCollider();
			}
			base.OnEnable();
		}

		/// <summary>
		/// Saved so that a later Reposition puts the bar back where it was.
		/// </summary>
		private void OnDisable()
		{
			mStoredScrollerPosition = ScrollPosition;
		}

		/// <summary>
		/// Disposes the data view when it implements IDisposable, then drops it.
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			if (mDataView != null)
			{
				IDisposable disposable = mDataView as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
				mDataView = null;
			}
		}

		private void Init()
		{
			CreateBackgroundWidget();
			InitItemList();
			mInitialised = true;
		}

		/// <summary>
		/// Builds an invisible widget under the table that CalculateVisibleArea sizes to the whole
		/// content. Its collider and UIDragScrollView let drags on gaps between rows scroll the
		/// panel. It sits one depth above RootWidget, and items go one depth above it.
		/// </summary>
		private void CreateBackgroundWidget()
		{
			if (mBackgroundHitWidget == null)
			{
				GameObject hitObject = new GameObject("Table Hit Widget");
				hitObject.transform.parent = base.transform;
				hitObject.layer = LayerMask.NameToLayer("HUD");
				hitObject.AddComponent<BoxCollider>();
				mBackgroundHitWidget = hitObject.AddComponent<UIWidget>();
				mBackgroundHitWidget.pivot = UIWidget.Pivot.TopLeft;
				mBackgroundHitWidget.autoResizeBoxCollider = true;
				NGUITools.AdjustDepth(mBackgroundHitWidget.gameObject, RootWidget.depth + 1);
				hitObject.transform.localPosition = Vector3.zero;
				hitObject.transform.localScale = Vector3.one;
				hitObject.transform.localRotation = Quaternion.identity;
				hitObject.AddComponent<UIDragScrollView>();
			}
		}

		private void InitItemList()
		{
			mVisualItems = new List<VisualItem>();
			UpdateNoItemAlert();
		}

		/// <summary>
		/// Creates an ArrayTaldevexTableDataView on first use. Init runs first, so the Data setter
		/// does not run it again. Without refreshVisibleArea the layout only catches up on a later
		/// OnDataUpdated or Reposition.
		/// </summary>
		public void AddItems(IEnumerable objects, bool refreshVisibleArea = false)
		{
			if (mDataView == null)
			{
				Init();
				Data = new ArrayTaldevexTableDataView();
			}
			foreach (object item in objects)
			{
				mDataView.AddItem(item);
			}
			UpdateNoItemAlert();
			if (refreshVisibleArea)
			{
				OnDataUpdated(true);
			}
		}

		public void AddItemsTransformed<T>(IEnumerable<T> objects, Func<T, object> transform, bool refreshVisibleArea = false)
		{
			if (mDataView == null)
			{
				Init();
				Data = new ArrayTaldevexTableDataView();
			}
			foreach (T item in objects)
			{
				mDataView.AddItem(transform(item));
			}
			UpdateNoItemAlert();
			if (refreshVisibleArea)
			{
				OnDataUpdated(true);
			}
		}

		public void AddItem(object i)
		{
			if (mDataView == null)
			{
				Init();
				Data = new ArrayTaldevexTableDataView();
			}
			mDataView.AddItem(i);
			UpdateNoItemAlert();
		}

		public object GetItem(object i)
		{
			if (mDataView != null)
			{
				return mDataView.GetItem(i);
			}
			return null;
		}

		/// <summary>
		/// Clear(false) keeps the data but returns every visual and resets the scroll, so the list
		/// is rebuilt from the top.
		/// </summary>
		public void RemoveItem(object i)
		{
			if (mDataView != null)
			{
				mDataView.RemoveItem(i);
			}
			Clear(false);
			DisplayItems();
			if (this.OnItemRemoved != null)
			{
				this.OnItemRemoved(i);
			}
		}

		/// <summary>
		/// The alert shows when there is no data view or it is empty. The label is the first
		/// ContextLabelComponent under it, inactive ones included, so at least one must exist.
		/// </summary>
		private void UpdateNoItemAlert()
		{
			if (m_NoItemAlert != null)
			{
				m_NoItemAlert.SetActive((mDataView != null) ? (mDataView.Count <= 0) : true);
				mNoItemLabel = m_NoItemAlert.GetComponentsInChildren<ContextLabelComponent>(true)[0];
				if (mNoItemLabel != null)
				{
					if (mTotalNonFilteredItems > 0)
					{
						mNoItemLabel.SetText(m_NoItemFilterString);
					}
					else
					{
						mNoItemLabel.SetText(m_NoItemString);
					}
				}
			}
		}

		/// <summary>
		/// With clearBuffer, the scroll position is saved before the data is emptied, so a refill
		/// can restore it; an empty table stores 0. Either way, all visuals go back to the pool and
		/// Reposition shrinks the content. The panel offset and window are then reset.
		/// </summary>
		[ContextMenu("Clear")]
		public void Clear(bool clearBuffer = true)
		{
			if (clearBuffer)
			{
				ClearFlaggedItems();
				if (mDataView != null && mDataView.Count > 0)
				{
					if (ScrollView != null)
					{
						if (m_Direction == Direction.Vertical && ScrollView.verticalScrollBar != null)
						{
							mStoredScrollerPosition = ScrollView.verticalScrollBar.value;
						}
						else if (m_Direction == Direction.Horizontal && ScrollView.horizontalScrollBar != null)
						{
							mStoredScrollerPosition = ScrollView.horizontalScrollBar.value;
						}
					}
				}
				else
				{
					mStoredScrollerPosition = 0f;
				}
				if (mDataView != null)
				{
					mDataView.Clear();
				}
			}
			UpdateNoItemAlert();
			ReturnAllVisualsToPool();
			Reposition();
			if (m_Panel != null && ScrollView != null)
			{
				ScrollView.ResetPosition();
			}
			m_Panel.transform.localPosition = Vector3.zero;
			m_Panel.clipOffset = Vector2.zero;
			mPrevStart = -1;
			mPrevEnd = -1;
		}

		/// <summary>
		/// The form the dialogs name: clearData is clearBuffer, and the visuals go back to the pool
		/// at once either way, as removeImmediately asks.
		/// </summary>
		public void Clear(bool clearData = true, bool removeImmediately = true)
		{
			Clear(clearData);
		}

		public void ClearFlaggedItems()
		{
			mFlaggedItems.Clear();
		}

		/// <summary>
		/// Cached until zero or a recalculation is asked for. StretchAndFit, vertical, RectWidth
		/// 300, 3 columns, padding x 10: 300/3 = 100, less (int)(5 * 2) = 10, gives 90.
		/// StretchAndAdjust with a prefab width of 80 first sets the column count to floor(300/90)
		/// = 3. Dynamic padding gives floor(300/80) = 3 columns and padding (300 - 240)/2 = 30.
		/// </summary>
		protected Vector2 GetItemDimensions(bool recalculate = false)
		{
			if (mItemDimensions == Vector2.zero || recalculate)
			{
				UIWidget prefabWidget = m_TableItemPrefab.GetComponent<UIWidget>();
				int itemWidth = prefabWidget.width;
				int itemHeight = prefabWidget.height;
				if (m_WidthRect != null)
				{
					if (StretchScaleMode == ScaleMode.StretchAndFit)
					{
						if (m_Direction == Direction.Vertical)
						{
							itemWidth = RectWidth / m_Columns;
							if (m_Columns > 1)
							{
								itemWidth -= (int)(m_Padding.x / 2f * (m_Columns - 1));
							}
						}
						else if (m_Direction == Direction.Horizontal)
						{
							itemHeight = RectHeight / m_Columns;
							if (m_Columns > 1)
							{
								itemHeight -= (int)(m_Padding.y / 2f * (m_Columns - 1));
							}
						}
					}
					else if (StretchScaleMode == ScaleMode.StretchAndAdjust)
					{
						if (m_Direction == Direction.Vertical)
						{
							m_Columns = Mathf.Max(Mathf.FloorToInt(RectWidth / (itemWidth + m_Padding.x)), 1);
							itemWidth = RectWidth / m_Columns;
							if (m_Columns > 1)
							{
								itemWidth -= (int)(m_Padding.x / 2f * (m_Columns - 1));
							}
						}
						else if (m_Direction == Direction.Horizontal)
						{
							m_Columns = Mathf.Max(Mathf.FloorToInt(RectHeight / (itemHeight + m_Padding.y)), 1);
							itemHeight = RectHeight / m_Columns;
							if (m_Columns > 1)
							{
								itemHeight -= (int)(m_Padding.y / 2f * (m_Columns - 1));
							}
						}
					}
					else if (m_Direction == Direction.Vertical)
					{
						if (m_DynamicPadding)
						{
							m_Columns = Mathf.FloorToInt(RectWidth / itemWidth);
							m_Padding.x = (RectWidth - itemWidth * m_Columns) / Mathf.Max(m_Columns - 1, 1);
							if (m_Columns == 1)
							{
								itemWidth = RectWidth;
							}
						}
						else
						{
							m_Columns = Mathf.FloorToInt(RectWidth / (itemWidth + m_Padding.x));
						}
					}
					else if (m_Direction == Direction.Horizontal)
					{
						if (m_DynamicPadding)
						{
							m_Columns = Mathf.FloorToInt(RectHeight / itemHeight);
							m_Padding.y = (RectHeight - itemHeight * m_Columns) / Mathf.Max(m_Columns - 1, 1);
							if (m_Columns == 1)
							{
								itemHeight = RectHeight;
							}
						}
						else
						{
							m_Columns = Mathf.FloorToInt(RectHeight / (itemHeight + m_Padding.y));
						}
					}
				}
				// Only the axis across the scroll direction is resized on live and pooled visuals;
				// the other axis keeps the prefab size.
				mItemDimensions.x = itemWidth;
				mItemDimensions.y = itemHeight;
				// For example, 3 columns and 2 overflow rows keep 6 extra items built on each
				// side.
				mObjectOverflow = m_Columns * m_RowOverflow;
				if (mVisualItems != null)
				{
					for (int i = 0; i < mVisualItems.Count; i++)
					{
						if (!(mVisualItems[i].Visual == null))
						{
							UIWidget widget = mVisualItems[i].Visual.GetComponent<UIWidget>();
							if (widget != null)
							{
								if (m_Direction == Direction.Vertical)
								{
									widget.width = (int)mItemDimensions.x;
								}
								else if (m_Direction == Direction.Horizontal)
								{
									widget.height = (int)mItemDimensions.y;
								}
								widget.ResizeCollider();
							}
						}
					}
				}
				if (mPoolStack != null)
				{
					foreach (DynamicTaldevexTableItem item in mPoolStack)
					{
						UIWidget widget = item.GetComponent<UIWidget>();
						if (widget != null)
						{
							if (m_Direction == Direction.Vertical)
							{
								widget.width = (int)mItemDimensions.x;
							}
							else if (m_Direction == Direction.Horizontal)
							{
								widget.height = (int)mItemDimensions.y;
							}
							widget.ResizeCollider();
						}
					}
				}
				// Relays everything at the new size. The nested Reposition reaches
				// CalculateVisibleArea with its panel size and lastCount already updated, so it
				// returns early instead of looping.
				Clear(false);
			}
			return mItemDimensions;
		}

		private void RefreshDisplayedItems()
		{
			GetItemDimensions(true);
		}

		/// <summary>
		/// With no data, both widgets collapse to zero. Otherwise the method is skipped while the
		/// panel size and count are unchanged. Vertical example: 3 columns, 10 items, item 90x40,
		/// padding 10x5 gives ceil(10/3) = 4 rows, so width 3*100 = 300 and height 4*45 = 180.
		/// </summary>
		private void CalculateVisibleArea(bool recalculateItemDims = true)
		{
			if (mDataView == null || mDataView.Count == 0)
			{
				if (mBackgroundHitWidget != null)
				{
					mBackgroundHitWidget.width = 0;
					mBackgroundHitWidget.height = 0;
				}
				if (RootWidget != null)
				{
					RootWidget.width = 0;
					RootWidget.height = 0;
				}
				lastCount = 0;
				return;
			}
			Vector2 oldPanelDimensions = mPanelDimensions;
			mPanelDimensions = m_Panel.GetViewSize();
			if (mPanelDimensions.x == oldPanelDimensions.x && mPanelDimensions.y == oldPanelDimensions.y && lastCount == mDataView.Count)
			{
				return;
			}
			lastCount = mDataView.Count;
			mNumX = 0;
			mNumY = 0;
			GetItemDimensions(recalculateItemDims);
			if (m_Direction == Direction.Horizontal)
			{
				mNumY = m_Columns;
				mNumX = Mathf.CeilToInt(mPanelDimensions.x / (mItemDimensions.x + m_Padding.x));
			}
			else if (m_Direction == Direction.Vertical)
			{
				mNumX = m_Columns;
				mNumY = Mathf.CeilToInt(mPanelDimensions.y / (mItemDimensions.y + m_Padding.y));
			}
			int itemsAcross = m_Columns;
			int itemsDown = Mathf.CeilToInt((float)mDataView.Count / m_Columns);
			if (m_Direction == Direction.Horizontal)
			{
				itemsAcross = Mathf.CeilToInt((float)mDataView.Count / m_Columns);
				itemsDown = m_Columns;
			}
			int width = (int)(itemsAcross * (mItemDimensions.x + m_Padding.x));
			RootWidget.width = width;
			mBackgroundHitWidget.width = width;
			int height = (int)(itemsDown * (mItemDimensions.y + m_Padding.y));
			RootWidget.height = height;
			mBackgroundHitWidget.height = height;
		}

		/// <summary>
		/// Pooled items come back inactive and already sized. New ones are sized on the cross axis
		/// and left inactive; ShowItem activates them.
		/// </summary>
		protected virtual DynamicTaldevexTableItem CreateVisualItemFromPool(int pos)
		{
			if (mPoolStack.Count > 0)
			{
				return mPoolStack.Pop();
			}
			GameObject itemObject = NGUITools.AddChild(base.gameObject, m_TableItemPrefab);
			DynamicTaldevexTableItem item = itemObject.GetComponent<DynamicTaldevexTableItem>();
			item.Table = this;
			Lib.Core.Utils.DebugUtils.Assert(item != null, "DynamicTaldevexTables must be populated by DynamicTaldevexTableItems");
			GetItemDimensions();
			UIWidget widget = itemObject.GetComponent<UIWidget>();
			if (widget != null)
			{
				if (m_Direction == Direction.Vertical)
				{
					widget.width = (int)mItemDimensions.x;
				}
				else if (m_Direction == Direction.Horizontal)
				{
					widget.height = (int)mItemDimensions.y;
				}
				NGUITools.AdjustDepth(widget.gameObject, mBackgroundHitWidget.depth + 1);
			}
			itemObject.SetActive(false);
			return item;
		}

		private void ReturnAllVisualsToPool()
		{
			if (mVisualItems == null)
			{
				return;
			}
			while (mVisualItems.Count > 0)
			{
				DynamicTaldevexTableItem visual = mVisualItems[0].Visual;
				mVisualItems.RemoveAt(0);
				ReturnVisualToPool(visual);
			}
		}

		/// <summary>
		/// ReturnToPool is the item's own hook for dropping its state before it waits in the stack.
		/// </summary>
		protected virtual void ReturnVisualToPool(DynamicTaldevexTableItem obj)
		{
			obj.gameObject.SetActive(false);
			obj.ReturnToPool();
			mPoolStack.Push(obj);
		}

		/// <summary>
		/// Returns mEmptyItem when the index already has a visual. A recycled visual gets its
		/// selection state set again by comparing with Equals against the selected data.
		/// </summary>
		private VisualItem ShowItem(int pos, Vector2 rowPos, Vector3 positionBreakdown)
		{
			if (!ItemAlreadyDisplayed(pos))
			{
				DynamicTaldevexTableItem dynamicTaldevexTableItem = CreateVisualItemFromPool(pos);
				VisualItem result;
				result = new VisualItem
				{
					Visual = dynamicTaldevexTableItem,
					DataIndex = pos
				};
				object value;
				value = mDataView[pos];
				dynamicTaldevexTableItem.gameObject.name = pos + " : ";
				dynamicTaldevexTableItem.SetData(pos, value);
				dynamicTaldevexTableItem.gameObject.SetActive(true);
				if (m_ItemAction != null && m_ItemAction.CurrentSelectedData != null && m_ItemAction.CurrentSelectedData.Equals(mDataView[pos]))
				{
					dynamicTaldevexTableItem.Select();
				}
				else
				{
					dynamicTaldevexTableItem.Deselect();
				}
				// rowPos is (index / columns, index % columns). Vertical with 3 columns and pitch
				// (100, 45): item 7 is at row 2, column 1, so it goes to (100, -90). Horizontal
				// uses the same pair as (x, down), so item 7 goes to (2*100, -45).
				if (m_Direction == Direction.Vertical)
				{
					dynamicTaldevexTableItem.transform.localPosition = new Vector3(rowPos.y * positionBreakdown.x, rowPos.x * (0f - positionBreakdown.y), 0f);
				}
				else
				{
					dynamicTaldevexTableItem.transform.localPosition = new Vector3(rowPos.x * positionBreakdown.x, rowPos.y * (0f - positionBreakdown.y), 0f);
				}
				if (mFlaggedItems.Count > 0 && mFlaggedItems.Contains(value))
				{
					dynamicTaldevexTableItem.FlagItem();
					mFlaggedItems.Remove(value);
				}
				return result;
			}
			return mEmptyItem;
		}

		private bool ItemAlreadyDisplayed(int i)
		{
			for (int j = 0; j < mVisualItems.Count; j++)
			{
				if (mVisualItems[j].DataIndex == i)
				{
					Debug.Log("Item already at pos " + i);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Does nothing before Init, with no data, or before CalculateVisibleArea has set the fit
		/// counts.
		/// </summary>
		private void DisplayItems()
		{
			if (!mInitialised || mDataView == null || mDataView.Count == 0 || (mNumX == 0 && mNumY == 0))
			{
				return;
			}
			float scrollY = m_Panel.transform.localPosition.y;
			float scrollX = 0f - m_Panel.transform.localPosition.x;
			GetItemDimensions();
			Vector3 positionBreakdown = Vector3.zero;
			positionBreakdown.y = mItemDimensions.y + m_Padding.y;
			positionBreakdown.x = mItemDimensions.x + m_Padding.x;
			int start;
			int end;
			// Vertical example: panel y 230, row pitch 45, 3 columns, 5 rows by 3 fit. That gives
			// start floor(230/45) * 3 = 15 and end 15 + 15 - 1 = 29. Horizontal negates the panel
			// x because the content moves left as it scrolls.
			if (m_Direction == Direction.Vertical)
			{
				start = Mathf.FloorToInt(scrollY / positionBreakdown.y);
				start *= m_Columns;
				end = start + mNumY * mNumX - 1;
			}
			else
			{
				start = Mathf.FloorToInt(scrollX / positionBreakdown.x);
				start *= m_Columns;
				end = start + mNumY * mNumX - 1;
			}
			// With overflow 6 the window becomes 9..35, clamped to 0 and the last index.
			start = Mathf.Max(start - mObjectOverflow, 0);
			end = Mathf.Min(end + mObjectOverflow, mDataView.Count - 1);
			if (start == mPrevStart && end == mPrevEnd)
			{
				return;
			}
			mPrevStart = start;
			mPrevEnd = end;
			// Visuals outside the new window are trimmed from each end. If the window jumped past
			// them all, the list ends up empty.
			while (mVisualItems.Count > 0 && mVisualItems[0].DataIndex < start)
			{
				DynamicTaldevexTableItem visual = mVisualItems[0].Visual;
				mVisualItems.RemoveAt(0);
				ReturnVisualToPool(visual);
			}
			while (mVisualItems.Count > 0 && mVisualItems[mVisualItems.Count - 1].DataIndex > end)
			{
				DynamicTaldevexTableItem visual = mVisualItems[mVisualItems.Count - 1].Visual;
				mVisualItems.RemoveAt(mVisualItems.Count - 1);
				ReturnVisualToPool(visual);
			}
			int frontCount = 0;
			// An empty list is refilled wholly by the front loop. Otherwise the front loop fills
			// start up to the first kept index and the back loop fills after the last one up to
			// end.
			frontCount = ((mVisualItems.Count != 0) ? (mVisualItems[0].DataIndex - start) : (end - start + 1));
			int backCount = 0;
			backCount = ((mVisualItems.Count != 0) ? (end - mVisualItems[mVisualItems.Count - 1].DataIndex) : 0);
			for (int i = start; i < start + frontCount; i++)
			{
				Vector2 rowPos = new Vector2(i / m_Columns, i % m_Columns);
				VisualItem visualItem = ShowItem(i, rowPos, positionBreakdown);
				if (visualItem.IsValid())
				{
					// Inserting at i - start keeps the list sorted by DataIndex.
					mVisualItems.Insert(i - start, visualItem);
				}
			}
			for (int j = end - backCount + 1; j < end + 1; j++)
			{
				Vector2 rowPos = new Vector2(j / m_Columns, j % m_Columns);
				VisualItem visualItem = ShowItem(j, rowPos, positionBreakdown);
				if (visualItem.IsValid())
				{
					mVisualItems.Add(visualItem);
				}
			}
			if (mDataView != null)
			{
				mDataView.OnVisualsChanged();
			}
			// A JumpToItem deferred for lack of visuals runs here once visuals exist, then the
			// request is cleared.
			if (mStartingPosition != -1)
			{
				JumpToItem(mStartingPosition, mStartingAlignment);
				mStartingPosition = -1;
				mStartingAlignment = Alignment.CENTRE;
			}
		}

		/// <summary>
		/// Moves the table so its top-left meets the top-left of the panel view, offset by the clip
		/// region centre. There is a half-unit shift on the y axis when vertical and the x axis
		/// when horizontal.
		/// </summary>
		public override void AlignToPanel()
		{
			if (!(m_Panel == null))
			{
				m_Panel.UpdateAnchors();
				Vector2 viewSize = m_Panel.GetViewSize();
				Vector3 localPosition = base.transform.localPosition;
				localPosition.x = 0f - viewSize.x / 2f;
				localPosition.y = 0f + viewSize.y / 2f;
				if (m_Direction == Direction.Vertical)
				{
					localPosition.x += m_Panel.baseClipRegion.x;
					localPosition.y += m_Panel.baseClipRegion.y - 0.5f;
				}
				else
				{
					localPosition.x += m_Panel.baseClipRegion.x + 0.5f;
					localPosition.y += m_Panel.baseClipRegion.y;
				}
				base.transform.localPosition = localPosition;
			}
		}

		/// <summary>
		/// Resets the view, then sets the bar only when the content, measured by the hit widget
		/// that CalculateVisibleArea sized, is at least as long as the view. This is why Reposition
		/// calls it second.
		/// </summary>
		private void SetScrollbarPosition()
		{
			Vector2 viewSize = m_Panel.GetViewSize();
			if (mDataView != null && mDataView.Count > 0 && mStoredScrollerPosition != -1f && ScrollView != null)
			{
				ScrollView.ResetPosition();
				if (viewSize.y <= mBackgroundHitWidget.height && m_Direction == Direction.Vertical && ScrollView.verticalScrollBar != null)
				{
					ScrollView.verticalScrollBar.value = mStoredScrollerPosition;
				}
				else if (viewSize.x <= mBackgroundHitWidget.width && m_Direction == Direction.Horizontal && ScrollView.horizontalScrollBar != null)
				{
					ScrollView.horizontalScrollBar.value = mStoredScrollerPosition;
				}
			}
		}

		protected override void OnPanelChanged()
		{
			// Both the view size and the clip region must differ by more than one unit before a
			// relayout happens.
			if (mOldPanelSize != m_Panel.GetViewSize() && mOldBaseClipRegion != m_Panel.baseClipRegion && Vector2.Distance(mOldPanelSize, m_Panel.GetViewSize()) > 1f && Vector4.Distance(mOldBaseClipRegion, m_Panel.baseClipRegion) > 1f)
			{
				mOldPanelSize = m_Panel.GetViewSize();
				mOldBaseClipRegion = m_Panel.baseClipRegion;
				Reposition();
			}
		}

		/// <summary>
		/// mPendingUpdate and mUpdateCount belong to the base class; a Reposition happens once the
		/// count runs out. Otherwise DisplayItems runs every frame and returns early unless the
		/// window moved.
		/// </summary>
		protected override void Update()
		{
			if (mPendingUpdate)
			{
				mUpdateCount--;
				if (mUpdateCount <= 0)
				{
					mPendingUpdate = false;
					Reposition();
				}
			}
			else
			{
				DisplayItems();
			}
		}

		/// <summary>
		/// The order matters. Content size comes first, then scroll restore, then filling the
		/// window from the restored offset, then alignment, and finally the parent table.
		/// </summary>
		public override void Reposition()
		{
			CalculateVisibleArea();
			SetScrollbarPosition();
			DisplayItems();
			AlignToPanel();
			if (m_ParentTable != null)
			{
				m_ParentTable.Reposition();
			}
		}

		/// <summary>
		/// Keeps the cached item size and leaves the scroll bar and table alignment untouched.
		/// </summary>
		public void UpdateWithoutPositionChange()
		{
			CalculateVisibleArea(false);
			DisplayItems();
			if (!(m_Panel == null))
			{
				m_Panel.UpdateAnchors();
				if (m_ParentTable != null)
				{
					m_ParentTable.Reposition();
				}
			}
		}

		protected override void PopulateChildrenList()
		{
		}

		/// <summary>
		/// Sends fresh data to each shown visual by its index, without any relayout.
		/// </summary>
		[ContextMenu("Refresh visible items")]
		public void RefreshVisibleItems()
		{
			for (int i = 0; i < mVisualItems.Count; i++)
			{
				VisualItem visualItem = mVisualItems[i];
				visualItem.Data = mDataView.GetItem(visualItem.DataIndex);
				visualItem.Visual.SetData(visualItem.DataIndex, visualItem.Data);
			}
		}

		public void OnDataUpdated(bool attemptToRetainPosition)
		{
			// Dropping the stored position makes SetScrollbarPosition leave the bar where the view
			// reset puts it.
			if (!attemptToRetainPosition)
			{
				mStoredScrollerPosition = -1f;
			}
			Reposition();
			CheckForSelectedItem();
		}

		/// <summary>
		/// recalculateSize works the item dimensions and the content size out again, for rows whose
		/// size changed with the data.
		/// </summary>
		public void OnDataUpdated(bool attemptToRetainPosition = true, bool recalculateSize = false)
		{
			if (recalculateSize)
			{
				// Without this, CalculateVisibleArea would skip the work whenever the panel size
				// and item count are unchanged.
				lastCount = -1;
				RefreshDisplayedItems();
			}
			OnDataUpdated(attemptToRetainPosition);
		}

		/// <summary>
		/// Scans all data with Equals. If the selected data is gone, the action is told to select
		/// nothing.
		/// </summary>
		private void CheckForSelectedItem()
		{
			if (!(m_ItemAction == null) && m_ItemAction.CurrentSelectedData != null)
			{
				for (int i = 0; i < mDataView.Count; i++)
				{
					if (m_ItemAction.CurrentSelectedData.Equals(mDataView[i]))
					{
						return;
					}
				}
				m_ItemAction.OnItemSelected(null, string.Empty);
			}
		}

		public void OnItemClicked(object itemData, string path)
		{
			if (m_ItemAction != null)
			{
				m_ItemAction.OnItemSelected(itemData, path);
			}
			if (this.OnItemSelected != null)
			{
				this.OnItemSelected(itemData, path);
			}
		}

		public void OnItemDoubleClicked(object itemData, string path)
		{
			if (m_ItemAction != null)
			{
				m_ItemAction.OnItemDoublePress(itemData, path);
			}
			if (this.OnItemDoublePress != null)
			{
				this.OnItemDoublePress(itemData, path);
			}
		}

		/// <summary>
		/// Only looks at built visuals, so data scrolled out of the window gives null.
		/// </summary>
		public DynamicTaldevexTableItem GetVisualWithData(object data)
		{
			if (mVisualItems != null)
			{
				for (int i = 0; i < mVisualItems.Count; i++)
				{
					if (mDataView[mVisualItems[i].DataIndex].Equals(data))
					{
						return mVisualItems[i].Visual;
					}
				}
			}
			return null;
		}

		public DynamicTaldevexTableItem GetVisualWithId(int i)
		{
			if (mVisualItems != null)
			{
				for (int j = 0; j < mVisualItems.Count; j++)
				{
					if (mVisualItems[j].DataIndex == i)
					{
						return mVisualItems[j].Visual;
					}
				}
			}
			return null;
		}

		public object GetDataObjectWithId(int i)
		{
			if (mDataView == null || i >= mDataView.Count || i < 0)
			{
				return null;
			}
			return mDataView[i];
		}

		public bool ContainsData(object o)
		{
			return mDataView.Contains(o);
		}

		/// <summary>
		/// Includes overflow rows, so this is the first built item rather than the first on screen.
		/// It throws if no visuals exist.
		/// </summary>
		public int GetTopVisualItem()
		{
			return mVisualItems[0].DataIndex;
		}

		public int GetMiddleVisualItem()
		{
			return mVisualItems[mVisualItems.Count / 2].DataIndex;
		}

		public int GetVisualCount()
		{
			return mVisualItems.Count;
		}

		/// <summary>
		/// The result is added to an item's row offset. With panel 200 and item 40: CENTRE gives
		/// -100 + 20 = -80, LEFT gives -40, and RIGHT gives -200 + 40 = -160.
		/// </summary>
		private static float CalculateAlignmentPosition(Alignment align, float panelSize, float itemSize)
		{
			float offset = 0f;
			switch (align)
			{
			default:
				offset -= panelSize / 2f;
				offset += itemSize / 2f;
				break;
			case Alignment.LEFT:
				offset -= itemSize;
				break;
			case Alignment.RIGHT:
				offset -= panelSize;
				offset += itemSize;
				break;
			}
			return offset;
		}

		/// <summary>
		/// Deferred through mStartingPosition when nothing is shown yet. Example: vertical, 3
		/// columns, row pitch 45, item 11 is row 3, so 135; CENTRE with panel 200 and item 40 gives
		/// 135 - 80 = 55.
		/// </summary>
		public void JumpToItem(int itemNumber, Alignment align = Alignment.CENTRE)
		{
			if (mVisualItems == null || mVisualItems.Count == 0 || !mInitialised)
			{
				mStartingPosition = itemNumber;
				mStartingAlignment = align;
				return;
			}
			Vector3 scrollOffset = Vector3.zero;
			if (m_Direction == Direction.Vertical)
			{
				// When all content fits inside the panel, the offset stays zero and the view only
				// returns to the start.
				if (mBackgroundHitWidget.height > mPanelDimensions.y)
				{
					itemNumber = Mathf.Clamp(itemNumber, 0, mDataView.Count - 1);
					int row = itemNumber / m_Columns;
					Vector3 positionBreakdown = Vector3.zero;
					positionBreakdown.y = mItemDimensions.y + m_Padding.y;
					positionBreakdown.x = mItemDimensions.x + m_Padding.x;
					scrollOffset.y = Mathf.Floor(positionBreakdown.y * row);
					scrollOffset.y += CalculateAlignmentPosition(align, mPanelDimensions.y, mItemDimensions.y);
				}
			}
			else if (m_Direction == Direction.Horizontal && mBackgroundHitWidget.width > mPanelDimensions.x)
			{
				itemNumber = Mathf.Clamp(itemNumber, 0, mDataView.Count - 1);
				int column = itemNumber / m_Columns;
				Vector3 positionBreakdown = Vector3.zero;
				positionBreakdown.y = mItemDimensions.y + m_Padding.y;
				positionBreakdown.x = mItemDimensions.x + m_Padding.x;
				scrollOffset.x = Mathf.Floor(positionBreakdown.x * column);
				scrollOffset.x += CalculateAlignmentPosition(align, mPanelDimensions.x, mItemDimensions.x);
				scrollOffset.x = 0f - scrollOffset.x;
			}
			// The bar is set to its start so MoveRelative measures from the first row. The bar
			// value that results is then stored, so the following Reposition restores this same
			// spot.
			if (m_Direction == Direction.Vertical && mScrollView.verticalScrollBar != null)
			{
				mScrollView.verticalScrollBar.value = 0f;
			}
			else if (m_Direction == Direction.Horizontal && mScrollView.horizontalScrollBar != null)
			{
				mScrollView.horizontalScrollBar.value = 0f;
			}
			mScrollView.MoveRelative(scrollOffset);
			mScrollView.currentMomentum = Vector3.zero;
			if (m_Direction == Direction.Vertical && mScrollView.verticalScrollBar != null)
			{
				mStoredScrollerPosition = mScrollView.verticalScrollBar.value;
			}
			else if (m_Direction == Direction.Horizontal && mScrollView.horizontalScrollBar != null)
			{
				mStoredScrollerPosition = mScrollView.horizontalScrollBar.value;
			}
			Reposition();
			// Invoked so listeners react as they would after a user drag.
			if (mScrollView.onDragFinished != null)
			{
				mScrollView.onDragFinished();
			}
		}

		/// <summary>
		/// Flags the visual now if it is built; otherwise the request is stored until ShowItem
		/// creates one for this data.
		/// </summary>
		public void FlagObjectWithData(object data)
		{
			DynamicTaldevexTableItem visualWithData = GetVisualWithData(data);
			if (visualWithData != null)
			{
				visualWithData.FlagItem();
			}
			else
			{
				mFlaggedItems.Add(data);
			}
		}

		[ContextMenu("Print Info")]
		public void PrintInfo()
		{
			if (mDataView != null)
			{
				Debug.Log(mDataView.Count + " data items");
			}
			else
			{
				Debug.Log("Data View is null");
			}
			Debug.Log(mVisualItems.Count + " visual items");
		}
	}
}
