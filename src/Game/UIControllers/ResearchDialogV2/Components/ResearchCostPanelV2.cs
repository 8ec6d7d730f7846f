using System;
using Lib.Core.Utils;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.ResearchDialogV2.Components;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.UIControllers.TBar.Components;
using Game.Utils;
using UnityEngine;
using Game.UIControllers.Common;

namespace Game.UIControllers.ResearchDialogV2.Components
{
    /// <summary>
    /// Used to process the ResearchCostPanel
    /// </summary>
    public class ResearchCostPanelV2 : CostsPanel
    {
        #region properties

        /// <summary>
        /// Exactly one of mPreReqs, mReseached, mResearch and mResearching is meant to show at a
        /// time; SetContext and RefreshPanel hide all four before InitPanelVisuals turns one back
        /// on.
        /// </summary>
        public GameObject mPreReqs;
        public GameObject mReseached;
        public GameObject mResearching;
        public GameObject mReseachBusyHeading;
        public GameObject mResearchingHeading;
        public GameObject mResearch;
        public GameObject mPrereqItemPrefab;
        public Lib.Engine.Components.ResizeLabelsComponent mResizeLabelsComponent;
        public UIGrid mList;
        public StatsList mStats;
        public Lib.Engine.Components.ContextBindDispatchComponent mBindDispatchComp;

        private ModuleController mLabController;
        /// <summary>
        /// While true, InitPanelVisuals skips the "lab is researching" branch once, so a
        /// just-finished item shows its done or available state; the else branch clears it after
        /// use.
        /// </summary>
        private bool mResearchingComplete;
        /// <summary>
        /// Set by cancel so the next refresh shows the start-research panel even before the lab
        /// state reports the cancel; cleared once consumed in InitPanelVisuals or when research
        /// starts again.
        /// </summary>
        private bool mCanceled;

        private string mResItemId;
        private System.Collections.Generic.List<PrerequisiteItem> mPreReqList = new System.Collections.Generic.List<PrerequisiteItem>();
        /// <summary>
        /// -1 means no depth picked yet; after that it only grows, so prereq rows are kept above
        /// every widget that existed under the dialog when each row was added.
        /// </summary>
        private int mNextDepth = -1;
        private ResearchCostModifier mResearchCostModifier = new ResearchCostModifier();

        /// <summary>
        /// Raised with the research item id after a start request or a finished bulk buy;
        /// ResearchItemV2 rows listen so the matching row can show in-progress right away.
        /// </summary>
        public delegate void ResearchStarted(string id);

        /// <summary>
        /// Static, so every listener must unsubscribe on destroy or the event keeps the destroyed
        /// row alive and calls into it.
        /// </summary>
        public static event ResearchStarted OnResearchStarted;

        #endregion

        #region Properties

        /// <summary>
        /// get/set whether the item research is complete.  
        /// This is used to just display the started research in the details panel while 
        /// the item list is updating
        /// </summary>
        public bool ReseachingComplete
        {
            get { return mResearchingComplete; }
            set { mResearchingComplete = value; }
        }

        #endregion

        #region Initialization/Deinitialization

        /// <summary>
        /// Do things that need to wait for the parent dialog to init
        /// </summary>
        private void Init()
        {
            // Lab comes from the parent dialog, so this must run after the parent is set up; it is
            // called lazily from RegisterControllerEvents and InitPanelVisuals for that reason.
            mLabController = (mParentDialog as ResearchControllerV2).Lab;
            mResearchCostModifier.Init(this.mContextPath.Path);
        }

        #endregion

        #region Event Handling

		private void OnLabStateChange()
        {
            this.RefreshPanel();
        }

        /// <summary>
        /// Register for the lab state changes and refresh the panel
        /// </summary>
        protected override void RegisterControllerEvents()
        {
            if (this.mLabController == null)
            {
                Init();
            }
            // The flag is set before subscribing so DeregisterControllerEvent knows there is a
            // handler to remove.
            this.mRegistered = true;
            this.mLabController.OnContextMenuStateChange += this.OnLabStateChange;
            // Refreshes at once so the panel reflects the lab state at registration time rather
            // than waiting for the next change event.
            this.RefreshPanel();
        }

        /// <summary>
        /// Deregister from the lab state changes
        /// </summary>
        protected override void DeregisterControllerEvent()
        {
            if (this.mRegistered)
            {
                // The guard stops unsubscribing when nothing was added, which would also fail if
                // the lab was never set.
                this.mLabController.OnContextMenuStateChange -= this.OnLabStateChange;
            }
            this.mRegistered = false;
        }

