/*
 * Relays the script-continue event of a component on another GameObject, so listeners can
 * subscribe here instead of on the target. Start hooks the target's IScriptContinueTrigger, and
 * OnTaldevexDestroy unhooks it.
 */
using UnityEngine;
using Lib.Core.Components;

namespace Game.Script
{
	public class ScriptContinueRedirectComponent : TaldevexBehaviour, IScriptContinueTrigger
	{
		public event UIEventListener.VoidDelegate OnScriptContinueEvent;

		[SerializeField]
		private GameObject mTarget;

		private IScriptContinueTrigger mScriptTrigger;
		
		protected virtual void Start()
		{	
			if (mTarget != null)
			{
				// Removes any earlier subscription first, so a repeated Start does not attach the
				// handler twice.
				if(mScriptTrigger != null)
				{
					mScriptTrigger.OnScriptContinueEvent -= HandleOnScriptContinueEvent;
				}
				
				// If the target has no IScriptContinueTrigger component, nothing is subscribed and
				// this object's event never fires.
				mScriptTrigger = (IScriptContinueTrigger)mTarget.GetComponent(typeof(IScriptContinueTrigger));
								
				if(mScriptTrigger != null)
				{
					mScriptTrigger.OnScriptContinueEvent += HandleOnScriptContinueEvent;
				}
			}
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();

			// Unsubscribing stops the target's event from holding a reference to this destroyed
			// component.
			if(mScriptTrigger != null)
			{
				mScriptTrigger.OnScriptContinueEvent -= HandleOnScriptContinueEvent;
				mScriptTrigger = null;
			}
		}
		
		private void HandleOnScriptContinueEvent(GameObject go)
		{
			// The event is null when nobody has subscribed.
			if(OnScriptContinueEvent != null)
			{
				OnScriptContinueEvent(go);
			}
		}
	}
}
