using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Logger = Lib.Core.Logging.Logger;

/// <summary>
/// Connection warning icon. Shows a gateway and a combat indicator while the corresponding issue is set.
/// </summary>
public sealed class InternetStatusComponent : TaldevexBehaviour
{
    /// <summary>
    /// Time in seconds after the loading screen closes during which the icon stays transparent. It
    /// is compared with TimeSinceLoadingScreenDisabled.
    /// </summary>
    private const float POST_LOADING_SCREEN_DELAY = 2;
    /// <summary>
    /// An issue keeps the icon active for this long, for example 2000 ms after the last
    /// UpdateVisualState that saw an issue. Update then deactivates it.
    /// </summary>
    private const int TIMEOUT = 2000; // milliseconds

    [SerializeField]
    private bool DisableComponent = false;
    [SerializeField]
    private bool TestEnable = false;
    [SerializeField]
    private bool TestGateway = false;
    [SerializeField]
    private bool TestCombat = false;
    [SerializeField]
    private UIPanel Panel = null;
    [SerializeField]
    private GameObject m_GatewayIndicator = null;
    [SerializeField]
    private GameObject m_CombatIndicator = null;

    private bool mGatewayIssue = false;
    private bool mCombatIssue = false;
    private bool mHiddenDuringLoading;  //if icon was hide because of loading screen
    private long mHideTime;  //time at which the icon should hide

    private static Logger log = Log.GetLoggerForClass(typeof(InternetStatusComponent));
        
    /// <summary>
    /// The currently active <see cref="InternetStatusComponent"/>.
    /// </summary>
    private static InternetStatusComponent Inst = null;

    /// <summary>
    /// ONLY change this if your monitoring of connection state indicates the socket has become disconnected.
    /// </summary>
    public static bool GatewayIssue
    {
        set
        {
            // Writes made before Awake, or after the instance is destroyed, are dropped and never
            // applied later.
            if (Inst != null)
            {
                Inst.mGatewayIssue = value;
                Inst.UpdateVisualState();
            }
        }
    }

    public static bool CombatIssue
    {
        set
        {
            if (Inst != null)
            {
                Inst.mCombatIssue = value;
                Inst.UpdateVisualState();
            }
        }
    }

    private void Awake()
    {
        Inst = this;
        UpdateVisualState();
    }

    protected override void OnTaldevexDestroy()
    {
        // The check keeps a newer instance registered if an older one is destroyed after it.
        if (Inst == this)
        {
            Inst = null;
        }

        base.OnTaldevexDestroy();
    }

    /// <summary>
    /// Clears the issues and hides the icon.
    /// </summary>
    public static void Reset()
    {
        if (Inst != null)
        {
            Inst.mGatewayIssue = false;
            Inst.mCombatIssue = false;
            // With no issue set and a hide time of 0, Update hides the icon on its next frame if
            // something reactivates it.
            Inst.mHideTime = 0L;
            Inst.gameObject.SetActive(false);
        }
    }

    [ContextMenu("Update Visual State")]
    private void UpdateVisualState()
    {
        // Returning early also skips the indicator updates, so the indicators keep their last
        // state.
        if (DisableComponent)
        {
            return;
        }

        if (mGatewayIssue || mCombatIssue || TestEnable || TestGateway || TestCombat)
        {
            mHideTime = OSTime.GetUTCTimeMilli() + TIMEOUT;
            // The remote log is sent only on the transition from hidden to shown, not on every
            // refresh.
            if (!gameObject.activeSelf)
            {
                log.Remote("INFO.InternetStatusComponent Connection Warning Shown", "Connection Warning Shown. GatewayIssue: ", new object[] { mGatewayIssue, ", CombatIssue: ", mCombatIssue });
            }
            gameObject.SetActive(true);
        }

        if (m_GatewayIndicator != null)
        {
            m_GatewayIndicator.SetActive(mGatewayIssue || TestGateway);
        }

        if (m_CombatIndicator != null)
        {
            m_CombatIndicator.SetActive(mCombatIssue || TestCombat);
        }   
    }

    private void ShowPanel(bool value)
    {
        if (Panel != null)
        {
            Panel.alpha = value ? 1f : 0f;
        }
    }

    private void Update()
    {
        // Only the panel alpha changes here. The object stays active, so Update keeps running
        // through the loading delay.
        if (Game.Game.Inst.LoadingScreen.TimeSinceLoadingScreenDisabled < POST_LOADING_SCREEN_DELAY)
        {
            // hide the icon before showing the fade screen (after loading transition)
            mHiddenDuringLoading = true;
            ShowPanel(false);
            return;
        } 
        
        if (mHiddenDuringLoading) // if hidden, show again after fade
        {
            mHiddenDuringLoading = false;
            ShowPanel(true);

            // After the delay the timeout restarts from now. This way an issue reported during
            // loading is still visible for the full TIMEOUT.
            if (mGatewayIssue || mCombatIssue || TestEnable)
            {
                // set timer to hide if timeout
                mHideTime = OSTime.GetUTCTimeMilli() + TIMEOUT;
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
        else if (OSTime.GetUTCTimeMilli() > mHideTime)
        {
            gameObject.SetActive(false);
        }
    }
}