        #endregion

        #region class

        /// <summary>
        /// The different types of pre-req
        /// </summary>
        private enum PREREQ_TYPE
        {
            None = 0, //No Reseach Tree Dependency
            Blueprint, //Requires a blue print to be built to 
            Research, //Dependes on some Research being Completed before 
            Module, //Dependes on some module that must be built before Reseaching
            _LastDoNotUse, //This is the max range of the values for bounds checking    
        };

        #endregion

        #region Public methods

        /// <summary>
        /// Notifies us that the item reseach is complete, forces us to reset to a new panel
        /// </summary>
        public void OnResComplete()
        {
            // Forces the next InitPanelVisuals to skip the researching branch, whose lab state may
            // still read "research" at this point.
            this.ReseachingComplete = true;
            this.mResearching.SetActive(false);
            if (this.mRegistered)
			{
				// The lab stops being followed once research ends; a later start or buy registers
				// again.
				this.DeregisterControllerEvent();
			}
			this.RefreshPanel();

        }

        public void RefreshPanel()
        {
            this.mPreReqs.SetActive(false);
            this.mResearch.SetActive(false);
            this.mResearching.SetActive(false);
            this.mReseached.SetActive(false);
            this.InitPanelVisuals(mContextPath.Path);

        }

        public override void SetContext(string context)
        {
            // The context is expected to look like "objects.<id>", so split[1] is the item id; a
            // context with no dot throws here.
            string[] split = context.Split(new char[] { '.' });
            this.mResItemId = split[1];

            this.mPreReqs.SetActive(false);
            this.mReseached.SetActive(false);
            this.mResearch.SetActive(false);
            this.mResearching.SetActive(false);
            // Any cost change shown for the previous item is cleared before the new context is
            // applied.
            this.mResearchCostModifier.RemoveCostModifiedInfo();
            this.mContextPath.Path = context;
			if(this.mStats != null)
            {
                Lib.Engine.GameData.Context dataContext = Lib.Engine.GameData.Context.Root.Get(context);
                // The stats list only shows when the final item type has a non-empty stats value;
                // otherwise it is hidden so old stats don't linger.
                if (!string.IsNullOrEmpty(dataContext.GetValueOrElse("finalItemType.stats", string.Empty)))
                {
                    this.mStats.gameObject.SetActive(true);
                    this.mStats.InitStatsList(context + ".finalItemType");
                }
                else
                {
                    this.mStats.gameObject.SetActive(false);
                }
            }
                
            InitPanelVisuals(context);

        }

        private void InitPanelVisuals(string context)
        {
            if (this.mLabController == null)
            {
                Init();
            }
			// The researching view shows only while the lab's state tag is "research" and no
			// cancel or completion is pending.
			if(!this.mCanceled && !ReseachingComplete && this.mLabController != null && this.mLabController.GetCurrentStateTag() == "research")
			{
				this.mResearching.GetComponent<Lib.Engine.Components.ContextPathComponent>().Path = "/" + this.mLabController.FullContextStr;
				string research;
				this.mLabController.CurrentContext.TryGetValue("researching.researchItem.type", out research);
				string thistype;
				Lib.Engine.GameData.Context.Root.TryGetValue(context + ".researchItem.type", out thistype);
				this.mResearchingHeading.SetActive(false);
				this.mReseachBusyHeading.SetActive(false);
				// Subscribes while research is running so the panel refreshes when the lab state
				// changes.
				if(!mRegistered)
				{
					RegisterControllerEvents();
				}
                // The same lab may be researching a different item; then the busy heading shows
                // instead of the researching heading.
                if (research == thistype)
				{
					this.mResearchingHeading.SetActive(true);
				}
				else
				{
					this.mReseachBusyHeading.SetActive(true);
				}
                this.mResearching.SetActive(true);
			}
			else
			{
			    Lib.Engine.GameData.Context context_blob = Lib.Engine.GameData.Context.Root.Get(context);
				int cb = 0;
				int cur = 0;
				context_blob.TryGetValue("cb", out cb);
				context_blob.TryGetValue("cur", out cur);
				// cur == 1 means done and cb == 1 means it can be started; if neither holds, only
				// prerequisites can show, and if there is no dependsOn nothing shows.
				if(cur == 1 && !mCanceled)
				{
					this.mReseached.SetActive(true);
				}
				else if(mCanceled || cb == 1)
				{
                    this.mResearch.gameObject.SetActive(true);
				}
				else
				{
					string dependsOn;
					string type;
					if(context_blob.TryGetValue("dependsOn", out dependsOn) && context_blob.TryGetValue("type", out type) && !string.IsNullOrEmpty(dependsOn))
					{
						this.DisplayPreRequs(type, dependsOn);
					}
				}
				// These one-shot flags are cleared only on this path so they last until a refresh
				// actually goes past the researching branch.
				if(mCanceled)
				{
					mCanceled = false;
				}
				if(ReseachingComplete)
				{
					ReseachingComplete = false;
				}
			}
            
            // Runs on every path, so cost modifiers apply whether or not the lab is busy.
            mResearchCostModifier.CheckAndApplyCostModifier(mContextPath.Path);
        }

