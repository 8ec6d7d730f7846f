/*
 * Points a HUD mission button at one mission by binding its GameObject's context to a path under
 * the MissionsController's context. The controller is found lazily through the root view's base
 * control, and its mission-change event reruns LoadMissionList, as do Awake and OnEnable. Awake
 * clears the shared root key "hud.lastSelectedMission" before the first load, so a mission is
 * picked from the controller's own context unless that key is set elsewhere. When nothing matches,
 * the breadcrumb count drops to zero.
 */
using UnityEngine;
using Game.Controllers.Base;
using Lib.Core.Components;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Entity;

public class DesktopMissionsHUDButton : TaldevexBehaviour
{
	#region Variables
	protected MissionsController mMissionController;

	[SerializeField]
	protected UIControllers.Breadcrumb.BreadcrumbCounterController mBreadcrumbController;
	#endregion

	#region unity methods
	protected void Awake() 
	{
		RegisterMissionsController();
		Context.Root["hud.lastSelectedMission"] = string.Empty;
		LoadMissionList();
	}

	protected override void OnTaldevexDestroy()
	{
		UnregisterMissionsController();

		base.OnTaldevexDestroy();
	}

	protected void OnEnable()
	{
		LoadMissionList();
	}
	private void OnTargetMissionChanged(Context obj)
	{
		LoadMissionList();
	}
	#endregion

	#region instance methods
	protected virtual void RegisterMissionsController()
	{
		if(Singleton<RootView>.Inst.BaseControl != null)
		{
			// Dropping any earlier controller's handlers first keeps a repeat call from
			// subscribing twice or leaving a stale controller hooked up.
			UnregisterMissionsController();

			mMissionController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();
			if(mMissionController != null)
			{
				mMissionController.OnMissionsChanged += LoadMissionList;
				mMissionController.OnDisposed += OnMissionsControllerDisposed;
			}
		}
	}

	protected virtual void UnregisterMissionsController()
	{
		if(mMissionController != null)
		{
			mMissionController.OnMissionsChanged -= LoadMissionList;
			mMissionController.OnDisposed -= OnMissionsControllerDisposed;
		}

		mMissionController = null;
	}

	private void OnMissionsControllerDisposed()
	{
		UnregisterMissionsController();
	}

	protected void LoadMissionList()
	{
		// Registration is retried here because the base control may not exist yet when Awake runs;
		// without a controller the call does nothing.
		if(mMissionController == null)
		{
			RegisterMissionsController();

			if(mMissionController == null)
			{
				return;
			}
		}

		string target;
		if(!Context.Root.TryGetValue("hud.lastSelectedMission", out target) || string.IsNullOrEmpty(target))
		{
			target = "none";
		}

		if(target != "none")
		{
			SetDisplayedMission(target);
			return;
		}

		foreach(string key in mMissionController.CurrentContext.Keys)
		{
			// Both branches below pick this key, so the first MIS_ or SCRIPT_ key the enumeration
			// yields with a non-empty state wins.
			if(key.Contains("MIS_") || key.Contains("SCRIPT_"))
			{
				Context mission = mMissionController.CurrentContext.Get(key);
				string state;
				if(mission.TryGetValue("state", out state) && !string.IsNullOrEmpty(state))
				{
					if(state != "claim" && state != "hide" && state == "complete")
					{
						SetDisplayedMission(key);
						return;
					}
					else
					{
						// just take whatever mission shows up first - for now.

						SetDisplayedMission(key);
						return;
					}
				}
			}
		}

		// if we don't have any more missions to set the breadcrumb with, at least make sure all the info is up to date in case this is getting called early on the game load.
		if(target != "none")
		{
			SetDisplayedMission(target);
		}
		else if(mBreadcrumbController != null)
		{
			mBreadcrumbController.CurrentCount = 0;
		}
	}

	protected void SetDisplayedMission(string missionName)
	{
		// Builds "<FullContextStr>.<missionName>"; callers must already hold a controller, since
		// mMissionController is read here without a null check.
		gameObject.SetContext(StringUtil.EmptyStringBuilder.Append(mMissionController.FullContextStr).Append(".").Append(missionName).ToString());
	}
	#endregion
}
