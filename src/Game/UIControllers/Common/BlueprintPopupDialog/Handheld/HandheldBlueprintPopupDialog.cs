/*
 * A popup that shows a blueprint: its item view, a hull paper doll loaded asynchronously, an
 * optional formation map and a list of unmet prerequisites. Init with a path looks up a
 * BlueprintController. If one exists it defers to Init with the controller; otherwise it reads the
 * same fields straight from the context at the path. That is why the keys read in the two cases
 * differ by a "type." prefix. The controller route subscribes to buy-all and piece-count events,
 * which are removed on destroy. A piece-count change rebuilds the prerequisite rows.
 */
using System.Collections.Generic;
using System.Text;

using Game.Controllers.Base;
using Game.Utils;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.FleetFormation.Components;
using Game.UIControllers.Blueprints.Components.Handheld;

using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

using UnityEngine;


namespace Game.UIControllers.Common.BlueprintPopupDialog.Handheld
{
    public class HandheldBlueprintPopupDialog : DialogController
    {
        [SerializeField]
        private HandheldBlueprintItem mBlueprintItem;

        [SerializeField]
        private GameObject mPrereqItemPrefab;

        [SerializeField]
        private GameObject mPrereqBlueprintItemPrefab;

        [SerializeField]
        private UITable mList;

        [SerializeField]
        private GameObject mPreReqs  = null;

        [SerializeField]
        private UIWidget mTweenContainer;

        [SerializeField]
        private GameObject mIcons = null;

        [SerializeField]
        private FormationPositionMap mFormationMap = null;

        [SerializeField]
        private GameObject m_PaperDollContainer = null;

        /// <summary>
        /// Holds the spawned prerequisite rows so that ClearPreReqsList can destroy them before a
        /// rebuild.
        /// </summary>
        private List<PrerequisiteItem> mPreReqList = new List<PrerequisiteItem>( );

        /// <summary>
        /// -1 means not yet computed. AddPreRequisite sets it once, so every row after that shares
        /// the same base depth.
        /// </summary>
        private int mNextDepth = -1;

        private BlueprintController mBlueprintController;

        /// <summary>
        /// The single paper doll currently shown. LoadPaperDoll destroys it before requesting a new
        /// one.
        /// </summary>
        protected GameObject mCurrentPaperDoll = null;
        protected HullSlotGroup mLoadingGroup = null;

        private string mItemContext;

        protected override void Awake()
        {
            base.Awake();

            if (mTweenContainer != null)
            {
                // The tween container starts fully transparent.
                mTweenContainer.alpha = 0.0f;
            }
        }

        public void Init (string blueprintTypePath)
        {
            gameObject.SetContext(blueprintTypePath);

            // OnUpgradeClick reads the upgrade type relative to this path.
            mItemContext = blueprintTypePath;

            BlueprintController bc = BlueprintHelper.GetController(blueprintTypePath);

            if (bc != null)
            {
                Init(bc);
            }
            else
            {
                // With no controller, the path itself is the type node, so the keys below have no
                // "type." prefix.
                Context c = Context.Root.Get(blueprintTypePath);

                string completedType = c.GetValueOrElse("completedItem.type", string.Empty);
                string tag = c.GetValueOrElse("completedItem.tag", string.Empty);
                // cur falls back to -1 when missing. InitFormation treats it as "blueprint",
                // because only values above 0 count as equipped.
                int cur = c.GetValueOrElse("cur", -1);

                InitFormation(completedType, tag, cur);

                if (mPreReqs != null)
                {
                    // The prerequisite panel stays hidden until DisplayPreReqs finds something the
                    // item cannot build without.
                    mPreReqs.SetActive(false);
                }

                // Setup the pre-reqs if required.
                SetupPreReqs(blueprintTypePath);
            }
        }

