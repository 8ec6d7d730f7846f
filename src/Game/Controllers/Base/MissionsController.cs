using System;
using System.Text;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Entity;
using Game.UIControllers;


namespace Game.Controllers.Base
{
	/// <summary>
	/// This doesn't control Missions, it receives state from Server and uses it.
	/// </summary>
	public class MissionsController : BaseObjectController
	{
		//used by tipjar
		public static string MISSION_TARGET_OLD = "CARGO";
		public static string MISSION_TARGET_ANYTHING = "_";
		public static string MISSION_TARGET_CARGO = "npcFlt";
		public static string MISSION_TARGET_ANTIMATTER = "antFlt";
		public static string MISSION_TARGET_VEGA = "vegFlt";
		public static string MISSION_TARGET_VSEC = "vscFlt";

		List<string> mCompletedMissionIds;

		// delegates..
		public Action OnMissionsChanged = null;
		public Action OnMissionsClaimed = null;
		public Action<List<string>> OnCompletedMissionsChanged = null;
		public Action<string> OnMissionStorageWarning = null;

		public List<string> CompletedMissionIds
		{
			get { return mCompletedMissionIds; }
		}

		/// <summary>
		/// Get the name of the current mission context for this mission (the var has the same
		/// name as the add, but is actually level dependend).
		/// </summary>
		/// <param name="missionId"></param>
		/// <returns></returns>
		public static string GetMissionContextString(BaseController baseController, string missionId)
		{
			// get the middle string
			int level = baseController.GameFeatures.GetState("missions");

			// work out the base var for this mission under mission
			StringBuilder sb = new StringBuilder();
			sb.Append("missions.").Append(missionId);

			// look under missions for the highest level which doesn't exceed that
			int highest = 0;
			IContext data = Context.Root.Exists(sb.ToString());
			if (data is Context)
			{
				Context dataMissions = (Context) data;
				foreach (string i in dataMissions.Keys)
				{
					// Every child key must be an integer, or Int32.Parse throws.
					int j = Int32.Parse(i);
					if (j > highest && j <= level)
					{
						highest = j;
					}
				}
			}

			// whole var
			sb.Append(".").Append(highest);
			return sb.ToString();
		}

		/// <summary>
		/// Gets the mission
		/// </summary>
		/// <param name="baseController"></param>
		/// <param name="missionId"></param>
		/// <returns></returns>
		public static Context GetMissionContext(BaseController baseController, string missionId)
		{
			return Context.Root.Exists(GetMissionContextString(baseController, missionId)) as Context;
		}

		public static string GetMissionStringKey(Context missionContext, string missionId)
		{
			// Returns null when the mission context does not exist; otherwise the override key
			// wins over the mission id.
			return (missionContext == null) ? null : missionContext.GetValueOrElse("stringIdOverride", missionId);
		}

		public static string GetMissionStringKey(BaseController baseController, string missionId)
		{
			Context missionContext = GetMissionContext(baseController, missionId);
			return GetMissionStringKey(missionContext, missionId);
		}


		/// <summary>
		/// Informs the HUD and Daily Missions (if open) of the state change in missions. This will cause both to
		/// refresh the data that they are showing.
		/// </summary>
		private void InformMissionChanged()
		{
			// special logic need for the timed missions and hud. you only want to show one at a time,
			// so lets iterate through all the cached timers and build a show the one with the least time remaining.
			TimedMissionController timedMissionToReport = null;

			BaseController bc = Singleton<RootView>.Inst.BaseControl;
			List<TimedMissionController> mcs = bc.FindAllObjectsOf<TimedMissionController>();
			// The HUD shows only one timed mission: the one with the least time remaining among
			// those that have a mission id.
			for (int i = 0, iEnd = mcs.Count; i < iEnd; i++)
			{
				TimedMissionController missionController = mcs[i];

				// should we test this one?
				if (timedMissionToReport == null || missionController.TimeRemaining < timedMissionToReport.TimeRemaining)
				{
					// we can process this, mission has actual data
					if (!string.IsNullOrEmpty(missionController.MissionId))
					{
						timedMissionToReport = missionController;
					}
				}
			}

			// clear or set the timer data
			if (timedMissionToReport != null)
			{
				// The HUD value is a redirect to this controller's context entry for the chosen
				// mission; with no candidate it points at the default entry.
				string varBaseName = StringUtil.EmptyStringBuilder.Append(">/")
				                               .Append(FullContextStr)
				                               .Append(".")
				                               .Append(timedMissionToReport.MissionId)
				                               .ToString();
				Context.Root["hud.timedMission"] = varBaseName;
			}
			else
			{
				Context.Root["hud.timedMission"] = ">!/hud.timedMissionDefault";
			}

			// tell all anyone who is interested that missions have changed.
			if (OnMissionsChanged != null)
			{
				OnMissionsChanged();
			}
		}

