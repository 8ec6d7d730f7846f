/*
 * Snaps the scroll view that holds this object so that one of its children lands on the point
 * given by CentreOnObjectTransform, springs the panel there and marks that child as selected. On
 * its first use, Recenter finds the parent UIScrollView and connects the drag-finished callbacks
 * of the view and its scrollbars to OnDragFinished. From then on, each released drag runs Recenter
 * again while enabled and RecentreOnDragFinished are both true. The target is either the item
 * passed to CentreOnItem, used once, or the active child nearest the reference point after
 * adjusting for momentum. The previous SelectableMonoObject is deselected, the new one is
 * selected, and the static onDragTweenFinished event is raised.
 */
using Game.UIControllers.TBar.Components;
using UnityEngine;

namespace Game.UIControllers.Common
{
    [AddComponentMenu("UI/Custom/ScrollToPosition")]
    public class ScrollToPosition : Lib.Core.Components.TaldevexBehaviour
    {
        /// <summary>
        /// Stiffness passed to SpringPanel.Begin; larger values reach the target faster.
        /// </summary>
        public float springStrength = 8.0F;
        private Transform mCentreOnObject;
        private UIScrollView mDrag;
        public bool RecentreOnDragFinished = true;
        private GameObject mCenteredObject;
        private EventDelegate mMoveDelegate;
        /// <summary>
        /// One-shot target set by CentreOnItem; while it is non-null the nearest-child search is
        /// skipped, and it is cleared once a spring has been started.
        /// </summary>
        private GameObject mClosest;
        // Used to toggle on the selected component of centered object selectable
        private SelectableMonoObject mCentredObjectSelectableItem;

        public delegate void dragTweenFinished(SelectableMonoObject g);

        /// <summary>
        /// Static, so subscribers hear from every ScrollToPosition instance, not just one.
        /// </summary>
        public static event dragTweenFinished onDragTweenFinished;

        // Used to track the object closest to the center
        public GameObject centeredObject { get { return mCenteredObject; } }

        public Transform CentreOnObjectTransform
        {
            set
            {
                mCentreOnObject = value;
            }
            get
            {
                return mCentreOnObject;
            }
        }

        /// <summary>
        /// Marks obj as centred and selects it without moving the panel; unlike Recenter it does
        /// not deselect the previous item.
        /// </summary>
        public void SetCenteredObject(GameObject obj)
        {
            mCenteredObject = obj;
            mCentredObjectSelectableItem = mCenteredObject.GetComponent<SelectableMonoObject>();
            if (mCentredObjectSelectableItem != null)
            {
                mCentredObjectSelectableItem.Select(true);
            }
        }

        /// <summary>
        /// Besides snapping, the first Recenter call is what locates the scroll view and connects
        /// the drag callbacks.
        /// </summary>
        void OnEnable()
        {
            Recenter();
        }

        // When the drag operation stops we want to ensure we are centered on an item
        void OnDragFinished()
        {
            if (enabled && RecentreOnDragFinished)
            {
                Recenter();
            }
        }

        // Function to select a particular item
        public void CentreOnItem(GameObject item)
        {
            // If the reference transform or the panel is missing, Recenter returns early and this
            // target stays pending for the next call.
            mClosest = item;
            Recenter();
        }

        public void Recenter()
        {
            // First, we need to find the scroll view
            if (mDrag == null)
            {
                mDrag = NGUITools.FindInParents<UIScrollView>(gameObject);

                if (mDrag == null)
                {
                    Debug.LogWarning(GetType() + " requires " + typeof(UIScrollView) + " on a parent object in order to work", this);
                    // Disabling also stops OnDragFinished from recentering, because it checks
                    // enabled.
                    enabled = false;
                    return;
                }
                // hook up events
                mDrag.onDragFinished = OnDragFinished;

                // Plain assignment replaces any delegate already set on the scrollbars, as it does
                // on the scroll view just above.
                if (mDrag.horizontalScrollBar != null)
                {
                    mDrag.horizontalScrollBar.onDragFinished = OnDragFinished;
                }

                if (mDrag.verticalScrollBar != null)
                {
                    mDrag.verticalScrollBar.onDragFinished = OnDragFinished;
                }
            }

            if (mDrag.panel == null) return;

            if (mCentreOnObject == null) return;

            var dragPos = new Vector3(0, 0, 0);
            dragPos = mCentreOnObject.position;

            // Moves the reference point back by the current momentum times a tenth of
            // momentumAmount, approximating where the content would coast to; for example,
            // momentum (2,0,0) with momentumAmount 35 shifts it by (-7,0,0).
            Vector3 pickingPos = dragPos - mDrag.currentMomentum * (mDrag.momentumAmount * 0.1f);
            // Zeroed so the scroll view stops coasting and only the spring moves it.
            mDrag.currentMomentum = Vector3.zero;

            float min = float.MaxValue;
            Transform closest = null;
            Transform myTrans = transform;

            if (mClosest == null)
            {
                for (int i = 0, imax = myTrans.childCount; i < imax; ++i)
                {
                    Transform t = myTrans.GetChild(i);

                    // Squared distance keeps the same ordering without a square root; inactive
                    // children are skipped, so if none are active, closest stays null.
                    var sqrDist = Vector3.SqrMagnitude(t.position - pickingPos);
                    if (t.gameObject.activeSelf)
                    {
                        if (sqrDist < min)
                        {
                            min = sqrDist;
                            closest = t;
                        }
                    }
                }
            }
            else
            {
                closest = mClosest.transform;
            }

            if (closest != null)
            {
                if (mCentredObjectSelectableItem != null)
                {
                    mCentredObjectSelectableItem.Select(false);
                }

                mCenteredObject = closest.gameObject;

                // Toggle on the selected attribute of this object
                mCentredObjectSelectableItem = mCenteredObject.GetComponent<SelectableMonoObject>();
                if (mCentredObjectSelectableItem != null)
                {
                    mCentredObjectSelectableItem.Select(true);
                }

                Transform dragTransform = mDrag.panel.cachedTransform;
                // Both points are expressed in the panel's local space; for example, a target at
                // local x 120 and a reference at x 20 give an offset of 100, so the panel springs
                // 100 units to the left of where it is.
                Vector3 targetLocal = dragTransform.InverseTransformPoint(closest.position);
                Vector3 dragCenter = dragTransform.InverseTransformPoint(dragPos);
                Vector3 offset = targetLocal - dragCenter;

                // Axes the scroll view cannot move on are zeroed so the snap never pushes the
                // panel along them; z is always flattened.
                if (!mDrag.canMoveHorizontally) offset.x = 0f;
                if (!mDrag.canMoveVertically) offset.y = 0f;
                offset.z = 0f;

                // to force snapping
                SpringPanel.Begin(mDrag.gameObject, dragTransform.localPosition - offset, springStrength);

                // Raised as soon as the spring starts, not when it settles; the argument is null
                // when the new child has no SelectableMonoObject.
                if (onDragTweenFinished != null)
                {
                    onDragTweenFinished(mCentredObjectSelectableItem);
                }

                // Cleared so the next Recenter falls back to the nearest-child search.
                mClosest = null;
            }
            else
            {
                // With no active child, the centred object is cleared while the earlier selection
                // is left as it was.
                mCenteredObject = null;
            }
        }
    }
}
