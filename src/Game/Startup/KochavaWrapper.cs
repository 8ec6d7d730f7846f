/*
 * Enables a component found on a named scene object after storing the configured app id in
 * PlayerPrefs; a missing object or component only logs a warning.
 */
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using UnityEngine;

namespace Game.Startup
{
	public class KochavaWrapper : SyviTia
	{
		private static Logger log = Log.GetLoggerForClass(typeof(KochavaWrapper));
		public bool mKochavaEnabled = false;

		public void Init()
		{
			log.Info("Enable Kochava");
			
			GameObject kochava = GameObject.Find("_Kochava Analytics");
			if (kochava)
			{
				// Written whenever the object exists, even if the component is then missing.
				PlayerPrefs.SetString("kochava_app_id", Singleton<Config>.Inst.KOCHAVA_APP_ID);
			
				Kochava kScript = kochava != null ? kochava.GetComponent<Kochava>() : null;
				if (kScript != null)
				{
					// Set only when the component is found and enabled.
					mKochavaEnabled = true;
					kScript.enabled = true;
					log.Info("Kochava: app id [" + (kochava != null ? kScript.kochavaAppId : "null") + "] debug " +
							(kochava != null ? kScript.debugMode ? "true" : "false" : "null"));
				}
				else
				{
					log.Warn("Cannot find Kochava on _Kochava Analytics GameObject");
				}
			}
			else
			{
				log.Warn("Kochava GameObject not found - _Kochava Analytics");
			}
			
			// Runs whether or not enabling succeeded.
			UpdateKochavaLog();
		}

		public void UpdateKochavaLog(bool force = false)
		{
		}
	}
}
