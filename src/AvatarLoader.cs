/*
 * Caches avatar textures by integer id, downloads missing ones as base64 text from a URL built
 * from config, and hands each result to every callback waiting for that id. mPending holds the
 * waiting callbacks, and the first request for an id is the one that starts the web load. mFailed
 * counts failures per id, and once an id reaches MAX_DOWNLOAD_ATTEMPTS, GetAvatarImage stops
 * starting loads for it. The local user's avatar comes through GetNativeDeviceAccountImage
 * instead, which asks the framework or the Android gallery for it and picks a loader by
 * integration code. When that image arrives, OnImageLoaded can crop, scale and upload it once
 * before caching it.
 */
using UnityEngine;
using System;
using System.Text;
using System.Collections.Generic;

using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using static Lib.Core.WebService;

using Game;
using Game.Comms.Framework;
using Game.Entity;

using Random = UnityEngine.Random;
using Facebook.Unity;
using UnityEngine.SocialPlatforms;

/// <summary>
/// 
/// The Avatar Manager loads and keeps track of avatar images for all players.
/// When an avatar is requested via GetAvatarImage, the resulting image will be passed
/// back via the specified callback.
/// </summary>

public class AvatarLoader : Singleton<AvatarLoader> {

	#region Constant Variables

	#region public delegate

	/// <summary>
	/// Called with the id it was registered for and the loaded texture, either at once from
	/// GetAvatarImage when the id is cached, or later from OnImageLoaded.
	/// </summary>
	public delegate void AvatarImageCallback(int id, Texture2D tex);

	#endregion

	#region private constants

	/// <summary>
	/// Counts every failure, the first attempt included: with 2, an id gets one load and one retry
	/// from OnImageFailed, and after the second failure GetAvatarImage skips it.
	/// </summary>
	private const int MAX_DOWNLOAD_ATTEMPTS = 2;
	/// <summary>
	/// Width and height in pixels for decoded base64 avatars and for the image sent on upload.
	/// </summary>
	private const int AVATAR_SIZE = 100;

	#endregion

	#endregion

	#region Dynamic Variables
	
	public const float MIN_TIME_BETWEEN_AVATAR_REFRESH = 10;

	/// <summary>
	/// Set by GetNativeDeviceAccountImage and cleared by OnImageLoaded on the next texture for the
	/// local user's avatar id, so at most one upload follows each lookup.
	/// </summary>
	private bool mAvatarNeedsToBeUploaded = false;
	/// <summary>
	/// When true, OnImageLoaded still caches and dispatches the local avatar but skips the upload;
	/// ForceUploadUserAvatar sets it back to false.
	/// </summary>
	public bool BLOCK_AVATAR_UPLOAD = false;


	#region private variables

	/// <summary>
	/// Latches after one failed resource load, so later reads of DefaultAvatarImage return null
	/// without trying again.
	/// </summary>
	private bool mFailedToLoadeDefaultAvatar = false;

	private Texture2D mDefaultAvatarImage;

	private Dictionary<int, Texture2D> mImages = new Dictionary<int, Texture2D>();  
	/// <summary>
	/// A key here means callbacks are waiting for that id; DownloadImage treats it as a load in
	/// flight and does not start another. OnImageLoaded removes the key after dispatch, and final
	/// failures remove it without calling anything.
	/// </summary>
	private Dictionary<int, List<AvatarImageCallback>> mPending = new Dictionary<int, List<AvatarImageCallback>>();
	/// <summary>
	/// Nothing in this class removes or lowers an entry, so an id that reached the limit stays
	/// skipped even after ClearAvatarImage.
	/// </summary>
	private Dictionary<int, int> mFailed = new Dictionary<int, int>();

	public float LastAvatarRefreshTime = -MIN_TIME_BETWEEN_AVATAR_REFRESH;
	private static Logger log = Log.GetLoggerForClass(typeof(AvatarLoader));

	#endregion

	#region private properties

