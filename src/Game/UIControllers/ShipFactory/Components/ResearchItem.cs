using System.Collections.Generic;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.ManageModuleDialog;
using Game.UIControllers.ResearchDialogV2.Components;
using Game.UIControllers.SpendConfirmation.InitData;
using UnityEngine;

namespace Game.UIControllers.ShipFactory.Components
{
	/// <summary>
	/// One research entry bound to a lab of matching techType; the static events let any panel
	/// react to research started or completed from any entry.
	/// </summary>
	public class ResearchItem : TaldevexBehaviour, IReceivesDelayedDisposeEnqueue
	{ 
		/// <summary>
		/// Not read by the code shown here.
		/// </summary>
		private const string mLabAvailContext = "labAvailable";
		public ContextPathComponent mResearchingContextPath;
		public ContextPathComponent mResearchContextPath;
		public ContextPathComponent mLabBusyDetection;
		// Reference to parent manage module controller
		public ManageModuleV2Controller ManageModuleController
		{
			set
			{
				mParentManageModuleDialog = value;
			}
		}
		public ManageModuleV2Controller mParentManageModuleDialog; 
		// variables for control
		protected int mResearchLab;
		protected string mType;
		protected List<ModuleController> mResLabs;
		protected string mItemContext;
		private string mModuleType = string.Empty;
		private bool mIsResearching;
		/// <summary>
		/// Created with the item and replaced with a fresh instance when it unregisters, so a
		/// reused item never uses a disposed one.
		/// </summary>
		private ResearchCostModifier mResearchCostModifier = new ResearchCostModifier();

		public bool IsResearching
		{
			get
			{
				return mIsResearching;
			}
		}

		private bool mIsCancelledResearch;
		public bool IsCancelledResearch
		{
			get
			{
				return mIsCancelledResearch;
			}
			set
			{
				mIsCancelledResearch = value;
			}
		}

		public delegate void ResearchComplete();
		public static event ResearchComplete OnResearchComplete;
		public delegate void ResearchStarted();
		public static event ResearchStarted OnResearchStarted;

		// Setting up reference to Research_Labs

		// Getting References
		private void Start()
		{
			// Init may already have collected the labs before Start runs, so collect them only
			// once.
			if (mResLabs == null)
			{
				GetResLabs();
			}
		}

		protected override void OnTaldevexDestroy()
		{
			UnregisterFromResearchLabs();
		}

		public void OnDelayedDisposeEnqueue()
		{
			UnregisterFromResearchLabs();
		}

