/*
 * Connects the tutorial's combat buttons (AI, select-all, stop) to the current combat view. Each
 * action is gated by a flag read from context. Start registers the dialog with the input manager
 * and binds the three enable keys through a dynamic context bind, so OnBindUpdate refreshes the
 * flags whenever those values change. Button clicks and the mapped select-all key act only when
 * their flag is set and the current view is a CombatView. Teardown removes the bind handler and
 * the input registration.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

using Game.Entity;
using Game.Utils;

using Game.Comms.Base;
using Game.UIControllers.NUX;
using Lib.Engine.Audio;

namespace Game.UIControllers.NUX {
	
	public sealed class TutorialCombatButtonsDialog : DialogController, IKeyboardEvent, IEvent {
		
		private static Logger log = Log.GetLoggerForClass(typeof(TutorialCombatButtonsDialog));
		
		#region Unity fields
		
		[SerializeField] private UIEventListener SelectAllButton;
		
		#endregion
		
		/// <summary>
		/// Created once in Start and released in teardown. The null check in Start prevents a
		/// second handler from being added.
		/// </summary>
		private ContextBindDispatchComponent mBindDispatch;
		
		private bool mCanTriggerAI = false;
		private bool mCanTriggerSelectAll = false;
		private bool mCanTriggerStop = false;

		/// <summary>
		/// True until the first AI click, which plays the AI sound once and clears this flag.
		/// </summary>
		private bool mStartTriggerAI = true;
		
		private const string ENABLE_AI_CONTEXT_STR = "enableAI";
		private const string ENABLE_SELECT_ALL_CONTEXT_STR = "enableSelectAll";
		private const string ENABLE_STOP_CONTEXT_STR = "enableStop";
		
		/// <summary>
		/// Lists the three context keys to watch, so a change to any of them raises OnBindUpdate.
		/// </summary>
		private const string BIND_STR = "[enableAI][enableSelectAll][enableStop]";
		
		#region Unity events
		
		private void Start() {
			// Unregistering first avoids a duplicate registration if Start runs for an instance
			// already registered.
			Singleton<InputManager>.Inst.Unregister(this);
			Singleton<InputManager>.Inst.Register(this);
			
			if(mBindDispatch == null) {
				mBindDispatch = gameObject.GetOrCreateComponent<ContextBindDispatchComponent>();
				mBindDispatch.SetDynamicBind(true);
				mBindDispatch.OnBindUpdate += OnBindUpdate;
				mBindDispatch.SetBindString(BIND_STR);
			}
		}
		
		protected override void OnTaldevexDestroy() {
			if(mBindDispatch != null) {
				mBindDispatch.OnBindUpdate -= OnBindUpdate;
				mBindDispatch = null;
			}
			
			Singleton<InputManager>.Inst.Unregister(this);
			
			base.OnTaldevexDestroy();
		}
		
		#endregion
		/// <summary>
		/// The sound check runs even when toggling is not allowed. On the first click only, an
		/// aimode value of 0 plays "uiaion" and any other value plays "uiaioff".
		/// </summary>
		public void OnAIButtonClick() {
			log.Info("OnAIButtonClick. Can Trigger: ", mCanTriggerAI);
			
			CombatView currView = Singleton<RootView>.Inst.CurrentView as CombatView;

			if(mCanTriggerAI && currView != null) {
				currView.ToggleAIMode(true);
			}

			if (mStartTriggerAI) {
				int aiMode = Context.Root.GetValueOrElse("dialog.combathud.aimode", 0);
				if(aiMode == 0) {
					Singleton<AudioEngine>.Inst.Play (Singleton<AudioEngine>.Inst.GetSoundFromBankName ("uiaion"));
				}else{
					Singleton<AudioEngine>.Inst.Play (Singleton<AudioEngine>.Inst.GetSoundFromBankName ("uiaioff"));
				}
				mStartTriggerAI = false;
			}
		}
		
		public void OnSelectAllButtonClick() {
			log.Info("OnSelectAllButtonClick. Can Trigger: ", mCanTriggerSelectAll);
			
			if(mCanTriggerSelectAll) {
				CombatView currView = Singleton<RootView>.Inst.CurrentView as CombatView;

				if(currView != null) {
					currView.ToggleSelectAll();
				}
			}
		}
		
		public void OnStopButtonClick() {
			log.Info("OnStopButtonClick. Can Trigger: ", mCanTriggerStop);
			
			if(mCanTriggerStop) {
				CombatView currView = Singleton<RootView>.Inst.CurrentView as CombatView;

				if(currView != null) {
					currView.CancelActionsOnSelectedShips();
				}
			}
		}
		
		/// <summary>
		/// Clears all three flags first, so an absent key leaves its button disabled. Only the
		/// exact value 1 enables a button; for example, 2 leaves it disabled.
		/// </summary>
		private void OnBindUpdate(Context context) {
			mCanTriggerAI = false;
			mCanTriggerSelectAll = false;
			mCanTriggerStop = false;
			
			int auxResult;
			if(context.TryGetValue(ENABLE_AI_CONTEXT_STR, out auxResult)) {
				mCanTriggerAI = auxResult == 1;
			} 
			if(context.TryGetValue(ENABLE_SELECT_ALL_CONTEXT_STR, out auxResult)) {
				mCanTriggerSelectAll = auxResult == 1;
			}
			if(context.TryGetValue(ENABLE_STOP_CONTEXT_STR, out auxResult)) {
				mCanTriggerStop = auxResult == 1;
			}
		}
		
		#region Input management
		
		/// <summary>
		/// Compares the action with the offset of ToggleSelectAll from MoveCameraLeft. On a match
		/// it invokes the select-all button's script-click handler and returns true to consume the
		/// input.
		/// </summary>
		public bool OnInputChanged(int action) {
			if(InputManager.GameInputAction.ToggleSelectAll - InputManager.GameInputAction.MoveCameraLeft == action
				&& SelectAllButton != null && SelectAllButton.onScriptClick != null) {
					SelectAllButton.onScriptClick(SelectAllButton.gameObject);
					return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// The remaining interface members do nothing, and those returning bool report false so the
		/// event is not consumed.
		/// </summary>
		public bool OnResize() { return false; }
		public bool OnDelay() { return false; }
		public bool OnEnter() { return false; }
		public bool OnLeave() { return false; }
		public void OnLockedUpdate() { }
		public bool OnLockRemoved() { return false; }
		public void OnDown() { }
		public void OnMove() { }
		public void OnUp() { }
		public void OnNGUIPress(Collider collider) { }
		public void OnNGUIEnd() { }
		
		public bool OnKeyDown(KeyboardEvent k) {
			return false;
		}
		
		public bool OnKeyUp(KeyboardEvent k) {
			return false;
		}
		
		#endregion
	}

}
