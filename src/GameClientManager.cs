/*
 * Receives string messages from the native platform layers and the embedded web page and forwards
 * them into game systems. Login tokens go to the account manager, push tokens and server config to
 * the config singleton, deep links to launch-parameter processing, and image data to one-shot
 * callbacks. It also sends calls out to the page with RequestExternal, which puts a fresh numeric
 * response id in front of the arguments and keeps the callback in a dictionary until
 * ExternalResponse receives JSON carrying that id. Awake stores the instance for static access,
 * and Update watches the on-screen keyboard to ask Android to restore immersive mode.
 */
using System;
using System.Collections.Generic;
using com.belvora.net.proto;
using Game;
using Game.Accounts;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Utils;
using MiniJSON;
using UnityEngine;
using Lib.Engine;

/// <summary>
/// Manages actions from the native iOS, Android and Embedded Web Versions of the game
/// back into the Unity game.
/// </summary>
public sealed class GameClientManager : TaldevexBehaviour
{
    static Lib.Core.Logging.Logger log = Log.GetLoggerForClass (typeof(GameClientManager));

    /// <summary>
    /// Shared by all instances and pre-incremented, so the first issued id is "1".
    /// </summary>
    static int sUniqueExternalCallbackId = 0;

    /// <summary>
    /// Shape of a reply: responseid says which pending call it answers, and response holds the
    /// payload handed to the callback.
    /// </summary>
    public class ExternalCallResponseData<T> : Lib.Core.SyviTia
    {
        public string responseid;
        public T response;
    }

    public interface IPendingExternalCall
    {
        void Process (string jsonString);
    }

    public class PendingExternalCall<T> : Lib.Core.SyviTia, IPendingExternalCall
    {
        Call<T> mCallback;

        public PendingExternalCall (Call<T> callback)
        {
            mCallback = callback;
        }

        /// <summary>
        /// The whole JSON is deserialized again here, and only the response field reaches the
        /// callback.
        /// </summary>
        public void Process (string jsonString)
        {
            ExternalCallResponseData<T> response = JSONUtils.DeserialiseStr<ExternalCallResponseData<T>>(jsonString);
            mCallback.Process (response.response);
        }
    }

    /// <summary>
    /// Pending calls keyed by response id string. An entry is removed when its reply arrives, and
    /// ClearCallbacks drops all of them, so those callbacks never run.
    /// </summary>
    Dictionary<string, IPendingExternalCall> mPendingExternalCalls = new Dictionary<string, IPendingExternalCall> ();

    static GameClientManager sInstance = null;

    public static GameClientManager Inst {
        get {
            return sInstance;
        }
    }

    void Awake ()
    {
        // The last component to wake becomes the instance that Inst returns.
        sInstance = this;
    }

    public void ClearCallbacks ()
    {
        mPendingExternalCalls = new Dictionary<string, IPendingExternalCall> ();
    }


    public void SetPlayerInfo (string param)
    {
        log.Info ("SetPlayerInfo: ", param, " @ ", Time.time);
        // Param must be a JSON object; anything else makes the as cast yield null, which is passed
        // on unchanged.
        Dictionary<string, System.Object> playerInfo = Json.Deserialize(param) as Dictionary<string, System.Object>;
        Game.Game.Inst.SetPlayerInfo (playerInfo);
    }

    public void OnGameCenterLogin (string param)
    {
        log.Info ("Callback from GameCenter login: ", param);
    }

    public void OnGameCenterDisabled (string param)
    {
        log.Info ("OnGameCenterDisabled - ", param);
    }

    public void OnRegisterPushToken (string param)
    {
        log.Info ("OnRegisterPushToken: ", param);
        // The token is stored before RecordDeviceToken runs, so that call can read it.
        Singleton<Game.Config>.Inst.PUSH_TOKEN = param;

        Game.Game.Inst.RecordDeviceToken ();
    }

    public void OnGooglePlusLoginComplete (string token)
    {
        log.Info ("Callback from Google login - token: ", token);
        Game.Accounts.UserAccountManager.Inst.OnGoogleLogin (token);
    }
    
