/*
 * Runs the login dialog, showing one button per sign-in service and handing the chosen service to
 * GameLoginController. While that login is in progress, it swaps the menu for a loading view.
 * Awake hides the whole layout and switches off anchors and stretches. Init then hides buttons for
 * disabled or unsupported services and arms a counter so that Update, on its second frame, lays
 * out tables, stretches and anchors and reveals the root. Setting LoadingState back to false calls
 * Init again, and Awake and OnTaldevexDestroy turn the loading screen's timer off and back on.
 */
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using Lib.Engine.Components.GUI;

using Game.Accounts;
using Game.Utils;
using Game.Entity;

public sealed class LoginController : DialogController 
{
	private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass( typeof(LoginController) );

	// buttons
	[SerializeField] GameObject MenuGameObject;
	[SerializeField] GameObject LoadingGameObject;
	
	// screen alignment
	[SerializeField] UIRect RootObject;
	/// <summary>
	/// Update re-sorts these tables before the stretches and anchors run, so those see the final
	/// child positions.
	/// </summary>
	[SerializeField] UITable[] SortingTables;
	[SerializeField] UIAnchor[] Anchors;
	[SerializeField] UIStretch[] Stretches;
	
	// FACEBOOK
	[SerializeField] GameObject FacebookButton;
	
	// BELVORA LOGIN
	[SerializeField] GameObject SELVAVOButton;
	
	// GAME CENTER
	[SerializeField] GameObject GameCenterButton;

	// GOOGLE
	[SerializeField] GameObject GoogleButton;
	
	// STEAM
	[SerializeField] GameObject SteamButton;
		
	// AMAZON
	[SerializeField] GameObject AmazonButton;

	// SKIP LOGIN
	[SerializeField] GameObject SkipButton;
	
	// GUEST LOGIN
	[SerializeField] GameObject GuestButton;
	
	// LOADING STATE
	private bool mIsLoading = false;
	/// <summary>
	/// Counts the frames left before the deferred layout pass; Init sets it to 2, and Update
	/// decrements it each frame.
	/// </summary>
	private int mReposition = 0;
	
	protected override void Awake()
	{
		base.Awake();
		
		if(RootObject != null)
		{
			// The root stays invisible until UpdatePositionAndDisplay sets alpha back to 1, so the
			// unsettled layout is never shown.
			RootObject.alpha = 0f;
		}
		
		if(Anchors != null)
		{
			foreach (UIAnchor anchor in Anchors)
			{
				// Anchors and stretches stay off until the deferred layout pass enables them in a
				// fixed order.
				anchor.enabled = false;
			}
		}

		if(Stretches != null)
		{
			foreach (UIStretch stretched in Stretches)
			{
				stretched.enabled = false;
			}
		}

		// Turned back off in OnTaldevexDestroy; the two must stay paired.
		Game.Game.Inst.LoadingScreen.DisableLoadingTimer = true;
	}

    protected override void OnTaldevexDestroy()
    {
        // Unlike Awake, this checks the loading screen for null before restoring its timer.
        if(Game.Game.Inst.LoadingScreen != null)
        {
            Game.Game.Inst.LoadingScreen.DisableLoadingTimer = false;
        }
        base.OnTaldevexDestroy();
    }

    private bool IsGoBackCommand(int action){ return action == (int)Lib.Engine.Event.InputManager.GameInputAction.GoBack;}
    public override bool ProcessInput(int action) 
    {
        if(IsGoBackCommand(action))
        {
            // Back is consumed even while loading, but it only cancels the login when no login is
            // in progress.
            if(!LoadingState)
            {
                Singleton<GameLoginController>.Inst.OnLoginDialogCancelled();
            }

            return true;
        }
        return base.ProcessInput(action);
    }

    public void Init()
	{
		log.Info("Init");
						
		// Each service's button is hidden when the account manager reports that network disabled;
		// a null button reference is skipped.
		if(Singleton<UserAccountManager>.Inst.IsNetworkDisabled(com.belvora.net.proto.AuthPlatform.FACEBOOK) && FacebookButton != null)
		{
			FacebookButton.SetActive(false);
		}
		
		if(Singleton<UserAccountManager>.Inst.IsNetworkDisabled(com.belvora.net.proto.AuthPlatform.GOOGLE) && GoogleButton != null)
		{
			GoogleButton.SetActive(false);
		}
		
		// The guest button is tied to the SKIP platform, the same one OnGuestPressed logs in with.
		if(Singleton<UserAccountManager>.Inst.IsNetworkDisabled(com.belvora.net.proto.AuthPlatform.SKIP) && GuestButton != null)
		{
			GuestButton.SetActive(false);
		}
		
		if(Singleton<UserAccountManager>.Inst.IsNetworkDisabled(com.belvora.net.proto.AuthPlatform.GAMECENTER) && GameCenterButton != null)
		{
			GameCenterButton.SetActive(false);
		}
		
		if(Singleton<UserAccountManager>.Inst.IsNetworkDisabled(com.belvora.net.proto.AuthPlatform.BELVORA) && SELVAVOButton != null)
		{
			SELVAVOButton.SetActive(false);
		}

        if(Singleton<UserAccountManager>.Inst.IsNetworkDisabled(com.belvora.net.proto.AuthPlatform.STEAM) && SteamButton != null)
        {
            SteamButton.SetActive(false);
        }

		// The Game Center and Amazon buttons are hidden here regardless of any network setting,
		// and the skip button is hidden further down as well.
		if(GameCenterButton != null)
		{
			GameCenterButton.SetActive(false);
		}
		
		if(AmazonButton != null)
		{
			AmazonButton.SetActive(false);
		}

		if(GoogleButton != null && Singleton<UserAccountManager>.Inst.IsNetworkDisabled(com.belvora.net.proto.AuthPlatform.GOOGLE))
		{
			GoogleButton.SetActive(false);
		}
		if(AmazonButton != null) { AmazonButton.SetActive(false); }
		if(GameCenterButton != null) { GameCenterButton.SetActive(false); }
		if(SkipButton != null) { SkipButton.SetActive(false); }


		if(LoadingGameObject != null)
		{
			// This matches the loading view to the current state, since Init also runs when
			// LoadingState returns to false.
			LoadingGameObject.SetActive(mIsLoading);
		}

		// reposition on a later Update pass
		mReposition = 2;
		// Re-enabling the component restarts Update, which turns itself off again after the layout
		// pass.
		this.enabled = true;
	}
	
