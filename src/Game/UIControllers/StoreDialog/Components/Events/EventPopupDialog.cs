/*
 * A detail popup for an event item. Init picks which sub-object of the item's data to show, loads
 * a hull paper doll when the item is a hull, and lists its prerequisites unless they involve
 * Unobtainium. The hull layout prefab loads asynchronously, and OnHullLoaded attaches it under
 * m_PaperDollContainer. The bonus and stats tab handlers then switch which slots that paper doll
 * shows. Prerequisite rows are spawned into mList and tracked in mPreReqList, so each new display
 * clears the old rows first.
 */
using System.Collections.Generic;
using Game.UIControllers.ShipFactory.Components;
using Game.Utils;
using UnityEngine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game.UIControllers.StoreDialog.Components.Events {
    public class EventPopupDialog : DialogController {
        [SerializeField]
        private UIWidget mTweenContainer;
        [SerializeField]
        private GameObject mPrereqItemPrefab;
        [SerializeField]
        private GameObject mPrereqPrefab;
        [SerializeField]
        private UITable mList;
        [SerializeField]
        private GameObject m_PaperDollContainer;
        [SerializeField]
        private ContextPathComponent mContentContextPath;
        [SerializeField]
        private ContextPathComponent mNormalContextPath;
        [SerializeField]
        private ContextPathComponent mHullContextPath;

        protected GameObject mCurrentPaperDoll;

        protected HullSlotGroup mLoadingGroup;

        private List<PrerequisiteItem> mPreReqList = new List<PrerequisiteItem>();

        private int mNextDepth = -1;

        protected override void Awake() {
            base.Awake();

            if (mTweenContainer != null) {
                mTweenContainer.alpha = 0f;
            }
        }

        public void Init(string itemContext) {
            this.gameObject.SetContext(itemContext);
            var dataContext = Context.Root.Get(itemContext);

            // subpath is the prefix for the later lookups: completedItem., finalItemType. or
            // empty. For example, a completedItem item reads completedItem.filter and
            // completedItem.type.
            var subpath = string.Empty;

            //We need to check, as all event markers behave differently!
            if (dataContext.Exists("completedItem") != null) {
                mContentContextPath.Path = "completedItem";
                mNormalContextPath.Path = "completedItem";
                mHullContextPath.Path = "completedItem";
                subpath = "completedItem.";
            }
            else if (dataContext.Exists("finalItemType") != null) {
                mContentContextPath.Path = "finalItemType";
                mNormalContextPath.Path = "finalItemType";
                mHullContextPath.Path = "finalItemType";
                subpath = "finalItemType.";
            }
            else {
                // When neither child exists, the later keys are read from the item itself.
                mContentContextPath.Path = string.Empty;
                mNormalContextPath.Path = string.Empty;
                mHullContextPath.Path = string.Empty;
            }

            //Load Paper Doll 
            var filter = dataContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(subpath).Append("filter").ToString(), string.Empty);
            // Only a filter containing Hull loads a paper doll, and the item's type serves as the
            // hull layout name.
            if (!string.IsNullOrEmpty(filter) && filter.Contains("Hull")) {
                var type = dataContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(subpath).Append("type").ToString(), string.Empty);
                this.LoadPaperDoll(type);
            }

            var requirements = dataContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(subpath).Append("dependsOn").ToString(), string.Empty);
            var itemType = dataContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(subpath).Append("type").ToString(), string.Empty);

            //unobtainium is just used for single cards packs, we dont want to display the requirements for this
            bool hasUnobtainium = false;
            // Each comma-separated requirement is looked up from the root. For example, a
            // dependsOn of A,B checks the dependsOn of A and then of B for Unobtainium, stopping
            // at the first hit.
            string[] reqs = requirements.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string req in reqs) {
                var reqDependsOn = Context.Root.Get(req).GetValueOrElse("dependsOn", string.Empty);

                if (reqDependsOn.Contains("Unobtainium")) {
                    hasUnobtainium = true;
                    break;
                }
            }

            // Prerequisites show only when the item has both requirements and a type, and
            // Unobtainium appears neither directly nor one level down. The panel stays hidden if
            // no rows were added.
            if (!string.IsNullOrEmpty(requirements) && !string.IsNullOrEmpty(itemType) && !requirements.Contains("Unobtainium") && !hasUnobtainium) {
                DisplayPreReqs(requirements, itemType);
                mPrereqPrefab.SetActive(mPreReqList.Count > 0);
            }
            else {
                mPrereqPrefab.SetActive(false);
            }
        }

        /// <summary>
        /// Any earlier paper doll is destroyed before loading. The hull type is passed through so
        /// OnHullLoaded can build the layout texture path.
        /// </summary>
        private void LoadPaperDoll(string hullType) {
            if (mCurrentPaperDoll != null) {
                NGUITools.Destroy(mCurrentPaperDoll);
                mCurrentPaperDoll = null;
            }

            Singleton<DataManager>.Inst.Load<string>("GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + hullType + ".prefab", new Delegate<object, string>(OnHullLoaded), hullType);
        }

        /// <summary>
        /// The new paper doll's depth is based on the container widget's depth. The slot group then
        /// gets the dialog's next free depth, starts with empty slots, and reads its layout image
        /// from the hull's layoutPath.
        /// </summary>
        protected virtual void OnHullLoaded(object obj, string hullType) {
            var loadedPrefab = obj as GameObject;
            var loadedPaperDoll = NGUITools.AddChild(m_PaperDollContainer.gameObject, loadedPrefab);
            NGUITools.AdjustDepth(loadedPaperDoll, m_PaperDollContainer.GetComponent<UIWidget>().depth);
            mCurrentPaperDoll = loadedPaperDoll;

            mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();
            if (mLoadingGroup != null) {
                mLoadingGroup.PaperDoll = true;

                var uiTexture = mLoadingGroup.LayoutImage.GetComponent<UITextureComponent>();
                if (uiTexture != null)
                {
                    uiTexture.SetRootPath("[/objects." + hullType + ".layoutPath]");
                }

                mLoadingGroup.NextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
                mLoadingGroup.InitPaperDollWithEmptySlots();
            }
        }

        /// <summary>
        /// Rebuilds the rows from DependencyUtils for the type name. Nothing is listed when it
        /// returns no tag, and Blueprint requirements are left out. Setting repositionNow makes the
        /// table lay out the new rows.
        /// </summary>
        private void DisplayPreReqs(string prerequisites, string typeName) {
            ClearPreReqsList();

            var data = DependencyUtils.GetDependencies(typeName);

            if (string.IsNullOrEmpty(data.Tag))
                return;

            for (int i = 0; i < data.RequirementsData.Count; i++) {
                if (data.RequirementsData[i].Tag != "Blueprint") {
                    AddPreRequisite(data.RequirementsData[i]);
                }
            }

            mList.repositionNow = true;
        }

        private void ClearPreReqsList() {
            if (mPreReqList.Count > 0) {
                // Walks backwards so removing items does not shift the ones still to visit.
                for (int i = mPreReqList.Count - 1; i >= 0; i--) {
                    var item = mPreReqList[i];
                    mPreReqList.Remove(item);
                    NGUITools.Destroy(item.gameObject);
                }
            }
        }

        private void AddPreRequisite(RequirementData data) {
            var prefab = mPrereqItemPrefab;

            // The depth is computed once, at the first row, and every later row shares it.
            if (mNextDepth == -1) {
                mNextDepth = NGUITools.CalculateNextDepth(this.gameObject);
            }

            var item = NGUITools.AddChild(mList.gameObject, prefab);

            NGUITools.AdjustDepth(item, mNextDepth);
            var compHUDItem = item.GetComponent<PrerequisiteItem>();

            if (compHUDItem != null) {
                compHUDItem.Init(data);
                if (mPreReqList == null) { mPreReqList = new List<PrerequisiteItem>(); }
                mPreReqList.Add(compHUDItem);
            }
        }

        public void OnBonusTabClick() {
            // Acts only when a paper doll is loaded and has internal slots.
            if (mLoadingGroup != null && mLoadingGroup.InternalSlotSCount != 0) {
                mLoadingGroup.OnDisplayInternalSlots(false);
            }
        }

        public void OnStatsTabClick() {
            // Acts only when a paper doll is loaded.
            if (mLoadingGroup != null) {
                mLoadingGroup.OnDisplayHullSlots(false);
            }
        }
    }
}