        /// <summary>
        /// Dispose of any resources used
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            mResearchCostModifier.Dispose();
            base.OnTaldevexDestroy();
        }

        #region Pre Requis Helper Methods

        /// <summary>
        /// Display research and item prereqs for the context
        /// </summary>
        /// <param name="typename"></param>
        /// <param name="prerequisites"></param>
        private void DisplayPreRequs(string typename, string prerequisites)
        {

            DependencyData data = DependencyUtils.GetDependencies(typename);
            // An empty tag means no dependency data, so the list is left as it was.
            if (string.IsNullOrEmpty(data.Tag))
            {
                return;
            }

			// these are not available to build yet
			if (!data.CanBuild)
			{
				if (mResizeLabelsComponent != null)
				{
					mResizeLabelsComponent.ClearLabelList();
				}
				// Old prereq rows are destroyed before adding the new ones, so switching items
				// never stacks rows.
				ClearPreReqsList();
				for (int i = 0; i < data.RequirementsData.Count; i++)
				{
					AddPreRequisite(data.RequirementsData[i]);
				}
				mPreReqs.SetActive(true);
				if (mResizeLabelsComponent != null)
				{
					// InitLabels runs only after all labels are added so they get sized as one
					// set.
					mResizeLabelsComponent.InitLabels();
				}
			}
			// Runs even when nothing was rebuilt so the grid layout stays current.
			mList.Reposition();
		}

        /// <summary>
        /// clear the current prereq list
        /// </summary>
        private void ClearPreReqsList()
        {
            if (mPreReqList.Count > 0)
            {
                // Walks backwards because items are removed from the list while iterating.
                for (int i = mPreReqList.Count - 1; i >= 0; i--)
                {
                    PrerequisiteItem prerequisite = mPreReqList[i];
                    mPreReqList.Remove(prerequisite);
                    NGUITools.Destroy(prerequisite.gameObject);
                }
            }
        }

        /// <summary>
        /// add a prereq to the prerequisites box.
        /// </summary>
        /// <param name="data">The prereq requirement data</param>
        private void AddPreRequisite(RequirementData data)
        {
            GameObject prefab = this.mPrereqItemPrefab;
            int pNextDepth = NGUITools.CalculateNextDepth(mParentDialog.gameObject);
            if (mNextDepth == -1 || (pNextDepth > mNextDepth))
            {
                this.mNextDepth = pNextDepth;
            }
            GameObject retobj;

            retobj = NGUITools.AddChild(this.mList.gameObject, prefab);
            NGUITools.AdjustDepth(retobj, this.mNextDepth);

            PrerequisiteItem preReq = retobj.GetComponent<PrerequisiteItem>();
            if (preReq != null)
            {
                preReq.Init(data);
                if (this.mPreReqList == null)
                {
                    this.mPreReqList = new System.Collections.Generic.List<PrerequisiteItem>();
                }
                this.mPreReqList.Add(preReq);
                if (mResizeLabelsComponent != null)
                {
                    // A prereq counts as met when its own context has cur >= 1; a missing value
                    // reads as -1, meaning not met.
                    if (Lib.Engine.GameData.Context.Root.Get(data.Context).GetValueOrElse("cur", -1) >= 1)
                    {
                        if (preReq.MetLabel != null)
                        {
                            this.mResizeLabelsComponent.AddLabel(preReq.MetLabel);
                        }
                    }
                    else
                    {
                        if (preReq.NotMetLabel != null)
                        {
                            this.mResizeLabelsComponent.AddLabel(preReq.NotMetLabel);
                        }
                    }
                }
            }
        }