        public void Init(BlueprintController controller)
        {
            // The dialog context points at the type node. The values below are read relative to
            // the controller's context, so they carry the "type." prefix.
            gameObject.SetContext(controller.FullContextStr + ".type");

            mItemContext = controller.FullContextStr;

            if (mBlueprintItem != null)
            {
                mBlueprintItem.SetController(controller);
            }

            mBlueprintController = controller;

            // Register for each blueprint piece acquisition...
            BuyBlueprint.OnBuyAllBlueprintPieces += OnBuyAllBlueprintPieces;

            // ... and watch for changes in data (e.g., from e-mails).
            mBlueprintController.OnNumberOfPiecesChanged += HandleOnBlueprintDataChanged;

            // Same values as the path route, with the "type." prefix.
            string completedType = controller.CurrentContext.GetValueOrElse("type.completedItem.type", string.Empty);
            string tag = controller.CurrentContext.GetValueOrElse("type.completedItem.tag", string.Empty);
            int cur = controller.CurrentContext.GetValueOrElse("type.cur", -1);

            InitFormation(completedType, tag, cur);

            if (mPreReqs != null)
            {
                mPreReqs.SetActive(false);
            }

            // Setup the pre-reqs if required.
            SetupPreReqs(controller);
        }

        private void InitFormation(string type, string tag, int cur)
        {
            // Only the exact tag "Formation" counts. Any other tag, including empty, shows the
            // icons instead of the map.
            bool formation = tag == "Formation";

            // The icons and the map are toggled only when a formation map is assigned. Without one
            // the icons keep their current state.
            if (mFormationMap != null)
            {
                NGUITools.SetActive(mIcons, !formation);
                NGUITools.SetActive(mFormationMap.gameObject, formation);

                if (formation)
                {
                    // For example, cur 1 gives "equipped", while 0 or the missing-value -1 gives
                    // "blueprint".
                    mFormationMap.Init(type, cur > 0 ? "equipped" : "blueprint", false);
                }
            }

            // The paper doll loads whether or not the item is a formation.
            LoadPaperDoll(type);
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            // Unsubscribe...
            BuyBlueprint.OnBuyAllBlueprintPieces -= OnBuyAllBlueprintPieces;

            // ... to the BlueprintController events.
            if (mBlueprintController != null)
            {
                mBlueprintController.OnNumberOfPiecesChanged -= HandleOnBlueprintDataChanged;
            }
        }

