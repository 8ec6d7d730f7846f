/*
 * Drives one research card on handheld screens: from an item's context path it resolves the
 * matching research or blueprint entry, tracks whether that entry's lab is busy, and opens the
 * right popup on request. Init picks mResearchContext, points mResearchPath at it and calls
 * InitResearchPanel, which reads the lab's build queue and calls SetResearch to swap between the
 * cost view and the in-progress view. Each popup method queues a dialog through UIManager and
 * finishes in a load callback that stores the dialog and subscribes HandleOnPopupDialogClosed,
 * which later drops those references. A ResearchCostModifier is started on the same slash-rooted
 * path, so its cost figures follow modifier updates.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.BlueprintPopupDialog.Handheld;
using Game.UIControllers.Common.ResearchPopupDialog.Handheld;
using Game.UIControllers.ManageModuleDialog;
using Game.UIControllers.ShipFactory.Components;
using Game.Utils;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2.Components.Handheld
{
    public class HandheldResearchItem : ResearchItem
    {
        public enum CardMode
        {
            Research,
            LevelSelect
        }
        
        [SerializeField] private ContextPathComponent mResearchPath;
        [SerializeField] private GameObject mResearchItem;
        [SerializeField] private GameObject mResearchProcess;
        [SerializeField] private GameObject mEquipButtonContainer;
        [SerializeField] private GameObject mCostContainer;

        private HandheldStatsPopupDialog mResearchPopupDialog;
        private HandheldBlueprintPopupDialog mBlueprintPopupDialog;
        /// <summary>
        /// Path of the research or blueprint entry this card stands for, used for context lookups
        /// and for choosing and filling popups.
        /// </summary>
        private string mResearchContext;
        private CardMode mResearchCardMode;

        private ResearchCostModifier mResearchCostModifier = new ResearchCostModifier();

        public GameObject ResearchProcess
        {
            get { return mResearchProcess; }
        }
        
        /// <summary>
        /// Setting the mode also toggles the equip button container, showing it for LevelSelect and
        /// hiding it for Research; a missing container is skipped and the mode is still stored.
        /// </summary>
        public CardMode ResearchCardMode
        {
            get { return mResearchCardMode; }
            set
            {
                mResearchCardMode = value;
                if(mResearchCardMode == CardMode.LevelSelect)
                {
                    if(mEquipButtonContainer != null)
                    {
                        NGUITools.SetActive(mEquipButtonContainer, true);
                    }
                }
                else
                {
                    if(mEquipButtonContainer != null)
                    {
                        NGUITools.SetActive(mEquipButtonContainer, false);
                    }
                }
            }
        }

        public override void Init(string path)
        {
            // Re-runs the setter so the equip container matches the stored mode; if nothing has
            // set the mode yet, the default Research hides it.
            ResearchCardMode = mResearchCardMode;
            
            var context = Context.Root.Get(path);
            mItemContext = path;

            // The popup callbacks index mResResLabs with mResearchLab, so the labs are fetched
            // here if they are not loaded yet.
            if(mResLabs == null)
            {
                GetResLabs();
            }

            mResearchContext = string.Empty;
            string type;
            // Example: an item of type Drill maps to objects.BLU_Drill when IsBlueprint matches,
            // otherwise to objects.RES_Drill; an item without a type uses its own path.
            if(context.TryGetValue("type", out type) && !string.IsNullOrEmpty(type))
            {
                //check if I am a blueprint or a researchable item
                if(IsBlueprint(type))
                {
                    mResearchContext = StringUtil.EmptyStringBuilder.Append("objects.BLU_")
                        .Append(type).ToString();
                }
                else
                {
                    mResearchContext = StringUtil.EmptyStringBuilder.Append("objects.RES_")
                        .Append(type).ToString();
                }
            }
            else
            {
                mResearchContext = path;
            }

            // Check if RES_ or BLU_ exists, else proceed with just the path.
            if (Context.Root.Exists(mResearchContext) == null)
            {
                mResearchContext = path;
            }

            var resPath = string.Empty;
            // Context components and the cost modifier get a rooted path, so objects.RES_Drill
            // becomes /objects.RES_Drill; a path that already starts with a slash is used as is.
            if(mResearchContext.StartsWith("/") == false)
            {
                resPath = StringUtil.EmptyStringBuilder.Append("/")
                    .Append(mResearchContext).ToString();
            }
            else
            {
                resPath = mResearchContext;
            }

            if(mResearchPath != null)
            {
                mResearchPath.Path = resPath;
            }

            // Assign Research
            InitResearchPanel();

            // Init subscribes to modifier updates before the first apply, so later updates
            // recompute the same path.
            if (!string.IsNullOrEmpty(resPath))
            {
                mResearchCostModifier.Init(resPath);
                mResearchCostModifier.CheckAndApplyCostModifier(resPath);
            }
        }
        
        /// <summary>
        /// Decides whether this entry's lab is busy. It reads type into mType and techType from the
        /// entry, then reads the queue buildqueues.research_&lt;techType&gt;. A queue whose type is
        /// not none and that has a buildingId points mResearchingContextPath at
        /// /instances.base.&lt;buildingId&gt; and enters the researching state. A queue typed none
        /// or with no type points mResearchContextPath at the entry's cost and enters the idle
        /// state. A busy queue without a buildingId, or an entry without type or techType, changes
        /// nothing.
        /// </summary>
        public void InitResearchPanel()
        {
            var track = Context.Root.Get(mResearchContext);
            string techType;
            if(track.TryGetValue("type", out mType) && !string.IsNullOrEmpty(mType))
            {
                if(track.TryGetValue("techType", out techType) && !string.IsNullOrEmpty(techType))
                {
                    var lab = Context.Root.Get("buildqueues.research_"+techType);
                    string labType;
                    if(lab.TryGetValue("type", out labType) && labType != "none")
                    {
                        string labId;
                        if(lab.TryGetValue("buildingId", out labId) && !string.IsNullOrEmpty(labId))
                        {
                            mResearchingContextPath.Path = StringUtil.EmptyStringBuilder.Append("/instances.base.")
                                .Append(labId).ToString();
                            SetCurrentLab(techType);
                            SetResearch(true);
                        }
                    }
                    else
                    {
                        SetCurrentLab(techType);
                        if(mResearchContextPath != null)
                        {
                            mResearchContextPath.Path = StringUtil.EmptyStringBuilder.Append("/").Append(mResearchContext)
                                .Append(".cost").ToString();
                        }
                        SetResearch(false);
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes from any open popup, so its close event no longer refers to this destroyed
        /// item. The cost modifier is disposed only when mResearchPath is assigned.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (mResearchPath != null)
            {
                mResearchCostModifier.Dispose();
            }
            HandleOnPopupDialogClosed();
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// In the researching state it compares the busy lab's researching.type with this item's
        /// type. A match shows the progress object and hides the cost, and any other type shows the
        /// item and the cost. If either value is missing, visibility is left unchanged. In the idle
        /// state the cost container is shown.
        /// </summary>
        protected override void SetResearch(bool isResearching)
        {
            base.SetResearch(isResearching);
            if (isResearching)
            {
                var l = Context.Root.Get(mResearchingContextPath.Path);
                var item = Context.Root.Get(mItemContext);
                string researchingType;
                string type;
                if (l.TryGetValue("researching.type", out researchingType) &&
                    item.TryGetValue("type", out type))
                {
                    SetResearchItemProcess(researchingType == type);
                    if(mCostContainer != null)
                    {
                        mCostContainer.SetActive(researchingType != type);
                    }
                }
            }
            else if(mCostContainer != null)
            {
                mCostContainer.SetActive(true);
            }
        }

        /// <summary>
        /// Swaps the item and progress objects so exactly one is visible; it does nothing unless
        /// both are assigned.
        /// </summary>
        private void SetResearchItemProcess(bool show)
        {
            if(mResearchItem != null && mResearchProcess != null)
            {
                mResearchProcess.SetActive(show);
                mResearchItem.SetActive(!show);
            }
        }

        /// <summary>
        /// Opens the research popup for whatever the busy lab is researching, which may not be this
        /// item; it reads mResearchingContextPath as set by InitResearchPanel.
        /// </summary>
        public void SpawnResearchingPopup()
        {

            Singleton<UIManager>.Inst.QueueDialog(
                    "ResearchPopup",
                    "GameAssets/UI/Prefabs/Handheld/Research/Handheld-ResearchPopupDialog.prefab",
                    Call<GameObject>.Make(OnResearchingPopupDialogLoaded),
                    RootView.LAYER_PRIMARY_SUB_DIALOGS
            );
        }
        
        private void OnResearchingPopupDialogLoaded(GameObject obj)
        {

            mResearchPopupDialog = obj.GetComponent<HandheldStatsPopupDialog>();
            if (mResearchPopupDialog != null)
            {
                mResearchPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                var track = Context.Root.Get(mResearchingContextPath.Path);
                string researchingType;
                if (track.TryGetValue("researching.type", out researchingType))
                {
                    string fullResearchType =
                            StringUtil.EmptyStringBuilder.Append("/objects.").Append(researchingType).ToString();

                    mResearchPopupDialog.SetContentPath("finalItemType");
                    mResearchPopupDialog.Init(mResLabs[mResearchLab], fullResearchType, mParentManageModuleDialog);
                }
            }
        }

        /// <summary>
        /// Blueprints get the blueprint popup. Any other entry whose cur is exactly 1 gets the
        /// stats prefab, and the rest get the research prefab, including entries with no cur. Both
        /// non-blueprint prefabs load through OnResearchPopupDialogLoaded, which expects a
        /// HandheldStatsPopupDialog on them.
        /// </summary>
        public void SpawnPopup()
        {
            if(IsBlueprint(mResearchContext))
            {
                Singleton<UIManager>.Inst.QueueDialog(
                        "BlueprintPopup",
                        "UIAssets/Prefabs/UI/Popups/BlueprintPopupDialog.prefab",
                        Call<GameObject>.Make(OnBlueprintPopupDialogLoaded)
                );
            }
            else
            {
                var ctx = Context.Root.Get(mResearchContext);
                int cur;
                if(ctx.TryGetValue("cur", out cur) && cur == 1)
                {
                    // Spawn the stats popup if the level is 1
                    Singleton<UIManager>.Inst.QueueDialog(
                            "StatsPopup",
                            "UIAssets/Prefabs/Platforms/HandheldDevice/Common/Handheld-StatsPopupDialog.prefab",
                            Call<GameObject>.Make(OnResearchPopupDialogLoaded)
                    );
                }
                else
                {
                    // Spawn the research popup instead
                    Singleton<UIManager>.Inst.QueueDialog(
                            "ResearchPopup",
                            "GameAssets/UI/Prefabs/Handheld/Research/Handheld-ResearchPopupDialog.prefab",
                            Call<GameObject>.Make(OnResearchPopupDialogLoaded)
                    );
                }
            }
        }

        private void OnResearchPopupDialogLoaded(GameObject obj)
        {
            mResearchPopupDialog = obj.GetComponent<HandheldStatsPopupDialog>();
            if(mResearchPopupDialog != null)
            {
                mResearchPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                // Unlike the researching popup, this passes mResearchContext unchanged, so the
                // path may not begin with a slash.
                var fullResearchType = StringUtil.EmptyStringBuilder.Append(mResearchContext).ToString();
                mResearchPopupDialog.SetContentPath("finalItemType");
                if(mParentManageModuleDialog != null)
                {
                    mResearchPopupDialog.Init(mResLabs[mResearchLab], fullResearchType, mParentManageModuleDialog);
                }
                else
                {
                    mResearchPopupDialog.Init(mResLabs[mResearchLab], fullResearchType, null);
                }
            }
        }

        private void OnBlueprintPopupDialogLoaded(GameObject obj)
        {
            mBlueprintPopupDialog = obj.GetComponent<HandheldBlueprintPopupDialog>();
            if(mBlueprintPopupDialog != null)
            {
                mBlueprintPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                // Blueprint controllers are matched by TypeId, so the objects. prefix is removed:
                // objects.BLU_Drill is looked up as BLU_Drill. If nothing matches, Init receives
                // null.
                var bpController = FindBlueprintController(mResearchContext.Replace("objects.", string.Empty));
                mBlueprintPopupDialog.Init(bpController);
            }
        }

        /// <summary>
        /// Serves as the close handler for both dialogs and as cleanup on destroy. Each handler is
        /// removed before its reference is cleared, so repeated calls, or calls while no popup is
        /// open, do nothing more.
        /// </summary>
        private void HandleOnPopupDialogClosed()
        {
            if(mResearchPopupDialog != null)
            {
                mResearchPopupDialog.OnDialogClosed -= HandleOnPopupDialogClosed;
                mResearchPopupDialog = null;
            }

            if(mBlueprintPopupDialog != null)
            {
                mBlueprintPopupDialog.OnDialogClosed -= HandleOnPopupDialogClosed;
                mBlueprintPopupDialog = null;
            }
        }

        /// <summary>
        /// Linear search over every BlueprintController found under BaseControl; it returns the
        /// first whose TypeId equals id exactly, or null.
        /// </summary>
        private BlueprintController FindBlueprintController(string id)
        {
            var ctlrs = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BlueprintController>();
            for (int i = 0; i < ctlrs.Length; i++)
            {
                if (ctlrs[i].TypeId == id)
                {
                    return ctlrs[i];
                }
            }
            return null;
        }

        /// <summary>
        /// True when the resolved context, or its creatorType, is tagged Blueprint; a missing tag
        /// reads as empty and counts as not a blueprint. Init passes a bare type here, while
        /// SpawnPopup passes the full context path.
        /// </summary>
        private bool IsBlueprint(string contextPath)
        {
            Context ctx = ContextUtils.GetObjectContextFromStr(contextPath);
            return ctx.GetValueOrElse("tag", string.Empty) == "Blueprint" || ctx.GetValueOrElse("creatorType.tag", string.Empty) == "Blueprint";
        }
    }
}
