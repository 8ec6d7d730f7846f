/*
 * Shows and hides the loading overlay, draws a horizontal progress bar from reported load amounts,
 * and hides itself after a timeout if nothing else closes it. Callers use Enable and Disable with
 * a view type. After LockToScriptControl(true), only calls flagged as script commands change what
 * is shown, and the last non-script request is replayed on unlock. The bar fill is mLoaded over
 * mLoadTotal: ItemFinishedLoading supplies the amounts and UpdateLoadingBar draws them. Disable
 * turns the bar off, and SetLoadingImage reads that flag, so later Enables show the transition art
 * instead of the startup art until DisableLoadingBar(false) is called.
 */
using Game.UIControllers;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Engine.UIManagement;
using UnityEngine;
using Game.UIControllers.Common;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Game.Entity;
using Lib.Engine.Graphics;
using System;

namespace Game.UIControllers
{
/// <summary>
/// LoadingScreen.
/// </summary>
public class LoadingScreen : TaldevexBehaviour
{
    [SerializeField]
    private GameObject DownloadingGO;
    
    [SerializeField]
    private UIEventTrigger BackgroundClickTrigger;

    static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass( typeof(LoadingScreen) );

    [SerializeField]
    private GameObject mLoadingBarProgress;

    [SerializeField]
    private UITexture mBackgroundImage;

    [SerializeField]
    public GameObject StartupGO;

    [SerializeField]
    public GameObject TransitionGO;

    [SerializeField]
    public UILocalize LoadingText;

    [SerializeField]
    private UITexture m_TransitionTexture;

    /// <summary>
    /// Timeout in seconds for the first showing; Start copies it into mMaxTimeOnScreen.
    /// </summary>
    [SerializeField]
    private float InitialLoadMaxTime = 300f;

    /// <summary>
    /// Timeout used after the first Disable call, which copies it into mMaxTimeOnScreen.
    /// </summary>
    [SerializeField]
    private float MaxTimeOnScreen = 60f;


    public bool DisableLoadingTimer { get; set; }
    private bool mSwitchedOtherViews = false;
    private float mMaxTimeOnScreen = 0f;
    /// <summary>
    /// Load units for a full bar; ItemFinishedLoading caps mLoaded at this value.
    /// </summary>
    private float mLoadTotal = 14f;
    private float mCounter = 0f;

    /// <summary>
    /// View type currently shown; CombatReplayPending suspends the timeout in Update.
    /// </summary>
    private RootView.ViewType mViewType = RootView.ViewType.None;
    /// <summary>
    /// Last view type requested by a non-script call, or None after a non-script Disable;
    /// LockToScriptControl applies it on unlock.
    /// </summary>
    private RootView.ViewType mTargetViewType = RootView.ViewType.None;
    private bool mUnderScriptControl = false;

    private float mLoaded = 0f;
    private bool mLoadingBarIsDisabled = false;
    private int mDisableTapCounter = 0;
    private float mStartTapTime = -1f;
    /// <summary>
    /// Stamped again in OnDisable; TimeSinceLoadingScreenDisabled measures from here.
    /// </summary>
    private float mDisabledTimestamp = Lib.Core.Utils.TimeManager.GetTimeSeconds();
    
    /// <summary>
    /// Starts at 0, outside the 1 to 8 range, so the first pick in NextLoadingText is never
    /// rejected.
    /// </summary>
    private int mLastLoadingTextIndex;
    private const int NumberOfLoadingTextOptions = 8;
    // pre_loading_text_01 to pre_loading_text_08

    private string DEBUG_LOADING_TEXTURE_SETTINGS;
    /// <summary>
    /// Seconds since the screen was last hidden, or 0 while it is active in the hierarchy.
    /// </summary>
    public float TimeSinceLoadingScreenDisabled
    {
        get
        {
            if (gameObject == null || gameObject.activeInHierarchy)
            {
                return 0f;
            }

            return TimeManager.GetTimeSeconds() - mDisabledTimestamp;
        }
    }

    /// <summary>
    /// Resets progress to zero and hides or shows the bar's parent object. Disable calls this with
    /// true, which SetLoadingImage then reads as the cue to drop the startup art.
    /// </summary>
    public void DisableLoadingBar( bool disable )
    {
        mLoadingBarIsDisabled = disable;
        mLoaded = 0f;
        if ( mLoadingBarProgress != null )
        {
            mLoadingBarProgress.transform.parent.gameObject.SetActive( !disable );
        }
        // Any pending debug text is logged once and then cleared.
        if (! string.IsNullOrEmpty(DEBUG_LOADING_TEXTURE_SETTINGS))
        {
            log.Info(DEBUG_LOADING_TEXTURE_SETTINGS);
            DEBUG_LOADING_TEXTURE_SETTINGS = string.Empty;
        }

    }

