/*
 * A selectable store list entry for a blueprint or a category. On Init it reads its game-data
 * context to decide whether it is a formation blueprint and shows either the icons or a formation
 * map. Selecting it points the shared details panel at this entry's context path and rebuilds that
 * panel's stats list. Discovery, completion and loot-version bounds are exposed as settable
 * properties, which BlueprintGroup reads when it filters which entries are visible.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.UIControllers.FleetFormation.Components;
using Game.UIControllers.Common;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.TBar.Components;
using Lib.Core.Process;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.Controllers.Managers;


namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    // Used for Categories and Items
    public sealed class Blueprint : ContextSwitch
    {
        [SerializeField] private GameObject mSwitchButton = null;
        [SerializeField] private GameObject mUndiscovered = null;
        [SerializeField] private GameObject mIcons = null;
        [SerializeField] private FormationPositionMap mFormationMap = null;

        private StatsList mStats = null;

        private bool mFinished = false;
        private bool mDiscovered = false;
        private bool mIsFormation = false;
        /// <summary>
        /// With -1 here and MaxLootVersion at int.MaxValue, an entry whose bounds are never set
        /// passes BlueprintGroup's version window for any current version of -1 or more.
        /// </summary>
        private int mlootVersion = -1;
        private int mMaxLootVersion = int.MaxValue;

        // used to get the controller for specific item
        public override BaseObjectController Controller { get { return mController; } set { mController = value; } }

        public GameObject SwitchButton { get { return mSwitchButton; } }

        public GameObject Undiscovered { get { return mUndiscovered; } }

        public bool BlueprintFinished
        {
            get { return mFinished; }
            set { mFinished = value; }
        }

        public bool BlueprintDiscovered
        {
            get { return mDiscovered; }
            set { mDiscovered = value; }
        }

        public int LootVersion
        {
            get { return mlootVersion; }
            set { mlootVersion = value; }
        }

        public int MaxLootVersion
        {
            get { return mMaxLootVersion; }
            set { mMaxLootVersion = value; }
        }

        public bool IsFormation { get { return mIsFormation; } }

        public override void Init(string contextPath, ContextPathComponent detailsPanel, string category)
        {
            base.Init(contextPath, detailsPanel, category);
            // The context path doubles as the switch id, so lookups by id match on context path.
            SwitchId = contextPath;
            Context context = Context.Root.Get(contextPath);

            string blueprintType = context.GetValueOrElse("completedItem.type", string.Empty);
            string blueprintTag = context.GetValueOrElse("completedItem.tag", string.Empty);
            // A "cur" above 0 starts the formation map in "equipped", otherwise in "blueprint"; a
            // missing value reads as -1.
            int formationValue = context.GetValueOrElse("cur", -1);

            // Only the exact tag "Formation" counts. Icons and the formation map are shown one or
            // the other.
            mIsFormation = blueprintTag == "Formation";
            NGUITools.SetActive(mIcons, !mIsFormation);
            NGUITools.SetActive(mFormationMap.gameObject, mIsFormation);
            if (mFormationMap != null && mIsFormation)
            {
                mFormationMap.Init(blueprintType, (formationValue > 0 ? "equipped" : "blueprint"), false);
            }
        }

        public override void SelectSwitch(bool selected)
        {
            mSelected.Selected = selected;
            // use button to toggle details panel on click
            if (mStats == null)
            {
                // Fetched from the details panel's BlueprintDetailsPanel on the first selection
                // and then cached.
                mStats = mDetailsPanelContextPath.gameObject.GetComponent<BlueprintDetailsPanel>().StatsList;
            }
            // set context in details panel to selected in list
            if (selected)
            {
                // Only selection updates the panel; deselecting leaves it showing the last
                // selected entry.
                mDetailsPanelContextPath.Path = mContextPath;
                mStats.InitStatsList(mStats.ContextPath.FullContextPath);
            }
        }

        public void SetFormationFound()
        {
            // Does nothing for non-formation entries or when no map is assigned.
            if (!mIsFormation || (mFormationMap == null))
            {
                return;
            }
            mFormationMap.SetFormationState("equipped");
        }
    }
}
