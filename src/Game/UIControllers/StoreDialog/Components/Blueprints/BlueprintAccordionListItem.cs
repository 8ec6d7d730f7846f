/*
 * An accordion list row for one blueprint. Assigning Controller binds the gold-cost button and the
 * pieces-found display to absolute paths under the controller's context and swaps which child
 * objects are visible. Start shows the "no controller" set only if no controller has been assigned
 * by then, so a controller set right after creation is not overwritten. BuyBlueprint forwards to
 * the controller, and InitFilterType turns the row's blueprint type into its filter key.
 */
using UnityEngine;
using Game.UIControllers.Common.AccordionList;
using Lib.Core.Utils;
using Game.Controllers.Base;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintAccordionListItem : AccordionListItem
    {
        /// <summary>
        /// Appended to the controller's path: for a context "a.b" the button path becomes
        /// "/a.b.completeCost.Coins".
        /// </summary>
        private const string BLUEPRINT_COST_CONTEXT = ".completeCost.Coins";

        [SerializeField]
        private UIDragScrollView[] mDragScrollViewObjects = null;

        [SerializeField]
        private Lib.Engine.Components.ContextPathComponent mGoldButtonPath = null;
        [SerializeField]
        private Lib.Engine.Components.ContextPathComponent mPiecesFoundPath = null;

        [SerializeField]
        private GameObject[] mEnableIfHasController = null;

        [SerializeField]
        private GameObject[] mEnableIfNoController = null;

        private BlueprintController mController = null;

        public BlueprintController Controller
        {
            set
            {
                mController = value;
                mGoldButtonPath.Path = StringUtil.EmptyStringBuilder
                    .Append('/')
                    .Append(mController.FullContextStr)
                    .Append(BLUEPRINT_COST_CONTEXT)
                    .ToString();
                // The pieces display binds to the controller's context root, "/a.b" in the same
                // example.
                mPiecesFoundPath.Path = StringUtil.EmptyStringBuilder
                    .Append('/')
                    .Append(mController.FullContextStr)
                    .ToString();

                // Null entries in both arrays are skipped.
                foreach (var com in mEnableIfHasController)
                {
                    if (com != null)
                    {
                        NGUITools.SetActive(com, true);
                    }
                }

                foreach (var com in mEnableIfNoController)
                {
                    if (com != null)
                    {
                        NGUITools.SetActive(com, false);
                    }
                }
            }
        }

        public override void SetScrollViewTarget(UIScrollView view)
        {
            base.SetScrollViewTarget(view);
            // Every drag-scroll child is pointed at the same scroll view so that dragging any of
            // them scrolls the list; null entries are skipped.
            foreach (var dragScrollView in mDragScrollViewObjects)
            {
                if (dragScrollView != null)
                {
                    dragScrollView.scrollView = view;
                }
            }
        }

        protected override void Start()
        {
            base.Start();
            // for hovering over unbought blueprints default off/empty button
            if (mController == null)
            {
                foreach (var com in mEnableIfHasController)
                {
                    if (com != null)
                    {
                        NGUITools.SetActive(com, false);
                    }
                }

                foreach (var com in mEnableIfNoController)
                {
                    if (com != null)
                    {
                        NGUITools.SetActive(com, true);
                    }
                }
            }
        }

        public void BuyBlueprint()
        {
            // Rows without a controller ignore the buy action.
            if (mController != null)
            {
                mController.BuyBlueprint();
            }
        }

        public void InitFilterType()
        {
            Lib.Engine.GameData.Context ctx = Lib.Engine.GameData.Context.Root.Get(mContextPath.Path);
            string type;
            ctx.TryGetValue("blueprintTypeStr", out type);

            // Ship blueprints are filed under the "Hull" filter.
            if (type == "Ship")
            {
                type = "Hull";
            }

            mFilterType = type;
        }
    }
}
