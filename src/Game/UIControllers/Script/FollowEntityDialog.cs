/*
 * Keeps a dialog pinned to a target and moves it every LateUpdate through whichever update method
 * the last Set…Target call stored in mUpdateDelegate. Grid targets need an IsoCartXForms from Init
 * and convert a grid cell to iso and then display coordinates. GameObject targets copy the world
 * position, or centre and optionally resize WidgitToPosition when the target has a UIWidget.
 * Entity targets follow the centre of the entity's area. Targets and the transform are held
 * weakly, so once one is collected the updates return without moving the dialog. Each setter calls
 * LateUpdate at once, so the position is correct before the next frame.
 */
using System;
using Game.Entity;
using Game.Utils;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.Script
{
    public class FollowEntityDialog : ScriptedDialogController
    {
        [UnityEngine.SerializeField]
        private bool ResizeToTarget;

        [UnityEngine.SerializeField]
        private UIWidget WidgitToPosition;

        private static readonly Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(FollowEntityDialog));

        /// <summary>
        /// Set by the last Set…Target call. While it is null, LateUpdate does nothing.
        /// </summary>
        private System.Action mUpdateDelegate;
        /// <summary>
        /// Held weakly so this dialog does not keep its target alive.
        /// </summary>
        private System.WeakReference mTargetRef;
        private System.WeakReference mIsoRef;
        private UnityEngine.Vector2 mTargetGridPos = UnityEngine.Vector2.zero;

        /// <summary>
        /// Returns null when Init received null or the transform was collected. A dead reference is
        /// dropped here.
        /// </summary>
        private Lib.Core.Math.IsoCartXForms GetIso()
        {
            if (mIsoRef == null || !mIsoRef.IsAlive)
            {
                mIsoRef = null;
                return null;
            }
            return mIsoRef.Target as IsoCartXForms;
        }

        /// <summary>
        /// Logs a warning the first time a collected target is noticed, then clears the reference
        /// so later calls return null silently. It also returns null if the target is not a T.
        /// </summary>
        private T GetTarget<T>() where T : class
        {
            if (mTargetRef == null || !mTargetRef.IsAlive || mTargetRef.Target == null)
            {
                if (mTargetRef != null)
                {
                    log.Warn("[", GetType().Name, "] Target has been garbage collected");
                }
                mTargetRef = null;
                return null;
            }
            return mTargetRef.Target as T;
        }

        protected virtual void Start()
        {
        }

        protected virtual void LateUpdate()
        {
            if(mUpdateDelegate != null)
            {
                mUpdateDelegate();
            }
        }

        /// <summary>
        /// Hook for subclasses, called only when ResizeToTarget applies a new size. Note that
        /// height comes before width.
        /// </summary>
        protected virtual void OnSizeChanged(int height, int width)
        {
        }

        public void Init(Lib.Core.Math.IsoCartXForms trans)
        {
            if(trans != null)
            {
                mIsoRef = new WeakReference(trans);
            }
            else
            {
                mIsoRef = null;
            }
        }

        private void UpdateGridPos()
        {
            var isoControl = GetIso();
            if(isoControl == null)
            {
                return;
            }

            UnityEngine.Vector2 isoPos = isoControl.cartGridToIsoCellCenter(mTargetGridPos, 1f, 1f);

            float screenX = 0;
            float screenY = 0;
            RootView.Inst.CurrentView.ToDisplayPos(isoPos.x, isoPos.y, out screenX, out screenY);

            // Uses the display position computed from the cell centre, with z 0.
            NGUIHelper.AttachToWorldPosition(gameObject, new UnityEngine.Vector3(screenX, screenY, 0));
        }

        private void UpdateGameObjectPos()
        {
            var target = GetTarget<UnityEngine.GameObject>();
            if(target == null)
            {
                return;
            }
            transform.position = target.transform.position;
        }

        private void UpdateWidgitPosAndSize()
        {
            var target = GetTarget<UIWidget>();
            if(target == null || WidgitToPosition == null)
            {
                return;
            }

            WidgitToPosition.transform.position = GetAttachPositionFromWidget(target);
            if (ResizeToTarget)
            {
                // The size never drops below the widget's minimum; for example, a target 40 wide
                // with minWidth 64 gives 64.
                WidgitToPosition.width = UnityEngine.Mathf.Max(target.width, WidgitToPosition.minWidth);
                WidgitToPosition.height = UnityEngine.Mathf.Max(target.height, WidgitToPosition.minHeight);
                OnSizeChanged(WidgitToPosition.height, WidgitToPosition.width);
            }
        }

        /// <summary>
        /// x is the midpoint between corner 0 and corner 3, and y is the midpoint between corner 0
        /// and corner 1, with z 0. For example, corners spanning x 0 to 100 and y 0 to 50 give (50,
        /// 25, 0). Subclasses can override this to choose another attach point.
        /// </summary>
        protected virtual UnityEngine.Vector3 GetAttachPositionFromWidget(UIWidget target)
        {
            UnityEngine.Vector3[] corners = target.worldCorners;
            return new UnityEngine.Vector3(corners[0].x + (corners[3].x - corners[0].x) * 0.5f, corners[0].y + (corners[1].y - corners[0].y) * 0.5f, 0.0f);
        }

        private void UpdateEntityPos()
        {
            var entity = GetTarget<Lib.Engine.Entity.Entity>();
            if(entity == null)
            {
                return;
            }
            NGUIHelper.AttachToWorldPosition(gameObject, entity.AbsArea.center);
        }

        public void SetGridPosTarget(UnityEngine.Vector2 pos)
        {
            // Clears any object target; grid mode relies only on the transform set through Init.
            mUpdateDelegate = UpdateGridPos;
            mTargetRef = null;
            mTargetGridPos = pos;
            LateUpdate();
        }

        public void SetGameObjectTarget(UnityEngine.GameObject target)
        {
            DebugUtils.Assert(target != null, "SetGameObjectTarget: target is null");
            // The widget branch is used only when WidgitToPosition is set and the target has a
            // UIWidget. The weak reference then holds the widget component rather than the
            // GameObject.
            if (WidgitToPosition != null)
            {
                var widget = target.GetComponent<UIWidget>();
                if(widget != null)
                {
                    mUpdateDelegate = UpdateWidgitPosAndSize;
                    mTargetRef = new WeakReference(widget);
                    LateUpdate();
                    return;
                }
            }

            mUpdateDelegate = UpdateGameObjectPos;
            mTargetRef = new WeakReference(target);
            LateUpdate();
        }

        public void SetEntityTarget(Lib.Engine.Entity.Entity entity)
        {
            DebugUtils.Assert(entity != null, "SetEntityTarget: entity is null");
            // Follows the centre of the entity's AbsArea.
            mUpdateDelegate = UpdateEntityPos;
            mTargetRef = new WeakReference(entity);
            LateUpdate();
        }
    }
}