	public Texture2D DefaultAvatarImage { 
		get {
			if(mDefaultAvatarImage == null && !mFailedToLoadeDefaultAvatar) {
				Texture2D defaultAvatar = DataManager.Inst.LoadFromResourcesImmediately(
					"GameAssets/UI/Textures/Player/playericon.png") as Texture2D;

				if (defaultAvatar == null) {
					mFailedToLoadeDefaultAvatar = true;
					log.Error("Failed to load default avatar image with url ", "GameAssets/UI/Textures/Player/playericon.png", "got ", mDefaultAvatarImage);
				}
				else {
					mDefaultAvatarImage = defaultAvatar;
				}
			}
		
			return mDefaultAvatarImage;
		}
	}
	#endregion

	#endregion
	
	#region Public Methods

	/// <summary>
	/// The next GetAvatarImage for this id downloads again, unless mFailed has reached the limit;
	/// callbacks already waiting are not touched.
	/// </summary>
	public void ClearAvatarImage(int avatarId) {
		log.Info("Clearing Avatar Image for id: ", avatarId);
		mImages.Remove(avatarId);
	}
	
	public bool IsAvatarAlreadyLoaded(int avatarId)
	{
		return mImages.ContainsKey(avatarId);
	}

	public void GetAvatarImage(int avatarId, AvatarImageCallback callback) {

		log.Info("GetAvatarImage for ", avatarId);
		// Avatar is already in dictionary
		if (mImages.ContainsKey(avatarId)) {
            callback(avatarId, mImages[avatarId]);
		} // Has not failed or max attempts is not reached
		else if (!mFailed.ContainsKey(avatarId) || mFailed[avatarId] < MAX_DOWNLOAD_ATTEMPTS) {
			string url = new StringBuilder ().Append ("https://").Append (Config.Inst.AWS_ROOT_URL).Append ('/').Append (Config.Inst.AVATARS_S3_BUCKET).Append ('/').Append (avatarId).ToString ();
			
			// Download Image
			DownloadImage(avatarId, url, callback);			
		}
	}

	/// <summary>
	/// The callback runs the next time OnImageLoaded handles this id, for example after the local
	/// user's avatar arrives by the framework path; if nothing loads the id, it stays queued.
	/// </summary>
	public void AddCallbackWithoutTriggeringDownload(int avatarId, AvatarImageCallback callback) {
		if (!mPending.ContainsKey(avatarId)) {
			mPending[avatarId] = new List<AvatarImageCallback>();
		}
		
		mPending[avatarId].Add(callback);
	}
	
	#endregion
	
	#region Private Methods

	/// <summary>
	/// Sets up the image download and registers the callback for it
	/// </summary>
	/// <param name="avatarId">Avatar identifier.</param>
	/// <param name="url">URL.</param>
	/// <param name="callback">Callback.</param>
	private void DownloadImage(int avatarId, string url, AvatarImageCallback callback) {
		log.Info("downloading image from : " + url + " avatarId " + avatarId);
		// Several requests for one id made before it loads share a single download; later callers
		// only add their callback.
		if (!mPending.ContainsKey(avatarId)) {
			mPending[avatarId] = new List<AvatarImageCallback>();
			Services.Inst.WebService.Load(avatarId, url, this.OnWWWFinishedBase64Encoded, this.OnImageFailed);
		}
		
		mPending[avatarId].Add(callback);
	}

	/// <summary>
	/// Decodes the downloaded base64 data into the avatar texture
	/// </summary>
	/// <param name="wwwr">Wwwr.</param>
	private void OnWWWFinishedBase64Encoded(Request wwwr) {
		// The body is base64 text. An empty body or empty string counts as a failure, and decoding
		// errors are caught and sent to OnImageFailed, so each case counts toward the retry limit.
		try {
			log.Info("Received Base64 Encoded Image: ", wwwr.id, " . Length of ", wwwr.www.bytes.Length);
			
			if(wwwr.www.bytes.Length == 0) {
				OnImageFailed(wwwr);
				return;
			}
			
			string base64String = Encoding.UTF8.GetString(wwwr.www.bytes);
			
			if(string.IsNullOrEmpty(base64String)) {
				OnImageFailed(wwwr);
				return;
			}

            OnImageLoaded(wwwr.id, ImageProcessing.Base64StringToTexture2D(base64String, AVATAR_SIZE, AVATAR_SIZE));
			
		}catch(Exception e) {
			log.Error("Error parsing bytes from ", wwwr.www.url, " | " + e.Message);
			OnImageFailed(wwwr);
		}
	}

