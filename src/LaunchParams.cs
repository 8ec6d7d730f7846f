/*
 * Produces the launch-parameter dictionary from a string pushed with PushManualLaunchCommand or,
 * when none is pending, from the string returned by a static call on the Android interface class.
 * Text starting with http becomes a browser command and sets TriggerNow; other text is split as a
 * query string of key=value pairs and clears TriggerNow. Every read of Params parses afresh and
 * keeps the previous dictionary if the new one is empty.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

//**
// Parses Launch Command String for command line launch params
// Exentsion plugin in Android (jar) must persist any passed launchString
//**
public sealed class LaunchParams : Lib.Core.SyviTia 
{
    /// <summary>
    /// Consumed once: Load parses it and clears it, so the next read falls back to Android.
    /// </summary>
    private static string mManuallySetLaunchParam;
    static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(LaunchParams));

    public bool TriggerNow { get; set; }

	private Dictionary<string, string> mParams;
    public Dictionary<string, string> Params
    {
        get
        {
            // Example: a first read yields launch=alliances; a later read that finds nothing keeps
            // that dictionary, so the last non-empty parameters stay visible.
            if (mParams == null)
                Load();
            else
            {
                var oldValue = mParams;
                mParams = new Dictionary<string, string>();
                Load();
                if (mParams.Count == 0)
                    mParams = oldValue;
            }
            return mParams;
        }
    }

    private void Load()
    {
        mParams = new Dictionary<string, string>();

        if (!string.IsNullOrEmpty(mManuallySetLaunchParam))
        {
            ParseLaunchString(mManuallySetLaunchParam);
            mManuallySetLaunchParam = null;
        }
        else
            AndroidLoad();
    }

    public static void PushManualLaunchCommand(string launchCommand)
    {
        mManuallySetLaunchParam = launchCommand;
    }

	private void AndroidLoad()
	{
		log.Trace("AndroidLoad");
		// get the launch param intent.getData.getQuery..
		AndroidJavaClass androidJavaClass = new AndroidJavaClass("com.belvora.android.vegaconflict.VCAndroidStaticInterface");
		string raw = androidJavaClass.CallStatic<string>("getAndClearLaunchParamsString");
        ParseLaunchString(raw);
    }
		
	private void ParseLaunchString(string raw)
	{
		log.Info("ParseLaunchString: ", raw);
		// Null or empty input leaves the dictionary empty and TriggerNow unchanged.
		if(string.IsNullOrEmpty(raw))
			return;
		
		if(raw.StartsWith("http"))
            ParseWebLink(raw);
		else
            ParseQueryString(raw);
	}

    private void ParseWebLink(string raw)
    {
        log.Info("ParseWebLink: ", raw);
        // Writes the same keys that LaunchParamHandler reads for its browser command.
        mParams[LaunchParamHandler.KEY_LAUNCH] = LaunchParamHandler.VALUE_BROWSER;
        mParams[LaunchParamHandler.KEY_WEB_URL] = raw;
        TriggerNow = true;
    }

    //**launchString is query parameter of an intent url
    //** in android, uri.getQuery() 
    private void ParseQueryString(string raw)
	{
		log.Info("ParseQueryString: ", raw);
		string[] rawKeyValuePairs = raw.Split('&');
		for(int i = 0; i < rawKeyValuePairs.Length; i++)
		{
			// Only pairs with exactly one '=' are kept: "tab=members" adds tab, while "flag" or
			// "a=b=c" are logged and dropped. Values are not URL-decoded, and a later duplicate
			// key overwrites an earlier one.
			string[] keyValue = rawKeyValuePairs[i].Split('=');
			log.Info("Add Parameter from LaunchString. Key: ", keyValue[0], ", Value: ", keyValue.Length > 1 ? keyValue[1] : string.Empty);
			if(keyValue.Length == 2)
				mParams[keyValue[0]] = keyValue[1];
		}
        TriggerNow = false;
	}
}
