/*
 * Runs the mobile bottom-right HUD. A root button opens a three-entry radial menu anchored at the
 * bottom-right screen corner, and sliding the touch highlights Sector, Planet or Base, whose
 * action runs when the closing tween finishes. OpenMenu plays the tweens and registers for input
 * only when neither a tutorial nor a script trigger is running. The release and down handlers make
 * the same check before closing. OnToggleOpen also raises OnScriptContinueEvent so that a waiting
 * script can continue.
 */
using System;
using System.Collections.Generic;
using UIControllers.PersistentBaseHUD.Components.Desktop;
using UnityEngine;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Game.Script;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Event;

namespace UIControllers.PersistentBaseHUD.Components.Mobile
{
	public class MobileBottomRightController : DesktopBottomRightController, IScriptContinueTrigger, IKeyboardEvent, IEvent
	{
		[SerializeField]	UIPlayTween PlayTween	= null;
		[SerializeField]	Collider	ButtonCollider	= null;
		[SerializeField]	UITweener	RootButtonTween = null;
		[SerializeField]	List<MultiStateButton> SubChildren;
		
		EventDelegate OnRootButtonTweenFinished = null;
		bool mDragging = false;
		bool mOpen = false;
		
		MobileBottomLeftController mLeftController = null;
		
		/// <summary>
		/// Swipe band around the corner in adjusted UI units; outside 150 to 550 the highlight
		/// clears.
		/// </summary>
		[SerializeField]	int MIN_SWIPE_DISTANCE = 150;
		[SerializeField]	int MAX_SWIPE_DISTANCE = 550;
		
		public event UIEventListener.VoidDelegate OnScriptContinueEvent;
		
		static readonly float THIRD_PI = (float)(Mathf.PI / 6.0);
		int mLastSelectedSubChild = -1;

		Vector2 startPos = Vector2.zero;

		public bool Open
		{
			get{ return mOpen; }
		}
		
		public override void Init()
		{
			base.Init();
			
			OnRootButtonTweenFinished = new EventDelegate(this, "OnRootButtonClosed");
			RootButtonTween.onFinished.Add(OnRootButtonTweenFinished);
			
			CalculateSwipeStartingPoint();
		}

		protected override void OnTaldevexDestroy()
		{
			Singleton<InputManager>.Inst.Unregister(this);

			base.OnTaldevexDestroy();
		}

		
		void CalculateSwipeStartingPoint()
		{
			// The bottom-right corner, scaled by the same pixel-size adjustment that Update
			// applies to touches, so distances compare in one unit; it is computed once, in Init.
			startPos = new Vector2(Screen.width * UIRoot.GetPixelSizeAdjustment(gameObject), 0);
		}

		
		public void OpenMenu(bool openState, bool overrideSpamProtection = false)
		{
			// Does nothing when the menu is already in that state, or while the root tween is
			// playing unless overridden.
			if(mOpen == openState || (RootButtonTween.enabled && !overrideSpamProtection))
				return;
			
			mOpen = openState;
			PlayTween.Play(openState);
			RootButtonTween.Play(openState);
			
			if(mOpen)
				Singleton<AudioEngine>.Inst.Play( Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidemodein") );
			else
				Singleton<AudioEngine>.Inst.Play( Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidemodeout") );
			
			
			if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active && !Singleton<RootView>.Inst.ScriptTriggerRunning)
			{
				if(mOpen)
				{
					mDragging = true;
					mLastSelectedSubChild = -1;
			
					Singleton<InputManager>.Inst.Register(this);
				}
				else
				{
					Singleton<InputManager>.Inst.Unregister(this);
				}
			}
		}
			
		public void OnToggleOpen()
		{
			OpenMenu(!mOpen);
			Singleton<RootView>.Inst.ContextMenu.Hide();
			
			// Listeners receive the root button's GameObject.
			if (OnScriptContinueEvent != null)
				OnScriptContinueEvent(ButtonCollider.gameObject);
		}
		
		void OnRootButtonClosed()
		{	
			if(mOpen == false)
			{
				// 0 runs the sector button, 1 the planet button and 2 the base button, using the
				// base-class handlers.
				if(mLastSelectedSubChild != -1)
				{
					switch(mLastSelectedSubChild)
					{
					case 0:
						OnSectorButtonPress();
						break;
					case 1:
						OnPlanetButtonPress();
						break;
					case 2:
						OnBaseButtonPress();
						break;
					}
						
				}
					
				// Clears the hover on the chosen entry before the selection is reset.
				HighlightSubChild(-1);
				mLastSelectedSubChild = -1;
			}
		}
		
		public override void OnBaseButtonPress()
		{
			base.OnBaseButtonPress();

			// && binds tighter than ||, so this closes the menu when it is open during a tutorial,
			// or whenever a script trigger runs; if the menu is already closed, OpenMenu returns
			// early.
			if (mOpen && Singleton<RootView>.Inst.TutorialState == RootView.TutorialStateType.Active || Singleton<RootView>.Inst.ScriptTriggerRunning)
				OpenMenu(false);
		}

		#region Keyboard
		public bool OnKeyDown(KeyboardEvent k)
		{ 
			return false;
		}
		public bool OnKeyUp(KeyboardEvent k)
		{
			
			return false;
		}
		public bool OnResize(){ return false; }
		public bool OnDelay(){ return false; }
		public bool OnEnter(){ return false; }
		public bool OnLeave(){ return false; }
		public void OnLockedUpdate(){}
		public bool OnInputChanged(int action) { return false; }
		public bool OnLockRemoved(){ return false; }
		public void OnMove() { }
		
		public void OnUp()
		{
			mLastSelectedSubChild = -1;
		}
		
		public void OnNGUIEnd()
		{
			if(mOpen)
			{
				mDragging = false;
				
				if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active && !Singleton<RootView>.Inst.ScriptTriggerRunning)
				{
					if (mLastSelectedSubChild != -1)
					{
						OpenMenu(false, true);
					}
					else if (UICamera.lastHit.collider != null && UICamera.lastHit.collider.name == "RightContainer")
					{
						OpenMenu(false);
					}
				}
			}
		}
		
