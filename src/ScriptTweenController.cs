/*
 * Holds a coroutine that moves an object toward a world position over a set time and then runs a
 * completion callback.
 */
using UnityEngine;


using Lib.Core.Logging;
using Lib.Core.Components;
using Lib.Core.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using Game.Entity;
using ProtoBuf;
using Game.Controllers.Base;
using Game.Script;
using Lib.Core;
using Game.UIControllers.Common;
using Lib.Engine.Components;
using Game.UIControllers.TBar;
using Lib.Engine.Audio;

public class ScriptTweenController : TaldevexBehaviour {
	private void DoTweenFromTo(GameObject startPosObj, GameObject finalPosObj, float time, Action OnComplete) { 
	}

	private IEnumerator MoveTo(GameObject target, Vector3 position, float time, Action onComplete) {
		Vector3 end = position;
		float t = 0f;
		while (t < 1f) {
			yield return null;
			// t rises by deltaTime/time each frame, so a 0.5 second move at 60 fps takes about 30
			// frames. Each step eases from the current position rather than the start, which makes
			// the motion come in faster than a plain SmoothStep, and the final assignment snaps
			// exactly onto the target.
			t += Time.deltaTime / time;
	
			Vector3 currPos = target.transform.position;
			target.transform.position = new Vector3(Mathf.SmoothStep(currPos.x, position.x, t), Mathf.SmoothStep(currPos.y, position.y, t), Mathf.SmoothStep(currPos.z, position.z, t));
		}
		target.transform.position = end;
				
		onComplete();		
	}
}
