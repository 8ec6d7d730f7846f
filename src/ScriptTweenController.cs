using UnityEngine;


using Lib.Core.Logging;
using Lib.Core.Components;
using Lib.Core.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Animation;
using Lib.Core.UI.Components;
using Lib.Engine.Template;
using Lib.Engine.UIManagement;
using Lib.Engine.VCProtoFactories;
using VC.Areas;
using VC.Areas.Shared;
using VC.Assets;
using VC.Models;
using VC.Persistence;
using VC.Presentation;
using VC.Services;
using VC.Services.Events;
using VC.Services.Serial;
using VCProto;
using VCProto.Serial;
using VCSharedUtil;
using Game.Entity;
using ProtoBuf;
using Game.Controllers.Base;
using Game.Messages;
using Game.Events;
using Game.Controllers.Player;
using Game.Script;
using Lib.Core;
using Game.UIControllers.Common;
using Lib.Engine.Components;
using Lib.Core.Release;
using Lib.Engine.VCProtoLib;
using Lib.Engine.GameProtocol;
using Game.UIControllers.DailyRewards.Messages;
using Game.UIControllers.HUD.Notifications;
using Game.UIControllers.Statistics;
using Game.UIControllers.TBar;
using Game.Controllers.Station;
using Game.Controllers.Station.Building;
using Game.UIControllers.GalaxyMap.MessageBoxes;
using Game.UIControllers.GalaxyMap;
using Game.UIControllers.CombatCore;
using Lib.Engine.Audio;

/// <summary>
/// Helper coroutines for moving scripted UI objects over time.
/// </summary>
public class ScriptTweenController : TaldevexBehaviour {
	private void DoTweenFromTo(GameObject startPosObj, GameObject finalPosObj, float time, Action OnComplete) { 
	}

	/// <summary>
	/// Interpolates from the current position each frame, so the ease compounds; the final
	/// assignment snaps exactly to the target.
	/// </summary>
	private IEnumerator MoveTo(GameObject target, Vector3 position, float time, Action onComplete) {
		Vector3 end = position;
		float t = 0f;
		while (t < 1f) {
			yield return null;
			// t advances by elapsed time over duration, e.g. time 0.5 at 60 fps adds about 0.033
			// per frame and finishes in about 30 frames.
			t += Time.deltaTime / time;
	
			Vector3 currPos = target.transform.position;
			target.transform.position = new Vector3(Mathf.SmoothStep(currPos.x, position.x, t), Mathf.SmoothStep(currPos.y, position.y, t), Mathf.SmoothStep(currPos.z, position.z, t));
		}
		target.transform.position = end;
				
		onComplete();		
	}
}
