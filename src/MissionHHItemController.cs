#region Imports
using UnityEngine;
using System;

using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common;

using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Game.Entity;
using Lib.Engine.Audio;
#endregion

/// <summary>
/// One mission tab; it fades in and out, and raises OnRemoved once its fade out ends after Remove
/// was set.
/// </summary>
public class MissionHHItemController : TaldevexBehaviour 
{	
	#region Private variables
	private MissionsDialogHH mController;
	private string mId = string.Empty;

	[SerializeField]
	private ContextPathComponent mContextPath;

	[SerializeField]
	private MultiStateButton mButton;

	[SerializeField]
	private TweenAlpha mTweenAlpha;

	[SerializeField]
	private UIWidget mTweenContainer;

	//Sheen (hopefully temp)
	[SerializeField]
	private GameObject mSheenObject;

	[SerializeField]
	private TweenAlpha mSheenTween;


	private bool mRemove;
	#endregion
	#region Events
	public event Action<MissionHHItemController> OnRemoved;
	#endregion
	//Sound
	private SoundInitParams mSoundInitParams_MissionSlideIn;   
	private SoundInitParams mSoundInitParams_MissionSlideOut;
	#region Properties
	/// <summary>
	/// Any assigned value, true or false, starts the fade out and the slide-out sound; OnRemoved
	/// fires only when mRemove is true.
	/// </summary>
	public bool Remove
	{
		set
		{
			mRemove = value;
			FadeOut(0.0f);
			Singleton<AudioEngine>.Inst.Play(mSoundInitParams_MissionSlideOut);
		}
	}

	private bool mClickable = true;

	
	public bool Sheen
	{
		set
		{
			if(value)
			{
				mSheenObject.SetActive(true);
				FadeIn(0.5f);
				mSheenTween.ResetToBeginning();
				mSheenTween.enabled = true;
				
				// Delays the slide-in sound by 500 to go with the 0.5 fade delay; false does
				// nothing.
				mSoundInitParams_MissionSlideIn.DelayIncrease = Mathf.RoundToInt(500.0f);
				Singleton<AudioEngine>.Inst.Play(mSoundInitParams_MissionSlideIn);
				
			}
		}
	}
	
	public string Id
	{
		get { return mId; }
	}
	#endregion
	private void Awake()
	{
		mSheenObject.SetActive(false);
		mSheenTween.enabled = false;
		mSoundInitParams_MissionSlideIn = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidemissionsin");
		mSoundInitParams_MissionSlideOut = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidemissionsout");
		// The sound params must be loaded before Sheen or Remove can play them.
		SetUpFade();
	}

	protected override void OnTaldevexDestroy() 
	{
		base.OnTaldevexDestroy();

		// Drops the fade callbacks so a finishing tween does not call back into a destroyed tab.
		if(mTweenAlpha != null) mTweenAlpha.onFinished.Clear();
	}
	
	//! Initializes the mission tab
	/*!
		\param controller MissionsDialogHH, all events are directed to this controller.
	 	\param context The context to use as the information to display
	 */
	public void Init(MissionsDialogHH controller, string context, string id, bool isClickable)
	{
		mController = controller;
		mId = id;
		ContextPath = context;
		mClickable = isClickable;
	}

	//! We've clicked on this tab
	public void OnClick()
	{
		// A tab that is not clickable ignores clicks and never tells the controller.
		if(mClickable)
		{
			mController.OnTabWithIdClick(mId);
		}
	}
	
	//! Context of the mission
	/*!
	  \return Context of the mission
	 */
	public string ContextPath 
	{
		get { return mContextPath.Path; }
		set { mContextPath.Path = value; }
	}
	
	//! Set our selected state
	public void SetSelected(bool selected)
	{
		mButton.Selected = selected;
		// Both the flag and the visual state are set, so they stay in step.
		if(selected) mButton.SetState("selected");
		else mButton.SetState("normal");
	}
	
	//! Starts to fade in our buttons with an option delay
	public void FadeIn(float delay)
	{
		if(mTweenAlpha != null)
		{
			mTweenAlpha.delay = delay;
			mTweenAlpha.PlayForward();
		}
	}
	
	//! Starts to fade out our buttons with an option delay
	public void FadeOut(float delay)
	{
		if(mTweenAlpha != null)
		{
			mTweenAlpha.delay = delay;
			mTweenAlpha.PlayReverse();
		}
	}
	
	//! Sets up the fade
	public void SetUpFade() 
	{
		// The container starts fully transparent until FadeIn plays.
		if(mTweenContainer != null) mTweenContainer.alpha = 0.0f;
		if(mTweenAlpha != null) 
		{
			mTweenAlpha.ResetToBeginning();
			// The finish callback is added on every SetUpFade, so calling it again would add it
			// twice.
			mTweenAlpha.onFinished.Add(new EventDelegate(this, "OnTweenFinished"));
		}
	}
	
	//! Called when the fade out is finished
	private void OnTweenFinished()
	{
		// Only the end of a reverse fade after Remove raises OnRemoved; a finished fade in does
		// not.
		if(mRemove == true && mTweenAlpha != null && mTweenAlpha.direction == AnimationOrTween.Direction.Reverse)
		{
			if(OnRemoved != null)
			{
				OnRemoved(this);
			}
		}
	}
}