		/// <summary>
		/// Called both on destroy and on delayed dispose, so every step must tolerate running
		/// twice.
		/// </summary>
		private void UnregisterFromResearchLabs()
		{
			// do not need event handlers
			if (mResLabs != null)
			{
				foreach (ModuleController moduleController in mResLabs)
				{
					if (moduleController != null)
					{
						// Labs hold a handler on this item; without removing it a disposed item
						// would keep raising OnResearchComplete.
						moduleController.OnResearchComplete -= HandleOnResearchComplete;
					}
				}
				mResLabs = null;
			}

			mResearchCostModifier.Dispose();
			mResearchCostModifier = new ResearchCostModifier();
			// Runs base cleanup here, so OnTaldevexDestroy reaches the base through this method.
			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Runs at most once per item; labs built after the first call are never added.
		/// </summary>
		public void GetResLabs()
		{
			if (mResLabs == null)
			{
				mResLabs = new List<ModuleController>();
				ModuleController[] ModuleControllers = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<ModuleController>();
				foreach(ModuleController mc in ModuleControllers)
				{
					// only interested in a state change of research controllers
					Context modContext = Context.Root.Get(mc.FullContextStr);
					string cat;
					// Only live research labs are tracked; the edit copy is skipped so its
					// completion is not counted twice.
					if (modContext.TryGetValue("type.category", out cat) && !string.IsNullOrEmpty(cat) && cat == "research" && !(mc is EditModuleController))
					{
						mResLabs.Add(mc);
						mc.OnResearchComplete += HandleOnResearchComplete;
					}
					else if (mParentManageModuleDialog != null && !string.IsNullOrEmpty(cat) && cat == "research" && mc is EditModuleController)
					{
						// When opened from a manage module dialog, remember which tech type is
						// being edited so actions on that lab can ask for confirmation first.
						mc.CurrentContext.TryGetValue("type.techType", out mModuleType);
					}
				}
			}
		}

		// forward event handler to relevant listeners
		private void HandleOnResearchComplete(string id)
		{
			// offload event to intrested listeners
			if (OnResearchComplete != null)
			{
				OnResearchComplete();
			}
		}

		// Init to set starting state
		public virtual void Init(string path)
		{
			// set up context
			Context context = Context.Root.Get(path);
			mItemContext = path;

			if (mResLabs == null)
			{
				GetResLabs();
			}

			// Getting type of item / info required
			string ty;
			string rType;
			if (context.TryGetValue("type", out mType) && !string.IsNullOrEmpty(mType) &&
				context.TryGetValue("techType", out rType) && !string.IsNullOrEmpty(rType))
			{
				// A queue entry named research_<techType> with a type other than "none" means this
				// research is already running.
				Context buildQueueContext = Context.Root.Get("buildqueues." + "research_" + rType);

				if (buildQueueContext.TryGetValue("type", out ty) && ty != "none")
				{
					// in the queue
					string buildingId;
					// Set Context to this object
					if (buildQueueContext.TryGetValue("buildingId", out buildingId) && !string.IsNullOrEmpty(buildingId))
					{
						// Point the researching view at the building that owns the queue so
						// progress and instant cost come from that lab.
						mResearchingContextPath.Path = "/instances.base." + buildingId;
						SetCurrentLab(rType);
						// The researching state is set only when a buildingId exists; otherwise
						// neither view is switched.
						SetResearch(true);
					}
				}
				else
				{
					// Required Resources
					SetCurrentLab(rType);
					if (mResearchContextPath != null)
					{
						mResearchContextPath.Path = path + ".cost";
					}
					SetResearch(false);
				}
			}

			// Applied on every Init, including for items already researching.
			mResearchCostModifier.Init(mItemContext);
			mResearchCostModifier.CheckAndApplyCostModifier(mItemContext);
		}

		// Setting Active Button
		protected virtual void SetResearch(bool isResearching)
		{
			mIsResearching = isResearching;
			if (mResearchContextPath != null)
			{
				// Exactly one of the research and researching views is shown at a time.
				mResearchContextPath.gameObject.SetActive(!isResearching);
			}
			mResearchingContextPath.gameObject.SetActive(isResearching);
		}

		protected void SetCurrentLab(string techType)
		{
			// setting up basic reference
			mResearchLab = -1;

			if (mResLabs == null)
			{
				GetResLabs();		
			}

			for (int i = 0; i < mResLabs.Count; i++)
			{
				string type;
				// finding free lab
				mResLabs[i].CurrentContext.TryGetValue("type.techType", out type);
				// When several labs match, the last one wins.
				if (!string.IsNullOrEmpty(type) && type == techType)
				{
					mResearchLab = i;
					mLabBusyDetection.Path = "/" + mResLabs[i].FullContextStr;
				}
			}
		}

		// Button Click Registers
		public void OnResearchClicked()
		{
			// if there are no free labs, just ignore
			if (mResearchLab == -1)
			{
				return;
			}
		
			// first, check to see if the user is currently looking at a research module with the same type as this research
			if (!string.IsNullOrEmpty(mModuleType))
			{
				string curEditingLab;
				mResLabs[mResearchLab].CurrentContext.TryGetValue("type.techType", out curEditingLab);
				// Starting research on the lab being edited needs the edit view removed, so ask
				// the player first.
				if (!string.IsNullOrEmpty(curEditingLab) && mModuleType == curEditingLab)
				{
					// spawn a popup to confirm
					GenericPopupDialogController.ButtonSetup[] buttonSetups = new GenericPopupDialogController.ButtonSetup[]
					{
						new GenericPopupDialogController.ButtonSetup 
						{ 
							buttonType = GenericPopupDialogController.ButtonType.Gold,
							label = "[/s.ok:U]",
							id = "ok",
							contextpath = string.Empty 
						},
						new GenericPopupDialogController.ButtonSetup 
						{
							buttonType = GenericPopupDialogController.ButtonType.GenBlue,
							label = "[/s.contextbutton_cancel:U]",
							id = "cancel",
							contextpath = string.Empty 
						}
					};
				
					string message = Context.Root.Process("[/s.unity_manage_research_module_research_alert]");
				
					Singleton<GameEventManager>.Inst.AddPopupDialog(
						"START_INLAB_RESEARCH", 
						"[/s.common_unity_button_startresearch]", 
						message, 
						buttonSetups, 
						Call.Make<GameObject>(EditingLabPopupConfirmationClick), 
						true, 
						false, 
						"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
						RootView.LAYER_WARNING_DIALOGS, 
						0, 
						string.Empty
						);
					
					// The build is sent only from the popup callback in this case.
					return;
				}
			}

			// not looking at one, just proceed
			Singleton<RootView>.Inst.BaseComms.BuildVia(mResLabs[mResearchLab].Id, mType, false);

			// offload event to intrested listeners
			if (OnResearchStarted != null)
			{
				OnResearchStarted();
			}
		}

		public void EditingLabPopupConfirmationClick(GameObject g)
		{
			string name = g.name;
			
			// The popup reports the pressed button through its GameObject name, matching the ids
			// set above.
			if (name == "ok")
			{
				if (mParentManageModuleDialog != null)
				{
					// destroy module before confirming build
					mParentManageModuleDialog.DeleteModuleController();
					Singleton<RootView>.Inst.BaseComms.BuildVia(mResLabs[mResearchLab].Id, mType, false);
					Singleton<UIManager>.Inst.CloseAll(false);
				}
			}
		}	
	
		public void EditingLabPopupgetResConfirmationClick(GameObject g)
		{
			string name = g.name;
			
			if (name == "ok")
			{
				// destroy module before confirming build
				mParentManageModuleDialog.DeleteModuleController ();
				Singleton<RootView>.Inst.BaseComms.PurchaseResourcesForResearch(mResLabs[mResearchLab].Id, mType);
				Singleton<UIManager>.Inst.CloseAll(false);
			}
		}	

		public virtual void OnResearchInstantClicked()
		{
			// if there are no free labs, just ignore
			if (mResearchLab == -1)
			{
				return;
			}

			Context researchContext = Context.Root.Get("objects." + mType);
			int cost = researchContext.GetValueOrElse("cost.Coins", 0);
			// Only a coin cost needs a spend confirmation; a free instant research goes straight
			// through.
			if (cost > 0)
			{
				// if its free ignore cost confirmation
				var contextMenuDialog = Singleton<UIManager>.Inst.GetDialogPackageWithTag("ContextMenu").DialogObj;
				Singleton<UIManager>.Inst.QueueDialog(new SpendConfirmInitData(cost, Call.Make(OnInstantResearchConfirmed), contextMenuDialog, "research_instant"));
			}
			else
			{
				// first, check to see if the user is currently looking at a research module with the same type as this research
				if (!string.IsNullOrEmpty(mModuleType))
				{
					string curEditingLab;
					mResLabs[mResearchLab].CurrentContext.TryGetValue("type.techType", out curEditingLab);
					if (!string.IsNullOrEmpty(curEditingLab) && mModuleType == curEditingLab)
					{
						// Instant builds on the edited lab go through the edit controller's id
						// rather than the live lab.
						string labId = mParentManageModuleDialog.EditModuleController.Id;
						Singleton<RootView>.Inst.BaseComms.BuildVia(labId, mType, true);
						
						// offload event to intrested listeners
						if (OnResearchStarted != null)
						{
							OnResearchStarted();
						}
						
						// offload event to intrested listeners
						if (OnResearchComplete != null)
						{
							// Instant research counts as finished, so Started and Complete both
							// fire in that order.
							OnResearchComplete();
						}
						
						return;
					}
				}
					
				// not looking at one, just proceed
				Singleton<RootView>.Inst.BaseComms.BuildVia(mResLabs[mResearchLab].Id, mType, true);
				
				// offload event to intrested listeners
				if (OnResearchStarted != null)
				{
					OnResearchStarted();
				}
				
				// offload event to intrested listeners
				if (OnResearchComplete != null)
				{
					OnResearchComplete();
				}
			}
		}

		/// <summary>
		/// Same routing as the free path of OnResearchInstantClicked, run after the spend is
		/// confirmed.
		/// </summary>
		private void OnInstantResearchConfirmed()
		{
			// first, check to see if the user is currently looking at a research module with the same type as this research
			if (!string.IsNullOrEmpty(mModuleType))
			{
				string curEditingLab;
				mResLabs[mResearchLab].CurrentContext.TryGetValue("type.techType", out curEditingLab);
				if (!string.IsNullOrEmpty(curEditingLab) && mModuleType == curEditingLab)
				{
					string labId = mParentManageModuleDialog.EditModuleController.Id;
					Singleton<RootView>.Inst.BaseComms.BuildVia(labId, mType, true);
					
					// offload event to interested listeners
					if (OnResearchStarted != null)
					{
						OnResearchStarted();
					}
					
					// offload event to interested listeners
					if (OnResearchComplete != null)
					{
						OnResearchComplete();
					}
					
					return;
				}
			}
			
			// not looking at one, just proceed
			Singleton<RootView>.Inst.BaseComms.BuildVia(mResLabs[mResearchLab].Id, mType, true);
			
			// offload event to interested listeners
			if (OnResearchStarted != null)
			{
				OnResearchStarted();
			}
			
			// offload event to interested listeners
			if (OnResearchComplete != null)
			{
				OnResearchComplete();
			}
		}

		public void OnGetResourcesResearchClicked()
		{
			// if there are no free labs, just ignore
			if (mResearchLab == -1)
			{
				return;
			}

			// first, check to see if the user is currently looking at a research module with the same type as this research
			if (!string.IsNullOrEmpty(mModuleType))
			{
				string curEditingLab;
				mResLabs[mResearchLab].CurrentContext.TryGetValue("type.techType", out curEditingLab);
				if (!string.IsNullOrEmpty(curEditingLab) && mModuleType == curEditingLab)
				{
					// spawn a popup to confirm
					GenericPopupDialogController.ButtonSetup[] buttonSetups = new GenericPopupDialogController.ButtonSetup[]
					{
						new GenericPopupDialogController.ButtonSetup 
						{ 
							buttonType = GenericPopupDialogController.ButtonType.Gold,
							label = "[/s.ok:U]",
							id = "ok",
							contextpath = string.Empty 
						},
						new GenericPopupDialogController.ButtonSetup 
						{
							buttonType = GenericPopupDialogController.ButtonType.GenBlue,
							label = "[/s.contextbutton_cancel:U]",
							id = "cancel",
							contextpath = string.Empty 
						}
					};
					
					string message = Context.Root.Process("[/s.unity_manage_research_module_research_alert]");
					
					Singleton<GameEventManager>.Inst.AddPopupDialog(
						"START_INLAB_RESEARCH", 
						"[/s.common_unity_button_startresearch]", 
						message, 
						buttonSetups, 
						Call.Make<GameObject>(EditingLabPopupgetResConfirmationClick), 
						true, 
						false, 
						"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
						RootView.LAYER_WARNING_DIALOGS, 
						0, 
						string.Empty
						);
					
					return;
				}
			}

			// not looking at one, just proceed
			Singleton<RootView>.Inst.BaseComms.PurchaseResourcesForResearch(mResLabs[mResearchLab].Id, mType);
		}

		public void OnAccelCurProcessClicked()
		{
			// if there are no free labs, just ignore
			if (mResearchLab == -1)
			{
				return;
			}

			string activeQueue = Singleton<RootView>.Inst.QueueAgent.GetActiveQueueFromModule (mResLabs[mResearchLab]);

			int coins = Context.Root.Get(mResearchingContextPath.FullContextPath).GetValueOrElse("research.instCost", 0);
			// Not read by the code shown here.
			int queueInstCost = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("/buildqueues.").Append(activeQueue).Append(".build.instCost").ToString(), 0);

			if (coins > 0)
			{
				// if its free ignore cost confirmation
				var contextMenuDialog = Singleton<UIManager>.Inst.GetDialogPackageWithTag("ContextMenu").DialogObj;
				Singleton<UIManager>.Inst.QueueDialog(new SpendConfirmInitData(coins, Call.Make(OnConfirmAccelProcess), contextMenuDialog, "research_accelerate"));
			}
			else
			{
				Singleton<RootView>.Inst.BaseComms.AccelProcess(mResLabs[mResearchLab].Id, mResLabs [mResearchLab].GetCurrentStateTag());

				// check to instant complete research window
				if (Context.Root.Get(mResearchingContextPath.FullContextPath).GetValueOrElse("research.instCost", 0) <= Context.Root.Get("instances.base").GetValueOrElse("Coins.cur", 0))
				{
					if (OnResearchComplete != null)
					{
						OnResearchComplete();
					}
				}
			}
		}

		private void OnConfirmAccelProcess()
		{
			Singleton<RootView>.Inst.BaseComms.AccelProcess(mResLabs[mResearchLab].Id, mResLabs [mResearchLab].GetCurrentStateTag());

			// check to instant complete research window
			if (Context.Root.Get(mResearchingContextPath.FullContextPath).GetValueOrElse("research.instCost", 0) <= Context.Root.Get("instances.base").GetValueOrElse("Coins.cur", 0))
			{
				if (OnResearchComplete != null)
				{
					OnResearchComplete();
				}
			}
		}
	
		public void OnCancelCurProcessClicked()
		{
			// if there are no free labs, just ignore
			if (mResearchLab == -1)
			{
				return;
			}

			// Set before the cancel request; a later bind update on the ship factory panel resets
			// it to false.
			IsCancelledResearch = true;
			Singleton<RootView>.Inst.OnCancelProcess(mResLabs[mResearchLab], mResLabs [mResearchLab].GetCurrentStateTag());
		}
	}
}
