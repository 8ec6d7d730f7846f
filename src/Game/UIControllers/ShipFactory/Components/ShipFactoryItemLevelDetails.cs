/*
 * Shows what stands between the player and building the item at a context path: a research button,
 * a blueprint purchase, or a grid of prerequisite rows. SetContext and RefreshPanel both hide all
 * three sections and then call InitPanelVisuals, which reads the item's "cb" value and, unless it
 * is Unlocked, asks DependencyUtils for the dependency and shows the matching section. Redraws
 * come from context changes on mContextPath, bind updates from the two dispatch components, and
 * the static research and blueprint events. Research labs are collected once in Start and searched
 * by techType when research starts.
 */
using System.Collections.Generic;
using Lib.Core.Components;
using Lib.Core.Utils;
using Game.UIControllers.Common;
using Game.UIControllers.Common.SingleI;
using Game.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Controllers;
using Game.Entity;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.UIControllers.ShipFactoryDialog.Components;
using Game.Controllers.Base;
using UnityEngine;


namespace Game.UIControllers.ShipFactory.Components
{
	public class ShipFactoryItemLevelDetails : ItemStatsPanel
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
		private GameObject mPreReqs;
		[SerializeField]
		private ResearchItem mResearch;
		[SerializeField]
		private BuyBlueprint mBlueprint;
		/// <summary>
		/// Rows currently in the grid; ClearPreReqsList destroys them before a new set is built.
		/// </summary>
		private List<PrerequisiteItem> mPreReqList = new List<PrerequisiteItem>();
		[SerializeField]
		private GameObject mPrereqItemPrefab;
		[SerializeField]
		private GameObject mPrereqBlueprintItemPrefab;
		[SerializeField]
		private UIGrid mList;
		[SerializeField]
		private ContextBindDispatchComponent mBindDispatchComp;
		[SerializeField]
		private ContextBindDispatchComponent mItemBasedBindDispatchComp;

		/// <summary>
		/// Bind string currently attached to mItemBasedBindDispatchComp, or empty when none is
		/// attached; SetupItemBindDispatch compares against it to skip rebinding.
		/// </summary>
		private string mLastItemBasedBindDisapatch = string.Empty;
		private List<ModuleController> mResLabs;
		/// <summary>
		/// -1 means the depth has not been worked out yet; it is computed on the first added row
		/// and reused for every later row.
		/// </summary>
		private int mNextDepth = -1;

		private void Start()
		{
			RegisterToEvents ();
			// Keeps only modules whose "type.category" is "research" and that are not an
			// EditModuleController.
			if (mResLabs == null)
			{
				// Getting References
				mResLabs = new List<ModuleController>();
				ModuleController[] ModuleControllers = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<ModuleController>();
				foreach (ModuleController mc in ModuleControllers)
				{
					// only interested in a state change of research controllers
					Context modContext = Context.Root.Get(mc.FullContextStr);
					string cat;
					if (modContext.TryGetValue("type.category", out cat) &&
						!string.IsNullOrEmpty(cat) && cat == "research" &&
						!(mc is EditModuleController))
					{
						mResLabs.Add(mc);
					}
				}
			}
		}

		protected override void OnTaldevexDestroy()
		{
			UnregisterFromEvents();
			ClearItemBindDispatch();
			base.OnTaldevexDestroy();
		}

		private void RegisterToEvents()
		{
			// Unsubscribing first means a repeated call never attaches the handlers twice.
			UnregisterFromEvents();
			mContextPath.OnContextChanged += RefreshPanel;
			mBindDispatchComp.OnBindUpdate += OnBindUpdate;
			ResearchItem.OnResearchStarted += ResearchStarted;
			ResearchItem.OnResearchComplete += OnResComplete;
			BuyBlueprint.OnBuyAllBlueprintPieces += OnResComplete;
		}

