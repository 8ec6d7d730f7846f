/*
 * Launches Android share and clipboard actions from Unity through JNI. SystemShareText sends a
 * plain-text ACTION_SEND intent through the current Unity activity. CopyToClipboard hands a static
 * Java helper the application context and the message on the Android UI thread.
 * GenerateBragMessageWithWebImages downloads an image from the configured CDN, and its success
 * callback saves it to persistent storage and shares it together with the text. The text reaches
 * the callback through the static mBody and mTitle, so a second call before the download finishes
 * overwrites the first call's text.
 */
using System;
using System.IO;
using Lib.Core.Logging;
using Lib.Core.Utils;
using static Lib.Core.WebService;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Lib.Engine.Utils
{
	public static class SocialUtils
	{
		private static Logger log = Log.GetLoggerForClass(typeof (SocialUtils));
		private static string mBody = string.Empty;
		private static string mTitle = string.Empty;

		public const int MAX_BRAG_IMG_NUMBER = 5;
		public const string PRIZE_BRAG_IDENT = "prize_brag";
		public static void SystemShareText(string body, string title)
		{
			AndroidJavaClass intentClass = new AndroidJavaClass("android.content.Intent");
			AndroidJavaObject intentObject = new AndroidJavaObject("android.content.Intent");
			// Each Intent setter returns the Intent itself, so Call<AndroidJavaObject> matches its
			// Java return type; the title goes into both the subject and the title extras.
			intentObject.Call<AndroidJavaObject>("setAction", intentClass.GetStatic<string>("ACTION_SEND"));
			intentObject.Call<AndroidJavaObject>("setType", "text/plain");
			intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_SUBJECT"), title);
			intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_TITLE"), title);
			intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_TEXT"), body);
			AndroidJavaClass unity = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
			AndroidJavaObject currentActivity = unity.GetStatic<AndroidJavaObject>("currentActivity");
			currentActivity.Call("startActivity", intentObject);
		}

		public static void CopyToClipboard(string message)
		{
			// The message is captured by the lambda and passed, together with the application
			// context, to the helper's static setClipboard.
			Game.Game.Inst.AndroidBridge.RunOnAndroidUIThread(()=>{
				log.Info("Calling Google Auth on Android UI Thread");
				
				log.Info("OnApplicationPause android");
				
				
				AndroidJNIHelper.debug = true;   
				AndroidJavaClass unity = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
				AndroidJavaObject currentActivity = unity.GetStatic<AndroidJavaObject>("currentActivity");
				AndroidJavaObject applicationContext = currentActivity.Call<AndroidJavaObject>("getApplicationContext");
				AndroidJavaObject vcUtils = new AndroidJavaObject("com.belvora.vegaconflict.google.vcapplication.VCUtils");
				log.Info("OnApplicationPause android, player: " + unity + ", activity: " + currentActivity + ", context: " + applicationContext + ", VCUtils: " + vcUtils);
				vcUtils.CallStatic("setClipboard", applicationContext, message);
			});
			log.Info("OnApplicationPause android done");
		}

		public static void GenerateBragMessageWithWebImages(string image, string body, string title)
		{
			// The CDN base and the image name are joined with no separator added, so any needed
			// slash must already be in one of them.
			string imgUrl = StringUtil.EmptyStringBuilder.Append(Game.Config.Inst.CDN_URL).Append(image).ToString();
			mBody = body;
			mTitle = title;

			Services.Inst.WebService.Load(Game.Config.Inst.USER_AVATAR_ID_INT,
			                              imgUrl,
			                              OnImagesSuccess,
			                              OnImagesFailed);
		}

		private static void OnImagesFailed(Request wwwr)
		{
			log.Info("Failed to download icon for ", wwwr.id, " | user - ", Game.Config.Inst.USER_ID_INT);
		}

		private static void OnImagesSuccess(Request wwwr)
		{
			if(wwwr.www.bytes != null)
			{
				// A fixed file name is used, so each successful download overwrites the previous
				// share image.
				string imgPath = Path.Combine(Application.persistentDataPath, "shareImage.png");
				File.WriteAllBytes(imgPath,wwwr.www.bytes);
				AndroidJavaClass intentClass = new AndroidJavaClass("android.content.Intent");
				AndroidJavaObject intentObject = new AndroidJavaObject("android.content.Intent");
				intentObject.Call<AndroidJavaObject>("setAction", intentClass.GetStatic<string>("ACTION_SEND"));
				intentObject.Call<AndroidJavaObject>("setType", "image/*");
				intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_SUBJECT"), mTitle);
				intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_TITLE"), mTitle);
				intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_TEXT"), mBody);
				
				AndroidJavaClass uriClass = new AndroidJavaClass("android.net.Uri");
				AndroidJavaObject imgObject = new AndroidJavaObject("java.io.File",imgPath);
				// Uri.fromFile gives a file URI for the saved image; if the file turns out not to
				// exist, the intent is still sent, only without the image stream.
				AndroidJavaObject uriObject = uriClass.CallStatic<AndroidJavaObject>("fromFile", imgObject);
				bool imgFound = imgObject.Call<bool>("exists");
				
				if(imgFound == true)
				{
					intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_STREAM"), uriObject);
				}
				else
				{
					log.Error("Could not retrive load image for brag message: ", imgPath);
				}
					
				AndroidJavaClass unity = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
				AndroidJavaObject currentActivity = unity.GetStatic<AndroidJavaObject>("currentActivity");
				currentActivity.Call("startActivity", intentObject);
			}
			else
			{
				// With no downloaded bytes no share is started, and the download failure path only
				// logs.
				log.Error("Could not post social message because image did not load");
			}
		}
	}
}
