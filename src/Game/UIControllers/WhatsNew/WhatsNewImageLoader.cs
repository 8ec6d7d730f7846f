/*
 * Fetches and caches one texture per message id for the What's New screen, and falls back to a
 * bundled default texture chosen by theme. GetImage answers at once from the cache; otherwise
 * DownloadImage queues the callback and starts a web load. On success, OnWWWFinishedImage hands
 * off to OnImageLoaded, which caches the texture and answers every non-null queued callback for
 * that id. A failed request is retried through GetImage until MAX_DOWNLOAD_ATTEMPTS failures;
 * after that, as with a missing, malformed or undecodable image, the id goes to
 * LoadDefaultWhatsNewImage. mCurrentTheme and mDefaultImagePath are set only by GetImage, so any
 * fallback uses the theme of the most recent request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Game.Utils;
using static Lib.Core.WebService;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Process;

namespace Game.UIControllers.WhatsNew
{
    public sealed class WhatsNewImageLoader : Disposable
    {
        static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(WhatsNewImageLoader));

        const string DEFAULT_THEME_TEXTURE_PATH = "GameAssets/UIComponents/whats_new/pc_default_small.png";
        const string DEFAULT_FULLSCR_TEXTURE_PATH = "GameAssets/UIComponents/whats_new/pc_default_fullscr.png";
        const string DEFAULT_REGULAR_TEXTURE_PATH = "GameAssets/UIComponents/whats_new/pc_default_halfscr.png";

        const string DEFAULT_MOB_THEME_TEXTURE_PATH = "GameAssets/UIComponents/whats_new/handheld_default_small.png";
        const string DEFAULT_MOB_FULLSCR_TEXTURE_PATH = "GameAssets/UIComponents/whats_new/handheld_default_fullscr.png";
        const string DEFAULT_MOB_REGULAR_TEXTURE_PATH = "GameAssets/UIComponents/whats_new/handheld_default_halfscr.png";

        const string DEFAULT_URL_ANALYTICS = "Default";

        /// <summary>
        /// Counts failed requests, not tries. The first failure leaves the count at 1, which is
        /// below 2, so one retry runs; the second failure reaches 2 and switches to the default
        /// image.
        /// </summary>
        const int MAX_DOWNLOAD_ATTEMPTS = 2;

        const int MAX_TEXTURE_WIDTH = 4096;
        const int MAX_TEXTURE_HEIGHT = 4096;

        /// <summary>
        /// Set when a default texture load is started; cleared in LoadDefaultWhatsNewImage when the
        /// current theme has no cached default.
        /// </summary>
        bool mLoadingDefaultImage = false;
        Texture2D mDefaultImage = null;
        string mCurrentTheme = string.Empty;
        string mDefaultImagePath = DEFAULT_THEME_TEXTURE_PATH;


        /// <summary>
        /// Default textures already loaded, keyed by theme string.
        /// </summary>
        Dictionary<string, Texture2D> mDefaultImageList = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Final texture per message id, either downloaded or a default; GetImage answers from here
        /// without loading again.
        /// </summary>
        Dictionary<int, Texture2D> mImages = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Callbacks waiting on each id's load. Retries add null entries, and the list is set to
        /// null after OnImageLoaded answers it.
        /// </summary>
        Dictionary<int, List<Call<WhatsNewImageLoaderResponse>>> mPending = new Dictionary<int, List<Call<WhatsNewImageLoaderResponse>>>();
        /// <summary>
        /// Started when the first callback for an id is queued, and stopped in OnImageLoaded to
        /// report load time.
        /// </summary>
        Dictionary<int, Stopwatch> mLoadTimers = new Dictionary<int, Stopwatch>();
        /// <summary>
        /// Number of failed web loads per id, compared against MAX_DOWNLOAD_ATTEMPTS.
        /// </summary>
        Dictionary<int, int> mFailed = new Dictionary<int, int>();
        /// <summary>
        /// URL last requested per id, kept so OnImageFailed can retry it.
        /// </summary>
        Dictionary<int, string> mUrls = new Dictionary<int, string>();
        /// <summary>
        /// Ids that still need a default texture, mapped to the theme they need it for.
        /// </summary>
        Dictionary<int, string> mIdsWaitingForDefault = new Dictionary<int, string>();

        /// <summary>
        /// The callback may run synchronously when the texture is already cached. The theme also
        /// picks which bundled default a later fallback loads. An id that has failed
        /// MAX_DOWNLOAD_ATTEMPTS times and has no cached texture matches neither branch, so its
        /// callback is never called.
        /// </summary>
        public void GetImage(int msgId, string url, Call<WhatsNewImageLoaderResponse> callback, string theme)
        {
            log.Info("Get WhatsNew Image for " + msgId);

            // Any other theme, including null, falls to the small themed default.
            if (theme == "default")
            {
                mDefaultImagePath = DEFAULT_MOB_REGULAR_TEXTURE_PATH;
            }
            else if (theme == "fullscreen")
            {
                mDefaultImagePath = DEFAULT_MOB_FULLSCR_TEXTURE_PATH;
            }
            else
            {
                mDefaultImagePath = DEFAULT_MOB_THEME_TEXTURE_PATH;
            }

            mCurrentTheme = theme;

            if (mImages.ContainsKey(msgId))
            {
                callback.Process(new WhatsNewImageLoaderResponse(msgId, mImages[msgId]));
            } 
            else if (!mFailed.ContainsKey(msgId) || mFailed[msgId] < MAX_DOWNLOAD_ATTEMPTS)
            {
                mUrls[msgId] = url;
                DownloadImage(msgId, url, callback);
            }
        }

        private void LogStartedDownloadEvent(int msgId, string url)
        {
            AnalyticsService.Inst.LogEvent(
                "funnel",
                new AnalyticEventData("name", "whats_new"),
                new AnalyticEventData("phase", "step"),
                new AnalyticEventData("step", "image_download_start"),
                new AnalyticEventData("reason", msgId),
                new AnalyticEventData(
                    "desc",
                    new Dictionary<string, object>
                    {
                        {"Url", url},
                    }
                )
            );
        }

        /// <summary>
        /// An empty URL, or one that is not a well-formed absolute URI, goes straight to the
        /// default image. Any other URL is loaded by the web service, with OnWWWFinishedImage and
        /// OnImageFailed as handlers.
        /// </summary>
        void DownloadImage(int msgId, string url, Call<WhatsNewImageLoaderResponse> callback)
        {
            log.Info("downloading image from : " + url);

            // Only the first request for an id creates the queue and the timer, so later requests
            // for the same id join the existing queue and share one load-time measurement.
            if (!mPending.ContainsKey(msgId))
            {
                mPending[msgId] = new List<Call<WhatsNewImageLoaderResponse>>();
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                mLoadTimers[msgId] = stopwatch;
            }

            mPending[msgId].Add(callback);

            if (string.IsNullOrEmpty(url))
            {
                LogStartedDownloadEvent(0, DEFAULT_URL_ANALYTICS);
                LoadDefaultWhatsNewImage(msgId);
            }
            else if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                LogStartedDownloadEvent(0, url);
                Services.Inst.WebService.Load(msgId, url, OnWWWFinishedImage, OnImageFailed);
            }
            else
            {
                log.Remote("ERROR.WhatsNewImageLoader.DownloadImage",
                    "Malformed What's New image url for message: ",
                    msgId);
                LogStartedDownloadEvent(0, DEFAULT_URL_ANALYTICS);

                LoadDefaultWhatsNewImage(msgId);
            }
        }

        /// <summary>
        /// Decodes the text after the first comma as base64; for "head,body,tail" that is "body".
        /// Text with no comma makes index 1 out of range, and the first catch turns that into a
        /// default image.
        /// </summary>
        void OnWWWFinishedImage(Request wwwr)
        {
            if (IsDisposed)
                return; //this class was disposed while web request was in flight

            var encodedImage = string.Empty;

            try
            {
                encodedImage = wwwr.www.text.Split(',')[1];
            }
            catch (Exception ex)
            {
                log.Error("Caught exception on WWW.text read: ", ex);
                LoadDefaultWhatsNewImage(wwwr.id);
                return;
            }

            // Progress bar: done loading the asset
            Game.Inst.LoadingScreen.ItemFinishedLoading(0.5f);

            // Any decode failure, including an image too large for the platform, lands in the
            // catch below and the id falls back to the default texture.
            try
            {
                log.Info("Received Raw Image: ", wwwr.id, " url = ", wwwr.www.url);

                Texture2D tex = ImageProcessing.Base64StringToTexture2D(encodedImage, 100, 100);

                OnImageLoaded(wwwr.id, tex, wwwr.www.url);
            }
            catch
            {
                log.Warn("Image [",
                    wwwr.id,
                    "] is corrupt, loading default. Image may be too large for platform. Failed image url: ",
                    wwwr.www.url);

                log.Remote("Critical.Exception.WhatsNewImageLoader: Corrupt image received ",
                    wwwr.www.url,
                    " for Release Notes with ID = ",
                    wwwr.id);

                LoadDefaultWhatsNewImage(wwwr.id);
            }
        }

        /// <summary>
        /// Shared finishing step for downloaded and default textures: logs analytics, caches the
        /// texture and answers pending callbacks. Exceptions are logged and swallowed, so a
        /// throwing callback does not propagate back into the loader that called this.
        /// </summary>
        void OnImageLoaded(int id, Texture2D tex, String url)
        {
            try
            {
                // Stays -1 in the analytics event when no timer exists for the id, for example
                // when the id reaches here a second time after the first pass removed its timer.
                var loadTime = -1.0;

                Stopwatch stopwatch;

                if (mLoadTimers.TryGetValue(id, out stopwatch))
                {
                    if (stopwatch != null)
                    {
                        mLoadTimers.Remove(id);

                        stopwatch.Stop();

                        loadTime = stopwatch.Elapsed.TotalSeconds;
                    }
                }

                AnalyticsService.Inst.LogEvent(
                    "funnel",
                    new AnalyticEventData("name", "whats_new"),
                    new AnalyticEventData("phase", "step"),
                    new AnalyticEventData("step", "image_download_complete"),
                    new AnalyticEventData("reason", id),
                    new AnalyticEventData(
                        "desc",
                        new Dictionary<string, object>
                        {
                            {"Url", url},
                            {"LoadTime", loadTime},
                        }
                    )
                );

                // Cached before the callbacks run, so a callback that calls GetImage for the same
                // id receives this texture.
                mImages[id] = tex;

                if (mPending.ContainsKey(id))
                {
                    var pending = mPending[id];
                    var response = new WhatsNewImageLoaderResponse(id, tex);

                    for (var i = 0; i < pending.Count; i++)
                    {
                        // Retries queue a null callback through GetImage, so null entries are
                        // expected here and skipped.
                        if (pending[i] != null)
                        {
                            pending[i].Process(response);
                        }
                    }

                    mPending[id] = null;
                    mUrls[id] = null;
                }
            }
            catch (Exception ex)
            {
                log.Error("OnImageLoaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Increments the id's failure count. Below the limit, it re-enters GetImage with the saved
        /// URL and current theme, passing no callback because the original one is still queued; at
        /// the limit it switches to the default image.
        /// </summary>
        void OnImageFailed(Request wwwr)
        {
            if (IsDisposed)
            {
                return; //this class was disposed while web request was in flight
            }

            log.Warn("Failed to load image ", wwwr.www.url, ", error: ", wwwr.www.error);
            log.RemoteGameError("WHATSNEW_IMAGE_LOAD_FAIL", "Failed to load what's new image, id: " + wwwr.id + ", url: " + wwwr.www.url, null);
            if (mFailed.ContainsKey(wwwr.id))
            {
                mFailed[wwwr.id]++;
            }
            else
            {
                mFailed[wwwr.id] = 1;
            }

            if (mFailed[wwwr.id] < MAX_DOWNLOAD_ATTEMPTS)
            {
                GetImage(wwwr.id, mUrls[wwwr.id], null, mCurrentTheme);
            }
            else
            {
                // no more retries allowed
                LoadDefaultWhatsNewImage(wwwr.id);
            }
        }

        /// <summary>
        /// If the current theme's default is cached, assigns it and finishes the id at once. Either
        /// way, it then records the id as waiting for that theme unless it already is, and starts
        /// loading mDefaultImagePath whenever mLoadingDefaultImage is false.
        /// </summary>
        void LoadDefaultWhatsNewImage(int id)
        {
            if (mDefaultImageList.ContainsKey(mCurrentTheme))
            {
                mDefaultImage = mDefaultImageList[mCurrentTheme];
            }
            else
            {
                // Clearing the flag lets a load start for this theme even if an earlier load for
                // another theme left it set.
                mDefaultImage = null;
                mLoadingDefaultImage = false;
            }

            if (mDefaultImage != null)
            {
                mImages[id] = mDefaultImage;

                OnImageLoaded(id, mImages[id], DEFAULT_URL_ANALYTICS);
            }

            // An id already waiting returns here so it is not recorded or loaded twice.
            if (mIdsWaitingForDefault.ContainsKey(id))
            {
                return;
            }

            mIdsWaitingForDefault[id] = mCurrentTheme;

            // Until loaded - flag id to be processed after we load the default image
            if (!mLoadingDefaultImage)
            {
                mLoadingDefaultImage = true;
                DataManager.Inst.Load(mDefaultImagePath, OnDefaultImageLoaded, mCurrentTheme);
            }
        }

        /// <summary>
        /// Caches the texture for the given theme and finishes every id waiting on that theme; ids
        /// waiting on another theme stay queued. A null or non-texture object only trips the assert
        /// and leaves all waiting ids untouched.
        /// </summary>
        void OnDefaultImageLoaded(object obj, string theme)
        {
            var texture = obj as Texture2D;
            DebugUtils.Assert(texture != null, "Texture loaded from " + mDefaultImagePath + " is null");

            if (texture != null)
            {
                mDefaultImage = texture;

                mDefaultImageList[theme] = texture;
                if (mImages == null || mIdsWaitingForDefault == null)
                {
                    return;
                }

                List<int> idList = null;
                // Finished ids are collected and removed after the loop, because removing from a
                // Dictionary while enumerating its Keys throws InvalidOperationException.
                foreach (var waitingId in mIdsWaitingForDefault.Keys)
                {
                    if (mIdsWaitingForDefault[waitingId] == theme)
                    {
                        if (idList == null)
                        {
                            idList = new List<int>();
                        }
                        mImages[waitingId] = mDefaultImage;

                        OnImageLoaded(waitingId, mImages[waitingId], DEFAULT_URL_ANALYTICS);

                        idList.Add(waitingId);
                    }
                }

                if (idList == null)
                {
                    return;
                }

                foreach (int waitingId in idList)
                {
                    mIdsWaitingForDefault.Remove(waitingId);
                }
                idList.Clear();
                idList = null;
            }
        }

        /// <summary>
        /// Get loaded image for given id.  Returns default texture if missing. Maybe null but shouldn't be.
        /// </summary>
        /// <param name="id">Identifier.</param>
        public Texture2D GetImageForId(int id)
        {
            Texture2D texture;
            mImages.TryGetValue(id, out texture);

            if (texture != null)
            {
                return texture;
            }

            // Falls back to the most recently assigned default texture, which is null until a
            // default has been loaded.
            return mDefaultImage;
        }
    }
}