        #endregion

        #region UI callbacks

        /// <summary>
        /// Called when the research is clicked, takes the item to add, and the cost data 
        /// for that item
        /// </summary>
        public void OnResearchClicked()
        {
            mCanceled = false;
            // The last argument false asks for a normal timed start; the confirm-instant path
            // sends true.
            Singleton<RootView>.Inst.BaseComms.BuildVia(mLabController.Id, mResItemId, false);
            if (mRegistered == false)
            {
                RegisterControllerEvents();
            }
            // Raised right after the request, before the server replies, so the list row can
            // switch to in-progress at once.
            if (OnResearchStarted != null)
            {
                OnResearchStarted(mResItemId);
            }
        }

        /// <summary>
        /// Called when the research instant button is clicked
        /// </summary>
        public void OnResearchInstantClicked()
        {
            string costContext = StringUtil.EmptyStringBuilder.Append("/objects.")
                .Append(mResItemId).Append(".cost.Coins").ToString();

            // A missing coin cost reads as 0 and is still shown in the spend confirmation.
            int instantCost = Lib.Engine.GameData.Context.Root.GetValueOrElse(costContext, 0);
            Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.QueueDialog(
                new SpendConfirmInitData(instantCost, Lib.Core.Process.Call.Make(OnConfirmInstantClicked), this.gameObject, "research_instant"));
        }

        /// <summary>
        /// On confirming the instant click, send to server
        /// </summary>
        private void OnConfirmInstantClicked()
        {
            Singleton<RootView>.Inst.BaseComms.BuildVia(mLabController.Id, mResItemId, true);
        }

        /// <summary>
        /// Called when the accelerate current research process button is clicked.
        /// </summary>
        public void OnAccelCurResearchClicked()
        {
            if (mLabController != null)
            {
                // The instant cost for speeding up is read from the lab's live context, not the
                // item, since it depends on the time left.
                int instantCost = mLabController.CurrentContext.GetValueOrElse("research.instCost", 0);

                Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.QueueDialog(
                    new SpendConfirmInitData(instantCost, Lib.Core.Process.Call.Make(OnConfirmAccelCurClicked), this.gameObject, "research_accelerateblocker"));

            }

        }

        /// <summary>
        /// On confirm to accelerate current reseaching, send to server
        /// </summary>
        private void OnConfirmAccelCurClicked()
        {
            Singleton<RootView>.Inst.BaseComms.AccelProcess(mLabController.Id, mLabController.GetCurrentStateTag());
        }

        /// <summary>
        /// Called when the cancel current reseach button is clicked.
        /// </summary>
        public void OnCancelCurResearchClicked()
        {
            // Set before sending the cancel so refreshes before the lab state updates already show
            // the start panel.
            this.mCanceled = true;
            this.OnCancelCurProcessClicked();
        }

        /// <summary>
        /// Called when the accelerate current process button is clicked.
        /// </summary>
        public void OnAccelCurProcessClicked()
        {
        }

        /// <summary>
        /// On confirm to accelerate the current process, send to server
        /// </summary>
        public void OnConfirmAccelCurProcess()
        {
            Singleton<RootView>.Inst.BaseComms.AccelProcess(mLabController.Id, mLabController.GetCurrentStateTag());
        }

        /// <summary>
        /// Called when the cancel current process button is clicked, send cancel command to the server
        /// </summary>
        public void OnCancelCurProcessClicked()
        {
            Singleton<RootView>.Inst.OnCancelProcess(mLabController, mLabController.GetCurrentStateTag());
        }

        #endregion

        protected override bool SendPurchaseResourcesCommand(global::Game.Controllers.BaseController baseControl)
        {
            // Returns true to report that the purchase request was sent.
            baseControl.BaseComms.PurchaseResourcesForResearch(mLabController.Id, mResItemId);
            return true;
        }

        /// <summary>
        /// Called after the user finished buying missing resources.
        /// </summary>
        protected override void BulkBuyResourcesCompleted()
        {
            // A finished bulk buy is treated like a start: cancel is cleared and rows are told
            // through OnResearchStarted.
            this.mCanceled = false;
            if (this.mRegistered == false)
            {
                this.RegisterControllerEvents();
            }
            if (OnResearchStarted != null)
            {
                OnResearchStarted(this.mResItemId);
            }
        }
        #endregion
    }
}
