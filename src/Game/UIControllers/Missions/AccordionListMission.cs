using UnityEngine;
using Game.Controllers.Base;
using Game.Utils;
using Lib.Core.Utils;
using Game.Entity;
using Game.UIControllers.Common.AccordionList;
using Lib.Engine.Audio;
using Lib.Engine.GameData;

namespace Game.UIControllers.Missions
{
	public class AccordionListMission : AccordionListItem
	{
		#region Serialized Fields
		[SerializeField]
		private GameObject mObjectivesDesc = null;       // if we have only one objective need to show the description difrently than if we have several objectives 

		[SerializeField]
		private GameObject mObjectivesDescWProgress = null;
		#endregion

		protected override void Start()
		{
			base.Start();

			// Get the mission context

			Context mission_ctx = Context.Root.Get(mContextPath.FullContextPath);

			// figure out how many requirements the mission has

			int requirement_count = 1;
			if(mission_ctx.TryGetValue("req.0", out requirement_count))
			{
				// When "req.0" is missing both objects keep their scene state.
				mObjectivesDesc.SetActive(requirement_count <= 1);									// if there is only one requirement use the normal description
				mObjectivesDescWProgress.SetActive(requirement_count > 1);					// if there is more than one requirement, we want to display the progress every time
			}
		}


		/// <summary>
		///  called when the mission claim button is pressed
		/// </summary>
		public void MissionClaimButtonClicked()
		{
			MissionsController missionsController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();

			// get the mission id from the data
			string missionId;
			// Both a found controller and a non-empty missionId stored at "<path>.type.missionId"
			// are needed before collecting.
			if(missionsController != null && 
				Lib.Engine.GameData.Context.Root.TryGetValue(Lib.Core.Utils.StringUtil.EmptyStringBuilder
				.Append(mContextPath.Path).Append(".type.missionId").ToString(), out missionId) && 
				!string.IsNullOrEmpty(missionId))
			{
				missionsController.CollectMission(missionId);
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uicollect"));

				// Mission notifications are cleared only after a claim that went through.
				Singleton<GameEventManager>.Inst.RemoveMissionsFromNotifications();
			}
		}

		/// <summary>
		/// called when the mission trigger button is pressed 
		/// </summary>
		public void StartMissionButtonClicked()
		{
			MissionsController missionsController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();

			// get the mission id from the data
			string missionId;
			if(missionsController != null && 
				Lib.Engine.GameData.Context.Root.TryGetValue(Lib.Core.Utils.StringUtil.EmptyStringBuilder
				.Append(mContextPath.Path).Append(".type.missionId").ToString(), out missionId) && 
				!string.IsNullOrEmpty(missionId))
			{
				missionsController.TriggerMissionScript(missionId);
			}
		}
	}
}
