/*
 * Shows release-note entries in a dialog, each looked up by id in the manager controller's
 * CurrentContext. SetData is the central refresh: it turns one entry into display values in the
 * "dialog.whatsnew" context, picks one of three tab layouts from the entry's theme, starts an
 * async image load and shows or hides the video widgets. Init must run first, because SetData
 * depends on mCurrentCon and mWhatsNewController. Next/Prev either switch locally to an id seen
 * before or ask the server, and OnNewDataRecieved redraws when new data arrives. Body clicks are
 * tested against the world positions of a single <URL>…</URL> link's characters before the link is
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Game.Entity;
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.WhatsNew
{
	using Logger = global::Lib.Core.Logging.Logger;
	using Log = global::Lib.Core.Logging.Log;
	using global::Game.Controllers.Base;
	using global::Game.UIControllers.Common.MultiStateButton;
	using global::Game.Descriptor.Framework;

	/// <summary>
	/// Carries a note id and its loaded texture through the image loader's completion callback.
	/// </summary>
	public struct WhatsNewImageLoaderResponse
	{
		public int Id;
		public UnityEngine.Texture2D Tex;

		public WhatsNewImageLoaderResponse(int id, UnityEngine.Texture2D tex)
		{
			Id = id;
			Tex = tex;
		}
	}
	/// <summary>
	/// Most serialized widget fields below are overwritten in SetData from the active tab
	/// controller, so they hold the current layout's widgets rather than fixed ones.
	/// </summary>
	public sealed class WhatsNewController : DialogController
	{
		public const string ANALYTICS_FUNNEL = "whats_new";

		private static Logger log = Log.GetLoggerForClass(typeof(WhatsNewController));

		private const string CONTEXT_STR = "dialog.whatsnew";
		
		[UnityEngine.SerializeField]
		private MultiStateButton mBtnNext;

		[UnityEngine.SerializeField]
		private MultiStateButton mBtnPrev;
		
		[UnityEngine.SerializeField]
		private UITexture mImage;
		
		[UnityEngine.SerializeField]
		private UnityEngine.GameObject m_LoadingGraphic;
		
		[UnityEngine.SerializeField]
		private UIInput m_WebsiteSelectableLabel;
		
		[UnityEngine.SerializeField]
		private UnityEngine.GameObject m_PlayButton;
		
		[UnityEngine.SerializeField]
		private UIScrollBar mScrollbar;
		
		[UnityEngine.SerializeField]
		private WhatsNewTabController m_Tab_Default;
		
		[UnityEngine.SerializeField]
		private WhatsNewTabController m_Tab_Fullscreen;
		
		[UnityEngine.SerializeField]
		private WhatsNewTabController m_Tab_CharTheme;
		
		[UnityEngine.SerializeField]
		private UILabel m_WhatsNewDefaultLabel;
		
		[UnityEngine.SerializeField]
		private UILabel m_WhatsNewLegacyLabel;
		
		/// <summary>
		/// Minimum number of seconds between two hyperlink opens; OnHyperlinkClick compares against
		/// it with a strict less-than.
		/// </summary>
		[UnityEngine.SerializeField]
		private float m_URLSpamProtectionTime = 0.5f;

		private UILabel mEventTimeLabel;
		private UILabel mTargetLabel;
		private static readonly Regex LOCATION_HYPERLINK_EXP = new Regex(@"(?<=<URL>)(https?\:\/\/)?(.*?)(?=<\/URL>)", RegexOptions.Singleline);

		private float mHyperlinkClickedTime;
		/// <summary>
		/// Click tolerance in world units, recalculated from the label width before each hit test.
		/// </summary>
		private float mThreshold;
		/// <summary>
		/// Character index under the pointer, or -1 when the pointer is not on the link side of the
		/// text.
		/// </summary>
		private int mCharPos = -1;

		// cache we have once downloaded so we can navigate between them with reduced delay
		// - this then locally just works off the main one from the context
		private List<string> mDescIdsCache = new List<string>();

		/// <summary>
		/// Dialog context whose keys (name, body, date, hour and so on) the UI binds to; it is
		/// cleared in OnTaldevexDestroy.
		/// </summary>
		private Context mCurrentCon;
		private WhatsNewImageLoader mImageLoader = new WhatsNewImageLoader();
		private WhatsNewTabController mCurrentTab;

		private string mPrefabPath = string.Empty;
		private string mAudioPath = string.Empty;

		/// <summary>
		/// Compared against the theme's "prefab" value to choose m_Tab_Default, m_Tab_Fullscreen or
		/// m_Tab_CharTheme.
		/// </summary>
		public static string DEFAULT_PREFAB_PATH = "default";
		public static string FULLSCREEN_PREFAB_PATH = "fullscreen";
		public static string CHARACTER_PREFAB_PATH = "theme_char";
		public static string DEFAULT_LEGACY_THEME = "RELEASE_NOTE_THEME_LEGACY";
		
		public string PrefabPath { get { return mPrefabPath; } }
		public string AudioPath { get { return mAudioPath; } }
		
		private SoundInitParams mSoundInitParams_CharacterVoice = null;
		private SoundObject mCharacterVoiceSound = null;
		/// <summary>
		/// Resolves the article for mDescId on every access, so it always reflects the latest
		/// manager data; valid only after Init.
		/// </summary>
		private Context CurrentNewsContext { get { return mWhatsNewController.CurrentContext.Get(mDescId); } }

		/// <summary>
		/// Body text as received, still with its &lt;URL&gt; tags; hyperlink extraction works on
		/// this, not on the coloured display text.
		/// </summary>
		private string mRawWhatsNewText;
		/// <summary>
		/// Theme id from the last SetData, used by SetTargetLabel to pick which label gets
		/// hit-tested.
		/// </summary>
		private string mWhatsNewTemplate;
		
		private string mDescId = string.Empty;
		private WhatsNewManagerController mWhatsNewController;

        public void Init(FrameworkReleaseNotesDescr descr)
        {
        }

        /// <summary>
        /// Order matters: the context, manager lookup and subscription must be in place before
        /// SetData, which reads and writes both.
        /// </summary>
        public void Init(string id)
		{
            // Log analytics start event
		    Singleton<AnalyticsService>.Inst.LogEvent("funnel",
		        new AnalyticEventData("name", ANALYTICS_FUNNEL),
		        new AnalyticEventData("phase", "start"),
		        new AnalyticEventData("step", "open_dialog"),
		        new AnalyticEventData("reason", id));

			mCurrentCon = Context.Root.Get(CONTEXT_STR);
			mPrefabPath = DEFAULT_PREFAB_PATH;

			// Backdates the last click by the protection time, so the first real click passes the
			// cooldown check.
			mHyperlinkClickedTime = UnityEngine.Time.time - m_URLSpamProtectionTime;

		    mWhatsNewController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<WhatsNewManagerController>();
		    // Unsubscribed in OnTaldevexDestroy; each call to Init adds another handler, so Init
		    // must run once per dialog.
		    mWhatsNewController.OnNewDataRecieved += OnNewDataRecieved;

            mDescId = id;
            SetData();
		}

        /// <summary>
        /// Sends the closing funnel event with the last shown id, then releases the event handler,
        /// the image loader and the dialog's context data before the base teardown.
        /// </summary>
        protected override void OnTaldevexDestroy() {
            // Log analytics end event
            Singleton<AnalyticsService>.Inst.LogEvent("funnel",
                new AnalyticEventData("name", ANALYTICS_FUNNEL),
                new AnalyticEventData("phase", "end"),
                new AnalyticEventData("step", "close_dialog"),
                new AnalyticEventData("reason", mDescId));

		    if (mWhatsNewController != null) {
		        mWhatsNewController.OnNewDataRecieved -= OnNewDataRecieved;
		    }

		    Disposable.SafeDispose(ref mImageLoader);

			// clear the current news data when we close, we don't want to keep it around
			if (Context.Root != null) {
				Context.Root.ClearData(CONTEXT_STR);
			}

            base.OnTaldevexDestroy();
        }

	    /// <summary>
	    /// Subscribed in Init; replaces the current id with the one received and rebuilds the whole
	    /// view.
	    /// </summary>
	    public void OnNewDataRecieved(string id) {
	        mDescId = id;
	        SetData();
	    }

		/// <summary>
		/// An empty mDescId means no note has been shown yet. A "next" value of "0", or a missing
		/// one, means there is no later note, so nothing is requested.
		/// </summary>
		public void OnNextClick()
		{
			if (mDescId == string.Empty)
			{
				log.Warn("OnNextClick called but mDescr is 0 - ignoring");
				return;
			}

			string nextId = CurrentNewsContext.GetValueOrElse("next", "0");
			log.Info("OnNextClick called from Release Note id ", mDescId, ", requesting release notes: ", nextId);
			if (nextId != "0") {
			  RequestNotes(nextId, 1);
			}
		}

		/// <summary>
		/// Mirror of OnNextClick using the "prev" field and direction -1.
		/// </summary>
		public void OnPrevClick()
		{
			if (mDescId == string.Empty)
			{
				log.Warn("OnNextClick called but mDescId is 0 - returning");
				return;
			}

			string prevId = CurrentNewsContext.GetValueOrElse("prev", "0");
			log.Info("OnPrevClick called from Release Note id ", mDescId, ", requesting release notes: ", prevId);
			if (prevId != "0") {
			  RequestNotes(prevId, -1);
			}
		}

		/// <summary>
		/// Opens the entry's youtube_link externally, only when it is non-blank and the application
		/// has focus.
		/// </summary>
		public void OnImageClick()
		{
			var contextVal = mWhatsNewController.CurrentContext.Get(mDescId);
			string vurl = contextVal.GetValueOrElse("youtube_link", string.Empty).Trim();
			log.Info("OnImageClick vurl = ", vurl);

			if (!string.IsNullOrEmpty(vurl) && Game.Inst.ApplicationHasFocus)
			{
				log.Info("Spawning Youtube video with url: ", vurl);
				Singleton<Services>.Inst.WebService.SpawnExternalUrl(vurl);
			}
		}

		/// <summary>
		/// Only the default and legacy theme ids change mTargetLabel. Any other theme, or a null
		/// label field, leaves the previous value in place, which may be null.
		/// </summary>
		private void SetTargetLabel()
		{
			switch (mWhatsNewTemplate)
			{
				case "RELEASE_NOTE_THEME_DEFAULT":
					if (m_WhatsNewDefaultLabel != null)
						mTargetLabel = m_WhatsNewDefaultLabel;
					break;
				case "RELEASE_NOTE_THEME_LEGACY":
					if (m_WhatsNewLegacyLabel != null)
						mTargetLabel = m_WhatsNewLegacyLabel;
					break;
			}
		}

		/// <summary>
		/// First filter for body taps: the pointer must be within mThreshold of the character under
		/// it, and on the link side of the text, before OnHyperlinkClick runs its own bounds and
		/// cooldown checks.
		/// </summary>
		public void OnWhatsNewBodyClick()
		{
			SetTargetLabel();

			// Labels with fewer than two characters are treated as having no link.
			if (mTargetLabel == null || mTargetLabel.text.Length < 2) return;

			var point = UICamera.mainCamera.ScreenToWorldPoint(UnityEngine.Input.mousePosition);

			int start, end;
			var match = GetHyperlinkIndexRange(mTargetLabel, out start, out end);
			CalculateThreshold();

			// Stops when the raw body has no <URL>…</URL> pair.
			if (match == null || (!match.Success || match.Groups.Count == 0)) return;
			CalculateCurrentCharPos(mTargetLabel, end);

			if (mCharPos < 0 || mCharPos >= mTargetLabel.text.Length) return;

			var pos = mTargetLabel.GetWorldPositionFromCharacterIndex(mCharPos);
			// Zeroes the character position's z before the distance comparison with the pointer
			// point.
			pos.z = 0;

			if (UnityEngine.Vector3.Distance(point, pos) <= mThreshold)
				OnHyperlinkClick();
		}

		/// <summary>
		/// Tolerance is one twentieth of the distance between the label's first and fourth world
		/// corners; for example, corners 2.0 apart give a threshold of 0.1.
		/// </summary>
		private void CalculateThreshold()
		{
			mThreshold = UnityEngine.Vector3.Distance(mTargetLabel.worldCorners[0], mTargetLabel.worldCorners[3]);
			mThreshold /= 20.0f;
		}

		/// <summary>
		/// Opens the link only if the tap falls inside the link bounds and more than
		/// m_URLSpamProtectionTime has passed since the last open.
		/// </summary>
		public void OnHyperlinkClick()
		{
			SetTargetLabel();

			if (mTargetLabel != null && HasClickedOnHyperlink(mTargetLabel) && (mHyperlinkClickedTime + m_URLSpamProtectionTime) < UnityEngine.Time.time)
			{
                mHyperlinkClickedTime = UnityEngine.Time.time;
    
				int indexStart = mRawWhatsNewText.IndexOf(">");
				int indexEnd = mRawWhatsNewText.LastIndexOf("<");
				string bodyURL = mRawWhatsNewText.Substring(indexStart + 1, indexEnd - indexStart - 1);
				
				bodyURL = RemoveURLPrefix(bodyURL);
				
				log.Info("OnHyperlinkClick bodyURL = ", bodyURL);
				if (!string.IsNullOrEmpty(bodyURL) && Game.Inst.ApplicationHasFocus)
				{
					log.Info("Spawning new window with url: ", bodyURL);
					Singleton<Services>.Inst.WebService.SpawnExternalUrl("http://" + bodyURL);
				}
			}
		}

		private Match GetHyperlinkIndexRange(UILabel text, out int start, out int end)
		{
			string rawText = RemoveURLPrefix(mRawWhatsNewText);
			Match hyperlinkMatch = LOCATION_HYPERLINK_EXP.Match(rawText);

			if (hyperlinkMatch != null)
			{
				var indexStart = text.processedText.IndexOf(hyperlinkMatch.Value);
				start = indexStart;
				end = start + hyperlinkMatch.Value.Length;
			}
			else
			{
				start = 0;
				end = 0;
			}

			return hyperlinkMatch;
		}

		/// <summary>
		/// On a single line, the tap must lie strictly between the first and last link characters
		/// horizontally and within ±mThreshold vertically. When the link wraps, the vertical band
		/// widens to 1.5 × mThreshold. Taps left of the start above its line, or right of the end
		/// below its line, are rejected.
		/// </summary>
		private bool HasClickedOnHyperlink(UILabel text)
		{
			int start, end;
			var match = GetHyperlinkIndexRange(text, out start, out end);
            
			if (match == null || (!match.Success || match.Groups.Count == 0))
				return false;

			if (match != null)
			{
				var pointTap = UICamera.mainCamera.ScreenToWorldPoint(UnityEngine.Input.mousePosition);
				var cornerStart = text.GetWorldPositionFromCharacterIndex(start);
				var cornerEnd = text.GetWorldPositionFromCharacterIndex(end);
				CalculateThreshold();

				if (cornerStart.y == cornerEnd.y)
				{
					if (pointTap.x > cornerStart.x && pointTap.x < cornerEnd.x &&
						pointTap.y < cornerStart.y + mThreshold && pointTap.y > cornerEnd.y - mThreshold)
						return true;
				}
				else
				{
					if (pointTap.y < cornerStart.y + (1.5f * mThreshold) && pointTap.y > cornerEnd.y - (1.5f * mThreshold))
					{
						if (pointTap.x < cornerStart.x && pointTap.y > cornerStart.y ||
							pointTap.x > cornerEnd.x && pointTap.y < cornerEnd.y)
							return false;

						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Reads the character index under the pointer. It is reset to -1 when that index is at or
		/// past the link end and the pointer is also right of the link end's position.
		/// </summary>
		private void CalculateCurrentCharPos(UILabel text, int hyperlinkEndIndex = 0)
		{
			var point = UICamera.mainCamera.ScreenToWorldPoint(UnityEngine.Input.mousePosition);
			var hyperlinkEndPos = text.GetWorldPositionFromCharacterIndex(hyperlinkEndIndex);

			mCharPos = text.GetCharacterIndex(point);

			if (mCharPos >= hyperlinkEndIndex && point.x > hyperlinkEndPos.x)
			{
				mCharPos = -1;
			}
		}

		public void OnPlayClick()
		{
			Close();
		}

		private string RemoveURLPrefix(string text)
		{
			// Remove extraneous url prefixes to improve hyperlink detection accuracy
			if (text.Contains("http://"))
			{
				int indexStart = text.IndexOf("http://");
				int indexEnd = indexStart + 7;
				text = text.Remove(indexStart, indexEnd - indexStart);
			}
			else if (text.Contains("https://"))
			{
				int indexStart = text.IndexOf("https://");
				int indexEnd = indexStart + 8;
				text = text.Remove(indexStart, indexEnd - indexStart);
			}

			return text;
		}

		/// <summary>
		/// Missing keys fall back to "error" rather than empty, so the empty-value fallbacks
		/// further down apply only to keys that are present but blank.
		/// </summary>
		public void SetData()
		{
			string imageURL = null;
			string newsTitle = null;
			string newsText = null;
			string headingText = string.Empty;
			string playButtonText = string.Empty;
			string themeId = string.Empty;
			string date = string.Empty;
			bool isLegacy = false;

			// pull our news article out of the current news context
			var c = mWhatsNewController.CurrentContext.Get(mDescId);
			newsTitle = c.GetValueOrElse("title", "error");
			newsText = c.GetValueOrElse("text", "error");
			imageURL = c.GetValueOrElse("image_link", "error");
			headingText = c.GetValueOrElse("heading", "error");
			playButtonText = c.GetValueOrElse("button_text", "error");
			date = c.GetValueOrElse("announce_date", DateTime.Today.ToShortDateString());
			// announce_date is treated as a Unix timestamp; if it parses to a non-zero value, it
			// replaces the raw string as a local short date. A non-numeric value makes
			// double.Parse throw.
			double announceTimestamp = double.Parse(c.GetValueOrElse("announce_date", "0"), System.Globalization.CultureInfo.InvariantCulture);
			if(announceTimestamp != 0d) {
				System.DateTime AnnounceDateTime = OSTime.UnixTimeStampToDateTime(announceTimestamp).ToLocalTime();
				date = AnnounceDateTime.ToShortDateString();
			}
			
			// Event Timestamp - If available
			double eventTimestamp = double.Parse(c.GetValueOrElse("event_time", "0"), System.Globalization.CultureInfo.InvariantCulture);
			if (eventTimestamp != 0d) {
				var eventDateTime = OSTime.UnixTimeStampToDateTime(eventTimestamp).ToLocalTime();
				int hours = eventDateTime.Hour;
				int day = eventDateTime.Day;
				int minute = eventDateTime.Minute;
				int month = eventDateTime.Month;
				int year = eventDateTime.Year;
				
				// Month name is left as a localisation token, for example month 3 gives
				// "[/s.month_short_3:U]".
				var monthStr = "[/s.month_short_" + month + ":U]";
				
				mCurrentCon["hasStartTime"] = 1;
				mCurrentCon["day"] = day.ToString();
				mCurrentCon["month"] = monthStr;
				mCurrentCon["year"] = year.ToString();
				
				mCurrentCon["minute"] = minute.ToString("00");
				// Converts to a 12-hour clock: 15 becomes 3 with AM 0, 12 stays 12 with AM 0, 9
				// stays 9 with AM 1, and 0 stays 0 with AM 1.
				if (hours > 12) {
					hours -= 12;
					mCurrentCon["AM"] = 0;
				} else if (hours != 12) {
					mCurrentCon["AM"] = 1;
				} else {
					mCurrentCon["AM"] = 0;
				}
				mCurrentCon["hour"] = hours.ToString();
			}
			else {
				mCurrentCon["hasStartTime"] = 0;
			}

			// A blank dialog_type marks the entry as legacy and selects the legacy theme.
			themeId = c.GetValueOrElse("dialog_type", string.Empty);
			if (string.IsNullOrEmpty(themeId)) {
				themeId = DEFAULT_LEGACY_THEME;
				isLegacy = true;
			}

			// ensure we sent *something* not empty and thus keep the ui binded values valid
			if (string.IsNullOrEmpty(newsTitle)) {
				newsTitle = "[/s.welcome_back]";
			}
			if (string.IsNullOrEmpty(newsText)) {
				newsText = " ";
			}
			if (string.IsNullOrEmpty(headingText)) {
				headingText = "[/s.welcome_back]";
			}
			if (string.IsNullOrEmpty(playButtonText)) {
				playButtonText = "[/s.play_now:U]";
			}

			// ensure input text is valid
			mRawWhatsNewText = newsText;

			if (newsText.Contains("<URL>") && newsText.Contains("</URL>")) {
				int indexStart = newsText.IndexOf("<");
				int indexEnd = newsText.LastIndexOf(">");
				string tobeReplaced = newsText.Substring(indexStart, indexEnd + 1 - indexStart);
				string replacement = StringUtil.AddFontColour(tobeReplaced, "#3366bb");
				newsText = newsText.Replace(tobeReplaced, replacement);

				indexStart = newsText.IndexOf("<URL>");
				indexEnd = indexStart + 5;
				newsText = newsText.Remove(indexStart, indexEnd - indexStart);

				indexStart = newsText.IndexOf("</URL>");
	            indexEnd = indexStart + 6;
				newsText = newsText.Remove(indexStart, indexEnd - indexStart);
	            
				newsText = RemoveURLPrefix(newsText);
			}

			mCurrentCon["name"] = newsTitle;
			mCurrentCon["body"] = newsText;
			mCurrentCon["noteId"] = mDescId;
			mCurrentCon["playBtnTxt"] = playButtonText;
			mCurrentCon["title"] = headingText;
			mCurrentCon["isLegacy"] = isLegacy ? 1 : 0;
			mCurrentCon["date"] = date;
			mWhatsNewTemplate = themeId;

			// Get controller settings by Theme / Dialog Type
			string theme_context = "dialog.releaseNoteTheme." + themeId;

			// Fades any voice line from the previously shown note before the theme, and possibly
			// the audio path, changes.
			StopCurrentCharacterAudio();

			// A missing theme context yields null and falls back to the default prefab, but
			// mAudioPath keeps its previous value in that case.
			Context themeVal = Context.Root.Exists(theme_context) as Context;

			if (themeVal != null) {
				mPrefabPath = themeVal.GetValueOrElse("prefab", DEFAULT_PREFAB_PATH);
				mAudioPath = themeVal.GetValueOrElse("audioPlayOnOpen", string.Empty);
				mCurrentCon["theme"] = ">/" + theme_context;
			} else {
				mPrefabPath = DEFAULT_PREFAB_PATH;
			}

			// A prefab value matching none of the three paths leaves mCurrentTab unchanged from
			// the previous call.
			if (mPrefabPath == DEFAULT_PREFAB_PATH) {
				mCurrentTab = m_Tab_Default;
			} else if (mPrefabPath == FULLSCREEN_PREFAB_PATH) {
				mCurrentTab = m_Tab_Fullscreen;
			} else if (mPrefabPath == CHARACTER_PREFAB_PATH) {
				mCurrentTab = m_Tab_CharTheme;
			}

			// Rebinds the widget fields to the chosen tab so all later methods act on the visible
			// layout.
			mBtnNext = mCurrentTab.ButtonNext;
			mBtnPrev = mCurrentTab.ButtonPrev;
			m_LoadingGraphic = mCurrentTab.LoadingGraphic;
			m_WebsiteSelectableLabel = mCurrentTab.WebsiteSelectableLabel;
			mImage = mCurrentTab.Image;
			mScrollbar = mCurrentTab.Scrollbar;
			m_PlayButton = mCurrentTab.PlayButton;
			mEventTimeLabel = mCurrentTab.EventTimeLabel;

			// Use Next and Previous buttons only when available
			mBtnNext.ButtonEnabled = c.GetValueOrElse("next", "0") != "0";
			mBtnPrev.ButtonEnabled = c.GetValueOrElse("prev", "0") != "0";

			// reset the scroll view location
			if (mScrollbar != null) {
				mScrollbar.value = 0.0f;
			}

			imageURL = imageURL.Trim();
			log.Trace("[", mDescId, "] Image Link Trimmed to ", imageURL);
			
			if (string.IsNullOrEmpty(imageURL)) {
				log.Error("An empty What's New image string was sent by Framework. Note Id: ", mDescId, "  Note Date: ", date, "  Note Title: ", newsTitle);
				imageURL = string.Empty;
				log.Trace("[", mDescId, "] Image link STILL empty, ensure that it is assigned as an empty string: ", imageURL);
			} else if(!imageURL.StartsWith("https://")) {
				imageURL = "https://"+imageURL;
				log.Trace("[", mDescId, "] Image link did not have https, appending: ", imageURL);
			}
			
			// The loading graphic stays up until OnWNImageLoaded accepts the response and calls
			// UpdateVisuals.
			this.ShowLoadingGraphic(true);
			log.Trace("[", mDescId, "] FINAL Image link: ", imageURL);
			// mDescId must parse as an int. The callback is bound to the id at request time so
			// responses for another note can be dropped.
			mImageLoader.GetImage(
				int.Parse(mDescId),
				imageURL,
				Call<WhatsNewImageLoaderResponse>.Make<string>(OnWNImageLoaded, mDescId),
				mPrefabPath
			);

			string newsVideoURL = c.GetValueOrElse("youtube_link", string.Empty).Trim();

		    // Youtube Video
		    if (!string.IsNullOrEmpty(newsVideoURL)) {
				if (m_WebsiteSelectableLabel != null) {
					m_WebsiteSelectableLabel.readOnly = true;
					m_WebsiteSelectableLabel.value = newsVideoURL;
					m_WebsiteSelectableLabel.gameObject.SetActive(true);
				}

				if (m_PlayButton != null) {

					m_PlayButton.SetActive(true);
				}
			}
		    else {
		        if (m_WebsiteSelectableLabel != null) {
					m_WebsiteSelectableLabel.gameObject.SetActive(false);
				}

				if (m_PlayButton != null) {
					m_PlayButton.SetActive(false);
				}
		    }

			// Records the id so RequestNotes can later switch back to it without a server request.
			if (!mDescIdsCache.Contains(mDescId)) {
				mDescIdsCache.Add(mDescId);
			}
		}

		/// <summary>
		/// Does nothing when the tab has no loading graphic. The event time label is toggled only
		/// when the note has a start time.
		/// </summary>
		private void ShowLoadingGraphic(bool isLoading) {
			if (m_LoadingGraphic != null) {
				m_LoadingGraphic.SetActive(isLoading);
				mImage.gameObject.SetActive(!isLoading);

				if (mEventTimeLabel != null && mCurrentCon != null && mCurrentCon.GetValueOrElse("hasStartTime", 0) != 0) {
					mEventTimeLabel.gameObject.SetActive(!isLoading);
				}
			}
		}

		/// <summary>
		/// Takes the texture from the loader by id rather than from the response. Each call starts
		/// the theme's voice line again when an audio path is set.
		/// </summary>
		public void UpdateVisuals() {
			ShowLoadingGraphic(false);
			
			mImage.mainTexture = mImageLoader.GetImageForId(int.Parse(mDescId));
			
			// Play Audio (if specified)
			if (!string.IsNullOrEmpty(AudioPath)) {	
				mSoundInitParams_CharacterVoice = Singleton<AudioEngine>.Inst.GetSoundFromBankName(AudioPath, null);
				mSoundInitParams_CharacterVoice.OnPlay.Add(OnCharacterVoicePlayed);
				mSoundInitParams_CharacterVoice.OnDispose.Add(OnCharacterVoiceDisposed);
				Singleton<AudioEngine>.Inst.Play(mSoundInitParams_CharacterVoice);
			}
		}
		
		/// <summary>
		/// Keeps the playing instance so StopCurrentCharacterAudio can fade it when the note
		/// changes.
		/// </summary>
		private void OnCharacterVoicePlayed (SoundObject so) {
			mCharacterVoiceSound = so;
		}
		
		/// <summary>
		/// Fades the voice only if the disposed instance is still the tracked one.
		/// </summary>
		private void OnCharacterVoiceDisposed (SoundObject so) {
			if (mCharacterVoiceSound == so) {
				mCharacterVoiceSound.FadeOut();
			}
		}
		
		private void StopCurrentCharacterAudio () {
			if (mCharacterVoiceSound != null) {
				mCharacterVoiceSound.FadeOut();
				mCharacterVoiceSound = null;
			}
		}

		/// <summary>
		/// Ignores responses for id "0" or for a note other than the one now shown.
		/// </summary>
		private void OnWNImageLoaded(WhatsNewImageLoaderResponse resp, string noteId) {
			if (mDescId == "0" || noteId != mDescId) {
				return;
			}
			
	        UpdateVisuals();
		}
	
		/// <summary>
		/// A cached id switches the view immediately. Otherwise the server request carries the
		/// manager's id, the current note id and the direction (+1 or -1), and the view stays on
		/// the current note until OnNewDataRecieved supplies an id.
		/// </summary>
		private void RequestNotes(string id, int dir)
		{
			if (!mDescIdsCache.Contains(id)) {
				Singleton<RootView>.Inst.BaseComms.RequestWhatsNew(mWhatsNewController.Id, mDescId, dir);
			}
			else {
				mDescId = id;
	            SetData();
			}
		}

		/// <summary>
		/// Closes all UI through the manager, then closes this dialog itself.
		/// </summary>
		public override void CloseAll()
		{
			Singleton<UIManager>.Inst.CloseAll(false);
			Close();
		}
	}
}
