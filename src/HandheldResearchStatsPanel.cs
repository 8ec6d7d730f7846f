/*
 * Shows the stats and prerequisites of the research entry bound to PathComponent. Any bind update,
 * or a research start or completion reported by ResearchItem's static events, rebuilds the panel.
 * The rebuild reinitialises the stats list, hides the prerequisite group and the embedded research
 * item, and lets InitPanelVisuals decide what to show again. Recipes show the description label
 * instead of the stats list. An entry with dependsOn and a type shows either the embedded research
 * item for the requirement still to research, or a table of PrerequisiteItem rows.
 */
using System.Collections.Generic;
using Game.UIControllers.Common;
using Game.UIControllers.ResearchDialogV2.Components.Handheld;
using Game.UIControllers.ShipFactory.Components;
using Game.Utils;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

public class HandheldResearchStatsPanel : TaldevexBehaviour {
    [SerializeField] private ContextLabelComponent m_DescriptionLabel;
    [SerializeField] private StatsList StatsList;
    [SerializeField] private ContextPathComponent PathComponent;
    [SerializeField] private GameObject mPreReqs;
    [SerializeField] private HandheldResearchItem mResearch;
    [SerializeField] private GameObject mPrereqItemPrefab;
    [SerializeField] private UITable mPreReqTable;
    [SerializeField] private ResizeLabelsComponent mResizeLabelsComponent;
    [SerializeField] private ContextBindDispatchComponent mBindDispatchComp;

    private List<PrerequisiteItem> mPreReqList = new List<PrerequisiteItem>();
    /// <summary>
    /// Depth shared by prerequisite rows, computed on first use; -1 means it has not been computed
    /// yet.
    /// </summary>
    private int mNextDepth = -1;

    private enum PREREQ_TYPE
    {
        None,
        Blueprint,
        Research,
        Module,
        _LastDoNotUse
    }
    private void Awake() {
        mBindDispatchComp.OnBindUpdate += OnBindUpdate;
        ResearchItem.OnResearchStarted += HandleOnResearchStarted;
        ResearchItem.OnResearchComplete += HandleOnResearchCompleted;
    }

    /// <summary>
    /// The ResearchItem events are static, so they keep a reference to this panel until the
    /// handlers are removed here.
    /// </summary>
    protected override void OnTaldevexDestroy() {
        base.OnTaldevexDestroy();

        mBindDispatchComp.OnBindUpdate -= OnBindUpdate;
        ResearchItem.OnResearchStarted -= HandleOnResearchStarted;
        ResearchItem.OnResearchComplete -= HandleOnResearchCompleted;
    }

    private void HandleOnResearchStarted()
    {
        OnContextPathChanged();
    }

    public void HandleOnResearchCompleted()
    {
        OnContextPathChanged();
    }

    private void OnBindUpdate(Context context)
    {
        OnContextPathChanged();
    }

    private void OnContextPathChanged() {
        var resContext = Context.Root.Get(PathComponent.FullContextPath);
        StatsList.InitStatsList(PathComponent.FullContextPath);
        mPreReqs.SetActive(false);
        // Both are hidden first, so a refresh that no longer needs them leaves them off;
        // DisplayPreReqs turns one back on when required.
        mResearch.gameObject.SetActive(false);

        InitPanelVisuals(resContext);
    }

    private void InitPanelVisuals(Context context)
    {
        if (context.GetValueOrElse ("researchItem.tag", string.Empty) == "Recipe") {
            m_DescriptionLabel.gameObject.SetActive (true);
            StatsList.gameObject.SetActive (false);
        } else {
            m_DescriptionLabel.gameObject.SetActive (false);
            StatsList.gameObject.SetActive (true);
        }

        string prerequisites,typeName;
        string path = StringUtil.EmptyStringBuilder.Append(PathComponent.FullContextPath).Append(".researchItem").ToString();
        var resItem = Context.Root.Get (path);

        // dependsOn only gates the display; the dependencies themselves are looked up by the type
        // name.
        if (resItem.TryGetValue ("dependsOn", out prerequisites) && !string.IsNullOrEmpty (prerequisites)) {
            if (resItem.TryGetValue ("type", out typeName) && !string.IsNullOrEmpty (typeName)) {
                DisplayPreReqs (prerequisites, typeName);
            }
        }
    }

