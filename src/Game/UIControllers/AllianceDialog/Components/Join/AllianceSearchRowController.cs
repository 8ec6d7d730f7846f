/*
 * Backs one row of the alliance search list. CurrentContext finds the row's ContextPathComponent
 * on first use and resolves its context from that component's full path under Context.Root. Init
 * points each non-null UIDragScrollView at the list's scroll view. The two button handlers raise
 * OnInfo or OnJoin with this row, and do nothing when no handler is subscribed.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;
using Lib.Engine.Components;
using Lib.Core.Components;

namespace Game.UIControllers.AllianceDialog.Components.Join
{
    /// <summary>
    /// CurrentContext reads the path from this component, so Unity adds it alongside the row.
    /// </summary>
    [RequireComponent(typeof(ContextPathComponent))]
    public class AllianceSearchRowController
        : TaldevexBehaviour
    {
        [SerializeField]
        UIDragScrollView[] DragScrollViewComponents;

        private ContextPathComponent mPathComponent;
        private string mLastPath;
        private Context mLastContext;

        public Context CurrentContext
        {
            get
            {
                if (mPathComponent == null) {
                    mPathComponent = GetComponent<ContextPathComponent>();
                }
                DebugUtils.Assert(mPathComponent != null, "AllianceSearchRowController: Unable to find path component");
                string currPath = mPathComponent.FullContextPath;
                if (mLastPath != currPath) {
                    mLastContext = Context.Root.Get(currPath);
                }

                return mLastContext;
            }
        }

        public event Action<AllianceSearchRowController> OnInfo;
        public event Action<AllianceSearchRowController> OnJoin;

        public void Init(UIScrollView scrollView)
        {
            // A null array or null entries are skipped, leaving those drag components unassigned.
            if (DragScrollViewComponents != null) {
                for (int i = 0, c = DragScrollViewComponents.Length; i < c; ++i) {
                    UIDragScrollView view = DragScrollViewComponents[i];
                    if (view != null) {
                        view.scrollView = scrollView;
                    }
                }
            }
        }

        public void OnInfoButtonClick()
        {
            if (OnInfo != null) {
                OnInfo(this);
            }
        }

        public void OnJoinButtonClick()
        {
            if (OnJoin != null) {
                OnJoin(this);
            }
        }
    }
}