	/// <summary>
	/// Loads the downloaded raw image bytes into the avatar texture
	/// </summary>
	/// <param name="wwwr">Wwwr.</param>
	private void OnWWWFinishedImage(Request wwwr) {
		// Used for raw image bytes from the local user's platform URLs; the texture takes its size
		// from the downloaded image, then LoadImage fills it from the bytes.
		try {
			log.Info("Received Raw Image: ", wwwr.id);

			Texture2D tex = new Texture2D(wwwr.www.textureNonReadable.width, wwwr.www.textureNonReadable.height);
			tex.LoadImage(wwwr.www.bytes);
			
			OnImageLoaded(wwwr.id, tex);
			
		} catch(Exception e) {
			log.Error("Error parsing image from ", wwwr.www.url, " | " + e.Message);
			OnImageFailed(wwwr);
		}
	}

	/// <summary>
	/// Going through GetNativeDeviceAccountImage also sets mAvatarNeedsToBeUploaded, so the next
	/// local avatar that loads gets uploaded.
	/// </summary>
	public void ForceUploadUserAvatar()
	{
		// used to set the correct avatar for the logged in user
		BLOCK_AVATAR_UPLOAD = false;
		GetNativeDeviceAccountImage();
	}
	
	private void OnImageLoaded(int id, Texture2D tex) {
		log.Info("OnImageLoaded id: ", id, ", tex: ", tex);
		// A null texture returns before caching or dispatch, so the callbacks stay in mPending.
		if(tex == null) {
			log.Error("OnImageLoaded received a null Texture2D");
			return;
		}

		try {
			// Upload runs before caching. The processed texture that
			// HandleProcessingAndUploadingOfNewImage returns is not kept, so the cache and
			// callbacks get tex as received. If the upload step throws, the catch below also skips
			// caching and dispatch.
			if(mAvatarNeedsToBeUploaded && id == Config.Inst.USER_AVATAR_ID_INT) {
				if (!BLOCK_AVATAR_UPLOAD) {
					//Processing of images being done here as it is being uploaded
					HandleProcessingAndUploadingOfNewImage(tex);
				}

				mAvatarNeedsToBeUploaded = false;
			}

			mImages[id] = tex;

			if(mPending.ContainsKey(id)) {
				List<AvatarImageCallback> pendingCallbacks = mPending[id];

				// Callbacks run in the order they were added. If one throws, the catch ends the
				// loop, so later callbacks are skipped and the id stays in mPending.
				for(int i = 0; i < pendingCallbacks.Count; ++i) {
					pendingCallbacks[i](id, tex);
				}

				mPending.Remove(id);
			}
		}
		catch(Exception e) {
			log.Error("OnImageLoaded: " + e.Message);
		}
	}

	private void OnImageFailed(Request wwwr) {
		log.Warn("Avatar Image failed to download");
		// Add failed to dictionary
		if (!mFailed.ContainsKey(wwwr.id)) {
			mFailed[wwwr.id] = 0;
		}

		// With the limit of 2, the first failure makes the count 1 and retries; the second makes
		// it 2 and the else branch drops the waiting callbacks without calling them.
		mFailed[wwwr.id]++;

		// Retry or fail
		if (mFailed[wwwr.id] < MAX_DOWNLOAD_ATTEMPTS) {
			log.Info ("Failed to download avatar for ", wwwr.id, " | user - ", Config.Inst.USER_ID_INT);
			// The local user's avatar is retried through the platform lookup. Other ids load the
			// same URL again, and the waiting callbacks stay pending for it.
			if(wwwr.id == Config.Inst.USER_AVATAR_ID_INT)
				GetNativeDeviceAccountImage();	
			else
				Services.Inst.WebService.Load(wwwr.id, wwwr.www.url, this.OnWWWFinishedBase64Encoded, this.OnImageFailed);
		}
		else {
			mPending.Remove(wwwr.id);
		}
	}