    public void OnServerConfigDataLoaded (string json)
    {
        // Server config is parsed first because the app id saved to PlayerPrefs comes from it.
        Singleton<Config>.Inst.InitServerConfigData(json);

        PlayerPrefs.SetString("kochava_app_id", Singleton<Config>.Inst.KOCHAVA_APP_ID);
    }

    static System.Action<string> GameCenterFriendsCallback;

    public void OnGameCenterFriendIDsRecieved (string param)
    {
        log.Info ("OnGameCenterFriendIDsRecieved. Param = ", param);

        // Without a registered callback, the friend IDs are only logged and then dropped.
        if (GameCenterFriendsCallback != null) {
            GameCenterFriendsCallback (param);
        } else {
            log.Error ("No callback for get GameCenter friendIDs");
        }
    }

    public void RemoteLog (string message)
    {
        log.Remote ("ERROR.Plugin", message);
    }

    public void InfoLog (string message)
    {
        log.Info ("[Plugin] ", message);
        Game.Game.Inst.GameCheckPoint ("Plugin Info", message);
    }

    public void ErrorLog (string message)
    {
        log.Error ("[Plugin] ", message);
        Game.Game.Inst.GameCheckPoint ("Plugin Error", message);
    }

    public void setGoogleAdvertisingID (string param)
    {
        log.Info ("setGoogleAdvertisingID. Param = ", param);

        Singleton<Game.Utils.DeviceInformation>.Inst.TRACKING_IDS = param;
    }

    int mMemWarnCount = 0;

    /// <summary>
    /// Clears the parameter and data caches so their objects become collectable, then unloads
    /// unused assets. Repeated collections follow, and a final collection after
    /// WaitForPendingFinalizers frees objects released by finalizers. The counter only feeds the
    /// log line.
    /// </summary>
    public void OnMemoryWarning (string msg)
    {
        mMemWarnCount++;

        RealtimeParametersBase.ClearCache ();

        DataManager.Inst.ClearCache ();

        log.Warn ("Warning - memory warning receive (count =", mMemWarnCount, ") - attempting garbage collection to recover: ", msg);

        Resources.UnloadUnusedAssets ();

        System.GC.Collect ();
        System.GC.Collect ();
        System.GC.Collect ();

        System.GC.WaitForPendingFinalizers ();

        System.GC.Collect ();
    }

    public void AchievementResponse (string response)
    {
        log.Info ("Achievement Response: ", response);

        Game.Comms.Platform.IPlatformComms platformComms = Singleton<Game.Entity.RootView>.Inst.PlatformComms;

        if (platformComms != null) {
            platformComms.AchievementPluginResponse (response);
        } else {
            log.Error ("Received response from achievement plugin but platform comms is null");
        }
    }

    public void GooglePlusWebLogin (string token)
    {
        log.Info ("Google web login response: ", token);
        Game.Accounts.UserAccountManager.Inst.OnGoogleLogin (token);
    }

    public void FacebookWebLogin (string token)
    {
        log.Info ("Facebook web login response: ", token);
        Game.Accounts.UserAccountManager.Inst.OnFacebookWebLogin (token);
    }

    public void SELVAVOWebLogin (string token)
    {
        log.Info ("SELVAVO web login response: ", token);
        Game.Accounts.UserAccountManager.Inst.OnSELVAVOWebLogin (token);
    }

    public void CancelWebLogin ()
    {
        log.Info ("Got cancel for web login");
        Game.Accounts.UserAccountManager.Inst.OnLoginCancelled (AuthPlatform.WEB);
    }

    /// <summary>
    /// Example: with the counter at 6 and args ("a", 5), the id becomes "7" and the page receives
    /// ("7", "a", 5). The callback is registered before the external call, so the entry already
    /// exists whenever the reply arrives.
    /// </summary>
    public void RequestExternal<T> (Call<T> callback, string funcName, params System.Object [] args)
    {
        int responseId = ++sUniqueExternalCallbackId;
        string responseIdString = responseId.ToString ();

        System.Object [] actualArgs = new System.Object[args.Length + 1];

        Array.Copy (args, 0, actualArgs, 1, args.Length);

        actualArgs [0] = responseIdString;

        mPendingExternalCalls.Add (responseIdString, new PendingExternalCall<T> (callback));

        Application.ExternalCall (funcName, actualArgs);
    }

