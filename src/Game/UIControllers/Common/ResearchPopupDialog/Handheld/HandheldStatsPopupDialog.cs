/*
 * Popup that shows stats for one research or build item. It shows a hull paper doll when the item
 * is or produces a hull, the research widget with its cost, and a prerequisite list when the item
 * cannot be built yet. Init is the entry point: it binds the dialog to the item's context path,
 * starts the asynchronous paper doll load, and subscribes to research state, start and completion
 * events. Those handlers re-run ResearchItem.Init or hide the research parts, and
 * OnTaldevexDestroy drops the subscriptions. The flip button and tab callbacks switch the loaded
 * HullSlotGroup between its hull and internal slot views.
 */
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;
using System.Collections.Generic;
using Lib.Engine.Components;
using Game.Controllers.Base;
using Game.UIControllers.Common.ResearchPopupDialog.Mobile;
using Game.UIControllers.ShipFactory.Components;
using Game.Utils;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Game.UIControllers.ManageModuleDialog;
using Game.UIControllers.Common.MultiStateButton;
namespace Game.UIControllers.Common.ResearchPopupDialog.Handheld
{
	public class HandheldStatsPopupDialog : DialogController
	{
		[SerializeField]
		private GameObject	   mPrereqItemPrefab;
		
		[SerializeField]
		private GameObject	   mPrereqBlueprintItemPrefab;
		
		[SerializeField]
		private UITable 	   mList;
		
		[SerializeField]
		private ResizeLabelsComponent	mResizeLabelsComponent;
		
		[SerializeField]
		private GameObject	   mPreReqs;
		
		[SerializeField]
		private ResearchItem mResearch;

		[SerializeField]
		private ContextBindDispatchComponent mLabStateBindDispatch;
		
		[SerializeField]
		private ContextPathComponent mResearchCostPath;
		
		[SerializeField]
		private ContextPathComponent mContentPath;
		
		[SerializeField]
		private UIWidget mTweenContainer;

        [SerializeField]
        private GameObject m_PaperDollContainer;

        [SerializeField]
        private MultiStateButton.MultiStateButton mFlipButton;

		private BaseObjectController mItemController;
		
		private List<PrerequisiteItem>  mPreReqList = new List<PrerequisiteItem>();
		
		/// <summary>
		/// -1 until the first prerequisite row is added; then one depth is computed and shared by
		/// every row.
		/// </summary>
		private int					mNextDepth = -1;

        /// <summary>
        /// The spawned paper doll instance; LoadPaperDoll destroys it before loading a replacement.
        /// </summary>
        protected GameObject mCurrentPaperDoll = null;
        protected HullSlotGroup mLoadingGroup = null;

		private string mItemContext;
		
		/// <summary>
		/// Set through CloseOnComplete; when true, the dialog closes itself once research on this
		/// item completes.
		/// </summary>
		private bool mCloseOnComplete = false;

		public bool CloseOnComplete
		{
			set
			{
				this.mCloseOnComplete = value;
			}
		}
		
		protected override void Awake()
		{
			base.Awake();
			// The tween container starts fully transparent.
			if(this.mTweenContainer != null)
			{
				this.mTweenContainer.alpha = .0f;
			}
		}
		
		/// <summary>
		/// The research lab argument is not used; this forwards to the other overload.
		/// </summary>
		public void Init(ModuleController researchLab, string itemContext, ManageModuleV2Controller mm = null)
		{
			Init(itemContext, mm);
		}