		private void CalculateUnreadMissionCount()
		{

		}

		public string GetActiveMissionState(string missionId)
		{
			Context missionContext = CurrentContext.Exists(missionId) as Context;
			if (missionContext != null)
			{
				string missionState;
				if (missionContext.TryGetValue("state", out missionState))
				{
					return missionState;
				}
			}

			return null;
		}


		/// <summary>
		/// Setup the required scripts, and make sure that everything is correctly anchored
		/// </summary>
		/// <param name="controller"></param>
		/// <param name="context"></param>
		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
		}

		/// <summary>
		/// Work out the object the mission refers to
		/// </summary>
		/// <param name="missionName"></param>
		/// <returns></returns>
		public BaseGridPositionableController FindShowModuleTargetController(string missionName)
		{
			Context missionContext = CurrentContext.Exists(missionName) as Context;
			if (missionContext != null)
			{
				string type = string.Empty;
				string tag = string.Empty;

				// read out the values
				if (missionContext.TryGetValue("type.moduleShowTarget", out type) | missionContext.TryGetValue("type.moduleShowTag", out tag))
				{
					// is the context condition?
					if (!string.IsNullOrEmpty(type) || !string.IsNullOrEmpty(tag))
					{
						// expression
						Func<IContext, bool> function =
							Singleton<ExpressionManager>.Inst.Lookup(missionContext.GetValueOrElse("type.moduleContextCondition", string.Empty));

						// slip them
						string[] types = (type != null) ? type.Split(',') : new string[] {string.Empty};
						string[] tags = (tag != null) ? tag.Split(',') : new string[] {string.Empty};

						// and sort them, for faster comparisons
						Array.Sort(types);
						// BinarySearch below requires these arrays to be sorted with the same
						// default comparer.
						Array.Sort(tags);

						// now iterate all the objects, checking if the support the show context label
						List<BaseGridPositionableController> objects = this.Controller.FindAllObjectsOf<BaseGridPositionableController>();
						for (int i = 0, iEnd = objects.Count; i < iEnd; i++)
						{
							BaseGridPositionableController moduleController = objects[i];

							// get the type and tag.
							string queryTag;
							string queryType;

							// A module is considered only when it has both a non-empty type and a
							// non-empty tag; then either one matching is enough.
							if (moduleController.CurrentContext.TryGetValue("type.type", out queryType) && !string.IsNullOrEmpty(queryType) &&
							    moduleController.CurrentContext.TryGetValue("type.tag", out queryTag) && !string.IsNullOrEmpty(queryTag))
							{
								if (Array.BinarySearch(types, queryType) >= 0 || Array.BinarySearch(tags, queryTag) >= 0)
								{
									// The first module that passes the condition is returned, so
									// the result depends on FindAllObjectsOf order when several
									// qualify.
									if (function(moduleController.CurrentContext))
									{
										// we can now extract the base id of the module
										return moduleController;
									}
								}
							}
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// ok this mission has the ability to be completed by showing a module. If that module exists in the world, then add
		/// the hasModuleContext to the setup. So the HUD can activate a button when the user can show the module -
		/// its thinks its possible
		/// </summary>
		/// <param name="missionName"></param>
		public void UpdateHasModuleTargetContext(string missionName)
		{
			Context missionContext = CurrentContext.Exists(missionName) as Context;
			if (missionContext != null)
			{
				missionContext["hasModuleTarget"] = FindShowModuleTargetController(missionName) != null ? 1 : 0;
			}
		}

		/// <summary>
		/// ok this mission has the ability to be completed by show a dialog. If that dialog exists in the world, then add
		/// the hasModuleContext to the setup. So the HUD can activate a button when the user can show the dialog -
		/// its thinks its possible
		/// </summary>
		/// <param name="missionName"></param>
		public void UpdateHasDialogTargetContext(string missionName)
		{
			Context missionContext = CurrentContext.Exists(missionName) as Context;
			if (missionContext != null)
			{
				missionContext["hasDialogTarget"] = !string.IsNullOrEmpty(missionContext.GetValueOrElse("type.showDialog", string.Empty)) ? 1 : 0;
			}
		}

		public override void OnBasePropertySet(string name, object value)
		{
			// The base handler runs first so the mission context already holds the new property
			// before derived values are built.
			base.OnBasePropertySet(name, value);

			if (name == "completed")
			{
				// The actual number of missions that can be collected at the moment.
				// This defines whether the total indicator alert will be shown on the 'Missions' indicator or not
				Context.Root["hud.missionstocollect"] = value;
			}
			else if (name.Contains("MIS_") || name.Contains("SCRIPT_"))
			{
				// Only names shaped as <mission>.<field> are processed; a leading dot or no dot is
				// ignored.
				int index = name.IndexOf('.');

				// full mission name
				if (index > 0)
				{
					// splice out the name
					string missionName = name.Substring(0, index);

					// get the context
					Context missionContext = CurrentContext.Get(missionName);

					string type = missionContext.GetRawValue("type") as string;

					// Derived fields are built only once per mission, while type is still empty,
					// so later property updates do not redo this work.
					if (string.IsNullOrEmpty(type))
					{
						// generate the type object var
						missionContext["type"] = StringUtil.EmptyStringBuilder.Append(">!/").Append(GetMissionContextString(Controller, missionName)).ToString();
						missionContext["hasShip"] = 0;
						missionContext["hasModuleTarget"] = 0;
						missionContext["hasDialogTarget"] = 0;

						// get the name, so the i18n names are generated
						string idOverride = missionContext.GetValueOrElse("type.stringIdOverride", missionName);
						StringBuilder tokenName = StringUtil.EmptyStringBuilder.Append("[/s.missions_").Append(idOverride);
						// The builder is truncated back to the shared prefix after each suffix.
						// For example, [/s.missions_X becomes [/s.missions_X_name], then
						// [/s.missions_X_description].
						int tokenNameLength = tokenName.Length;

						missionContext["name"] = tokenName.Append("_name]").ToString();
						tokenName.Length = tokenNameLength;
						missionContext["description"] = tokenName.Append("_description]").ToString();
						tokenName.Length = tokenNameLength;
						missionContext["completedDescription"] = tokenName.Append("_completed_description]").ToString();
						tokenName.Length = tokenNameLength;
						missionContext["shortDescription"] = tokenName.Append("_short_description]").ToString();
						tokenName.Length = tokenNameLength;
						missionContext["requirementDescriptions"] = tokenName.Append("_requirement_descriptions]").ToString();
						tokenName.Length = tokenNameLength;
						missionContext["tooltip"] = tokenName.Append("_tooltip]").ToString();

						// remove any crappy ship var so it doesn't cause crashes!
						missionContext.ClearData("ship");

						// check to see if their is a mission ship, reward, this is optional
						Context missionContextType = missionContext.Exists("type") as Context;
						if (missionContextType != null)
						{
							string missionShip;
							int firstComma;

							// get the mission ship reward.
							if (missionContextType.TryGetValue("ship", out missionShip) && !string.IsNullOrEmpty(missionShip))
							{
								// find the first comma
								firstComma = missionShip.IndexOf(',');
								// The ship entry must contain a comma after a non-empty type; the
								// text before the first comma names the object.
								if (firstComma > 0)
								{
									// save it
									string missionShipType = missionShip.Substring(0, firstComma);

									// save it
									missionContext["hasShip"] = 1;
									missionContext["ship"] = StringUtil.EmptyStringBuilder.Append(">!/objects.").Append(missionShipType).ToString();
								}
							}
						}
					}

					// generate timed mission vars, if the mission type exists in the list of timed missions, its
					// considered a timed mission.
					int isTimed;
					// The timed check is cached in isTimedMission, so a timed controller created
					// after the first check is never detected for this mission.
					if (!missionContext.TryGetValue("isTimedMission", out isTimed))
					{
						// default false
						int timed = 0;

						// we need incur cost to find the timed mission, we will cache this result so it only needs to be done once.
						BaseController bc = Singleton<RootView>.Inst.BaseControl;
						List<TimedMissionController> mcs = bc.FindAllObjectsOf<TimedMissionController>();
						for (int i = 0, iEnd = mcs.Count; i < iEnd; i++)
						{
							if (mcs[i].MissionId == missionName)
							{
								timed = 1;

								// remember this for direct access to the timer data
								missionContext["timedMission"] = StringUtil.EmptyStringBuilder.Append(">!/instances.base.").Append(mcs[i].Id).ToString();
								break;
							}
						}

						// remember this result...
						missionContext["isTimedMission"] = timed;
					}

					// 4. load the mission params, these are under type.paramNumber, keep incrementing until they end
					// clone the varable in cause their is a script that specified this as a missionActive impulse data...
					string param;
					// Parameters are copied from param1 upward and stop at the first missing or
					// empty one, so a gap hides every later parameter.
					for (int p = 1; missionContext.TryGetValue(StringUtil.EmptyStringBuilder.Append("type.param").Append(p).ToString(), out param) &&
					                !string.IsNullOrEmpty(param);
					     p++)
					{
						missionContext[StringUtil.EmptyStringBuilder.Append("param").Append(p).ToString()] = param;
					}
				}
			}
		}

		public override bool DispatchEvent(string[] tokens)
		{
			switch (tokens[2])
			{
				case "mis":
					ResponseOnCompletedMissions(tokens);
					return true;
				case "ms":
					ResponseOnMissionStorageLimitWarning(tokens[3]);
					return true;
				case "am":
					ResponseOnActiveMissionsChanged();
					return true;
				case "mcn":
					ResponseOnMissionClaimedAcknowledged();
					return true;
				case "mds":
					ResponseOnMissionDataSent();
					return true;
				default:
					return base.DispatchEvent(tokens);
			}
		}

		#region Mission State Changes

		/// <summary>
		/// Process an event about completed missions
		/// (. mis taskId taskId ...)
		/// </summary>
		/// <param name="tokens"></param>
		private void ResponseOnCompletedMissions(string[] tokens)
		{
			// The list is created lazily, so CompletedMissionIds stays null until the first mis
			// event arrives.
			if (mCompletedMissionIds == null)
			{
				mCompletedMissionIds = new List<string>();
			}

			bool shouldShow = false;
			// Ids start at token 3; duplicates are skipped, and listeners fire only when at least
			// one new id was added.
			for (int i = 3, iEnd = tokens.Length; i < iEnd; i++)
			{
				if (!mCompletedMissionIds.Contains(tokens[i]))
				{
					mCompletedMissionIds.Add(tokens[i]);
					shouldShow = true;

					// There is a timed daily mission that was completed. Close the mission notification window to show
					// the new window next time.
					string missionKey = tokens[i];
					// Get is used rather than Exists, on the assumption that the completed id has
					// a context under this controller.
					Context missionContext = CurrentContext.Get(missionKey);
					int isTimedMission;
					if (missionContext.TryGetValue("isTimedMission", out isTimedMission) && isTimedMission == 1)
					{
						Singleton<GameEventManager>.Inst.CloseDailyMissionNotification();
					}
				}
			}

			if (shouldShow && OnCompletedMissionsChanged != null)
			{
				OnCompletedMissionsChanged(mCompletedMissionIds);
			}
		}

		/// <summary>
		/// Inform anyone who is interested that the mission storage is nearly full, and missions
		/// might be lost.
		/// </summary>
		/// <param name="missionId"></param>
		private void ResponseOnMissionStorageLimitWarning(string missionId)
		{
			if (OnMissionStorageWarning != null)
			{
				OnMissionStorageWarning(missionId);
			}
		}

		/// <summary>
		/// External event that tells me that the active missions in the system have changed, so we need to
		/// inform anyone who is interested of this change.
		/// </summary>
		private void ResponseOnActiveMissionsChanged()
		{
			InformMissionChanged();
		}

		/// <summary>
		/// A local event which tells me that all the currently completed missions have been acknowledged
		/// on the server, so now also update the clients value of this.
		/// </summary>
		private void ResponseOnMissionClaimedAcknowledged()
		{
			InformMissionChanged();

			if (OnMissionsClaimed != null)
			{
				OnMissionsClaimed();
			}
		}

		/// <summary>
		/// Server has side effected on mission data, so we should update the client.
		/// </summary>
		private void ResponseOnMissionDataSent()
		{
			// tell all anyone who is interested that missions have changed.
			InformMissionChanged();
		}
		#endregion
		#region Client Requests

		/// <summary>
		/// Run a script on this mission, passing the name of the mission id
		/// </summary>
		/// <param name="missionId"></param>
		public void TriggerMissionScript(string missionId)
		{
			if ((Controller == null) || (Controller.BaseComms == null))
			{
				return;
			}

			this.Controller.BaseComms.Trigger(this.Id, missionId);
		}

		public void CancelMissionScript(string missionId)
		{
			if ((Controller == null) || (Controller.BaseComms == null))
			{
				return;
			}

			Controller.BaseComms.CancelProcess(Id, missionId);
		}

		/// <summary>
		/// called by the user (dailyMissionController or MissionScreen).  
		/// when they see the reward notification and are confirming theyve seen it
		/// </summary>
		public void CollectMission(string missionId)
		{
			if ((Controller == null) || (Controller.BaseComms == null))
			{
				return;
			}

			// send it onwards to the server to sign off it has been processed
			this.Controller.BaseComms.ClaimMission(this.Id, missionId, false);
		}

		/// <summary>
		/// Tell the server the mission has completed, even if its not supposed to have done
		/// </summary>
		/// <param name="missionId"></param>
		public void ForceCollectMission(string missionId)
		{
			if ((Controller == null) || (Controller.BaseComms == null))
			{
				return;
			}

			// send it onwards to the server to sign off it has been processed
			this.Controller.BaseComms.ClaimMission(this.Id, missionId, true);
		}

		/// <summary>
		/// called form the user daily missions screen for marking them as read
		/// </summary>
		public void MarkAsRead(string missionId)
		{
			if ((Controller == null) || (Controller.BaseComms == null))
			{
				return;
			}

			Context missionContext = CurrentContext.Exists(missionId) as Context;
			if (missionContext != null)
			{
				// A missing state counts as read, so only missions in the visible state send a
				// read request.
				string state = missionContext.GetValueOrElse("state", "read");
				if (state == "visible")
				{
					// send it onwards to the server to sign off it has been processed
					this.Controller.BaseComms.ReadMission(this.Id, missionId);
				}
			}
		}

		#endregion


		#region Helper Mission Methods

		/// <summary>
		/// Check to see if the mission is a locate module one
		/// </summary>
		/// <param name="missionContext"></param>
		/// <returns></returns>
		public bool IsLocateModule(Context missionContext)
		{
			int hasModuleTarget;

			if (missionContext.TryGetValue("hasModuleTarget", out hasModuleTarget) && hasModuleTarget == 1)
			{
				// the mission can only be completed if it hasn't been claimed
				return IsMissionUnclaimed(missionContext);
			}

			return false;
		}

		/// <summary>
		/// Check to see if the mission is a fleet target one
		/// </summary>
		/// <param name="missionContext"></param>
		/// <returns></returns>
		public int IsMetaFleetTarget(Context missionContext)
		{
			int id;
			// Returns the fleet id only while the mission is unclaimed; -1 means there is no
			// target or the mission is already claimed.
			if (missionContext.TryGetValue("type.fleetShowTarget", out id) && id > 0)
			{
				return IsMissionUnclaimed(missionContext) ? id : -1;
			}

			return -1;
		}


		/// <summary>
		/// Check to see if the mission is a dialog target one
		/// </summary>
		/// <param name="missionContext"></param>
		/// <returns></returns>
		public bool IsShowDialog(Context missionContext)
		{
			int hasDialogTarget;

			if (missionContext.TryGetValue("hasDialogTarget", out hasDialogTarget) && hasDialogTarget == 1)
			{
				// the mission can only be completed if it hasn't been claimed
				return IsMissionUnclaimed(missionContext);
			}

			return false;
		}

		/// <summary>
		/// Return the fleet show type for the meta fleet target missions
		/// </summary>
		public string GetMetaFleetTargetType(Context missionContext)
		{
			return missionContext.GetValueOrElse("type.fleetShowType", MissionsController.MISSION_TARGET_ANYTHING);
		}

		/// <summary>
		/// Check to see if the mission has been unclaimed
		/// </summary>
		/// <param name="missionContext"></param>
		/// <returns></returns>
		public bool IsMissionUnclaimed(Context missionContext)
		{
			// the mission can only be completed if it hasn't been claimed
			string state;
			// Unclaimed means a non-empty state other than complete, claim or hide; a missing
			// state counts as claimed.
			if (missionContext.TryGetValue("state", out state) &&
			    !string.IsNullOrEmpty(state) &&
			    state != "complete" &&
			    state != "claim" &&
			    state != "hide")
			{
				return true;
			}

			return false;
		}

		#endregion
	}
}
