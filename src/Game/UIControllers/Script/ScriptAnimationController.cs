/*
 * Drives a Unity Animator from animation events and UI input so that scripted dialog animations
 * can halt and resume. Pausing and resuming only switch the animator's speed between 0 and 1. A
 * timed pause resumes by itself through a coroutine. A click wait finds a button by name in the
 * script ID registry, freezes the animation and subscribes to the button's click. The click
 * handler then unsubscribes, drops the entry and restarts playback, while end-of-state events are
 * passed on to the owning AnimatedDialogController.
 */
using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Components;
using Lib.Core.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using Lib.Engine.Script;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.Entity;
using Game.Script;
using Game.UIControllers.Common;
using Game.UIControllers.HUD;
using Game.UIControllers.SpendConfirmation;
using Game.UIControllers.TBar.Components;
using Lib.Engine.Audio;


namespace Game.UIControllers.Script {
	/// <summary>
	/// controller that handles event callback from all animations
	/// </summary>
	public class ScriptAnimationController : TaldevexBehaviour {
		/// <summary>
		/// Receives every end-of-state event, so it has to be assigned before the first such event
		/// arrives.
		/// </summary>
		public AnimatedDialogController AnimatedDialogOwner;
		
		private static Logger log = Log.GetLoggerForClass(typeof(ScriptAnimationController));

		/// <summary>
		/// Stays null until Start runs, or when the object has no Animator; in both cases every
		/// speed method does nothing.
		/// </summary>
		private Animator mAnimator;

		/// <summary>
		/// Holds the trimmed context paths passed to WaitForScrollItemClickedWithContext, which the
		/// drag-finished handler looks dragged items up in.
		/// </summary>
		private List<string> mWaitingOnClickContextObj = new List<string>();
		/// <summary>
		/// Keyed by the name passed to WaitOnButtonClick, but the click handler looks entries up by
		/// the clicked object's ScriptID, so the two must match for a wait to end.
		/// </summary>
		private Dictionary<string, GameObject> mWaitingOnClick = new Dictionary<string, GameObject>();

		
		void Start(){
			mAnimator = GetComponent<Animator>();
		}

		public void OnAnimationStateEnd(AnimatedDialogController.AnimationEvent eventType) {
			AnimatedDialogOwner.OnAnimatedDialogEnd(eventType);
		}


		public virtual void OnAnimationStop() {
			if (mAnimator == null) return;
			mAnimator.speed = 0;
		}

		public void PauseAnimation() {
			if (mAnimator == null) return;
			mAnimator.speed = 0;
		}

		public void PlayAnimation() {
			if (mAnimator == null) return;
			mAnimator.speed = 1;
		}

		/// <summary>
		/// Speed goes back to 1 after the wait no matter what else paused the animator in the
		/// meantime, so with two overlapping timed pauses the shorter one resumes playback first;
		/// WaitForSeconds counts scaled game time.
		/// </summary>
		private IEnumerator OnAnimationPauseCoroutine(float time) {
			if (mAnimator == null) yield break;
			mAnimator.speed = 0;
			yield return new WaitForSeconds(time);
			mAnimator.speed = 1;
		}

		public void OnAnimationPauseTime(float time) {
			StartCoroutine(OnAnimationPauseCoroutine(time));			
		}

		public void SetRootTarget(string objectName) { 

		}

		public void PauseForButtonClick(string buttonName) { 
			PauseAnimation();
		}

		/// <summary>
		/// Does nothing when the name is not in the registry; a second wait on a name that is still
		/// pending makes Dictionary.Add throw.
		/// </summary>
		public void WaitOnButtonClick(string buttonName) {
			GameObject target = Singleton<ScriptIDRegistry>.Inst.GetObject(buttonName);
			if(target != null) {
				PauseAnimation();
				UIEventListener.Get(target).onClick += OnButtonClick;
				mWaitingOnClick.Add(buttonName, target);
			}
		}

		private void OnButtonClick (GameObject go) {
			ScriptIDComponent sc = go.GetComponent<ScriptIDComponent>();
			if (sc == null) return;
			
			if (!mWaitingOnClick.ContainsKey(sc.ScriptID)) {
				log.Error("Received onClick event from [" + sc.ScriptID + "] when not expecting it.");
				return;
			}			
			
			// Unsubscribes from the stored object, the same one the listener was attached to,
			// before removing the entry and resuming.
			UIEventListener.Get(mWaitingOnClick[sc.ScriptID]).onClick -= OnButtonClick;
			mWaitingOnClick.Remove(sc.ScriptID);
			PlayAnimation();
		}


		public void SetChildLabelText(GameObject child) { 

		}
		public void SetLabelText(AnimationEvent data) { 

		}

		public void WaitForScrollItemClickedWithContext(AnimationEvent e) {
			if (string.IsNullOrEmpty(e.stringParameter)) {
				log.Error("AttachDragEndListenerToScroller: no scroller item ScriptID specified.");
				return;
			}

			// The event is static, so the handler also hears drags from scrollers outside this
			// object.
			ScrollToPosition.onDragTweenFinished += ScrollToPosition_onDragTweenFinished;
			mWaitingOnClickContextObj.Add(e.stringParameter.Trim());
		}

		void ScrollToPosition_onDragTweenFinished (SelectableMonoObject g) {
			ContextPathComponent c = g.GetComponent<ContextPathComponent>();
			if (c == null) return;
			log.Error("SOMETHING DRAGGED: " + c.Path);
			if (mWaitingOnClickContextObj.IndexOf(g.GetComponent<ContextPathComponent>().Path) > -1) {
			}
		}

		private void OnScrollViewDragFinished (GameObject go, Vector2 delta) {
			
		}

		public void CreateAndAddChildTo(AnimationEvent e) { 
			if (string.IsNullOrEmpty(e.stringParameter)) {
				log.Error("AttachDragEndListenerToScroller: no scroller item ScriptID specified.");
				return;
			}

		}

		public void HideArrow() { 
		
		}
		public void ShowArrow() { 
		
		}

		public void PointArrowAt(AnimationEvent e) { 
			if (string.IsNullOrEmpty(e.stringParameter)) {
				log.Error("PointArrowAt: no target ScriptID specified.");
				return;
			}

		}
	}
}
