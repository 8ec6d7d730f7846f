/*
 * Shows a hint animation for one equipment item and swaps it for a marker at the drop target while
 * that item is dragged. Init collects the child tweens, binds to the Item on from, subscribes to
 * the static Item drag events, and queues a FollowEntityDialog prefab that tracks to. When the
 * bound item starts dragging, this object hides and the marker shows. When dragging stops, that
 * reverses and the tweens replay from the start. Destroy removes the static subscriptions and
 * closes the marker.
 */
using Game.UIControllers.TBar.Components;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Script
{
    public class EditEquipmentAnimationController : DialogController
    {
        [UnityEngine.SerializeField]
        private string PrefabToLoadAtTargetWhenDragging;

        /// <summary>
        /// Loaded asynchronously and null until OnTargetPrefabLoad runs, so every user checks it
        /// first.
        /// </summary>
        private FollowEntityDialog mTargetPrefab;
        private UITweener[] mTweens;
        private Item mItemController;
        private bool mDragging;

        public void Init(GameObject from, GameObject to)
        {
            mTweens = GetComponentsInChildren<UITweener>();              

            ClearControllerEvents();

            mItemController = from.GetComponent<Item>();
            
            RegisterForControllerEvents();

            if (!string.IsNullOrEmpty(PrefabToLoadAtTargetWhenDragging))
            {
                // The callback receives the loaded object plus to as an extra argument. The prefab
                // is queued on the tutorial layer.
                UIManager.Inst.QueueDialog("EditEquipmentAnimationControllerTarget", PrefabToLoadAtTargetWhenDragging, Call<GameObject>.Make<GameObject>(OnTargetPrefabLoad, to), RootView.LAYER_TUTORIAL, 0);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            ClearControllerEvents();
            if(mTargetPrefab != null)
            {
                mTargetPrefab.Close();
                mTargetPrefab = null;
            }
            mItemController = null;
            mTweens = null;
        }

        private void OnTargetPrefabLoad(GameObject targetObj, GameObject to)
        {
            mTargetPrefab = targetObj.GetComponent<FollowEntityDialog>();
            DebugUtils.Assert(mTargetPrefab != null, "Target Prefab is not a FollowEntityDialog: ", PrefabToLoadAtTargetWhenDragging);
            mTargetPrefab.Init(null);
            mTargetPrefab.SetGameObjectTarget(to);

            // The load can finish mid-drag, so the marker's visibility follows mDragging rather
            // than assuming it should be hidden.
            mTargetPrefab.gameObject.SetActive(mDragging);
        }

        /// <summary>
        /// Register for item drag events
        /// </summary>
        private void RegisterForControllerEvents()
        {
            // Removing first keeps exactly one subscription of each handler. Because the events
            // are static, a duplicate would run every handler twice per drag.
            ClearControllerEvents();
            Item.OnItemStartDrag += OnItemStartDrag;
            Item.OnItemStopDrag += OnItemStopDrag;
        }

        /// <summary>
        /// remove event handlers. need to call to prevent stale/prehistoric events from messing around
        /// </summary>
        private void ClearControllerEvents()
        {
            Item.OnItemStartDrag -= OnItemStartDrag;
            Item.OnItemStopDrag -= OnItemStopDrag;
        }

        private void OnItemStartDrag(Item item, Item owner)
        {
            // The drag events are static and fire for every item; only drags owned by the bound
            // item count.
            if (owner != mItemController)
            {
                return;
            }

            mDragging = true;
            gameObject.SetActive(false);

            if (mTargetPrefab != null)
            {
                mTargetPrefab.gameObject.SetActive(true);
            }
        }

        private void OnItemStopDrag(Item item)
        {
            // The stop event carries no owner, so mDragging is the only filter; any stop that
            // follows our start resets the state.
            if (!mDragging)
            {
                return;
            }

            mDragging = false;
            gameObject.SetActive(true);

            if (mTargetPrefab != null)
            {
                mTargetPrefab.gameObject.SetActive(false);
            }

            if(mTweens != null)
            {
                // Restarting from the beginning replays the hint animation after the item is
                // dropped.
                foreach (UITweener tween in mTweens)
                {
                    tween.ResetToBeginning();
                    tween.PlayForward();
                }
            }
        }
    }
}