    /// <summary>
    /// Adds to the progress count; ignored while the bar is disabled.
    /// </summary>
    public void ItemFinishedLoading( float amount )
    {
        if ( mLoadingBarIsDisabled )
        {
            return;
        }

        // The lower bound is the current value, so negative amounts are ignored, and the upper
        // bound caps the total: with mLoaded 13 and amount 3 the result is 14, not 16.
        mLoaded = Mathf.Clamp( mLoaded + amount, mLoaded, mLoadTotal );
        
        // Drawing is handed to the main thread because Unity transforms may only be changed there.
        ThreadManager.Inst.RunInMainThread(() => UpdateLoadingBar());
    }
    
    private void UpdateLoadingBar()
    {
        if ( !mLoadingBarIsDisabled && mLoadingBarProgress != null && mLoadTotal > 0f)
        {
            // Fraction of the bar to fill: 7 of 14 gives a scale x of 0.5. At 0 the bar is left
            // untouched.
            var value = Mathf.Clamp( mLoaded / mLoadTotal, 0f, 1f );
            
            if ( value > 0f )
            {
                mLoadingBarProgress.transform.parent.gameObject.SetActive( true );
                var v = mLoadingBarProgress.transform.localScale;
                v.x = value;
                mLoadingBarProgress.transform.localScale = v;
            }
        }
    }

    private void UnloadTexture()
    {
        if ( mBackgroundImage != null )
        {
            mBackgroundImage.mainTexture = null;
        }
    }
    
    /// <summary>
    /// Prefers the loading background read from disk and falls back to the bundled asset when no
    /// bytes come back.
    /// </summary>
    private void LoadTexture()
    {
        string filename = "vc_bg_loading";
        log.Info("LoadTexture filename: ", filename);
        if ( mBackgroundImage != null )
        {
            if (!string.IsNullOrEmpty(filename))
            {
                var bytes = DiskFileLoader.LoadBytesFromDisk(filename, true);
                if (bytes != null)
                {
                    log.Info("LoadTexture. resource loaded. length: ", bytes.Length);
                    DataManager.LoadUITextureFromBytes(bytes, mBackgroundImage);
                    return;
                }
            }
            log.Info("LoadTexture load normally");
            DataManager.LoadUITextureFromBytes( "GameAssets/UI/Textures/loading/VC_TransImageLoader.bytes", mBackgroundImage );
        }
    }
    
    /// <summary>
    /// Unlike LoadTexture there is no fallback; with no bytes from disk the transition texture is
    /// left as it was.
    /// </summary>
    private void LoadTransitionTexture()
    {
        string filename = "vc_bg_transition";
		log.Info("LoadTransitionTexture filename: ", filename);
        if (m_TransitionTexture != null && !string.IsNullOrEmpty(filename) )
        {
            var bytes = DiskFileLoader.LoadBytesFromDisk(filename, true);
            if (bytes != null)
            {
				log.Info("LoadTransitionTexture. resource loaded. length: ", bytes.Length);
                DataManager.LoadUITextureFromBytes(bytes, m_TransitionTexture);
            }
        }
    }

    void Start()
    {
        LoadTexture();
        LoadTransitionTexture();
        // The first showing gets the longer initial timeout; Disable later swaps in
        // MaxTimeOnScreen.
        mMaxTimeOnScreen = InitialLoadMaxTime;
        if ( StartupGO != null )
        {
            StartupGO.SetActive( true );
        }
        if ( TransitionGO != null )
        {
            TransitionGO.SetActive( false );
        }

        if (BackgroundClickTrigger != null)
        {
            // Only the UIEventTrigger component is destroyed, not its GameObject.
            GameObject.Destroy(BackgroundClickTrigger);
            BackgroundClickTrigger = null;
        }

    }

    private void OnEnable()
    {
        log.Info("Loading screen enabled");
    }

    private void OnDisable()
    {
        log.Info("Loading screen disabled");
        mDisabledTimestamp = TimeManager.GetTimeSeconds();
    }

    /// <summary>
    /// While locked, non-script Enable and Disable calls only record mTargetViewType. On unlock the
    /// recorded request is replayed: None hides the screen, and a different view type re-enables
    /// with it. Example: a script shows A, the game then asks for B, and unlocking calls Enable(B).
    /// </summary>
    public void LockToScriptControl( bool locked )
    {
        if ( mUnderScriptControl == locked )
        {
            return;
        }
        mUnderScriptControl = locked;
        if ( !locked )
        {
            if ( mTargetViewType == RootView.ViewType.None )
            {
                Disable();
            }
            else if ( mTargetViewType != mViewType )
            {
                Enable( mTargetViewType );
            }
        }
    }

