/*
 * Shows a vertical list of label rows by borrowing row objects from the children of PoolObject and
 * handing them back when cleared. SetLabel takes the first pooled row, fills in its text, dynamic
 * bind and path, and lays the list out again; a row with the same text and path is not added
 * twice. MarkRowsAsDirty and CleanDirtyRows form a refresh pass: rows set again in between
 * survive, and the rest return to the pool. Sort positions the rows and sets the container height
 * that GetHeight reports.
 */
namespace Game.UIControllers.ContextMenu.Components
{
    using System;
    using System.Collections.Generic;
    using Lib.Engine.Components;
    using Lib.Engine.GameData;
    using UnityEngine;

    public class ContextMenuInfoPanel : ContextMenuPanel
    {
        public GameObject PoolObject;
        public int TopPadding;
        public int BottomPadding;
        public int InnerPadding;
        private UIWidget ContainerWidget;

        private List<GameObject> mVisibleListItems = new List<GameObject>();
        private List<GameObject> mItemsToRemove = new List<GameObject>();

        public override void Init(ContextMenuController c)
        {
            base.Init(c);
            this.mVisibleListItems = new List<GameObject>();
            this.ContainerWidget = this.GetComponent<UIWidget>();
            this.ContainerWidget.height = 0;
        }

        /// <summary>
        /// A row matches when its text is equal and its path equals the context, with null and
        /// empty treated as the same. A match is taken off the pending removals so CleanDirtyRows
        /// keeps it.
        /// </summary>
        private bool ValueCurrentlyDisplayed(string label, string context)
        {
            for (var i = 0; i < this.mVisibleListItems.Count; ++i)
            {
                var kid = this.mVisibleListItems[i];
                var curLabel = kid.GetComponent<ContextLabelComponent>();
                var contextPath = kid.GetComponent<ContextPathComponent>();

                if (curLabel.GetText() == label)
                {
                    if ((string.IsNullOrEmpty(contextPath.Path) && string.IsNullOrEmpty(context))
                        || contextPath.Path == context)
                    {
                        this.mItemsToRemove.Remove(kid);
                        return true;
                    }
                }
            }

            return false;
        }

        public override void SetLabel(string value, bool isDynamic, string context)
        {
            // A label is dropped without notice when the pool has no rows left or the context path
            // does not resolve.
            if (!this.ValueCurrentlyDisplayed(value, context) && (this.PoolObject.transform.childCount > 0) && this.ContextIsValid(context))
            {
                var kid = this.PoolObject.transform.GetChild(0).gameObject;
                NGUITools.SetActive(kid, false);
                kid.ReparentAndUpdateContext(this.gameObject);

                var kidPath = kid.GetComponent<ContextPathComponent>();
                var kidLabel = kid.GetComponent<ContextLabelComponent>();

                if (kidLabel)
                {
                    kidLabel.SetDynamicBind(isDynamic);
                    kidLabel.SetText(value);
                    // Only a non-empty context is written, since rows returned to the pool already
                    // had their path cleared.
                    if (!string.IsNullOrEmpty(context))
                    {
                        kidPath.Path = context;
                    }
                }

                this.mVisibleListItems.Add(kid);
                this.Sort();
            }
        }

        /// <summary>
        /// An empty context is always valid. Otherwise it must exist under the current target's
        /// context when there is one, or else under Context.Root.
        /// </summary>
        private bool ContextIsValid(string context)
        {
            if (string.IsNullOrEmpty(context))
            {
                return true;
            }

            if (this.mController.CurrentContextTarget() != null)
            {
                var rootContext = this.mController.CurrentContextTarget().CurrentContext;
                return rootContext.Exists(context) != null;
            }

            var possbileContext = Context.Root.Exists(context) as Context;
            return possbileContext != null;
        }

        /// <summary>
        /// Walks rows from last to first, so later rows get the lowest y. BottomPadding is
        /// subtracted and added back on each pass, so the height grows by row height plus
        /// InnerPadding. With two rows 20 high, InnerPadding 4, TopPadding 10 and BottomPadding 2,
        /// the last row sits at y 8, the first at 32, and the height ends at 48.
        /// </summary>
        public override void Sort()
        {
            this.ContainerWidget.height = 0;

            var itemCount = this.mVisibleListItems.Count;
            for (var childIndex = itemCount - 1; childIndex >= 0; childIndex--)
            {
                this.ContainerWidget.height -= BottomPadding;

                var p = Vector3.zero;
                p.y = this.ContainerWidget.height + this.TopPadding;
                this.mVisibleListItems[childIndex].transform.localPosition = p;

                this.ContainerWidget.height += (int)NGUIMath.CalculateRelativeWidgetBounds(this.mVisibleListItems[childIndex].transform, true).size.y + InnerPadding;
                this.ContainerWidget.height += BottomPadding;
            }
        }

        public void MarkRowsAsDirty()
        {
            // Snapshots every visible row as a removal candidate; SetLabel calls made before
            // CleanDirtyRows take rows back off this list.
            this.mItemsToRemove = new List<GameObject>(mVisibleListItems);
        }

        public void CleanDirtyRows()
        {
            for (var i = 0; i < this.mItemsToRemove.Count; ++i)
            {
                if (this.mVisibleListItems.Contains(this.mItemsToRemove[i]))
                {
                    this.ClearSpecificItem(this.mItemsToRemove[i]);
                }
            }

            this.mItemsToRemove.Clear();
            this.Sort();
        }

        public override void Clear()
        {
            this.LightClear();
            base.Clear();
        }

        public override void LightClear()
        {
            // Each pass moves child 0 to the pool, which shrinks childCount until no rows remain.
            while (this.transform.childCount > 0)
            {
                ClearSpecificItem(0);
            }

            this.mVisibleListItems.Clear();
            this.mItemsToRemove.Clear();

            this.ContainerWidget.height = 0;
            NGUITools.MarkParentAsChanged(this.gameObject);
        }

        public void ClearSpecificItem(int index)
        {
            var child = this.transform.GetChild(index).gameObject;
            this.ClearSpecificItem(child);
        }

        /// <summary>
        /// Unbinds and empties the row's label and path before returning it to the pool, so a
        /// reused row starts blank; the list is laid out again right after.
        /// </summary>
        public void ClearSpecificItem(GameObject obj)
        {
            this.mVisibleListItems.Remove(obj);

            var contextLabel = obj.GetComponent<ContextLabelComponent>();

            if (contextLabel != null)
            {
                contextLabel.SetDynamicBind(false);
                contextLabel.SetText(string.Empty);
            }

            var contextPath = obj.GetComponent<ContextPathComponent>();

            if (contextPath != null)
            {
                contextPath.Path = string.Empty;
            }

            obj.ReparentAndUpdateContext(this.PoolObject);
            this.Sort();
        }

        public override int GetHeight()
        {
            return this.ContainerWidget.height;
        }
    }
}
