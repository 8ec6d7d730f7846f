/*
 * Runs the mobile bottom-left HUD. A root button opens a three-entry radial menu that the player
 * selects from by sliding a touch, and the chosen action runs only once the closing tween
 * finishes. Outside the tutorial, OpenMenu registers with the input manager so that release and
 * down events reach this class, and Update maps the touch to a sub-child each frame while
 * dragging. It also sums the build, missions and inventory breadcrumbs into one collated counter.
 */
using System;
using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Event;

using System.Collections.Generic;
using Game.UIControllers.Blueprints.DynamicBlueprintsDialog;
using UIControllers.Breadcrumb;
using Game.UIControllers.Common.MultiStateButton;
using Game.Entity;
using UIControllers.PersistentBaseHUD.Components.Desktop;

namespace UIControllers.PersistentBaseHUD.Components.Mobile
{
	public class MobileBottomLeftController : DesktopBottomLeftController, IKeyboardEvent, IEvent
	{
		[SerializeField]	UIPlayTween	PlayTween;
		[SerializeField]	Collider	ButtonCollider;
		[SerializeField]	UITweener	RootButtonTween;
		[SerializeField]	BreadcrumbCounterController CollatedBreadcrumb;
		/// <summary>
		/// Swipe band in UI units after pixel-size adjustment; touches closer than 150 or farther
		/// than 550 select nothing.
		/// </summary>
		[SerializeField]	int MIN_SWIPE_DISTANCE = 150;
		[SerializeField]	int MAX_SWIPE_DISTANCE = 550;
		[SerializeField]	List<MultiStateButton> SubChildren;
		
		EventDelegate OnRootButtonTweenFinished;
		bool mDragging = false;
		bool mOpen = false;
		
		MobileBottomRightController mRightController;
		
		
		static readonly float THIRD_PI = (float)(Mathf.PI / 6.0);
		
		/// <summary>
		/// Index into SubChildren of the highlighted entry, or -1 for none; OnRootButtonClosed
		/// reads it to pick the action.
		/// </summary>
		int mLastSelectedSubChild = -1;
		Vector2 startPos = Vector2.zero;
		
		public bool Open
		{
			get{ return mOpen; }
		}
		
		public override void Init()
		{
			base.Init();
			
			// The NGUI EventDelegate finds the callback by method name, so renaming
			// OnRootButtonClosed breaks the hookup.
			OnRootButtonTweenFinished = new EventDelegate(this, "OnRootButtonClosed");
			RootButtonTween.onFinished.Add(OnRootButtonTweenFinished);

			if (mBuildBreadcrumb != null)
				mBuildBreadcrumb.OnValueChanged += OnBreadcrumbValueChanged;

			if (mMissionsBreadcrumb != null)
				mMissionsBreadcrumb.OnValueChanged += OnBreadcrumbValueChanged;

			if (mInventoryBreadcrumb != null)
				mInventoryBreadcrumb.OnValueChanged += OnBreadcrumbValueChanged;
		}