    private void Update()
    {
        // The timeout runs only while the object is active, not turned off, not script-locked and
        // with a positive limit; Enable and Disable reset the counter.
        if ( !DisableLoadingTimer  && !mUnderScriptControl && mMaxTimeOnScreen > 0f )
        {
            if (mViewType == RootView.ViewType.CombatReplayPending) return;
            mCounter += Time.deltaTime;
            if ( mCounter >= mMaxTimeOnScreen )
            {
                // Hides the screen and logs pending data requests and callback state before
                // reporting the timeout remotely.
                gameObject.SetActive( false );
                mCounter = 0f;
                DataManager.Inst.LogPendingRequests();
                MultiStageCallback.LogDebugInfo();
                log.Remote("ERROR.LoadingScreen.Timeout","Loading screen has timed out");
            }
        }
    }
    
    public void SetDownloading( bool downloading )
    {
    }

    public void Enable( RootView.ViewType viewType )
    {
        Enable( viewType, false );
    }

    public void Enable( RootView.ViewType viewType, bool isScriptCommand )
    {
        log.Info("Loading screen is being enabled. ViewType: ", viewType, ", IsScriptCommand: ", isScriptCommand, ", UnderScriptControl: ", mUnderScriptControl, ", Enabled: ", this.gameObject.activeInHierarchy, ", Callstack: \n", Environment.StackTrace);
        // Script commands never overwrite the target, so the non-script request survives a script
        // session.
        if ( !isScriptCommand )
        {
            mTargetViewType = viewType;
        }

        // Applied at once unless a script holds control and this is not its call.
        if ( !mUnderScriptControl || isScriptCommand )
        {
            mViewType = viewType;
            mCounter = 0f;
            gameObject.SetActive( true );
            SetLoadingImage( viewType );
        }
    }

    public void Disable()
    {
        Disable( false );
    }

    public void Disable( bool isScriptCommand )
    {
        log.Info("Loading screen is being disabled. IsScriptCommand: ", isScriptCommand, ", UnderScriptControl: ", mUnderScriptControl, ", Enabled: ", this.gameObject.activeInHierarchy, ", Callstack: \n", Environment.StackTrace);
        if ( !isScriptCommand )
        {
            mTargetViewType = RootView.ViewType.None;
        }

        if ( !mUnderScriptControl || isScriptCommand )
        {
            mViewType = RootView.ViewType.None;
            mCounter = 0f;
            gameObject.SetActive( false );
            DisableLoadingBar( true );
            UnloadTexture();
            
            Gfx.Inst.ForceViewportRefresh();
            GameEventManager.Inst.TryLaunchMaintenanceAnnnouncement(false);

        }
        // Set even when script control blocks the hide, so every showing after the first Disable
        // call uses the shorter timeout.
        mMaxTimeOnScreen = MaxTimeOnScreen;
    }

    /// <summary>
    /// With the bar disabled, the startup art is destroyed for good and the transition art is
    /// shown; otherwise the startup art is shown and the transition art hidden.
    /// </summary>
    private void SetLoadingImage( RootView.ViewType viewType )
    {
        if ( StartupGO != null )
        {
            if ( mLoadingBarIsDisabled )
            {
                GameObject.Destroy( StartupGO );
                StartupGO = null;
            }
            else
            {
                StartupGO.SetActive( true );
            }
        }
        if ( TransitionGO != null )
        {
            TransitionGO.SetActive( mLoadingBarIsDisabled );
        }
    }

    public void OnTapLoadingScreen()
    {
    }
    
    /// <summary>
    /// Picks a random loading tip key, pre_loading_text_01 to pre_loading_text_08, redrawing until
    /// it differs from the previous one, then localises it.
    /// </summary>
    public void NextLoadingText()
    {
        if ( LoadingText == null )
        {
            log.Error("Loading Text is null");
            return;
        }
        int nextIndex = -1;
        do
        {
            // Random.Range with int arguments excludes the upper bound, so this yields 1 to 8.
            nextIndex = UnityEngine.Random.Range(0, NumberOfLoadingTextOptions) + 1;
        }
        while(nextIndex == mLastLoadingTextIndex);
        mLastLoadingTextIndex = nextIndex;

        string newText = "pre_loading_text_0" + nextIndex.ToString();
        LoadingText.key =newText;
        LoadingText.Localize();
    }
}
}