    /// <summary>
    /// Unknown or missing ids are ignored silently; a missing responseid falls back to an empty
    /// string, which is never issued since ids are numbers.
    /// </summary>
    public void ExternalResponse (string jsonString)
    {
        Dictionary<string, object> jdo = (Dictionary<string, object>)Json.Deserialize (jsonString);
        string responseid = jdo.GetAsTypeOrElse ("responseid", string.Empty);

        IPendingExternalCall externalCall;
        if (mPendingExternalCalls.TryGetValue (responseid, out externalCall)) {
            // The entry is removed before processing, so each reply runs its callback at most once
            // even if the callback throws.
            mPendingExternalCalls.Remove (responseid);
            externalCall.Process (jsonString);
        }
    }

    bool mKeyboardVisible = false;

    /// <summary>
    /// Requests an immersion update when the keyboard goes from visible to hidden, or when
    /// Backspace is released.
    /// </summary>
    void Update ()
    {
        bool isKeyboardVisible = TouchScreenKeyboard.visible;

        if (mKeyboardVisible != isKeyboardVisible && !isKeyboardVisible) {
            RequestImmersionUpdate ();
        } else if (Input.GetKeyUp (KeyCode.Backspace)) {
            RequestImmersionUpdate ();
        }

        mKeyboardVisible = isKeyboardVisible;
    }

    void RequestImmersionUpdate ()
    {
        // Only Android has the native immersion hook; on other platforms this does nothing.
        if (Application.platform != RuntimePlatform.Android) {
            return;
        }

        AndroidJavaClass jo = new AndroidJavaClass ("com.belvora.android.vegaconflict.VCAndroidStaticInterface");

        jo.CallStatic ("UnityRequestImmersionUpdate");
    }

    public void GoogleReconnectRequired (string message)
    {
        log.Info ("Google reconnect required. Current account type: ", GameLoginController.Inst.PrimaryLoginType);

        // Logs out only when the primary login is Google; other account types ignore the message.
        if (GameLoginController.Inst.PrimaryLoginType == AuthPlatform.GOOGLE) {
            Game.Game.Inst.Logout ();
        }
    }

    public void ObjectiveC_Post_openURL ()
    {
    	log.Info ("ObjectiveC_Post_openURL");
        // Launch params are told to apply at once only when no view change is pending.
        Game.Game.Inst.ProcessLaunchParams (!Game.Entity.RootView.Inst.ChangeViewPending);
    }

    public void HandleDeepLink (string launchCommand)
    {
        log.Info ("HandleDeepLink: ", launchCommand);
        // The command is queued first so the following ProcessLaunchParams call sees it.
        LaunchParams.PushManualLaunchCommand (launchCommand);

        Game.Game.Inst.ProcessLaunchParams (!Game.Entity.RootView.Inst.ChangeViewPending);
    }

    public void InstallReferrerReceived (string referrer)
    {
        log.Info ("InstallReferrerReceived: ", referrer);
        PlayerPrefs.SetString ("ref", referrer);
    }

    public System.Action<string> OnAndroidImageLoaded;
    public System.Action<string> OnIOSImageLoaded;

    /// <summary>
    /// One-shot: the callback is cleared after its first use, and without one the image data is
    /// dropped with a warning. The full base64 string is written to the info log.
    /// </summary>
    public void AndroidImageIntent (string base64)
    {
        log.Info ("AndroidImageIntent: ", base64);

        if (OnAndroidImageLoaded != null) {
            log.Warn ("AndroidImageIntent forwarding to callback");
            OnAndroidImageLoaded (base64);
            OnAndroidImageLoaded = null;
        } else {
            log.Warn ("AndroidImageIntent but nowhere to send it");
        }
    }

    /// <summary>
    /// Logs only the data length. The callback is cleared whether or not one was set, so each
    /// registration serves one image.
    /// </summary>
    public void iOSImageLoaded (string base64Bytes)
    {
    	log.Info ("iOSImageLoaded: ", base64Bytes.Length);
        if (OnIOSImageLoaded != null) {
            OnIOSImageLoaded (base64Bytes);
        }

        OnIOSImageLoaded = null;
    }
}
