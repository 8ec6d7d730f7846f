/*
 * Sends app events to the Facebook SDK through static helpers that all route into one shared
 * instance. If the SDK is not ready when the first event arrives and an app id was given to Init,
 * LogEvent starts FB.Init once and queues events. OnFacebookSDKInitialised replays the queue once
 * init succeeds. If init fails, later events are dropped. LogPayment bypasses this queue and needs
 * the SDK to be initialized already.
 */
using Facebook.Unity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Game;
using System;
using System.Collections.Generic;
using System.Globalization;

public class FBAppEvents
{
    private static Logger log = Log.GetLoggerForClass(typeof(FBAppEvents));
    /// <summary>
    /// The single instance holds the pending queue and the init flags that all static calls share.
    /// </summary>
    private static FBAppEvents Inst = new FBAppEvents();

    private const string CUSTOM_EVENT_USERLOGIN = "fb_mobile_login_event";

    /// <summary>
    /// True from the FB.Init call until its callback runs. While true, further events are queued
    /// instead of starting init again.
    /// </summary>
    private bool mIsInitialising = false;
    /// <summary>
    /// Set when the init callback finds the SDK still uninitialized. After that, LogEvent neither
    /// retries init nor queues events.
    /// </summary>
    private bool mFailedToInit = false;
    /// <summary>
    /// Static so that Init can store the id before any event is logged. Without an id, LogEvent
    /// cannot start the SDK and drops events.
    /// </summary>
    private static string mAppId;

    private struct AppEventData
    {
        public string eventName;
        public float value;
        public Dictionary<string, object> data;
    }

    /// <summary>
    /// Events held while init is in progress. They are replayed in arrival order by
    /// OnFacebookSDKInitialised.
    /// </summary>
    private List<AppEventData> mPendingEvents = new List<AppEventData>();

    public static void Init( string appId )
    {
        log.Trace("Init. AppID: ", appId);
        mAppId = appId;
    }

    /// <summary>
    /// Has three outcomes. It sends the event directly when the SDK is ready, queues it (starting
    /// init if needed) when an app id is known, and otherwise drops it with an error.
    /// </summary>
    private void LogEvent( string eventName, float value, Dictionary<string,object> data )
    {
        if ( !Singleton<Config>.Inst.ALLOW_FACEBOOK_APP_EVENTS )
        {
            log.Warn( "LogPayment. FBAppEvents are disabled in this configuration" );
            return;
        }

        if ( Facebook.Unity.FB.IsInitialized )
        {
            log.Info("LogEvent event: ", eventName);
            Facebook.Unity.FB.LogAppEvent(eventName, value, data);
        }
        else if ( !string.IsNullOrEmpty(mAppId) )
        {
            //never setup the fb sdk. we will setup after startup
            log.Warn( "LogEvent. FB is not initialized. IsInitialising: ", mIsInitialising, ", FailedToInit: ", mFailedToInit );

            // Runs only on the first event before any init attempt. After a successful callback
            // the SDK counts as initialized, so this branch is not reached again.
            if ( !mIsInitialising && !mFailedToInit ) //First attempt or retry on first launch success
            {
                log.Trace( "FB.Init called AppID: ", mAppId );
                InitDelegate onInitComplete = OnFacebookSDKInitialised;
                Facebook.Unity.FB.Init( mAppId, 
                    true,  //cookie
                    true,  //log
                    true,  //status
                    false, //xfbml
                    true,  //frictionless
                    null,  //authResponse
                    "en_US", //lang
                    null,  //onHideUnity
                    onInitComplete);

                mIsInitialising = true;
            }

            // Also true on the same call that just started init, so the event that triggered init
            // is queued as well.
            if ( mIsInitialising && !mFailedToInit )
            {
                log.Info("Add Event to List for processing after FB.Init has completed. event: ", eventName);
                AppEventData event_data = new AppEventData();
                event_data.eventName = eventName;
                event_data.value = value;
                event_data.data = data;
                mPendingEvents.Add(event_data);
            }
        }
        else
        {
            // No app id was set through Init, so the event is lost.
            log.Error( "Could not setup FBAppEvents. AppID: ", mAppId );
        }
    }
    
    /// <summary>
    /// Called by the SDK when FB.Init finishes. Because the SDK is now initialized, each replayed
    /// LogEvent call goes straight to FB.LogAppEvent and does not queue again.
    /// </summary>
    void OnFacebookSDKInitialised()
    {
        log.Trace("OnFacebookSDKInitialised FB.IsInitialized: ", Facebook.Unity.FB.IsInitialized);

        if ( Facebook.Unity.FB.IsInitialized )
        {
            log.Info("Log Pending AppEvents. Count: ", mPendingEvents.Count);
            for (int i = 0; i < mPendingEvents.Count; ++i )
            {
                AppEventData event_data = mPendingEvents[i];
                LogEvent( event_data.eventName, event_data.value, event_data.data );
            }
            // Cleared only after the loop, so that the indexes stay valid while iterating.
            mPendingEvents.Clear();
        }
        else
        {
            // Failure is permanent. Queued events stay in the list and are never sent.
            mFailedToInit = true;
        }
        // Reset in both cases, so that together with mFailedToInit it decides what LogEvent does
        // next.
        mIsInitialising = false;
    }

    public static void LogAppLaunch()
    {
        log.Info("LogAppLaunch");
        Inst.LogEvent( "fb_mobile_activate_app", 0, null );
    }

	public static void LogRegistration(string userid, string network)
	{
        log.Info("LogRegistration userid: ", userid, ", network: ", network);
        Dictionary<string, object> data = new Dictionary<string, object>();
        data["userid"] = userid;
        data["network"] = network;
        Inst.LogEvent( "fb_mobile_complete_registration", 0, data );
	}

    public static void LogTutorialComplete(string userid, bool skipped)
    {
        log.Info("LogTutorialComplete userid: ", userid, ", skipped: ", skipped);
        Dictionary<string, object> data = new Dictionary<string, object>();
        data["userid"] = userid;
        data["skipped"] = skipped;
        Inst.LogEvent( "fb_mobile_tutorial_completion", 0, data );
    }

    /// <summary>
    /// Only logs when the SDK is already initialized. A payment made before init is dropped rather
    /// than queued.
    /// </summary>
    public static void LogPayment(string userid, string amount, string currency="USD")
    {
        log.Info("LogPayment userid: ", userid, ", amount: ", amount, ", currency: ", currency);

        if ( !Singleton<Config>.Inst.ALLOW_FACEBOOK_APP_EVENTS )
        {
            log.Warn( "LogPayment. FBAppEvents are disabled in this configuration" );
            return;
        }

        if ( !Facebook.Unity.FB.IsInitialized )
        {
            log.Error( "FB SDK is not initialized. AppID: ", mAppId ); 
            return;
        }

        Dictionary<string, object> data = new Dictionary<string, object>();
        data["userid"] = userid;
        data["value_string"] = amount;
        float value_float;
        // Parsing uses the invariant culture with thousands separators allowed, so "1,234.50"
        // becomes 1234.5. Text that cannot be parsed gives 0, and the raw string still travels as
        // value_string.
        if ( float.TryParse( amount, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value_float ) == false )
        {
            value_float = 0;
        }
        Facebook.Unity.FB.LogPurchase( value_float, currency, data );
    }
}