	private void AvatarImageSelectAndroid() {
		// The handler is attached before GetImage is called, so it is in place when the bridge
		// reports its result.
		GameClientManager.Inst.OnAndroidImageLoaded += b64 => {

			LastAvatarRefreshTime = -LastAvatarRefreshTime;

			int id = Config.Inst.USER_AVATAR_ID_INT;
			if (!string.IsNullOrEmpty(b64)) {
				log.Info("GetNativeDeviceAccountImage in callback. bytes: ", b64.Length);
				Texture2D tex = ImageProcessing.Base64StringToTexture2D(b64, 2, 2);
				OnImageLoaded(id, tex);
			}
			else {
				log.Warn("GetNativeDeviceAccountImage in callback. empty result: ", b64);
				// Image not loaded
				log.Trace ("AvatarImageSelectAndroid cancelled");

				// When nothing came back, the cached texture goes through OnImageLoaded again so
				// waiting callbacks fire; with mAvatarNeedsToBeUploaded set, that cached image can
				// be uploaded too.
				if(mImages.ContainsKey(id)) {
					OnImageLoaded(id, mImages[id]);
				}
			}
		};

		Game.Game.Inst.AndroidBridge.GetImage();
	}

	public void GetNativeDeviceAccountImage(bool userSelected = false) {
		// Set before any branch, so whichever path delivers the image triggers the upload check.
		mAvatarNeedsToBeUploaded = true;

		bool galleryEnabled = RootView.Inst.IsFeatureEnabled ("enable_gallery_avatar");
		log.Info ("calling GetNativeDeviceAccountImage userSelected: ", userSelected," galleryEnabled: ", galleryEnabled);
		// The gallery path needs both the feature flag and a user-made request; otherwise the
		// framework is asked.
		if( galleryEnabled && userSelected) { // Only android for now
			AvatarImageSelectAndroid();
			return;
		}

		if(RootView.Inst.FrameworkComms != null) {
			log.Info("Call to framework for local user avatar");
			RootView.Inst.FrameworkComms.GetPlayerAvatar(Lib.Core.Process.Call<FrameworkResponse>.Make(OnFrameworkAvatarBlobReceived));
		}
		else {
			// Without a framework, callbacks waiting for the local avatar are dropped, because no
			// load would ever answer them.
			log.Info("Cannot grab default web avatar. Framework is null");
			if(this.mPending != null) {
				this.mPending.Remove(Config.Inst.USER_AVATAR_ID_INT);
			}
		}
	}

	private void OnFrameworkAvatarBlobReceived(FrameworkResponse fr) {
		log.Info("Avatar blob recevied: " + fr.Data);
		// The response JSON gives an integration code ("integ") and a URL ("avatar"). The fbg and
		// fba codes fetch JSON naming the real image URL, kxp fetches JSON from its endpoint, and
		// gpl, stm and mock load image bytes directly. Every other outcome drops the local
		// avatar's waiting callbacks.
		if(fr.Successful) {		
			log.Info("request to framework for player avatar successful");
			Dictionary<string, object> dict = MiniJSON.Json.Deserialize(fr.Data) as Dictionary<string, object>;
			
			string integration = dict.ContainsKey("integ") ? dict["integ"] as string : null;
			string url = dict.ContainsKey("avatar") ? dict["avatar"] as string : null;
			
			if(!string.IsNullOrEmpty(url)) {
				log.Info("Avatar URL from Framework: " + url + " | integ: " + integration);

				if(integration == "fbg" || 
				   integration == "fba") {
					//BUG WORKAROUND: The Unity WWW Object fails when trying to load an FB URL that has been authenticated.
					log.Warn("Unity Bug: Facebook redirect causes download to fail. Parsing Facebook url on the client");
					Services.Inst.WebService.Load(Config.Inst.USER_AVATAR_ID_INT, url + "&redirect=false", FacebookImageRedirectWorkAround, this.OnImageFailed);
				} 
				else if(integration == "kxp") {
					//KXL URL Must add a url parameter to not get PNG data back
					Services.Inst.WebService.Load(Config.Inst.USER_AVATAR_ID_INT, url + "?accept=application/json", OnKXPBlob, this.OnImageFailed);
				} 
				else if(integration == "gpl" 
						|| integration == "stm" 
						|| integration == "mock") {
					Services.Inst.WebService.Load(Config.Inst.USER_AVATAR_ID_INT, url, this.OnWWWFinishedImage, this.OnImageFailed);
				}
				else {
					log.Warn("Platform not supported: " + integration);
					if(this.mPending != null) {
						this.mPending.Remove(Config.Inst.USER_AVATAR_ID_INT);
					}
				}
			}
			else {
				log.Warn("No Url found for avatar (OnFrameworkAvatarBlobReceived)");
				if(this.mPending != null) {
					this.mPending.Remove(Config.Inst.USER_AVATAR_ID_INT);
				}
			}
		}
		else {
			log.Warn("request to framework for player avatar failed");
			if(this.mPending != null) {
				this.mPending.Remove(Config.Inst.USER_AVATAR_ID_INT);
			}
		}
	}