		private void UnregisterFromEvents()
		{
			ResearchItem.OnResearchStarted -= ResearchStarted;
			mBindDispatchComp.OnBindUpdate -= OnBindUpdate;
			ResearchItem.OnResearchComplete -= OnResComplete;
			BuyBlueprint.OnBuyAllBlueprintPieces -= OnResComplete;
		}

		private void SetupItemBindDispatch(string bind)
		{
			// The same bind string is already live, so the handler is not added a second time.
			if (mLastItemBasedBindDisapatch == bind)
			{
				return;
			}

			ClearItemBindDispatch();

			mItemBasedBindDispatchComp.SetBindString(bind);
			mItemBasedBindDispatchComp.OnBindUpdate += OnBindUpdate;
			mLastItemBasedBindDisapatch = bind;
		}

		private void ClearItemBindDispatch()
		{
			if (mItemBasedBindDispatchComp != null)
			{
				mItemBasedBindDispatchComp.OnBindUpdate -= OnBindUpdate;
			}

			mLastItemBasedBindDisapatch = string.Empty;
		}

		public void ResearchStarted()
		{
			// The current item is cast to ItemSlotTypeByContext, and the lab passed may be null
			// when GetCurentLab finds no match.
			if (CurrentItem != null)
			{
				(CurrentItem as ItemSlotTypeByContext).StartResearchingItem(GetCurentLab());
			}
		}

		private ModuleController GetCurentLab()
		{
			string type;
			// Returns the first research lab whose "type.techType" equals the item's "techType",
			// or null if the item has no techType or no lab matches.
			if (Context.Root.TryGetValue(mContextPath.Path + ".techType", out type) && !string.IsNullOrEmpty(type))
			{
				for (int i = 0; i < mResLabs.Count; i++)
				{
					string curEditingLab;
					mResLabs[i].CurrentContext.TryGetValue("type.techType", out curEditingLab);
					if (!string.IsNullOrEmpty(curEditingLab) && curEditingLab == type)
					{
						return mResLabs[i];
					}
				}
			}

			return null;
		}

		private void OnResComplete()
		{
			// Refres panel when research is complete
			RefreshPanel();
		}

		private void OnBindUpdate(Context context)
		{
			// Any bind change clears the research item's cancelled flag before the panel is
			// redrawn.
			mResearch.IsCancelledResearch = false;
			RefreshPanel();
		}

		//Function called by main ship factory when building tab is selected
		[ContextMenu("RefreshPanel")]
		public void RefreshPanel()
		{
			// All three sections are hidden first so that only the one chosen by DisplayPreRequs
			// ends up visible.
			mPreReqs.SetActive(false);
			mResearch.gameObject.SetActive(false);
			mBlueprint.gameObject.SetActive(false);
			InitPanelVisuals(mContextPath.Path);
		}

		public override void SetContext(string context)
		{
			mPreReqs.SetActive(false);
			mResearch.gameObject.SetActive(false);
			mBlueprint.gameObject.SetActive(false);
			// The path and stats list are updated before the visuals, so the later RefreshPanel
			// calls read this context.
			mContextPath.Path = context;
			mStats.InitStatsList(context);
			InitPanelVisuals(context);
		}

		private void InitPanelVisuals(string context)
		{
			Context ct = Context.Root.Get(context);
			int canBuild = ct.GetValueOrElse("cb", 0);
			// "cb" is compared as an int against DependencyObjectState.Unlocked; an unlocked item
			// shows no prerequisites and drops the item binding.
			if (canBuild == (int)DependencyObjectState.Unlocked)
			{
				mPreReqs.SetActive (false);
				ClearItemBindDispatch();
			}
			else
			{
				string dependson;
				string type;
				// Both "dependsOn" and "type" must be present and non-empty before any
				// prerequisite is shown.
				if (ct.TryGetValue ("dependsOn", out dependson) && ct.TryGetValue ("type", out type) &&
				    !string.IsNullOrEmpty (dependson) && !string.IsNullOrEmpty (type)) 
				{
					DisplayPreRequs (type, dependson);
				}
				else
				{
					// there is no dependency, just clear the binding dispatch
					ClearItemBindDispatch();
				}
			}
		}

