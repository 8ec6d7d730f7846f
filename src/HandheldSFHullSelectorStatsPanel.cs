/*
 * Shows the stats and prerequisites of the hull at PathComponent's context path in the handheld
 * layout. A bind update, a research start or completion, or a change in the current blueprint's
 * piece count or completion each rebuild the whole panel through OnContextPathChanged. A rebuild
 * fills the stats list and hides every prerequisite section. It then finds the hull's RES_ or BLU_
 * entry, lets DisplayPreReqs show at most one section, and re-subscribes to the blueprint
 * controller for the hull type. Blueprint completion is also passed on to listeners through
 * OnBlueprintCompleted.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;
using Game.UIControllers.ResearchDialogV2.Components.Handheld;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.Common;
using Game.Utils;

public class HandheldSFHullSelectorStatsPanel : TaldevexBehaviour
{
    private enum PREREQ_TYPE
    {
        None,
        Blueprint,
        Research,
        Module,

        _LastDoNotUse
    }

    [SerializeField]
    private StatsList StatsList;

    [SerializeField]
    private ContextPathComponent PathComponent;

    [SerializeField]
    private GameObject mPreReqs;

    [SerializeField]
    private HandheldResearchItem mResearch;

    [SerializeField]
    private BuyBlueprint mBlueprint;

    [SerializeField]
    private GameObject mPrereqItemPrefab;

    [SerializeField]
    private GameObject mPrereqBlueprintItemPrefab;

    [SerializeField]
    private UITable mPreReqTable;

    /// <summary>
    /// When true, prerequisites are shown even when the RES_ or BLU_ entry does not have cb 1.
    /// </summary>
    [SerializeField]
    private bool mShowPreReq = false;

    [SerializeField]
    private ContextBindDispatchComponent mBindDispatchComp;

    /// <summary>
    /// The blueprint controller whose events are currently subscribed; it is replaced on every
    /// rebuild.
    /// </summary>
    private BlueprintController mCurBlueprintController = null;

    public event Action OnBlueprintCompleted;

    private List<PrerequisiteItem> mPreReqList = new List<PrerequisiteItem>();
    /// <summary>
    /// -1 means not yet computed. The depth is taken once from this object on the first added item
    /// and reused for all later items.
    /// </summary>
    private int mNextDepth = -1;

    private void Awake()
    {
        // Handlers added here are removed in OnTaldevexDestroy; ResearchItem events are static, so
        // skipping that removal would keep this destroyed panel reachable from them.
        mBindDispatchComp.OnBindUpdate += OnBindUpdate;        

        ResearchItem.OnResearchStarted += HandleOnResearchStarted;
        ResearchItem.OnResearchComplete += HandleOnResearchCompleted;
    }
    protected override void OnTaldevexDestroy ()
    {
        base.OnTaldevexDestroy();
        mBindDispatchComp.OnBindUpdate -= OnBindUpdate;
       
        ResearchItem.OnResearchStarted -= HandleOnResearchStarted;
        ResearchItem.OnResearchComplete -= HandleOnResearchCompleted;

        // Also drops the blueprint controller handlers, which live outside the static ResearchItem
        // events.
        DeregisterBlueprintControllerEvent();
    }

    private void HandleOnResearchStarted()
    {
        OnContextPathChanged();
    }

    public void HandleOnResearchCompleted()
    {
        OnContextPathChanged();
    }

    /// <summary>
    /// The type and piece count are ignored; any change triggers a full rebuild.
    /// </summary>
    public void HandleOnBlueprintDataChanged(string type, int count)
    {
        OnContextPathChanged();
    }

    /// <summary>
    /// Redraws first, so listeners that react to OnBlueprintCompleted see the updated panel.
    /// </summary>
    public void HandleOnBlueprintCompleted(string type)
    {
        OnContextPathChanged();

        if (OnBlueprintCompleted != null)
        {
            OnBlueprintCompleted();
        }
    }

    private void OnBindUpdate(Context context)
    {
        OnContextPathChanged();
    }

    /// <summary>
    /// Turns the hull's type into its dependency path: blueprint type X gives "objects.BLU_X", and
    /// any other type gives "objects.RES_X". The cb check reads that entry. All three sections are
    /// hidden before InitPanelVisuals, so only the one DisplayPreReqs picks stays visible.
    /// </summary>
    private void OnContextPathChanged()
    {
        string path = PathComponent.FullContextPath;
        Context context = Context.Root.Get(path);

        string dependencyPath = string.Empty;

        string type;
        if (context.TryGetValue("type", out type) && !string.IsNullOrEmpty(type))
        {
            if (IsBlueprint())
            {
                dependencyPath = StringUtil.EmptyStringBuilder.Append("objects.BLU_")
                    .Append(type).ToString();
            }
            else
            {
                dependencyPath = StringUtil.EmptyStringBuilder.Append("objects.RES_")
                    .Append(type).ToString();
            }
        }

        Context dependencies = Context.Root.Get(dependencyPath);

        StatsList.InitStatsList(path);

        mPreReqs.SetActive(false);
        mResearch.gameObject.SetActive(false);
        mBlueprint.gameObject.SetActive(false);

        InitPanelVisuals(dependencies);

        // Deregistering before registering keeps one handler per controller, even when the type
        // has not changed.
        DeregisterBlueprintControllerEvent();
        RegisterBlueprintControllerEvent(context);
    }

    /// <summary>
    /// The controller is looked up by "BLU_" plus the hull type; a null result leaves nothing
    /// subscribed.
    /// </summary>
    private void RegisterBlueprintControllerEvent(Context context)
    {
        string type;
        if (context.TryGetValue("type", out type) && !string.IsNullOrEmpty(type))
        {
            mCurBlueprintController = RootView.Inst.BaseControl.GetBlueprint(StringUtil.EmptyStringBuilder.Append("BLU_").Append(type).ToString());
        }

        if (mCurBlueprintController != null)
        {
            mCurBlueprintController.OnBlueprintComplete += HandleOnBlueprintCompleted;
            mCurBlueprintController.OnNumberOfPiecesChanged += HandleOnBlueprintDataChanged;
        }
    }

    private void DeregisterBlueprintControllerEvent()
    {
        if (mCurBlueprintController != null)
        {
            mCurBlueprintController.OnBlueprintComplete -= HandleOnBlueprintCompleted;
            mCurBlueprintController.OnNumberOfPiecesChanged -= HandleOnBlueprintDataChanged;
        }
    }

    /// <summary>
    /// The argument is the RES_ or BLU_ entry and is used only for its cb. dependsOn and type are
    /// read again from the hull's own context at the panel path. Nothing is shown unless the hull
    /// is a blueprint, the entry has cb 1, or mShowPreReq is set.
    /// </summary>
    private void InitPanelVisuals( Context context)
    {
        int canBuild;

        if (IsBlueprint() ||
            ((context.TryGetValue("cb", out canBuild) && canBuild == 1 || mShowPreReq)))
        {
            string path = PathComponent.FullContextPath;
            Context dependencies = Context.Root.Get(path);

            string requires, typeName;
            if (dependencies.TryGetValue("dependsOn", out requires) && !string.IsNullOrEmpty(requires) &&
                dependencies.TryGetValue("type", out typeName) && !string.IsNullOrEmpty(typeName))
            {
                DisplayPreReqs(requires, typeName);


            }
        }
    }

    /// <summary>
    /// An empty Tag returns before the table is repositioned. A Researchable state shows the
    /// research item and an undiscovered or unfinished blueprint shows the buy-blueprint item. A
    /// hull that cannot be built gets a rebuilt list of requirement items. A buildable hull shows
    /// none of these.
    /// </summary>
    private void DisplayPreReqs(string prerequisites, string typeName)
    {
        var info = DependencyUtils.GetDependencies(typeName);

        if (string.IsNullOrEmpty(info.Tag))
        {
            return;
        }

        if (info.State == DependencyObjectState.Researchable) //Research type
        {
            mResearch.gameObject.SetActive(true);
            mResearch.Init(info.PrimaryRequirementContextString);
        }
        else if (info.State == DependencyObjectState.UndiscoveredBlueprint ||
                 info.State == DependencyObjectState.UnfinishedBlueprint)
        {
            mBlueprint.Init(info.PrimaryRequirementContextString);
            mBlueprint.gameObject.SetActive(true);
        }
        else if (info.CanBuild == false)
        {
            ClearPreReqsList();

            for (int i = 0; i < info.RequirementsData.Count; i++)
            {
                AddPreRequisite(info.RequirementsData[i]);
            }

            mPreReqs.SetActive(true);
        }

        mPreReqTable.Reposition();
    }

    /// <summary>
    /// Walks backwards and destroys each tracked item's GameObject, leaving the list empty.
    /// </summary>
    private void ClearPreReqsList()
    {
        if (mPreReqList.Count > 0)
        {
            for (int i = mPreReqList.Count - 1; i >= 0; --i)
            {
                PrerequisiteItem item = mPreReqList[i];

                mPreReqList.Remove(item);

                NGUITools.Destroy(item.gameObject);
            }
        }
    }

    /// <summary>
    /// A requirement tagged "Blueprint" uses the blueprint prefab. Only children that carry a
    /// PrerequisiteItem are tracked in mPreReqList for later clearing.
    /// </summary>
    private void AddPreRequisite(RequirementData data)
    {
        GameObject prefabInst = mPrereqItemPrefab;

        if (data.Tag == "Blueprint")
        {
            prefabInst = mPrereqBlueprintItemPrefab;
        }

        if( mNextDepth == -1)
        {
            mNextDepth = NGUITools.CalculateNextDepth(this.gameObject);
        }
        
        GameObject item = NGUITools.AddChild(mPreReqTable.gameObject, prefabInst);
        NGUITools.AdjustDepth(item, mNextDepth);

        PrerequisiteItem requirement = item.GetComponent<PrerequisiteItem>();

        if (requirement != null)
        {
            requirement.Init(data);

            if (mPreReqList == null) mPreReqList = new List<PrerequisiteItem>();
            mPreReqList.Add(requirement);
        }
    }

    /// <summary>
    /// Reads the type at the panel path on each call, so it follows the current hull.
    /// </summary>
    private bool IsBlueprint()
    {
        var context = Context.Root.Get(PathComponent.FullContextPath);

        return BlueprintHelper.IsBlueprintOrCreatedByBlueprint(context.GetValueOrElse("type", string.Empty));
    }
}
