using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Utils;
using UnityEngine;
using Game.Entity;

/// <summary>
/// Link HUD Component to a bone location on the view
/// </summary>
namespace Lib.Engine.Components.GUI
{
    public class BoneAnchorComponent : TaldevexBehaviour
    {
        #region Unity Settings

        [SerializeField]
        private string mHudName;
        [SerializeField]
        private string mBoneName;
        [SerializeField]
        private Vector3 mPixelOffset;

        #endregion

        #region Private Field

        private Transform mAnchorBone;
        private bool mCachedPositionSet = false;
        private Vector3 mCachedPosition = Vector3.zero;
        private bool mConnectAnchor = true;

        #endregion

        #region Protected Field

        // This is for tween offsets - prevent it from being overridden by the bone calculation
        [HideInInspector]
        public Vector3 mTweenOffset = Vector3.zero;

        [HideInInspector]
        public Vector3 mAbsoluteTweenPosition = Vector3.zero;
        #endregion

        #region Public Properties

        /// <summary>
        /// Pixel Offset from the origin
        /// </summary>
        public Vector3 PixelOffset
        {
            get { return mPixelOffset; }
            set
            {
                mPixelOffset = value;
                // Reapplies the position immediately instead of waiting for the next frame.
                LateUpdate();
            }
        }

        public Vector3 CurrentAnchorPosition
        {
            get
            {
                if (mAnchorBone != null)
                {
                    // Uses UICamera.currentCamera, so the result depends on whichever camera NGUI
                    // has current.
                    Vector3 anchoredPosition = UICamera.currentCamera.WorldToScreenPoint(mAnchorBone.position);
                    anchoredPosition += mPixelOffset;
                    return anchoredPosition;
                }
                else
                {
                    Vector3 anchoredPosition = UICamera.currentCamera.WorldToScreenPoint(transform.position);
                    anchoredPosition += mPixelOffset;
                    return anchoredPosition;
                }
            }
        }

        public bool ConnectAnchor
        {
            get { return mConnectAnchor; }
            set { mConnectAnchor = value; }
        }

        #endregion

        #region Unity Callbacks

        private void Awake()
        {
            // RootView.Inst must exist by Awake. Both handlers are removed again in
            // OnTaldevexDestroy.
            RootView.Inst.OnHudReady += HandleOnHudReady;
            UICamera.onScreenResize += HandleOnScreenResize;
        }

        protected override void OnTaldevexDestroy()
        {
            RootView.Inst.OnHudReady -= HandleOnHudReady;
            UICamera.onScreenResize -= HandleOnScreenResize;
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Handles the re-sizing of the screen, clearing the cache's and setting the
        /// cachedPositionSet flag to false.
        /// 
        /// To be honest, this fix was found becuase of previous known issues with NGUI's UICamera class.
        /// When this is being reset, 0 were being passed in for the screen size regardless of the mobile
        /// phone/device. 
        /// 
        /// To overcome this, the flag was added to identify that the cache position has been set.
        /// Once the on screen resize event had been triggered WE reset this cache positon and provide
        /// a call to late update (which constantly updates the position - bone position).
        /// </summary>
        private void HandleOnScreenResize()
        {
            // Clearing the flag lets the next valid bone position refresh the cache after a
            // resize.
            mCachedPositionSet = false;
            LateUpdate();
        }

        private void HandleOnHudReady()
        {
            if (RootView.Inst.CurrentView != null)
            {
                // The bone is looked up only when a view is current; otherwise the previous bone
                // is kept.
                mAnchorBone = RootView.Inst.CurrentView.GetBoneFromHud(mHudName, mBoneName);
                mCachedPositionSet = false;
            }
        }

        private void LateUpdate()
        {
            // Added in this code because the NGUI implementation must of 
            // changed due to the latest 3.7.0. The code had to be added in 
            // to provide correct behaviours and undesired positions.
            // Should the code change in future, the values 0, 0 must be passed
            // into the UICamera.onScreenSize callback. - Probably where you need to start
            // rather than looking thru this class
            if ((mAnchorBone != null) && (!mCachedPositionSet) && (mAnchorBone.position != Vector3.zero))
            {
                mCachedPosition = mAnchorBone.position;
                mCachedPositionSet = true;
            }

            // Positioning to the anchor is connected and the position is not initialised yet
            if (mAnchorBone != null && mConnectAnchor && mAnchorBone.position != Vector3.zero)
            {
                // When disconnected, or when the bone is at the origin, the last cached position
                // is used instead, unless an absolute tween position is set.
                gameObject.transform.position = mAnchorBone.position;
            }
            else if (mAbsoluteTweenPosition == Vector3.zero)
            {
                gameObject.transform.position = mCachedPosition;
            }

            // Offsets are added to the local position after the world position is set. A non-zero
            // absolute tween position replaces everything, including PixelOffset.
            if (mAbsoluteTweenPosition == Vector3.zero)
            {
                gameObject.transform.localPosition += (mPixelOffset + mTweenOffset);
            }
            else
            {
                gameObject.transform.localPosition = mAbsoluteTweenPosition;
            }            
        }
        #endregion
    }
}