	/// <summary>
	/// The JSON "url" is loaded as raw image bytes, except Facebook graph URLs, which first go
	/// through the redirect lookup. Any read or parse problem falls through to OnImageFailed, which
	/// counts against the local avatar id and retries through GetNativeDeviceAccountImage.
	/// </summary>
	private void OnKXPBlob(Request wwwr) {
		string jsonString = string.Empty;
		try {
			jsonString = wwwr.www.text;
		}
		catch(Exception e) {
			log.Error("Caught exception on WWW.text read: ", e);
		}
		
		log.Info("Received callback from KXL API, blob: " + jsonString);
		
		if(String.IsNullOrEmpty(jsonString)) {
			log.Error("OnKXPBlob: jsonString is empty. Crossdomain may not have been valid. Returning as Failed");
		}
		else {
			Dictionary<string, object> dict = MiniJSON.Json.Deserialize(jsonString) as Dictionary<string, object>;
			if (dict != null) {
				string url = dict.ContainsKey("url") ? dict["url"] as string : null;
				if(!string.IsNullOrEmpty(url)) {
					if(url.IndexOf("graph.facebook") >= 0) {
						//BUG WORKAROUND: The Unity WWW Object fails when trying to load an FB URL that has been authenticated.
						log.Warn("Unity Bug: Facebook redirect causes download to fail. Parsing Facebook url on the client");
						Services.Inst.WebService.Load(Config.Inst.USER_AVATAR_ID_INT, url + "&redirect=false", this.FacebookImageRedirectWorkAround, this.OnImageFailed);
						return;
					}
					else {
						log.Info("Got KXL image from KXL avatar endpoint, loading...");
						Services.Inst.WebService.Load(Config.Inst.USER_AVATAR_ID_INT, url, this.OnWWWFinishedImage, this.OnImageFailed);
						return;
					}
				}
				else {
					log.Warn("URL was null from KXL api endpoint");
				}
			}
			else {
				log.Error("JsonString is invalid: ", jsonString);
			}
		}
		
		// Dispatch as job failed
		OnImageFailed(wwwr);
	}

	/// <summary>
	/// Expects a body like {"data":{"url":"..."}} and loads the inner URL as raw image bytes;
	/// anything else ends in OnImageFailed.
	/// </summary>
	private void FacebookImageRedirectWorkAround(Request wwwr) {
		string jsonString = string.Empty;
		
		try {
			jsonString = wwwr.www.text;
		}
		catch(Exception e) {
			log.Error("Caught exception on WWW.text read: ", e);
		}
		
		log.Info("Received callback from Facebook API. New url: " + jsonString);
		if(String.IsNullOrEmpty(jsonString)) {
			log.Error("FacebookImageRedirectWorkAround: jsonString is empty. Crossdomain may not have been valid. Returning as Failed");
		}
		else {
			Dictionary<string, object> dict = MiniJSON.Json.Deserialize(jsonString) as Dictionary<string, object>;
			if (dict != null) {
				if(dict.ContainsKey("data")) {
					log.Info("data found on root node: " + dict["data"]);
					var dataDict = dict["data"] as Dictionary<string, object>;
					// Reads dataDict["url"] before checking that the key exists.
					log.Info("data found on dict node: " + dataDict["url"]);
					var innerUrl = dataDict.ContainsKey("url") ? dataDict["url"] as string : null;
					log.Info("url is : " + innerUrl);
					if(!string.IsNullOrEmpty(innerUrl)) {
						log.Warn("Avatar URL from Facebook redirect workaround: " + innerUrl);
						Services.Inst.WebService.Load(Config.Inst.USER_AVATAR_ID_INT, innerUrl, this.OnWWWFinishedImage, this.OnImageFailed);
						return;
					}
					else {
						log.Warn("No Url found for avatar (FacebookImageRedirectWorkAround)");
					}
				}
			}
			else {
				log.Error("JsonString is invalid: ", jsonString);
			}
		}
		
		// Dispatch as job failed
		OnImageFailed(wwwr);
	}

