using System;
using UnityEngine;
using Game.UIControllers.ResearchDialogV2.Components;
using Lib.Engine.GameData;
using LibContext = global::Lib.Engine.GameData.Context;
using Game.UIControllers.ResearchDialogV2;
using Lib.Engine.Components;
using Game.Controllers.Base;

namespace Game.UIControllers.ResearchDialogV2.Components
{
    /// <summary>
    /// The component for each row in the ResearchList
    /// </summary>
    public sealed class ResearchItemV2 : global::Game.UIControllers.Common.ContextSwitch.ContextSwitch
    {
        #region Properties

        /// <summary>
        /// The progress bar for the ongoing researching progress
        /// </summary>
        [UnityEngine.SerializeField]
        private Lib.Engine.Components.ContextPathComponent mReseachingProgress;

        /// <summary>
        /// Cached on first use; SetState reads it and fetches it only if still null.
        /// </summary>
        private LibContext mObjectContext;
        /// <summary>
        /// One-shot flags cleared by SetState: complete forces "normal", start forces registering
        /// with the lab, which sets the state only when the lab already researches the item.
        /// </summary>
        private bool mForceComplete;
        private bool mForceStart;
        private String mType;
        private ModuleController mLabController;
        private bool mCanceled;
        private bool mRegistered;
        private bool mLabCurrentResearch;
        private ResearchItemGroup mRIGroup;
        /// <summary>
        /// Holds the lab state tag at the last registration or change.
        /// </summary>
        private string mPrevState = string.Empty;

        #endregion

        public ResearchItemGroup RIGroup
        {
            set { mRIGroup = value; }
        }

        public ModuleController Lab
        {
            set { mLabController = value; }
        }

        public string Type
        {
            get { return mType; }
        }

private global::Game.UIControllers.TBar.Components.TBarHelper.CATEGORY_FILTERS mTab;


        public string TabName
        {
            get { return mTab.ToString(); }
        }
        
        public override void Init(string contextPath, Lib.Engine.Components.ContextPathComponent detailsPanel, string category)
        {
            mType = contextPath;
            string context = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("objects.").Append(contextPath).ToString();
            base.Init(context, detailsPanel, category);

            mObjectContext = LibContext.Root.Get(context);
            int objectOrder;

            mObjectContext.TryGetValue("objectorder", out objectOrder);
            // The name is objectorder + 10000 then the category, so names keep the same digit
            // count for orders 0 to 89999 and sort as text in object order, e.g. 5 gives
            // "10005_x".
            gameObject.name = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(objectOrder + 10000).Append("_").Append(category).ToString();

            // Static event; OnTaldevexDestroy must unsubscribe.
            ResearchCostPanelV2.OnResearchStarted += OnResearchStarted;
            // default state should be locked
            if (mSelected != null)
            {
                // Starts as locked; SetState then sets the real state.
                mSelected.SetState("locked");
            }
            SetState(context);
        }