		private void DisplayPreRequs(string typeName, string prerequisites)
		{
			DependencyData dependency = DependencyUtils.GetDependencies(typeName);		
			// An empty tag returns early, leaving every section hidden and the grid not
			// repositioned.
			if(string.IsNullOrEmpty(dependency.Tag))
			{
				return;	
			}
			
			// display corresponding UI
			if (dependency.State == DependencyObjectState.Researchable)
			{
				//Right Most Item
				mResearch.gameObject.SetActive(true);
				// Binding to the requirement's "cb" means a change there fires OnBindUpdate and
				// redraws; a requirement path P gives the bind string "[P.cb]".
				mResearch.Init (dependency.PrimaryRequirementContextString);
				SetupItemBindDispatch("[" + dependency.PrimaryRequirementContextString + ".cb]");
			}
			else if (dependency.State == DependencyObjectState.UnfinishedBlueprint)
			{
				// Same binding rule as the research case, so finishing the blueprint refreshes the
				// panel.
				mBlueprint.Init (dependency.PrimaryRequirementContextString);
				mBlueprint.gameObject.SetActive(true);
				SetupItemBindDispatch("[" + dependency.PrimaryRequirementContextString + ".cb]");
			}
			else if (!dependency.CanBuild && dependency.State != DependencyObjectState.UndiscoveredBlueprint)
			{
				// Reached only when the item cannot be built and is not an undiscovered blueprint;
				// the old rows are removed and one row is added per requirement.
				ClearItemBindDispatch();
				ClearPreReqsList();			

				for(int i = 0; i < dependency.RequirementsData.Count; i++)
				{
					// foreach requirement add a dependency row
					AddPreRequisite(dependency.RequirementsData[i]);
				}
			
				mPreReqs.SetActive (true);
			}
			else
			{
				// no display requirements, hence nothing to bind
				ClearItemBindDispatch();
			}

			// The grid is laid out again after any of the branches above.
			mList.Reposition();
		}

		private void ClearPreReqsList()
		{
			// Remove everything in list in reverse order
			if (mPreReqList.Count > 0)
			{
				// Walking backwards keeps the indices still to be visited valid while entries are
				// removed.
				for(int i = mPreReqList.Count - 1; i >= 0; i--)
				{
					//Destroy Prereqitem
					PrerequisiteItem prerequisite = mPreReqList[i];
					mPreReqList.Remove(prerequisite);
					NGUITools.Destroy(prerequisite.gameObject);
				}
			}
		}
		private void AddPreRequisite(RequirementData data)
		{
			//Storing and Reading of Display
			GameObject newPrereqItem = mPrereqItemPrefab;
			// A requirement tagged "Blueprint" uses the blueprint row prefab, and every other tag
			// uses the generic one.
			if (data.Tag == "Blueprint")
			{
				newPrereqItem = mPrereqBlueprintItemPrefab;			
			}
			
			// Adding child in a way that respects depth
			if(mNextDepth == -1)
			{
				// The depth is calculated once from this panel, and every row is then given that
				// same depth.
				mNextDepth = NGUITools.CalculateNextDepth(this.gameObject);
			}
			GameObject child = NGUITools.AddChild(mList.gameObject, newPrereqItem);
			NGUITools.AdjustDepth(child, mNextDepth);
			
			
			//Register New PREREQ
			PrerequisiteItem pr = child.GetComponent<PrerequisiteItem>();
			// Only rows that carry a PrerequisiteItem are tracked in mPreReqList, so only those
			// are destroyed by ClearPreReqsList.
			if(pr != null)
			{
				pr.Init (data);
				if (mPreReqList == null)
				{
					mPreReqList = new List<PrerequisiteItem>();
				}
				mPreReqList.Add(pr);	
			}
		}
	}
}