		protected override void OnTaldevexDestroy()
		{
			Singleton<InputManager>.Inst.Unregister(this);
			RootButtonTween.onFinished.Remove(OnRootButtonTweenFinished);

			if (mBuildBreadcrumb != null)
				mBuildBreadcrumb.OnValueChanged -= OnBreadcrumbValueChanged;

			if (mMissionsBreadcrumb != null)
				mMissionsBreadcrumb.OnValueChanged -= OnBreadcrumbValueChanged;

			if (mInventoryBreadcrumb != null)
				mInventoryBreadcrumb.OnValueChanged -= OnBreadcrumbValueChanged;

			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// The argument is ignored and the total is recomputed from all three counters: for
		/// example, 2 build, 0 missions and 3 inventory give 5.
		/// </summary>
		void OnBreadcrumbValueChanged(int value)
		{
			int count = 0;
			if (mBuildBreadcrumb != null)
				count += mBuildBreadcrumb.CurrentCount;

			if (mMissionsBreadcrumb != null)
				count += mMissionsBreadcrumb.CurrentCount;

			if (mInventoryBreadcrumb != null)
				count += mInventoryBreadcrumb.CurrentCount;

			if (CollatedBreadcrumb != null)
				CollatedBreadcrumb.CurrentCount = count;
		}
		
		public void OpenMenu(bool openState, bool overrideSpamProtection = false)
		{
			// Does nothing when the menu is already in the requested state, or while the root
			// tween is still playing unless overrideSpamProtection is set; a release on a
			// selection passes true so the close is not lost mid-tween.
			if(mOpen == openState || (RootButtonTween.enabled && overrideSpamProtection == false))
				return;

			mOpen = openState;
			PlayTween.Play(openState);
			RootButtonTween.Play(openState);
            
            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName(mOpen ? "uislidebuildin" : "uislidebuildout"));
			
			// During an active tutorial there is no input registration, so dragging never starts
			// and the press is logged for analytics instead.
			if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
			{
				if (mOpen)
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
			else
			{
				Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(ButtonCollider.gameObject);
			}
				
		}
		
		public void OnToggleOpen()
		{
			OpenMenu(!mOpen);
			Singleton<RootView>.Inst.ContextMenu.Hide();
		}
		
		void OnRootButtonClosed()
		{	
			if(mOpen == false)
			{
				// mButtonPressed, inherited from the base class, cancels the pending sub-child
				// action once and is cleared here.
				if(mButtonPressed)
				{
					mButtonPressed = false;
					return;
				}
				
				if(mLastSelectedSubChild != -1)
				{
					// 0 opens the store, 1 the ship factory and 2 crafting; the last two run only
					// when their buttons are enabled.
					switch(mLastSelectedSubChild)
					{
					case 0:
						OnStoreButtonPress();
						break;
					case 1:
						if (mShipFactoryButton.ButtonEnabled)
							OnShipFactoryButtonPress();
						break;
					case 2:
						if (mCraftingButton.ButtonEnabled)
							OnCraftingButtonPress();
						break;
					}
				}
				
				mLastSelectedSubChild = -1;
			}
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
		public bool OnLockRemoved(){ return false; }
		public void OnMove() { }

		public void OnNGUIEnd()
		{
			if(mOpen)
			{
				mDragging = false;
				
				if(mLastSelectedSubChild != -1)
				{
					OpenMenu(false, true);
				}
				else if(UICamera.lastHit.collider != null && UICamera.lastHit.collider.name == "LeftContainer")
				{
					OpenMenu(false);
				}
			}
		}

		public void OnDown()
		{
			if(mOpen)
			{
				OpenMenu(false);
			}
		}
		
		public void OnUp()
		{
			mLastSelectedSubChild = -1;
		}
		
		public void OnNGUIPress(Collider collider)
		{
			// Any press other than on the root button closes the menu, bypassing the tween guard.
			if(mOpen && collider != ButtonCollider)
				OpenMenu(false, true);
		}
		
		public bool OnInputChanged(int action) { return false; }
		#endregion
		
		protected virtual void Update()
		{			
			if(mDragging)
			{
				if(mOpen == false)
				{
					mDragging = false;
					mButtonPressed = false;
					
					return;
				}
				
				Vector2 touch = UICamera.lastTouchPosition * UIRoot.GetPixelSizeAdjustment(gameObject);
				// startPos is never reassigned in this class, so the band is measured from the UI
				// origin.
				float distance = Vector2.Distance(touch, startPos);
				
				if(distance < MIN_SWIPE_DISTANCE || distance > MAX_SWIPE_DISTANCE)
				{
					HighlightSubChild(-1);
					return;
				}
				
				// The angle is measured clockwise from straight up. For example, a touch at (100,
				// 173) gives about 30 degrees, so floor(30/30) selects 1. Angles past 90 degrees
				// give 3 or more, which HighlightSubChild treats as no selection.
				float angle = (float) (Math.PI / 2 - Math.Atan2((touch.y), (touch.x)));
			
				int selected = Mathf.FloorToInt(angle / THIRD_PI);
				
				HighlightSubChild(selected);
			}
		}
		
		void HighlightSubChild(int value)
		{
			if(value < -1 || value > 2)
				value = -1;

			if(value == mLastSelectedSubChild)
				return;
			
			// The previous entry loses its hover before the new one gains it, so at most one
			// sub-child is highlighted.
			if(mLastSelectedSubChild != -1 && mLastSelectedSubChild != value)
				SubChildren[mLastSelectedSubChild].OnHover(false);
			
			mLastSelectedSubChild = value;
			
			if(value == -1)
				return;
			
			SubChildren[mLastSelectedSubChild].OnHover(true);
		}
	}
}