    private void DisplayPreReqs(string prerequisites,string typeName) {
        // In LevelSelect mode, an entry with a positive consumable displayCount shows neither the
        // prerequisites nor the research item, and the table is not repositioned.
        if(mResearch.ResearchCardMode == HandheldResearchItem.CardMode.LevelSelect)
        {
            var ctxPath = StringUtil.EmptyStringBuilder.Append(PathComponent.FullContextPath).Append(".researchItem.consumableContext").ToString();
            var ctx = Context.Root.Get(ctxPath);
            if (ctx.GetValueOrElse ("displayCount", 0) > 0) {
                mPreReqs.SetActive(false);
                mResearch.gameObject.SetActive(false);
                return;
            }
        }

        var deps = DependencyUtils.GetDependencies (typeName);
        // With an empty Tag nothing is shown and the table is not repositioned.
        if(string.IsNullOrEmpty(deps.Tag))
        {
            return;
        }
        // A researchable requirement shows the embedded research item for
        // PrimaryRequirementContextString instead of the list. An unbuildable one rebuilds the
        // rows from RequirementsData. A buildable one shows neither, and only the table is
        // repositioned.
        if (deps.State == DependencyObjectState.Researchable) {
            mResearch.gameObject.SetActive (true);
            mResearch.Init (deps.PrimaryRequirementContextString);
        } else if (!deps.CanBuild) {
            // The resize component's labels belong to the old rows, so they are cleared before
            // those rows are destroyed. AddPreRequisite registers each new label, and InitLabels
            // runs once every row exists.
            if(mResizeLabelsComponent != null)
            {
                mResizeLabelsComponent.ClearLabelList();
            }
            ClearPreReqsList ();
            for (int i = 0; i < deps.RequirementsData.Count; i++) {
                AddPreRequisite (deps.RequirementsData [i]);
            }
            mPreReqs.SetActive (true);
            if(mResizeLabelsComponent != null)
            {
                mResizeLabelsComponent.InitLabels();
            }
        }
        mPreReqTable.repositionNow = true;
    }

    private void ClearPreReqsList()
    {
        if (mPreReqList.Count > 0) {
            // Walks backwards so that removing entries does not shift the ones still to visit.
            for (int i = mPreReqList.Count - 1; i >= 0; i--) {
                var preReq = mPreReqList [i];
                mPreReqList.Remove (preReq);
                NGUITools.Destroy (preReq.gameObject);
            }
        }
    }

    private void AddPreRequisite(RequirementData data)
    {
        var obj = mPrereqItemPrefab;

        // Every row gets this one depth, which is taken from the panel at the first add.
        if (mNextDepth == -1) {
            mNextDepth = NGUITools.CalculateNextDepth (gameObject);
        }

        var result = NGUITools.AddChild (mPreReqTable.gameObject, obj);
        NGUITools.AdjustDepth (result, mNextDepth);

        var item = result.GetComponent<PrerequisiteItem>();
        if (item != null)
        {
            item.Init (data);

            if (mPreReqList == null) {
                mPreReqList = new List<PrerequisiteItem> ();
            }

            mPreReqList.Add (item);

            // A requirement counts as met when its context's cur is 1 or more; a missing cur reads
            // as -1, so the not-met label is registered for it.
            if (mResizeLabelsComponent != null) {
                if (Context.Root.Get (data.Context).GetValueOrElse ("cur", -1) >= 1) {
                    if (item.MetLabel != null) {
                        mResizeLabelsComponent.AddLabel (item.MetLabel);
                    }
                } else {
                    if (item.NotMetLabel != null) {
                        mResizeLabelsComponent.AddLabel (item.NotMetLabel);
                    }
                }
            }
        }
    }
}