	/// <summary>
	/// On success, requests the local user's profile; OnUsersLoaded then passes its image on.
	/// </summary>
	private void OnMobileSocialAuthenticate(bool success) {
		if (success) {
			Debug.Log ("OnMobileSocialAuthentication successful");
			string msg = 
				"Username: "  + Social.localUser.userName + "\n" +
				"User ID: "   + Social.localUser.id + "\n" +
				"IsUnderage: " + Social.localUser.underage + "\n" +
				"State: "     + Social.localUser.state.ToString() + "\n" +
				"ID: "        + Social.localUser.id;
			Debug.Log (msg);   
			
			log.Warn("trying to grab profile pic: " + msg);
			var loadUsers = new string[] { Social.localUser.id };
			Social.LoadUsers(loadUsers, OnUsersLoaded);
		}
		else {
			Debug.Log ("OnMobileSocialAuthentication failed");
		}
	}

	private void OnUsersLoaded(IUserProfile[] users) {
		// Only the first profile is used, and its image is stored under the local user's avatar
		// id, not the social id.
		if (users.Length > 0) {
			log.Info("OnUsersLoaded. ", users[0].userName);
			// Returned a user with the correct id
			if(users[0].image != null) {
				OnImageLoaded(Config.Inst.USER_AVATAR_ID_INT, users[0].image);
			}else {
				log.Error("user image is null");
			}
		} else {
			log.Error("received 0 users from Social API");
		}
		
	}

	public void GetFacebookProfilePicture() {
		log.Info("Attempting to grab FB picture");

		if (FB.IsLoggedIn) {
			// Stores the picture under id 0 and loads it through the base64 download path, the
			// same one GetAvatarImage uses.
			DownloadImage(0,
				"https://graph.facebook.com/" + AccessToken.CurrentAccessToken.UserId + "/picture?type=large",
				OnImageLoaded);
		}
		else {
			log.Warn("FACEBOOK NOT LOGGED IN. CANT GRAB PROFILE PICTURE");
		}
	}
	
	/// <summary>
	/// Crops to a square, scales to AVATAR_SIZE on each side, encodes as PNG then base64, and sends
	/// it through FrameworkComms. The string that SetPlayerAvatar returns is only logged.
	/// </summary>
	private Texture2D HandleProcessingAndUploadingOfNewImage(Texture2D tex) {
		tex = ImageProcessing.SquareCropAndCenterImage(tex);
		tex = ImageProcessing.ScaleTexture(tex, AVATAR_SIZE, AVATAR_SIZE);
		
		string base64String = Encoding.UTF8.GetString(ImageProcessing.EncodeByteArrayToBase64(ImageProcessing.TextureToPNG(tex)));
		string json = RootView.Inst.FrameworkComms.SetPlayerAvatar(base64String, Lib.Core.Process.Call<FrameworkResponse>.Make(OnFrameworkUploadResponse));
		
		log.Info("Framework return string: " + json);
		
		return tex;
	}
	
	private void OnFrameworkUploadResponse(FrameworkResponse fr) {
		// Only logs the result. mAvatarNeedsToBeUploaded was cleared before upload, so a failed
		// upload is not retried here.
		log.Info("Response from framework upload: Success: ", fr.Successful.ToString(), ". Data: ", fr.Data); 
	}

	#endregion
}
