/*
 * Positions an animated pointer arrow at a UI target. SetTargetObj stores the target, offset and
 * direction, finds the camera for the target's layer, plays the animator state for that direction
 * and places the arrow at once. LateUpdate then keeps the arrow at the centre of the target's
 * widget bounds plus the offset transformed by that camera. Nothing moves until a non-null target
 * is set.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.Script
{
    public class PointerArrowController : TaldevexBehaviour
    {
        public enum ArrowDirection
        {
            Down = 0x1,
            Up = 0x2,
            Right = 0x3,
            Left = 0x4
        }

        public Animator Animator;
        public UISprite ArrowSprite;

        private GameObject mTargetObj;
        private Camera mCam;
        private ArrowDirection ArrowDir = ArrowDirection.Down;
        /// <summary>
        /// Offset in the camera's local space, transformed again each frame.
        /// </summary>
        private Vector3 mOffset = Vector3.zero;

        void Start()
        {
        }

        public void SetTargetObj(GameObject target, Vector3 localOffset, ArrowDirection direction)
        {
            if (target == null)
            {
                // A null target is ignored and the previous target, if any, stays in effect.
                return;
            }

            mTargetObj = target;
            ArrowDir = direction;
            mOffset = localOffset;
            // UpdatePosition uses this camera every frame, so one must exist for the target's
            // layer.
            mCam = NGUITools.FindCameraForLayer(mTargetObj.layer);

            switch (ArrowDir)
            {
                case ArrowDirection.Down:
                    {
                        // Each direction plays its own state on animator layer 0.
                        Animator.Play("ArrowDown", 0);
                        break;
                    }

                case ArrowDirection.Left:
                    {
                        Animator.Play("ArrowLeft", 0);
                        break;
                    }

                case ArrowDirection.Right:
                    {
                        Animator.Play("ArrowRight", 0);
                        break;
                    }

                case ArrowDirection.Up:
                    {
                        Animator.Play("ArrowUp", 0);
                        break;
                    } 
            }

            UpdatePosition();
        }

        //call this to set the rotation of the arrow being used.
        void SetArrowRotation(float rotation)
        {
            Quaternion newRot = Quaternion.Euler(0, 0, rotation);
            ArrowSprite.transform.localRotation = newRot;
        }

        void LateUpdate()
        {
            UpdatePosition();
        }

        private void UpdatePosition()
        {
            if (mTargetObj == null)
            {
                return;
            }

            // Uses the combined bounds of every widget under the target, so the arrow tracks the
            // visible area rather than the transform's origin.
            Bounds widgetBound = NGUIMath.CalculateAbsoluteWidgetBounds(mTargetObj.transform);
            gameObject.transform.position = widgetBound.center + mCam.transform.TransformPoint(mOffset);
        }
    }
}