		public void OnDown()
		{
			if(mOpen)
			{
				if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active && !Singleton<RootView>.Inst.ScriptTriggerRunning)
				{
					OpenMenu(false);
				}
			}
		}
		
		public void OnNGUIPress(Collider collider)
		{
			if (Singleton<RootView>.Inst.TutorialState == RootView.TutorialStateType.Active)
			{
				if (collider == null)
				{
					return; // Dont catch this, we are a child of the left guy.
				}
			}

			// Unlike the close in OnNGUIEnd, this one passes no override, so it is ignored while
			// the root tween is still playing.
			if(mOpen && collider != ButtonCollider)
				OpenMenu(false);
		}
		#endregion
		
		protected virtual void Update()
		{
			if(mDragging)
			{
				if(mOpen == false)
				{
					mDragging = false;
					return;
				}
				
				Vector2 touch = UICamera.lastTouchPosition * UIRoot.GetPixelSizeAdjustment(gameObject);
				float distance = Vector2.Distance(touch, startPos);
				
				if(distance < MIN_SWIPE_DISTANCE || distance > MAX_SWIPE_DISTANCE)
				{
					HighlightSubChild(-1);
					return;
				}
				
				// The angle is measured counterclockwise from straight up, in 30-degree slices: a
				// touch 200 left of and 346 above the corner is about 400 away at 120 degrees,
				// giving (120-90)/30 = 1, Planet.
				float angle = (float) ((Math.Atan2((touch.y), (touch.x - startPos.x)) - (Math.PI / 2)) / THIRD_PI);
				
				int selected = Mathf.FloorToInt(angle);
				
				// Out-of-range slices leave the current highlight unchanged, whereas a swipe that
				// is too short or too long clears it.
				if(selected >= 0 && selected <= 2)
				{
					HighlightSubChild(selected);
				}
			}
		}
		
	
		
		void HighlightSubChild(int value)
		{
			if(value == mLastSelectedSubChild)
				return;
						
			if(mLastSelectedSubChild != -1 && mLastSelectedSubChild != value)
				SubChildren[mLastSelectedSubChild].OnHover(false);
			
			// Only -1 to 2 are stored, and -1 means no entry is hovered.
			if(value >= -1 && value <= 2)
			{
				mLastSelectedSubChild = value;
				
				if(value == -1)
					return;
				
				SubChildren[mLastSelectedSubChild].OnHover(true);
			}
		}
	}
}
