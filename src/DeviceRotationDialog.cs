/*
 * Shows a prompt asking the player to hold the device in landscape, updating every frame from
 * Unity's reported device orientation. Init must be called first: it hides the accept button,
 * resets the timer and flags, stores the callback and enables the component so Update starts
 * running. The accept button appears while the device reads as landscape. After eight seconds it
 * stays shown whatever the orientation. Pressing it when allowed, or pressing Escape, runs
 * DoCallback, which fires the stored callback at most once and destroys the dialog object.
 */
using UnityEngine;

using Lib.Core.Components;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Data;

using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Lib.Engine.Audio;

using VC = VCProto;


using Game.Workers.Meta;
using Game.UIControllers.Common;

using Game.Entity;


public class DeviceRotationDialog : TaldevexBehaviour 
{
	/// <summary>
	/// Seconds, compared against mButtonTime, which adds up Time.deltaTime; once reached, the
	/// accept button stays visible for good.
	/// </summary>
	private static int BUTTON_OVERRIDE_TIMER = 8;

	#region Serialized Fields	
	[SerializeField]
	private SimpleButton mButton;
	[SerializeField]
	private TweenScale mCorrectScale;
	[SerializeField]
	private TweenScale mIncorrectScale;
	[SerializeField]
	private UISprite mBackingSprite;
	[SerializeField]
	private UILabel mErrorText;
	[SerializeField]
	private Color mNegColour;
	#endregion
	
	#region Members
	private EventDelegate mCallback;
	private int mPreviousOrientation = -1;
	/// <summary>
	/// Last orientation other than Unknown recorded by SetPreviousOrientation; it starts as the
	/// enum default, which is Unknown.
	/// </summary>
	private DeviceOrientation mPreviousValidState;
	private float mButtonTime;
	private bool mButtonOverride;
	/// <summary>
	/// Keeps the callback from running twice, for example when Escape and the button both reach
	/// DoCallback.
	/// </summary>
	private bool mCallbackSent;
	#endregion
	
	#region Public Methods
	public void Init(EventDelegate callback)
	{
		NGUITools.SetActive(mButton.gameObject, false);
		mButtonTime = 0;
		mButtonOverride = false;
		mCallbackSent = false;
		
		mCallback = callback;
		enabled = true;
	}
	#endregion

	#region Private Methods
	/// <summary>
	/// Landscape test with hysteresis. Once a landscape reading has been stored, any later reading
	/// that is not portrait (face up, face down or Unknown) still counts as landscape, so laying
	/// the phone flat does not flip the dialog back. In every other case the current reading is
	/// stored unless it is Unknown, and the result is whether it is LandscapeLeft or
	/// LandscapeRight. Example: LandscapeLeft then FaceUp returns true; LandscapeLeft then Portrait
	/// stores Portrait and returns false.
	/// </summary>
	private bool isPhoneLandscape()
	{
		if(mPreviousValidState != DeviceOrientation.Unknown)
		{
			if(mPreviousValidState == DeviceOrientation.LandscapeLeft || mPreviousValidState == DeviceOrientation.LandscapeRight)
			{
				if(Input.deviceOrientation != DeviceOrientation.Portrait && Input.deviceOrientation != DeviceOrientation.PortraitUpsideDown)
				{
					return true;
				}
			}

			SetPreviousOrientation();
		}
		else
		{
			SetPreviousOrientation();
		}
		
		return Input.deviceOrientation == DeviceOrientation.LandscapeLeft || Input.deviceOrientation == DeviceOrientation.LandscapeRight; 
	}

	private bool IsDeviceLandscape()
	{
		var x = Input.acceleration.y;
		var y = -Input.acceleration.x;
		float maxAxis = -1f;
		int orientation = 0;
		if (maxAxis < y) { maxAxis = y; orientation = 1; }
		if (maxAxis < -y) { maxAxis = -y; orientation = 2; }
		if (maxAxis < x) { maxAxis = x; orientation = 3; }
		if (maxAxis < -x) { maxAxis = -x; orientation = 4; }
		if (maxAxis < 0.9659258f) { orientation = 0; }
		if (mPreviousOrientation == -1 || (mPreviousOrientation != orientation && orientation > 0))
		{
			mPreviousOrientation = orientation;
		}
		
		return mPreviousOrientation >= 3;
	}

	private void SetPreviousOrientation()
	{
		if(Input.deviceOrientation != DeviceOrientation.Unknown)
		{
			mPreviousValidState = Input.deviceOrientation;
		}
	}
	#endregion
	
	#region Unity Methods
	private void Update()
	{
		if(Input.GetKeyDown(KeyCode.Escape))
		{
			DoCallback();
		}
	
		// The override latches once the timer reaches the limit. From then on the orientation
		// checks below no longer hide the button, and this branch is not taken again.
		if(!mButtonOverride && mButtonTime >= BUTTON_OVERRIDE_TIMER)
		{
			mButtonOverride = true;
			NGUITools.SetActive(mButton.gameObject, true);
		}
		else
		{
			mButtonTime += Time.deltaTime;
		}
		
		// The two tweens are played in opposite directions, so only one of the correct and
		// incorrect visuals is shown growing.
		if(isPhoneLandscape())
		{
			mCorrectScale.PlayForward();
			mIncorrectScale.PlayReverse();
			mBackingSprite.spriteName = "ui_common_bg_pattern_positive";
			mErrorText.color = Color.white;
			
			if(!mButtonOverride)
			{
				NGUITools.SetActive(mButton.gameObject, true);
			}
		}
		else
		{
			mCorrectScale.PlayReverse();
			mIncorrectScale.PlayForward();
			mBackingSprite.spriteName = "ui_common_bg_pattern_negative";
			mErrorText.color = mNegColour;
			
			if(!mButtonOverride)
			{
				NGUITools.SetActive(mButton.gameObject, false);
			}
		}
	}
	#endregion
	
	#region Button Events
	public void OnAcceptButtonPressed()
	{
		// The button can be shown while landscape and then pressed after rotating away, so
		// orientation is checked again unless the override has latched.
		if(mButtonOverride || isPhoneLandscape())
		{
			DoCallback();
		}
	}
	#endregion
	
	#region Private Methods
	private void DoCallback()
	{
		// Disabling stops further Update calls on this component before the object is destroyed.
		enabled = false;
		if(mCallback != null && !mCallbackSent)
		{
			mCallbackSent = true;
			mCallback.Execute();
		}
		
		NGUITools.Destroy(gameObject);
	}
	#endregion
}