	public bool LoadingState
	{
		get
		{			
			return mIsLoading;
		}
		
		set
		{
			// Setting the same value again does nothing, so Init only reruns when loading actually
			// ends.
			if(value != mIsLoading)
			{	
				mIsLoading = value;
				
				if(MenuGameObject != null)
				{
					MenuGameObject.SetActive(!mIsLoading);			
				}
				
				if(LoadingGameObject != null)
				{				
					LoadingGameObject.SetActive(mIsLoading);
				}
				
				if(!mIsLoading)
				{
					Init();
				}
			}
		}
	}

	public void OnGuestPressed()
	{
		log.Info("GUEST LOGIN");
		Singleton<GameLoginController>.Inst.OnLoginButtonClicked(com.belvora.net.proto.AuthPlatform.SKIP);
		// Each login handler sets LoadingState after starting the login, which hides the menu and
		// stops the back action from cancelling.
		LoadingState = true;
	}
	public void OnTALDEVEXLoginPressed()
	{
		log.Info("BELVORA LOGIN");
		
		// signin through belvora
		Singleton<GameLoginController>.Inst.OnLoginButtonClicked(com.belvora.net.proto.AuthPlatform.BELVORA);
		LoadingState = true;
    }

	public void OnFBLoginPressed()
	{
		log.Info("FACEBOOK LOGIN");

		// signin through facebook
		Singleton<GameLoginController>.Inst.OnLoginButtonClicked(com.belvora.net.proto.AuthPlatform.FACEBOOK);
		LoadingState = true;
	}

	public void OnGoogleLoginPressed()
	{
		log.Info("GOOGLE LOGIN");
		
		// signin through google
		Singleton<GameLoginController>.Inst.OnLoginButtonClicked(com.belvora.net.proto.AuthPlatform.GOOGLE);
		LoadingState = true;
	}

	public void OnSkipPressed()
	{
		log.Info("SKIP");
		
		// signin through the test platform
		Singleton<GameLoginController>.Inst.OnLoginButtonClicked(com.belvora.net.proto.AuthPlatform.TEST);
		LoadingState = true;
	}
	
	public void OnGameCenterPressed()
	{
		log.Info("GAME CENTER LOGIN");
		
		// Game Center login is never started from here; pressing the button only records a remote
		// error and leaves the loading state unchanged.
		log.Remote("Critical.Error.LoginController.OnGameCenterPressed. Showing GameCenter Login on Invalid Platform",
	                                           "Game Center Not Available. Must be UNITY_IOS && !UNITY_EDITOR && CFG_BETA");
	}

    public void OnSteamPressed()
    {
        log.Info("STEAM LOGIN");

        // signin through steam
        Singleton<GameLoginController>.Inst.OnLoginButtonClicked(com.belvora.net.proto.AuthPlatform.STEAM);
        LoadingState = true;
    }

	public void OnAmazonPressed()
	{
		// Only logs; no login starts and the loading state is left as it was.
		log.Info("AMAZON LOGIN");
	}

	private void Update()
	{
		// With mReposition at 2, the first Update leaves it at 1 and the second reaches 0 and runs
		// the layout; if Update runs before Init sets it, the value goes negative and the layout
		// runs at once.
		if((--mReposition) <= 0)
		{
			if(SortingTables != null)
			{
				foreach(UITable table in SortingTables)
				{
					table.UpdateNow();
				}
			}

			UpdatePositionAndDisplay();
			
			// no longer need to check reposition
			enabled = false;
		}
	}

	/// <summary>
	/// Stretch is particularly nasty, so it is updated before the anchors.
	/// So:
	///     Table update the children list
	///     Children update their list
	///     Children update positions
	///     Call UIAnchor update
	/// </summary>
	private void UpdatePositionAndDisplay()
	{
		if(Stretches != null)
		{
			foreach (UIStretch stretched in Stretches)
			{
				stretched.enabled = true;
				stretched.UpdateNow();
			}
		}

		if(Anchors != null)
		{
			foreach (UIAnchor anchor in Anchors)
			{
				anchor.enabled = true;
				anchor.UpdateNow();
			}
		}

		if(RootObject != null)
		{
			// The root is revealed only after stretches and anchors have been updated.
			RootObject.alpha = 1f;
		}
	}
}