        public void SetFilterCategories(global::Game.UIControllers.TBar.Components.TBarHelper.CATEGORY_FILTERS tab)
        {
            mTab = tab;
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            DeregisterControllerEvent();
            ResearchCostPanelV2.OnResearchStarted -= OnResearchStarted;
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Check if the supplied filter option match the research item
        /// </summary>
        /// <param name="tab">The supplied filter option</param>
        /// <returns>returns whether the filter option match</returns>
        public bool IsMatch(global::Game.UIControllers.TBar.Components.TBarHelper.CATEGORY_FILTERS tab)
        {
            return mTab == tab;
        }

        public void UpdateState()
        {
            if (mContextPath == null)
            {
                return;
            }
            
            SetState(mContextPath);
        }

        /// <summary>
        /// Set the visual state of the list item
        /// </summary>
        /// <param name="context"></param>
        private void SetState(string context)
        {

            if (mObjectContext == null)
            {
                mObjectContext = LibContext.Root.Get(context);
            }

            // A forced start only hooks the lab events and returns; the state changes when the lab
            // reports "research", or at once when the lab already researches: registering then runs
            // SetState again, which is why the flag is cleared before it.
            if (mForceStart)
            {
                mForceStart = false;
                if (mRegistered == false)
                {
                    RegisterControllerEvents();
                }
                return;
            }
            if(!mCanceled && !mForceComplete && mLabController != null && mLabController.GetCurrentStateTag() == "research")
            {
                string researchString;
                mLabController.CurrentContext.TryGetValue("researching.researchItem.type", out researchString);
                string thistype;
                mObjectContext.TryGetValue("researchItem.type", out thistype);
                if(researchString ==  thistype)
                {
                    if(mRegistered == false)
                    {
                        RegisterControllerEvents();
                    }
                    // Finished rows keep "normal" even when the lab researches the same type.
                    if (mSelected.GetState() != "normal")
                    {
                        this.mSelected.SetState("inprogress");
                    }
                    mCanceled = false;
                    mForceStart = false;
                    return;
                }
            }

            if(mObjectContext != null)
            {
                int cur, cb;
                mObjectContext.TryGetValue("cb", out cb);
                mObjectContext.TryGetValue("cur", out cur);
                // cur == 1 means done and cb == 1 means it can be started; missing values read as
                // 0 and give "locked".
                if (mForceComplete == true || cur == 1)
                {
                    //show done
                    this.mSelected.SetState("normal");

                }
                else if (cb == 1)
                {
                    //show available
                    this.mSelected.SetState("avail");
                }
                else
                {
                    this.mSelected.SetState("locked");
                }
            }
            mCanceled = false;
            mForceComplete = false;
        }

        public void OnReseachCompleteRefreshState(bool item)
        {
            // A finished row stops following the lab so later state changes don't put it back in
            // progress.
            if (mRegistered)
            {
                DeregisterControllerEvent();
            }
            if (item)
            {
                mForceComplete = true;
            }
            SetState(mContextPath); 
            // The group's breadcrumb counts are rebuilt after every row change.
            mRIGroup.InitBreadcrumb();
        }

        private void OnResearchStarted(string id)
        {
            // Hidden rows ignore the start event; they update their state the next time Filter
            // shows them.
            if (gameObject.activeSelf)
            {
                string type;
                mObjectContext.TryGetValue("type", out type);
                if (type == id)
                {
                    mForceStart = true;
                    SetState(mContextPath);
                }
            }
        }

        /// <summary>
        /// Get the current visual state
        /// </summary>
        /// <returns>return the current research item's visual state</returns>
        public string GetState()
        {
            return mSelected.GetState();
        }

        /// <summary>
        /// override default select for stack level
        /// </summary>
        /// <param name="selected"></param>
        public override void SelectSwitch(bool selected)
        {
            mSelected.Selected = selected;
        }

        #region event fun

        private void OnLabStateChange()
        {
            string state = mLabController.GetCurrentStateTag();
            mLabCurrentResearch = (state == "research");
            mPrevState = state;
            SetState(mContextPath);
            mRIGroup.InitBreadcrumb();
        }
        
        #endregion

        #region register

        /// <summary>
        /// Register the events that we want to catch
        /// </summary>
        private void RegisterControllerEvents()
        {
            // Registering calls SetState, which can register again; setting the flag first stops a
            // second subscription.
            mRegistered = true;
            this.mLabController.OnContextMenuStateChange += this.OnLabStateChange;
            mPrevState = mLabController.GetCurrentStateTag();
            mLabCurrentResearch = (mPrevState == "research");
            if (mLabCurrentResearch)
            {
                SetState(mContextPath);
            }
        }

        /// <summary>
        /// Deregister the events that we are no longer interested in
        /// </summary>
        private void DeregisterControllerEvent()
        {
            if(mRegistered)
            {
                this.mLabController.OnContextMenuStateChange -= this.OnLabStateChange;
            }
            mRegistered = false;
        }
        #endregion
    }
}
