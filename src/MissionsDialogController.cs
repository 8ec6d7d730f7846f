/*
 * Keeps a mission id given to Init so StartMissionId can return it; the id stays empty until a
 * non-empty one arrives.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;

using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Workers;
using Game.Workers.Meta;

using Game.UIControllers.Common.MultiStateButton;

public class MissionsDialogController : DialogController
{
	private string mStartMission = string.Empty;	
	public string StartMissionId 
	{ 
		get { return mStartMission; }
	}

	
	//
	// Gameobject methods
	//
	void Start() 
	{
	}

	void Update() 
	{
	}
	
	
	//
	// Public methods
	//
	public void Init(string missionId)
	{
		// Null or empty ids are ignored, so any id stored earlier is kept.
		if (!string.IsNullOrEmpty(missionId))
		{
			mStartMission = missionId;
		}
	}
}
