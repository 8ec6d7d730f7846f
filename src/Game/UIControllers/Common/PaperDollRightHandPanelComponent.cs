/*
 * Shows a hull layout preview for the item chosen in a right-hand panel. Selecting an item reads
 * the hull type and ship id from the context, finds the ship controller and loads a hull layout
 * prefab asynchronously. When the load completes, the prefab is parented under the container and
 * its HullSlotGroup is set up to show the ship's equipment, with slot contents filled once its
 * initialisation finishes. mPendingShip ties each load to the latest selection so late results are
 * dropped, and a flip button switches between hull slots and internal slots.
 */
using Game.Controllers.Base;
using UnityEngine;
using Lib.Core.Utils;
using Game.Entity;
using Lib.Engine.GameData;
using Game.UIControllers.ShipFactory.Components;
using Lib.Engine.UIManagement;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Process;
using Lib.Core.Data;

namespace Game.UIControllers.Common
{
    public class PaperDollRightHandPanelComponent : RightHandPanelComponent
    {
        [SerializeField]
        private UIWidget m_PaperDollContainer;     // parent of the prefab
        [SerializeField]
        private float m_PaperDollLayoutImageAlpha;

        [SerializeField]
        private GameObject m_EquipItemPrefab;
        [SerializeField]
        private Tab.TabGroupManager m_StatTabManager;
        [SerializeField]
        private GameObject mLoadingIcon;
        [SerializeField]
        private MultiStateButton.MultiStateButton mFlipButton;

        private GameObject mCurrentPaperDoll;
        private HullSlotGroup mLoadingGroup;
        /// <summary>
        /// Ship of the most recent load request; a load result for any other ship is discarded.
        /// </summary>
        private BaseShipController mPendingShip;

        protected BaseShipController mBaseShipController;

        public override void OnItemSelected(object newObject, string path)
        {
            base.OnItemSelected(newObject, path);

            if (m_StatTabManager != null)
            {
                // Each new selection starts back on the default stat tab.
                m_StatTabManager.SelectDefaultTab();
            }

            LoadPaperDoll();
        }

        private void LoadPaperDoll()
        {
            // Clears the previous doll and any pending load first, so nothing from the old
            // selection remains if the new item has no hull type or no ship.
            if (mCurrentPaperDoll != null)
            {
                Destroy( mCurrentPaperDoll );
                mCurrentPaperDoll = null;
            }
            mPendingShip = null;
            EnableLoadingIcon(false);

            string nType;
            if (Context.Root.TryGetValue(Path + ".type.type", out nType) && !string.IsNullOrEmpty(nType))
            {
                // The ship is looked up by the context's Id converted to a string; a missing Id
                // becomes "-1".
                mBaseShipController = RootView.Inst.BaseControl.FindObj<BaseShipController>(Context.Root.GetValueOrElse(Path + ".Id", -1).ToString());
                if (mBaseShipController != null)
                {
                    EnableLoadingIcon(true);
                    mPendingShip = mBaseShipController;

                    // The hull type name is used directly as the prefab file name.
                    string hullPrefab = "GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + nType + ".prefab";
                    DataManager.Inst.Load<BaseShipController>(hullPrefab, OnPaperDollLoaded, mBaseShipController);
                }
            }
        }

        protected virtual void OnPaperDollLoaded(object obj, BaseShipController baseShipController)
        {
            // Drops stale results; for example, selecting ship A and then ship B before A's prefab
            // arrives leaves mPendingShip as B, so A's callback returns here.
            if (baseShipController != mPendingShip)
            {
                return;
            }
            if (mCurrentPaperDoll != null)
            {
                Destroy( mCurrentPaperDoll );
                mCurrentPaperDoll = null;
            }
            GameObject loadedGO = obj as GameObject;
            DebugUtils.Assert(obj != null, "OnHullLoaded: obj is null");
            // The copy is parented under the container, and its widget depths are raised by the
            // container's depth.
            GameObject LoadedHull = NGUITools.AddChild(m_PaperDollContainer.gameObject, loadedGO);
            NGUITools.AdjustDepth(LoadedHull, m_PaperDollContainer.depth);
            mCurrentPaperDoll = LoadedHull;
            mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();

            if (mLoadingGroup != null)
            {
                if (mLoadingGroup.LayoutImage != null)
                {
                    mLoadingGroup.LayoutImage.alpha = m_PaperDollLayoutImageAlpha;
                }

                mLoadingGroup.PaperDoll = true;
                // Slots created during initialisation start at the next free depth under this
                // panel.
                mLoadingGroup.NextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
                
                mLoadingGroup.InitPaperDollSlots(baseShipController, m_EquipItemPrefab);
                // Unsubscribing before subscribing keeps a single SetSlotContent handler on the
                // group.
                mLoadingGroup.OnInitComplete -= SetSlotContent;
                mLoadingGroup.OnInitComplete += SetSlotContent;
            }

            EnableLoadingIcon(false);
        }

        public void OnBonusTabClick()
        {
            // Skipped for hulls with no internal slots.
            if (mLoadingGroup != null && mLoadingGroup.InternalSlotSCount != 0)
            {
                mLoadingGroup.OnDisplayInternalSlots(false);
            }
        }

        public void OnStatsTabClick()
        {
            if (mLoadingGroup != null)
            {
                mLoadingGroup.OnDisplayHullSlots(false);
            }
        }

        public void OnToggleView()
        {
            if(mFlipButton != null)
            {
                // The flip button's selected flag picks both the button's named visual state and
                // which set of slots the doll shows.
                if (mFlipButton.Selected)
                {
                    mFlipButton.SetState("alternate");
                    OnBonusTabClick();
                }
                else
                {
                    mFlipButton.SetState("normal");
                    OnStatsTabClick();
                }
            }
        }

        private void SetSlotContent()
        {
            if (mLoadingGroup != null)
            {
                mLoadingGroup.SetPaperDollsSlotsContent(m_EquipItemPrefab);
            }
        }

        private void EnableLoadingIcon(bool enableLoading)
        {
            if (mLoadingIcon != null)
            {
                mLoadingIcon.SetActive(enableLoading);
            }
        }

        public void OnInfoPressed()
        {
            UIManager.Inst.QueueDialog("HullSelectorPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/HullSelector/Handheld-HullSelectorPopupDialog.prefab", Call<GameObject>.Make(OnHullSelectorPopupDialogLoaded));
        }

        private void OnHullSelectorPopupDialogLoaded(GameObject obj)
        {
            global::Game.UIControllers.Common.HullSelectorPopupDialog.Handheld.HandheldHullSelectorPopupDialog hullSelector = obj.GetComponent<global::Game.UIControllers.Common.HullSelectorPopupDialog.Handheld.HandheldHullSelectorPopupDialog>();
            if (hullSelector != null)
            {
                // Passes the ship controller from the most recent lookup, which is null if that
                // lookup found no ship.
                hullSelector.Init(mBaseShipController, true);
            }
        }
    }
}
