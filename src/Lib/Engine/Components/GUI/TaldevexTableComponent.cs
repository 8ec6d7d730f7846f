/*
 * Lays out its child UIWidgets in a grid and resizes its own root UIWidget to fit them. Reposition
 * walks the cached child list and places each active widget at a running offset.
 * PopulateChildrenList rebuilds that list from the transform's children and can sort it by name;
 * AddChild and AddChildFromPrefab append to it. Layout runs on Awake, on enable, on screen resize,
 * and after a frame countdown set by RepositionIn, which Update counts down before turning itself
 * off. When a panel is set, the table is pinned to the panel's top-left corner, and a parent table
 * is laid out again after this one.
 */
using System.Collections.Generic;
using System.Linq;
using Lib.Core.Components;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Components.GUI
{
    [RequireComponent (typeof(UIWidget))]
    public class TaldevexTableComponent : TaldevexBehaviour
    {
        #region Attributes

        /// <summary>
        /// Vertical fills rows from left to right and wraps after m_Columns items. Horizontal fills
        /// columns from top to bottom and wraps after m_Columns items.
        /// </summary>
        public enum Direction
        {
            Vertical,
            Horizontal
        }

		public enum ScaleMode
		{
			Stretch,
			AdjustColumns,
			StretchAndAdjust,
			StretchAndFit
		}
        
        /// <summary>
        /// Applied only when PopulateChildrenList rebuilds the list; widgets added through AddChild
        /// keep their insertion order until then.
        /// </summary>
        public enum Sorting
        {
            None,
            NameAscending,
            NameDescending
        }

        [SerializeField]
        protected Direction m_Direction = Direction.Vertical;
        /// <summary>
        /// Space before the first item and between items; y is applied downward as a negative
        /// offset.
        /// </summary>
        [SerializeField]
        protected Vector2 m_Padding = Vector2.zero;

        /// <summary>
        /// Optional; when set, the table is aligned to the panel's top-left corner and aligned
        /// again on each panel onChange.
        /// </summary>
        [SerializeField]
        protected UIPanel m_Panel;

        /// <summary>
        /// Items per row when Vertical and items per column when Horizontal; Awake turns 0 into 1.
        /// </summary>
        [SerializeField]
        protected int m_Columns = 1;

        [SerializeField]
        protected Sorting m_Sorting = Sorting.None;

        /// <summary>
        /// When set, every child collected or added has its width forced to this rect's width.
        /// </summary>
        [SerializeField]
        protected UIRect m_WidthRect;

        [SerializeField]
        protected ScaleMode m_ScaleMode = ScaleMode.Stretch;

		[SerializeField]
		protected bool m_RepositionOnEnable = true;

        [SerializeField]
        protected bool m_DynamicPadding = false;

        /// <summary>
        /// Laid out again at the end of this table's Reposition, so an outer table picks up this
        /// table's new size.
        /// </summary>
        [SerializeField]
        protected TaldevexTableComponent m_ParentTable;
		
		public TaldevexTableComponent.ScaleMode StretchScaleMode
		{
			get { return m_ScaleMode; }
		}

        private UIWidget mRootWidget;
        protected List<UIWidget> mChildren;

        public TaldevexTableComponent ParentTable
        {
            get { return m_ParentTable; }
            set { m_ParentTable = value; }
        }
        /// <summary>
        /// The width of m_WidthRect, cut to an int for a UIPanel. It is -1 when no rect is set or
        /// the rect is neither a panel nor a widget; PopulateChildrenList treats -1 as "don't force
        /// widths".
        /// </summary>
        public int RectWidth
        {
            get
            {
                if (m_WidthRect != null)
                {
                    if (m_WidthRect is UIPanel)
                    {
                        return (int)(m_WidthRect as UIPanel).width;
                    }
                    else if (m_WidthRect is UIWidget)
                    {
                        return (m_WidthRect as UIWidget).width;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Same rules as RectWidth, applied to height.
        /// </summary>
        public int RectHeight
        {
            get
            {
                if (m_WidthRect != null)
                {
                    if (m_WidthRect is UIPanel)
                    {
                        return (int)(m_WidthRect as UIPanel).height;
                    }
                    else if (m_WidthRect is UIWidget)
                    {
                        return (m_WidthRect as UIWidget).height;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Cached on first access; RequireComponent makes sure a UIWidget is on this object.
        /// </summary>
        public UIWidget RootWidget
        {
            get
            {
                if (mRootWidget == null)
                {
                    mRootWidget = GetComponent<UIWidget>();
                }
                return mRootWidget;
            }
        }
        
        public int ColumnCount { get { return m_Columns; } }

        #endregion

        #region TaldevexBehaviour Impl

        /// <summary>
        /// The handler is removed before it is added, so the static resize event never holds it
        /// twice. Children are collected first, then the table is pinned to the panel and laid out.
        /// </summary>
        protected virtual void Awake()
        {
            UICamera.onScreenResize -= HandleOnScreenResize;
            UICamera.onScreenResize += HandleOnScreenResize;
            if (m_Columns == 0)
            {
                m_Columns = 1;
            }

            if (m_Panel != null)
            {
                m_Panel.onChange += OnPanelChanged;
            }
            PopulateChildrenList();
            AlignToPanel();
            Reposition();
        }

        /// <summary>
        /// Undoes the Awake subscriptions, so the static resize event keeps no reference to a
        /// destroyed table.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            UICamera.onScreenResize -= HandleOnScreenResize;
            if (m_Panel != null)
            {
                m_Panel.onChange -= OnPanelChanged;
            }
            base.OnTaldevexDestroy();
        }

        protected virtual void OnEnable()
        {
			if (m_RepositionOnEnable) { Reposition(); }
        }
        /// <summary>
        /// Frames left before the deferred FullReposition; it only matters while mPendingUpdate is
        /// true.
        /// </summary>
        protected int mUpdateCount = -1;
        protected bool mPendingUpdate;

        /// <summary>
        /// Counts down the reposition set by RepositionIn: RepositionIn(2) runs FullReposition on
        /// the second Update. On the first Update with nothing pending, the component disables
        /// itself, so Update stops until RepositionIn enables it again.
        /// </summary>
        protected virtual void Update()
        {
            if (mPendingUpdate)
            {
                mUpdateCount--;
                if (mUpdateCount <= 0)
                {
                    mPendingUpdate = false;
                    FullReposition();
                }
            }
            else
                enabled = false;
        }

        protected virtual void OnPanelChanged()
        {
            AlignToPanel();
        }

        #endregion

        #region Virtual Functions

        /// <summary>
        /// Lays out immediately and schedules another full layout two frames later through
        /// RepositionIn.
        /// </summary>
        void HandleOnScreenResize()
        {
            FullReposition();
            RepositionIn(2);
        }

        /// <summary>
        /// Rebuilds mChildren from the direct children in hierarchy order and forces each child's
        /// width when m_WidthRect gives a width.
        /// </summary>
        protected virtual void PopulateChildrenList()
        {
            if (mChildren == null)
            {
                mChildren = new List<UIWidget>();
            }
            mChildren.Clear();
            int rectWidth = -1;
            
            if (m_WidthRect != null)
            {
                rectWidth = RectWidth;
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                GameObject childObj = child.gameObject;
                if (childObj != null)
                {
					UIWidget w = childObj.GetComponent<UIWidget>();
                    mChildren.Add(w);

                    if(rectWidth != -1)
                        w.width = rectWidth;
                }
                

                // The sort runs inside the loop and re-sorts the partial list after each child;
                // the final list is all children ordered by GameObject name, and LINQ ordering is
                // stable, so ties keep hierarchy order.
                if (m_Sorting == Sorting.NameDescending)
                {
                    mChildren = (from o in mChildren orderby o.name descending select o).ToList();

                }
                else if (m_Sorting == Sorting.NameAscending)
                {
                    mChildren = (from o in mChildren orderby o.name ascending select o).ToList();
                }
            }
        }

        /// <summary>
        /// Reparents an existing object under the table with an identity local transform and the
        /// table's layer. An object without a root UIWidget is destroyed instead. The new widget is
        /// only recorded here, so the caller has to trigger a layout.
        /// </summary>
        public void AddChild(GameObject obj)
        {
            UIWidget w = obj.GetComponent<UIWidget>();
			DebugUtils.Assert(w != null, "TaldevexTable requires all componets have UIWidgets on Root Item.  UIWidget is missing");
            if (w == null)
            {
                Object.Destroy(obj);
                return;
            }
            
            Transform t = obj.transform;
            t.parent = transform;
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            obj.layer = gameObject.layer;

            // Depth is adjusted only if RootWidget has already been read and cached; this checks
            // the field, not the lazy property.
            if (mRootWidget != null)
            {
                NGUITools.AdjustDepth(obj, mRootWidget.depth);
            }

            AddChildWidget(w);
        }

        /// <summary>
        /// Returns the new instance. If the prefab's root has no UIWidget, the instance is
        /// destroyed and null is returned.
        /// </summary>
        public GameObject AddChildFromPrefab(GameObject prefab)
        {
            GameObject child = NGUITools.AddChild(this.gameObject, prefab);
            UIWidget w = child.GetComponent<UIWidget>();
            DebugUtils.Assert(w != null, "TaldevexTable requires all componets have UIWidgets on Root Item.  UIWidget is missing");
            if (w == null)
            {
                Object.Destroy(child);
                return null;
            }
            AddChildWidget(w);
            return child;
        }

        /// <summary>
        /// Appends without sorting and forces the width the same way PopulateChildrenList does.
        /// </summary>
        private void AddChildWidget(UIWidget w)
        {
            if (mChildren == null)
            {
                mChildren = new List<UIWidget>();
            }

            mChildren.Add(w);

            if (m_WidthRect != null)
            {
                w.width = RectWidth;
            }
        }

        /// <summary>
        /// Only removes the widget from the list; the GameObject stays parented, so the next
        /// Reposition sees that the child count differs and repopulates the list, which adds the
        /// widget back.
        /// </summary>
        public void RemoveChildWidget(UIWidget w)
        {
            if (mChildren != null)
            {
                mChildren.Remove(w);
            }
        }

        [ContextMenu("test")]
        public void TestDelayedReposition()
        {
            RepositionIn(5);
        }

        /// <summary>
        /// Enables the component so Update runs. A second call restarts the countdown instead of
        /// adding to it.
        /// </summary>
        public void RepositionIn(int frames)
        {
			enabled = true;
            
            mUpdateCount = frames;
            mPendingUpdate = true;
        }

        [ContextMenu("Full Reposition")]
        public void FullReposition()
        {
            CheckNullItems();
            PopulateChildrenList();
            Reposition();
        }

        /// <summary>
        /// Puts the table's origin at the panel's top-left visible corner; for example, a 400x300
        /// view with clip center (10, 0) gives local position (-190, 150). z is left unchanged.
        /// </summary>
        public virtual void AlignToPanel()
        {
            if (m_Panel == null)
            {
                return;
            }
            Vector2 viewSize = m_Panel.GetViewSize();
            Vector3 gridPos = transform.localPosition;
            gridPos.x = -viewSize.x / 2f;
            gridPos.y = viewSize.y / 2f;
            gridPos.x += m_Panel.baseClipRegion.x;
            gridPos.y += m_Panel.baseClipRegion.y;
            transform.localPosition = gridPos;
        }

        [ContextMenu("Reposition")]
        public virtual void Reposition()
        {
            Vector2 gridPosOffset = new Vector2(m_Padding.x,  -m_Padding.y);
            Vector2 widthHeight = Vector2.zero;
          
            int currentColumn = 0;  

            CheckNullItems();
            // If something has changed in the hierarchy, old children will still exist until the reposition delay.
            if (mChildren == null || transform.childCount != mChildren.Count)
            {
                PopulateChildrenList();
            }

            for (int i = 0; i < mChildren.Count; i++)
            {
                UIWidget w = mChildren[i];
                // Inactive children keep their old position and take neither space nor a column
                // slot.
                if (w.gameObject.activeSelf == false)
                {
                    continue;
                }

                // The item sits at the offset before it is advanced, so each item occupies the
                // slot the previous items left open.
                Vector3 pos = Vector3.zero;
                pos.x = gridPosOffset.x;
                pos.y = gridPosOffset.y;

                widthHeight.x = Mathf.Max(widthHeight.x, w.width);
                widthHeight.y = Mathf.Max(widthHeight.y, w.height);

                // If Vertical, add the widths across columns
                if (m_Direction == Direction.Vertical)
                {
                    // Worked example: a 2-column vertical grid with padding (5,5) and 100x20 items
                    // puts the items at (5,-5), (110,-5) and (5,-30), and the root ends up 210
                    // wide and 50 tall.
                    widthHeight.y = Mathf.Max(widthHeight.y, Mathf.Abs(gridPosOffset.y - w.height));
                    currentColumn++;

                    // Check if new Row
                    if (currentColumn >= m_Columns)
                    {
                        // A new row moves down by the height of the item that closes the row, not
                        // by the tallest item in the row.
                        gridPosOffset.y -= w.height + m_Padding.y;
                        gridPosOffset.x = m_Padding.x;

                        currentColumn = 0;
                    }
                    else
                    {
                        gridPosOffset.x += w.width + m_Padding.x;
                        widthHeight.x = Mathf.Max(widthHeight.x, gridPosOffset.x + w.width);
                    }
                }
                // Else add the heights across rows
                else
                {
                    // Keep track of the length of this row
                    widthHeight.x = Mathf.Max(widthHeight.x, gridPosOffset.x + w.width);
                    currentColumn++;

                    // Check if new column
                    if (currentColumn >= m_Columns)
                    {
                        // A new column starts to the right of the current item, using that item's
                        // width rather than the widest item in the column.
                        gridPosOffset.x += w.width + m_Padding.x;
                        gridPosOffset.y = -m_Padding.y; ;

                        currentColumn = 0;
                    }
                    else
                    {
                        // Move down
                        gridPosOffset.y -= w.height + m_Padding.y;
                        
                        widthHeight.y = Mathf.Max(widthHeight.y, Mathf.Abs(gridPosOffset.y) + w.height);
                    }
                }
                w.transform.localPosition = pos;
            }
            if (m_Direction == Direction.Vertical)
            {
                // Sizes are cut to whole pixels when assigned to the root widget.
                RootWidget.width = (int)widthHeight.x;
                RootWidget.height = (int)widthHeight.y;
            }
            else
            {
                RootWidget.width = (int)widthHeight.x;
                RootWidget.height = (int)widthHeight.y;
            }
            // The table is aligned again after resizing; the parent is laid out last so it sees
            // this table's new root size.
            AlignToPanel();

            if (m_ParentTable != null)
            {
                m_ParentTable.Reposition();
            }
        }

        /// <summary>
        /// Walks backward so RemoveAt does not shift entries that are still to be checked.
        /// Destroyed widgets compare equal to null in Unity and are removed.
        /// </summary>
        void CheckNullItems()
        {
            if (mChildren == null) { return; }
            for (int i = mChildren.Count-1; i >= 0; i--)
            { 
                if (mChildren[i] == null)
                {
                    mChildren.RemoveAt(i);
                } 
            }
        }
        #endregion
    }
}