		public void Init(string itemContext, ManageModuleV2Controller mm = null)
		{
			this.mItemContext = itemContext;
			this.gameObject.SetContext(itemContext);

			// Hull detection checks three keys in order and takes the first hit: the item's own
			// tag equal to Hull, then a finalItemType filter containing Hull, then a completedItem
			// filter containing Hull. Each case uses its matching type key as the hull prefab
			// name.
			Context itemContextObj = Context.Root.Get(itemContext);
			string tag = itemContextObj.GetValueOrElse("tag", string.Empty);
			string completedObjFilters = itemContextObj.GetValueOrElse("completedItem.filter", string.Empty);
			string finalItemTypeFilter = itemContextObj.GetValueOrElse("finalItemType.filter", string.Empty);
			if(!string.IsNullOrEmpty(tag) && tag == "Hull")
			{
				var hullType = itemContextObj.GetValueOrElse("type", string.Empty);
				this.LoadPaperDoll(hullType);
			}
			else
			if (!string.IsNullOrEmpty(finalItemTypeFilter) && finalItemTypeFilter.Contains("Hull"))
			{
				var hullType = itemContextObj.GetValueOrElse("finalItemType.type", string.Empty);
				this.LoadPaperDoll(hullType);
			}
			else
			if(!string.IsNullOrEmpty(completedObjFilters)  && completedObjFilters.Contains("Hull") )
			{
				var hullType = itemContextObj.GetValueOrElse("completedItem.type", string.Empty);
				this.LoadPaperDoll(hullType);
			}
			
			if(mResearch != null)
			{
				if(mm != null)
				{
					mResearch.ManageModuleController = mm;
				}
				
				mResearch.Init(itemContext);

				if(this.mLabStateBindDispatch != null)
				{
					this.mLabStateBindDispatch.OnBindUpdate += HandleOnResearchStateChange;
				}
				// These are static events, so they have to be removed in OnTaldevexDestroy or the
				// popup stays referenced after it closes.
				ResearchItem.OnResearchStarted += HandleOnResearchStarted;
				ResearchItem.OnResearchComplete += HandleOnResearchComplete;
				
				string objs;
				// Points the cost display at the item's cost entry; for example, a type X gives
				// the path /objects.X.cost.
				if(this.mResearchCostPath != null && itemContextObj.TryGetValue("type", out objs) && !string.IsNullOrEmpty(objs))
				{
					this.mResearchCostPath.Path = StringUtil.EmptyStringBuilder.Append("/objects.").Append(objs).Append(".cost").ToString();
				}
				
				// From here on, itemContextObj is the nested researchItem entry. Its dependsOn and
				// type keys must both be non-empty for the prerequisite list to be built.
				itemContextObj = Context.Root.Get(itemContext + ".researchItem");
				
				string prereqObjs; string type;
				if(itemContextObj.TryGetValue("dependsOn", out prereqObjs) && !string.IsNullOrEmpty(prereqObjs) &&
				   itemContextObj.TryGetValue("type", out type) && !string.IsNullOrEmpty(type))
				{
					this.DisplayPreReqs(prereqObjs, type);
				}
			}
		}

		public void SetContentPath(string path)
		{
			this.mContentPath.Path = path;
		}

		/// <summary>
		/// Only has an effect when the research item is the handheld variant; for any other
		/// ResearchItem nothing happens.
		/// </summary>
		public void SetResearchItemProcess(bool isActive)
		{
			if(this.mResearch is global::Game.UIControllers.ResearchDialogV2.Components.Handheld.HandheldResearchItem)
			{
				var researchItem = this.mResearch as global::Game.UIControllers.ResearchDialogV2.Components.Handheld.HandheldResearchItem;
				if(researchItem != null && researchItem.ResearchProcess != null)
				{
					researchItem.ResearchProcess.SetActive(isActive);
				}
			}
		}
		
		/// <summary>
		/// Removes every handler added in Init. Removing a handler that was never added, as when
		/// Init did not run, leaves a C# event unchanged.
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			if(this.mLabStateBindDispatch != null)
			{
				this.mLabStateBindDispatch.OnBindUpdate -= HandleOnResearchStateChange;
			}
			ResearchItem.OnResearchStarted -= HandleOnResearchStarted;
			ResearchItem.OnResearchComplete -= HandleOnResearchComplete;
			base.OnTaldevexDestroy();
		}

        private void LoadPaperDoll(string hullType)
        {
            if (this.mCurrentPaperDoll != null)
            {
                NGUITools.Destroy(this.mCurrentPaperDoll);
                this.mCurrentPaperDoll = null;
            }

            // Loading is asynchronous; OnHullLoaded receives the prefab plus the hull type passed
            // as user data. For example, type X loads X.prefab from the flipped hull layout
            // folder.
            Singleton<DataManager>.Inst.Load<string>("GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + hullType + ".prefab",
                                          OnHullLoaded, hullType);
        }

