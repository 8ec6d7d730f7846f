/*
 * Shows the selected hull's build state in the desktop layout, with a build button for buildable
 * hulls or the prerequisites that block them. OnContextPathChanged rebuilds the panel from the
 * hull context at PathComponent's path. It runs when that path changes, on either bind
 * dispatcher's update, on research start or completion, and on completion of the hull's blueprint.
 * Hulls with cb 1 show the build container. Other hulls show a research item, a buy-blueprint item
 * or a requirement list. For the first two, the second dispatcher is bound to the requirement's
 * cb, so meeting it refreshes the panel. OnSelectShipPressed disables the build button and raises
 * OnSelectShip; Reset enables it again.
 */
using System;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ShipFactory.Components;
using Game.Utils;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

public class SFHullSelectorStatsPanel : TaldevexBehaviour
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
    private ContextPathComponent PathComponent;

    /// <summary>
    /// Shown only when the hull has cb 1.
    /// </summary>
    [SerializeField]
    private GameObject mCanBuildContainer;

    [SerializeField]
    private GameObject mPreReqs;

    [SerializeField]
    private ResearchItem mResearch;

    [SerializeField]
    private BuyBlueprint mBlueprint;

    [SerializeField]
    private GameObject mPrereqItemPrefab;

    [SerializeField]
    private GameObject mPrereqBlueprintItemPrefab;

    [SerializeField]
    private UIGrid mPreReqGrid;

    public event Action OnSelectShip;

    [SerializeField]
    private ContextBindDispatchComponent mBindDispatchComp;

    /// <summary>
    /// Bound to "[requirement.cb]" for the research or blueprint currently shown, so a change in
    /// that requirement rebuilds the panel.
    /// </summary>
    [SerializeField]
    private ContextBindDispatchComponent mItemBasedBindDispatchComp;

    public event Action OnBlueprintCompleted;

    private BlueprintController mCurBlueprintController = null;

    private List<PrerequisiteItem> mPreReqList = new List<PrerequisiteItem>();
    private int mNextDepth = -1;

    /// <summary>
    /// SetupItemBindDispatch compares a new bind with this value, and ClearItemBindDispatch resets
    /// it to empty.
    /// </summary>
    private string mLastItemBasedBindDisapatch = string.Empty;

    [SerializeField]
    private MultiStateButton mBuildButton;

    private void Awake()
    {
        RegisterToEvents();
    }

    private void ResearchStarted()
    {
        OnContextPathChanged();
    }

    public void OnResComplete()
    {
        OnContextPathChanged();
    }

    public void OnBlueprintComplete(string type)
    {
        OnContextPathChanged();

        if (OnBlueprintCompleted != null)
        {
            OnBlueprintCompleted();
        }
    }

    protected override void OnTaldevexDestroy()
    {
        ClearEvents();
        ClearItemBindDispatch();
        DeregisterBlueprintControllerEvent();

        base.OnTaldevexDestroy();
    }

    /// <summary>
    /// Removing first means repeated calls never stack handlers, since removing an unsubscribed
    /// delegate does nothing in C#.
    /// </summary>
    private void RegisterToEvents()
    {
        ClearEvents();
        PathComponent.OnContextChanged += OnContextPathChanged;
        mBindDispatchComp.OnBindUpdate += OnBindUpdate;

        ResearchItem.OnResearchStarted += ResearchStarted;
        ResearchItem.OnResearchComplete += OnResComplete;
    }

    private void ClearEvents()
    {
        PathComponent.OnContextChanged -= OnContextPathChanged;
        mBindDispatchComp.OnBindUpdate -= OnBindUpdate;

        ResearchItem.OnResearchStarted -= ResearchStarted;
        ResearchItem.OnResearchComplete -= OnResComplete;
    }

    /// <summary>
    /// Returns when the bind equals the stored one. Otherwise it drops the old handler, sets the
    /// new bind string and subscribes again.
    /// </summary>
    private void SetupItemBindDispatch(string bind)
    {
        if (mLastItemBasedBindDisapatch == bind)
        {
            return;
        }

        ClearItemBindDispatch();
        mItemBasedBindDispatchComp.SetBindString(bind);
        mItemBasedBindDispatchComp.OnBindUpdate += OnBindUpdate;
    }

    private void ClearItemBindDispatch()
    {
        mItemBasedBindDispatchComp.OnBindUpdate -= OnBindUpdate;
        mLastItemBasedBindDisapatch = string.Empty;
    }

    private void OnBindUpdate(Context context)
    {
        OnContextPathChanged();
    }

    /// <summary>
    /// The ContextMenu attribute also lets this rebuild be run from the component's inspector menu
    /// in the Unity editor. All four sections are hidden first, so only what InitPanelVisuals turns
    /// on stays visible.
    /// </summary>
    [ContextMenu("Refresh Panel Visuals")]
    private void OnContextPathChanged()
    {
        Context context = Context.Root.Get(PathComponent.FullContextPath);

        mCanBuildContainer.SetActive(false);
        mPreReqs.SetActive(false);
        mResearch.gameObject.SetActive(false);
        mBlueprint.gameObject.SetActive(false);

        InitPanelVisuals(context);

        // Deregistering before registering keeps one handler per blueprint controller across
        // rebuilds.
        DeregisterBlueprintControllerEvent();
        RegisterBlueprintControllerEvent(context);
    }

    private void RegisterBlueprintControllerEvent(Context context)
    {
        string type;
        if (context.TryGetValue("type", out type) && !string.IsNullOrEmpty(type))
        {
            mCurBlueprintController = RootView.Inst.BaseControl.GetBlueprint(StringUtil.EmptyStringBuilder.Append("BLU_").Append(type).ToString());
        }

        if (mCurBlueprintController != null)
        {
            mCurBlueprintController.OnBlueprintComplete += OnBlueprintComplete;
        }
    }

    private void DeregisterBlueprintControllerEvent()
    {
        if (mCurBlueprintController != null)
        {
            mCurBlueprintController.OnBlueprintComplete -= OnBlueprintComplete;
        }
    }

    /// <summary>
    /// cb 1 drops the item-based bind and shows the build container. Otherwise prerequisites are
    /// shown only when both dependsOn and type are non-empty, so a hull without dependsOn shows no
    /// section.
    /// </summary>
    private void InitPanelVisuals(Context context)
    {
        int canBuild = context.GetValueOrElse("cb", 0);
        if (canBuild == 1)
        {
            mPreReqs.SetActive(false);
            ClearItemBindDispatch();
        }
        else
        {
            string requires, typeName;
            if (context.TryGetValue("dependsOn", out requires) && !string.IsNullOrEmpty(requires) &&
                context.TryGetValue("type", out typeName) && !string.IsNullOrEmpty(typeName))
            {
                DisplayPreReqs(requires, typeName);

            }
        }

        if (canBuild == 1)
        {
            mCanBuildContainer.SetActive(true);
        }
    }

    /// <summary>
    /// The bind string wraps the primary requirement in brackets with ".cb": requirement R gives
    /// "[R.cb]". A requirement list or a buildable result clears the item-based bind instead,
    /// because there is no single requirement to watch.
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
            SetupItemBindDispatch(StringUtil.EmptyStringBuilder.Append('[').Append(info.PrimaryRequirementContextString).Append(".cb]").ToString());
        }
        else if (info.State == DependencyObjectState.UndiscoveredBlueprint ||
                 info.State == DependencyObjectState.UnfinishedBlueprint)
        {
            mBlueprint.Init(info.PrimaryRequirementContextString);
            mBlueprint.gameObject.SetActive(true);
            SetupItemBindDispatch(StringUtil.EmptyStringBuilder.Append('[').Append(info.PrimaryRequirementContextString).Append(".cb]").ToString());
        }
        else if (info.CanBuild == false)
        {
            ClearItemBindDispatch();
            ClearPreReqsList();

            for (int i = 0; i < info.RequirementsData.Count; i++)
            {
                AddPreRequisite(info.RequirementsData[i]);
            }

            mPreReqs.SetActive(true);
        }
        else
        {
            ClearItemBindDispatch();
        }

        mPreReqGrid.Reposition();
    }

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

    private void AddPreRequisite(RequirementData data)
    {
        GameObject prefabInst = mPrereqItemPrefab;

        if (data.Tag == "Blueprint")
        {
            prefabInst = mPrereqBlueprintItemPrefab;
        }

        // The depth is computed once and reused, so every requirement item is drawn at the same
        // depth.
        if( mNextDepth == -1)
        {
            mNextDepth = NGUITools.CalculateNextDepth(this.gameObject);
        }
        
        GameObject item = NGUITools.AddChild(mPreReqGrid.gameObject, prefabInst);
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
    /// Re-enables the build button after OnSelectShipPressed has disabled it.
    /// </summary>
    public void Reset()
    {
        if (mBuildButton != null)
        {
            mBuildButton.ButtonEnabled = true;
        }
    }

    /// <summary>
    /// The button stays disabled until Reset, and the event is raised even when no button is
    /// assigned.
    /// </summary>
    public void OnSelectShipPressed()
    {
        if (mBuildButton != null)
        {
            mBuildButton.ButtonEnabled = false;
        }

        if (OnSelectShip != null)
        {
            OnSelectShip();
        }
    }
}