        private void LoadPaperDoll(string hullType)
        {
            if (mCurrentPaperDoll != null)
            {
                NGUITools.Destroy(mCurrentPaperDoll);
                mCurrentPaperDoll = null;
            }

            // The load is asynchronous. The hull type is passed through as user data and reaches
            // OnHullLoaded as its second argument. For example, type "Frigate" loads
            // "…/Flipped/Frigate.prefab".
            DataManager.Inst.Load<string>("GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + hullType + ".prefab", OnHullLoaded, hullType);
        }

        protected virtual void OnHullLoaded(object obj, string hullType)
        {
            // The cast yields null if the loaded object is not a GameObject, which the next check
            // treats like a failed load.
            GameObject prefab = obj as GameObject;

            // A failed load leaves the dialog without a paper doll.
            if (prefab == null)
            {
                return;
            }

            GameObject newItem = NGUITools.AddChild(m_PaperDollContainer.gameObject, prefab);
            // The new doll starts at the container widget's depth so it draws within the
            // container's layer.
            NGUITools.AdjustDepth(newItem, m_PaperDollContainer.GetComponent<UIWidget>().depth);
            mCurrentPaperDoll = newItem;

            mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();
            if (mLoadingGroup != null)
            {
                mLoadingGroup.PaperDoll = true;
                UITextureComponent uiTexComp = mLoadingGroup.LayoutImage.GetComponent<UITextureComponent>();
                if (uiTexComp != null)
                {
                    // The layout texture path is a context expression built from the hull type.
                    uiTexComp.SetRootPath("[/objects." + hullType + ".layoutPath]");
                }
                // Slot widgets get depths above every widget already in the dialog, so they draw
                // on top.
                mLoadingGroup.NextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
                mLoadingGroup.InitPaperDollWithEmptySlots();
            }
        }

        private void SetupPreReqs(BlueprintController bc)
        {
            if (bc == null)
            {
                return;
            }

            // Appends ".type" so the string overload gets the type node, the same node the path
            // route passes directly.
            SetupPreReqs(bc.FullContextStr + ".type");
        }

        private void SetupPreReqs(string objectPath)
        {
            // Prerequisite data lives under the type node's "completedItem" child.
            Context c = Context.Root.Get( new StringBuilder( objectPath).Append( ".completedItem").ToString());

            string pr;
            string typeName;

            // The dependency type and the item type must both be present and non-empty; otherwise
            // the existing rows are left as they are.
            if (c.TryGetValue("dependsOn", out pr) &&
                !string.IsNullOrEmpty(pr) &&
                c.TryGetValue("type", out typeName) &&
                !string.IsNullOrEmpty(typeName))
            {
                DisplayPreReqs(pr, typeName);
            }
        }

        private void OnBuyAllBlueprintPieces()
        {
            // Buy all has completed.
            Close();
        }

        private void HandleOnBlueprintDataChanged(string name, int count)
        {
            // Any piece-count change rebuilds the prerequisite rows from the current data.
            SetupPreReqs(mBlueprintController);
        }

        public void OnUpgradeClick()
        {
            // With a controller, mItemContext is the controller's context, so the type sits under
            // "type.". Without one, mItemContext is the type node itself.
            string prefabType = Context.Root.Get(mItemContext).GetValueOrElse(mBlueprintController != null ? "type.completedItem.type" : "completedItem.type", string.Empty);

            if (!string.IsNullOrEmpty(prefabType))
            {
                GameEventManager.Inst.SpawnShipUpgradePopupDialog(prefabType);
            }
        }

        private void DisplayPreReqs(string prerequisites, string typeName)
        {
            // Clearing first stops a rebuild from duplicating rows. An empty tag then returns with
            // the list left empty.
            ClearPreReqsList();

            DependencyData data = DependencyUtils.GetDependencies(typeName);

            if (string.IsNullOrEmpty(data.Tag))
            {
                return;
            }

            // Rows are added only when the item cannot yet be built. A buildable item leaves the
            // list empty.
            if (!data.CanBuild)
            {
                for (int i = 0; i < data.RequirementsData.Count; i++)
                {
                    AddPreRequisite(data.RequirementsData[i]);
                }
                if (mPreReqs != null)
                {
                    mPreReqs.SetActive(true);
                }
            }

            // Asks the table to lay out the changed set of rows.
            mList.repositionNow = true;
        }

        private void ClearPreReqsList()
        {
            if (mPreReqList.Count > 0)
            {
                // Walks backwards because each step removes an element from the list.
                for (int i = mPreReqList.Count - 1; i >= 0; i--)
                {
                    PrerequisiteItem requisite = mPreReqList[i];
                    mPreReqList.Remove(requisite);
                    NGUITools.Destroy(requisite.gameObject);
                }
            }
        }

        private void AddPreRequisite(RequirementData data)
        {
            GameObject prefab = mPrereqItemPrefab;
            // Requirements tagged "Blueprint" use the blueprint row prefab; every other tag uses
            // the generic row.
            if (data.Tag == "Blueprint")
            {
                prefab = mPrereqBlueprintItemPrefab;
            }

            if (mNextDepth == -1)
            {
                mNextDepth = NGUITools.CalculateNextDepth(gameObject);
            }

            GameObject newItem = NGUITools.AddChild(mList.gameObject, prefab);
            // Uses the shared depth so rows added in later rebuilds draw at the same depth as
            // earlier ones.
            NGUITools.AdjustDepth(newItem, mNextDepth);

            PrerequisiteItem item = newItem.GetComponent<PrerequisiteItem>();
            if (item != null)
            {
                item.Init(data);
                if (mPreReqList == null)
                {
                    mPreReqList = new List<PrerequisiteItem>();
                }
                mPreReqList.Add(item);
            }
        }
    }
}