        /// <summary>
        /// Spawns the loaded prefab under the paper doll container at the container widget's depth.
        /// When it has a HullSlotGroup, marks it as a paper doll, points its layout texture at
        /// /objects.&lt;type&gt;.layoutPath and fills it with empty slots. Nothing happens if the
        /// container is unassigned.
        /// </summary>
        protected virtual void OnHullLoaded(object obj, string hullType)
        {
            if(this.m_PaperDollContainer == null)
            {
                return;
            }
            GameObject tempObj = obj as GameObject;

            GameObject spawnedObj = NGUITools.AddChild(this.m_PaperDollContainer.gameObject, tempObj);
            NGUITools.AdjustDepth(spawnedObj, m_PaperDollContainer.GetComponent<UIWidget>().depth);
            this.mCurrentPaperDoll = spawnedObj;
            this.mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();

            if (this.mLoadingGroup != null)
            {
                this.mLoadingGroup.PaperDoll = true;
                UITextureComponent texComp = this.mLoadingGroup.LayoutImage.GetComponent<UITextureComponent>();
                if (texComp != null)
                {
                    texComp.SetRootPath("[/objects." + hullType + ".layoutPath]");
                }

                this.mLoadingGroup.NextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
                this.mLoadingGroup.InitPaperDollWithEmptySlots();
            }
        }

		/// <summary>
		/// True when the lab is researching this exact context. Also true when the researching
		/// entry's type equals this item's type, for example both X. False when either type is
		/// missing or empty.
		/// </summary>
		private bool IsCurrentItemResearching()
		{
			if(this.mResearch.mResearchingContextPath.FullContextPath == this.mItemContext)
			{
				return true;
			}
			string researchingType; string itemType;
			if(Context.Root.TryGetValue(this.mResearch.mResearchingContextPath.FullContextPath + ".researching.type", out researchingType)
			   && Context.Root.TryGetValue(this.mItemContext + ".type", out itemType)
			   && !string.IsNullOrEmpty(researchingType) && !string.IsNullOrEmpty(itemType))
			{
				return researchingType == itemType;
			}
			return false;
		}
		
		/// <summary>
		/// Works from the dependency state of typeName. Researchable items show the cost and
		/// re-target the research widget to the primary requirement; items that cannot be built
		/// list their requirements. Items with no dependency tag change nothing.
		/// </summary>
		private void DisplayPreReqs(string prerequisites, string typeName)
		{
			DependencyData dependencies = DependencyUtils.GetDependencies(typeName);
			if(string.IsNullOrEmpty(dependencies.Tag))
			{
				return;
			}
			
			mResearchCostPath.gameObject.SetActive(dependencies.State == DependencyObjectState.Researchable);
			if(dependencies.State == DependencyObjectState.Researchable)
			{
				mResearch.gameObject.SetActive(true);
				mResearch.Init(dependencies.PrimaryRequirementContextString);
			}
			else if(!dependencies.CanBuild)
			{
				ClearPreReqsList();
				for(int i = 0; i < dependencies.RequirementsData.Count; ++i)
				{
					AddPreRequisite(dependencies.RequirementsData[i]);
				}
				mPreReqs.SetActive(true);
				
				if (mResizeLabelsComponent != null)
				{
					mResizeLabelsComponent.InitLabels();
				}
			}
			// Flags the table to reposition its rows on its next update.
			mList.repositionNow = true;
		}
		
		private void ClearPreReqsList()
		{
			if(mPreReqList.Count > 0)
			{
				// Walks backward so removing entries does not shift the ones still to visit.
				for(int i = mPreReqList.Count - 1; i >= 0; i--)
				{
					PrerequisiteItem obj = mPreReqList[i];
					mPreReqList.Remove(obj);
					NGUITools.Destroy(obj.gameObject);
				}
			}
		}
		
