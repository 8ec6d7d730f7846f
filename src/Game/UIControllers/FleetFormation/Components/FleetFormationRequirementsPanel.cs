/*
 * Shows what is still needed before a formation can be equipped. Init hides the prerequisite list,
 * equip button, blueprint purchase panel and description. It then resolves the context at
 * PathComponent's path, re-subscribes to the completion event of the blueprint controller for that
 * context's type, and reveals the section that fits. When the blueprint finishes,
 * OnBlueprintComplete reruns Init with mForceRefresh set, so the dependency check is skipped and
 * the equip state is shown.
 */
using System.Collections.Generic;

using Game.Entity;
using Game.Utils;
using Game.Controllers.Base;
using Game.UIControllers.ShipFactory.Components;
using Lib.Core.Components;
using Lib.Engine.Components;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.UIControllers.FleetFormation.Components
{
	public class FleetFormationRequirementsPanel : TaldevexBehaviour
	{
		[SerializeField] private ContextPathComponent PathComponent  = null;
		[SerializeField] private GameObject  mPreReqs				 = null;
		[SerializeField] private GameObject  mEquipButton			 = null;
		[SerializeField] private BuyBlueprint mBlueprint			 = null;
		[SerializeField] private GameObject  mDescription			 = null;
		[SerializeField] private GameObject	 mPrereqItemPrefab   	 = null;
		[SerializeField] private GameObject	 mPrereqBlueprintItemPrefab = null;
		[SerializeField] private UITable     mPreReqTable   		 = null;
		
		/// <summary>
		/// Items currently in mPreReqTable; rebuilt by ClearPreReqsList and AddPreRequisite.
		/// </summary>
		private List<PrerequisiteItem>       mPreReqList			 = new List<PrerequisiteItem>();
		/// <summary>
		/// -1 means not yet computed; AddPreRequisite computes it once and gives every later item
		/// that same depth.
		/// </summary>
		private int                          mNextDepth				 = -1;
		
		private BlueprintController			mCurBlueprintController = null;
		private bool						mForceRefresh			= false;		// We use this to make a second pass at calculating the requirements and override the state calculation
		
		
		public void Init ()
		{
			mPreReqs.SetActive (false);
			mEquipButton.SetActive (false);
			mBlueprint.gameObject.SetActive (false);
			
			if (mDescription != null)
			{
				mDescription.SetActive (false);
			}
			
			string path = StringUtil.EmptyStringBuilder.Append (PathComponent.FullContextPath).ToString();
			Context context = Context.Root.Get (path);
			
			// Unsubscribes from the previous blueprint controller before subscribing again, so
			// repeated Init calls, including the one from OnBlueprintComplete, don't stack
			// handlers.
			DeregisterBlueprintControllerEvent();
			RegisterBlueprintControllerEvent (context);
			
			InitPanelVisuals();
		}
		
		protected override void OnTaldevexDestroy ()
		{
			DeregisterBlueprintControllerEvent();
			base.OnTaldevexDestroy ();
		}
		
		private void RegisterBlueprintControllerEvent (Context context)
		{
			string blueprintType;
			if (context.TryGetValue ("type", out blueprintType) && !string.IsNullOrEmpty (blueprintType))
			{
				// For example a type "X" is fetched as blueprint "BLU_X".
				mCurBlueprintController = Singleton<RootView>.Inst.BaseControl.GetBlueprint (StringUtil.EmptyStringBuilder.Append ("BLU_").Append (blueprintType).ToString ());
			}
			
			if (mCurBlueprintController != null)
			{
				mCurBlueprintController.OnBlueprintComplete += OnBlueprintComplete;
			}
		}
		
		private void DeregisterBlueprintControllerEvent ()
		{
			if (mCurBlueprintController != null)
			{
				mCurBlueprintController.OnBlueprintComplete -= OnBlueprintComplete;
			}
		}
		/// <summary>
		/// Runs when the watched blueprint completes; forcing the refresh makes InitPanelVisuals go
		/// straight to the equip state.
		/// </summary>
		public void OnBlueprintComplete (string type)
		{
			mForceRefresh = true;
			Init();
		}
	
		private void InitPanelVisuals()
		{
			string path = StringUtil.EmptyStringBuilder.Append (PathComponent.FullContextPath).ToString();
			Context context = Context.Root.Get (path);
			
			string dependsOn = context.GetValueOrElse ("dependsOn", string.Empty);
			string typeName  = context.GetValueOrElse ("type", string.Empty);
				
			// Only check dependencies if there was a preqreuistes string (i.e. "dependsOn")
			// And a blueprint object exists
			int currentValue = context.GetValueOrElse ("cur", -1);
			// The prerequisite check runs only when cur is exactly 0. A missing cur (-1), any
			// positive value, or a forced refresh shows the equip button and description instead.
			if (!string.IsNullOrEmpty (dependsOn) && !string.IsNullOrEmpty (typeName) && currentValue == 0 && !mForceRefresh)
			{
				DisplayPreReqs (dependsOn, typeName);
			}
			else
			{
				mEquipButton.SetActive (true);
				
				if (mDescription != null)
				{
					mDescription.SetActive (true);
				}
			}
			
			// Cleared here so the override lasts only for the single pass triggered by
			// OnBlueprintComplete.
			mForceRefresh = false;
		}
	
		private void DisplayPreReqs (string prerequisites, string typeName)
		{
			DependencyData dependencies	= DependencyUtils.GetDependencies (typeName);
		
			// Four outcomes: with no dependency tag nothing is shown and the method returns before
			// the table is repositioned; an unfinished blueprint shows the purchase panel; unmet
			// requirements rebuild and show the list; otherwise the equip button and description
			// appear.
			if (string.IsNullOrEmpty(dependencies.Tag))
			{
				return;
			}
			else if (dependencies.State == DependencyObjectState.UnfinishedBlueprint)
			{
				mBlueprint.Init (dependencies.PrimaryRequirementContextString);
				mBlueprint.gameObject.SetActive (true);
			}
			else if (!dependencies.CanBuild)
			{
				ClearPreReqsList ();
				for (int i = 0; i < dependencies.RequirementsData.Count; i++)
				{
					AddPreRequisite (dependencies.RequirementsData [i]);
				}
		
				mPreReqs.SetActive (true);
			}
			else
			{
				mEquipButton.SetActive (true);
				if (mDescription != null)
				{
					mDescription.SetActive (true);
				}
			}
			
			mPreReqTable.Reposition ();
		}

		private void ClearPreReqsList ()
		{
			if (mPreReqList.Count > 0)
			{
				// Walking backwards keeps the indexes of unvisited items valid while entries are
				// removed.
				for (int i = mPreReqList.Count - 1; i >= 0; --i)
				{
					PrerequisiteItem item = mPreReqList[i];
					mPreReqList.Remove (item);
					NGUITools.Destroy (item.gameObject);
				}
			}
		}
	
		private void AddPreRequisite (RequirementData data)
		{
			GameObject prefab = mPrereqItemPrefab;
			// Blueprint requirements use their own prefab; every other tag uses mPrereqItemPrefab.
			if (data.Tag == "Blueprint")
			{
				prefab = mPrereqBlueprintItemPrefab;
			}
			
			if (mNextDepth == -1)
			{
				mNextDepth = NGUITools.CalculateNextDepth (gameObject);
			}
			
			GameObject itemGO = NGUITools.AddChild (mPreReqTable.gameObject, prefab);
			NGUITools.AdjustDepth (itemGO, mNextDepth);
		
			PrerequisiteItem requirementItem = itemGO.GetComponent<PrerequisiteItem>();
			// A child without a PrerequisiteItem component stays in the table but is not tracked,
			// so ClearPreReqsList won't destroy it.
			if (requirementItem != null)
			{
				requirementItem.Init (data);
				if (mPreReqList == null)
				{
					mPreReqList = new List<PrerequisiteItem>();
				}
				mPreReqList.Add (requirementItem);
			}
		}
	}
}