		private void AddPreRequisite(RequirementData data)
		{
			GameObject template = mPrereqItemPrefab;
			// Blueprint requirements use their own row prefab; every other tag uses the default
			// one.
			if (data.Tag == "Blueprint")
			{
				template = mPrereqBlueprintItemPrefab;
			}

			if(mNextDepth == -1)
				mNextDepth = NGUITools.CalculateNextDepth(gameObject);
			
			GameObject child = NGUITools.AddChild(this.mList.gameObject, template);
			NGUITools.AdjustDepth(child, this.mNextDepth);
			
			PrerequisiteItem prereqItem = child.GetComponent<PrerequisiteItem>();
			if(prereqItem != null)
			{
				prereqItem.Init(data);
				
				if(this.mPreReqList == null)
				{
					this.mPreReqList = new List<PrerequisiteItem>();
				}
				
				this.mPreReqList.Add(prereqItem);
				
				if(this.mResizeLabelsComponent != null)
				{
					Context prereqItemContext = Context.Root.Get(data.Context);
					// A requirement counts as met when its cur value is at least 1. A missing cur
					// reads as -1 and so counts as not met. Only the label matching that state is
					// added for resizing.
					if(prereqItemContext.GetValueOrElse("cur", -1) >= 1)
					{
						if(prereqItem.MetLabel != null)
						{
							mResizeLabelsComponent.AddLabel(prereqItem.MetLabel);
						}
					}
					else
					{
						if(prereqItem.NotMetLabel != null)
						{
							mResizeLabelsComponent.AddLabel(prereqItem.NotMetLabel);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Reads research.cur from the lab's researching context, defaulting to 0. Any value other
		/// than exactly 1, such as 0.5, refreshes the research widget; 1 hides the widget and the
		/// cost. Nothing happens if the item's context no longer exists.
		/// </summary>
		private void HandleOnResearchStateChange(Context context)
		{
			if(this.mResearch == null)
			{
				return;
			}
			
			Context itemContext = Context.Root.Exists(mItemContext) as Context;
			if(itemContext != null)
			{
				var currentProgress = Context.Root.Get(mResearch.mResearchingContextPath.FullContextPath).GetValueOrElse("research.cur", .0f);
				if(currentProgress != 1)
				{
					this.mResearch.Init(mItemContext);
				}
				else
				{
					this.mResearch.gameObject.SetActive(false);
					if(this.mResearchCostPath != null)
						this.mResearchCostPath.gameObject.SetActive(false);
				}

			}
		}
		
		private void HandleOnResearchStarted()
		{
			if(mResearch != null)
			{
				mResearch.Init(mItemContext);
			}
		}
		
		/// <summary>
		/// When the completed research is this item, hides the research and cost parts and closes
		/// if CloseOnComplete was set. Otherwise the research widget is re-initialised for this
		/// item.
		/// </summary>
		private void HandleOnResearchComplete()
		{
			if (IsCurrentItemResearching())
			{
				if (mResearchCostPath != null)
				{
					mResearchCostPath.gameObject.SetActive(false);
				}
				
				if (mResearch != null)
				{
					mResearch.gameObject.SetActive(false);
				}
				
				if(this.mCloseOnComplete)
				{
					this.BackButtonClose();
				}
			}
			else if(mResearch != null)
			{
				this.mResearch.Init(mItemContext);
			}
		}

        #region UI CallBacks
        public void OnBonusTabClick()
        {
            // Only switches when the hull has internal slots.
            if(mLoadingGroup != null && mLoadingGroup.InternalSlotSCount != 0)
            {
                mLoadingGroup.OnDisplayInternalSlots(false);
            }
        }

        public void OnStatsTabClick()
        {
            if (mLoadingGroup != null)
            {
                mLoadingGroup.OnDisplayHullSlots(false);
            }
        }

        public void OnUpgradeClick()
        {
            string upgradeCompleteType = Context.Root.Get(mItemContext).GetValueOrElse("completedItem.type", string.Empty); ;

            if(!string.IsNullOrEmpty(upgradeCompleteType))
            {
                Singleton<GameEventManager>.Inst.SpawnShipUpgradePopupDialog(upgradeCompleteType);
            }
        }

        /// <summary>
        /// The flip button's Selected state picks the view. Selected shows the alternate state with
        /// internal slots; otherwise the normal state with hull slots.
        /// </summary>
        public void OnToggleView()
        {
            if(mFlipButton != null)
            {
                if(mFlipButton.Selected)
                {
                    mFlipButton.SetState("alternate");
                    OnBonusTabClick();
                }
                else
                {
                    mFlipButton.SetState("normal");
                    OnStatsTabClick();
                }
            }
        }

        #endregion
        /// <summary>
        /// _LastDoNotUse comes after None and the three named kinds, so its value is 4.
        /// </summary>
        enum PREREQ_TYPE
		{
			None = 0,
			Blueprint,
			Research,
			Module,
			_LastDoNotUse
		}
	}
}
