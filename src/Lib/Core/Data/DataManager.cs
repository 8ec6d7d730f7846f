/*
 * Loads game assets by url and hands each result to callbacks, either at once from the preload
 * bundle or the in-memory caches, or later once queued work finishes. Load creates or merges a
 * request in mPendingRequests, and mPendingSearch maps each url still in flight to its request so
 * duplicate loads share one request. Update, driven once per frame, moves requests on to asset
 * bundles, Resources, binary descriptor packs or WWW downloads, then prunes the descriptor packs
 * and the audio cache. Init must set the base path first. When that path is an http url, two
 * manifests and then the preload bundle are fetched, and other requests wait until all three have
 * arrived.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using Object = UnityEngine.Object;

using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine.Graphics;
using DebugUtils = Lib.Core.Utils.DebugUtils;

using Game;
using TimeManager = Lib.Core.Utils.TimeManager;
using Services = Lib.Core.Utils.Services;
using Reader = Lib.Core.Serialization.Reader;

namespace Lib.Core.Data
{
    /// <summary>
    /// Single shared loader reached through Singleton&lt;DataManager&gt;.Inst. Nothing advances
    /// unless Update is called each frame, because Load only queues work or answers from the
    /// caches.
    /// </summary>
    public class DataManager : Singleton<DataManager>
    {
        /// <summary>
        /// Download record for one asset bundle. ProcessManifest stores the same instance under
        /// every asset url the bundle lists, so status and pendingRequests are shared by all
        /// requests for assets in that bundle.
        /// </summary>
        public class AssetBundleInfo : SyviTia
        {
            public string url;
            public string urlWithPrefix;
            public AssetBundleDownloadStatus status;
            public bool keepInCache;
            public long lengthBytes;
            public bool useHash;
            public uint crc;
            public Hash128 hash;
            public WWW www;
            /// <summary>
            /// Asset requests waiting on this bundle. LoadBundle adds to it;
            /// StartProcessingBundleRequests or OnBundleDownloadError drains it.
            /// </summary>
            public List<URLRequest> pendingRequests;

            public AssetBundleInfo()
            {
                // Starts true; LoadBundle overwrites it on every asset request, depending on
                // platform and resource type.
                keepInCache = true;
                useHash = false;
                status = AssetBundleDownloadStatus.NONE;
                pendingRequests = new List<URLRequest>();
            }
        }

        /// <summary>
        /// NONE becomes DOWNLOAD_STARTED in LoadBundle, then DOWNLOADED in OnBundleDownloaded, or
        /// NONE again in OnBundleDownloadError so the bundle can be requested again.
        /// </summary>
        public enum AssetBundleDownloadStatus
        {
            NONE = 0,
            DOWNLOAD_STARTED,
            DOWNLOADED
        }

        /// <summary>
        /// Decoded descriptor pack: an index from descriptor url to a byte offset, plus the body
        /// bytes with a stream and Reader kept open over them so each lookup only needs a seek.
        /// </summary>
        private class BinaryDescriptorPack : SyviTia
        {
            /// <summary>
            /// Offsets are applied to MemStream, which wraps Data, and Data holds only the bytes
            /// that follow the index in the pack file.
            /// </summary>
            public Dictionary<string, int> DescriptorsUrlToDataPosition;
            public byte[] Data;
            public MemoryStream MemStream;
            public Reader Reader;
            public float LastAccessedTime;

            public BinaryDescriptorPack()
            {
                // -1 marks a pack never read, so UpdateDescriptorPackCache sees it as stale once
                // game time passes six seconds.
                LastAccessedTime = -1;
            }
        }

        /// <summary>
        /// Hard cache entry. LastCachedTime is real time since startup, compared against a 30
        /// second window by UpdateCache.
        /// </summary>
        public class CacheObjectInfo : SyviTia
        {
            public float LastCachedTime;
            public object Data;
        }

        /// <summary>
        /// Caps the loop index in UpdatePendingRequests, which limits how far into mPendingRequests
        /// one frame scans.
        /// </summary>
        private const int MAX_REQUESTS = 20000;
        /// <summary>
        /// Preload bundle asset names are stored without this prefix and get it back when loaded,
        /// so "assets/ui/icon.png" is listed as "ui/icon.png".
        /// </summary>
        private const string PRELOAD_BUNDLE_EXCESS_PREFIX = "assets/";
        /// <summary>
        /// LoadFromWWW starts no new download once mNumCurrentWWWRequests exceeds this. The test is
        /// a strict greater-than, so a new WWW can still start at exactly 64.
        /// </summary>
        private const int MAX_CONCURRENT_WWW_REQUESTS = 64;
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(DataManager));
        private static bool DEBUG = false;

        // is the source data passed to either as a Http path or is it a local file path
        private bool mHttpRequests;
        /// <summary>
        /// Root that the editor file path in UpdateRequests is built on; containing "://" switches
        /// the whole loader into http mode.
        /// </summary>
        private string mBasePath;
        /// <summary>
        /// Http base path with its last character replaced by "_", prefixed to flattened bundle
        /// file names for downloads and Unity cache lookups.
        /// </summary>
        private string mBasePathBundle;
        /// <summary>
        /// Second prefix tried when a url misses in the caches, the bundle map or Resources.
        /// </summary>
        private static string mResourcePath = "data/";
        /// <summary>
        /// Set when the preload download completes; it is only touched when mPreloadBundleAssets
        /// holds a match, so it is never read while still null.
        /// </summary>
        private AssetBundle mPreloadBundle;
        /// <summary>
        /// New requests from Load wait here until UpdatePendingRequests routes them.
        /// </summary>
        private List<URLRequest> mPendingRequests = new List<URLRequest>();
        private string mAndroidTextureFormat; // calculated once per game load, since it is uses a jni call

        /// <summary>
        /// Requests that no bundle, Resources or descriptor path completed. In play mode
        /// UpdateRequests polls them as WWW downloads; outside play mode it reads them from disk.
        /// </summary>
        private List<URLRequest> mRequests = new List<URLRequest>();

        public static string AUDIO_FILE_EXTENSION = ".wav";
        /// <summary>
        /// GetPackName gives descriptors under this folder one pack per subfolder instead of a
        /// single pack.
        /// </summary>
        private static string UI_DIR = "ui";
        private static string TEMP_EDITOR_BUNDLES_DIR = "Assets/Bundles/"; // for bundle layout preview in editor
        /// <summary>
        /// A url containing this substring is put into priority group 0, the first to be served.
        /// </summary>
        private static string PRIORITY_SORT_KEY_DESCRIPTORS = "descriptors";
        /// <summary>
        /// Priority group 1 in CalcRequestPriority, and also the subfolder name GetMipUrl inserts.
        /// </summary>
        private static string PRIORITY_SORT_KEY_MIP = "mips";
        private static string MID_LEVEL_TEXTURE_DIR = "lodmedium";
        /// <summary>
        /// Index order used by CalcRequestPriority. An earlier match gives a lower priority value,
        /// and lower values are served first. Matching is case sensitive, so "ship" does not match
        /// "Ship".
        /// </summary>
        private static string[] SortPriority = { "fxsystem", "Ship", "Planets", "background", "module", "UIComponent", "bonusnode", "component", "Audio" };
        /// <summary>
        /// ReadPackHeader rejects a pack whose second int32 differs from this.
        /// </summary>
        public static int PACK_VERSION_NUMBER = 381;
        /// <summary>
        /// ReadPackHeader rejects a pack whose first int32 differs from this.
        /// </summary>
        public static int PACK_HEADER_MAGIC = 721077;
        /// <summary>
        /// Stripped from pack names in LoadDescriptorPack and appended again in
        /// GetDescriptorPackUrl.
        /// </summary>
        public static string PACK_EXTENSION = ".bytes";
        public static string MASTER_PACK_FILENAME = "descriptorsinfo";
        public static string GAME_STATE_PACK_FILENAME = "gamestate";

        /// <summary>
        /// Url to in-flight request. A second Load for the same url adds its callbacks here instead
        /// of queueing again; the entry is removed once success or error callbacks have run.
        /// </summary>
        private Dictionary<string, URLRequest> mPendingSearch = new Dictionary<string, URLRequest>();

        // the url -> meta-data to handle 'bundling' URLs
        private List<URLRequest> mLocalBundleRequests = new List<URLRequest>();
        /// <summary>
        /// Bundle requests not yet in the Unity cache. UpdateBundlePendingRequests admits at most
        /// eight at a time.
        /// </summary>
        private List<URLRequest> mDownloadBundleRequests = new List<URLRequest>();
        /// <summary>
        /// Bundle file requests from InternalLoadBundle waiting to be sorted into the local or
        /// download list.
        /// </summary>
        private List<URLRequest> mBundlePendingRequests = new List<URLRequest>();
        /// <summary>
        /// Lower-case preload asset names without the "assets/" prefix. It is a List, so each
        /// Contains check scans the whole list.
        /// </summary>
        private List<string> mPreloadBundleAssets = new List<string>();

        /// <summary>
        /// Set from Application.isPlaying in Init. It gates both descriptor pack loading and pack
        /// eviction.
        /// </summary>
        bool mLoadBinaryDescriptors;

        private bool mManifestDownloaded;
        private bool mManifestDownloadStarted;
        /// <summary>
        /// Set even when the preload result is not a WWW, which opens the request gate in
        /// UpdatePendingRequests either way.
        /// </summary>
        private bool mPreloadDownloaded;
        /// <summary>
        /// Recomputed at the start of every Update, then raised by one for each WWW that
        /// LoadFromWWW starts in the same frame.
        /// </summary>
        private int mNumCurrentWWWRequests;

        /// <summary>
        /// Raised when a manifest or the preload bundle fails. The argument is the failure object
        /// cast to string, which for these loads is the failed url.
        /// </summary>
        public event Action<string> OnManifestDownloadFailed;

        /// <summary>
        /// Pack name to decoded pack, filled by SerializeDescriptorPack and emptied by eviction,
        /// RemoveDescriptorPack or Reset.
        /// </summary>
        Dictionary<string, BinaryDescriptorPack> mDescriptorPacks = new Dictionary<string, BinaryDescriptorPack>();

        /// <summary>
        /// Non-audio results keyed by lower-case url. An entry only serves a load while its target
        /// is still a live UnityEngine.Object.
        /// </summary>
        protected Dictionary<string, WeakReference> mAssetCacheWeak = new Dictionary<string, WeakReference>();

        /// <summary>
        /// Seconds a hard cache entry survives after it was cached, checked every ten seconds by
        /// UpdateCache.
        /// </summary>
        private float TimeToKeepInCacheHard = 30f;
        /// <summary>
        /// Audio results held strongly, so they are not collected while they remain cached.
        /// </summary>
        protected Dictionary<string, CacheObjectInfo> mAssetCacheHard = new Dictionary<string, CacheObjectInfo>();

        /// <summary>
        /// Counts dead weak entries too, because they are only removed when LoadFromCache meets
        /// them.
        /// </summary>
        public int CurrentCacheQueueCount => mAssetCacheWeak.Count + mAssetCacheHard.Count;

        /// <summary>
        /// Lower-case asset url to bundle record, rebuilt by ProcessManifests, plus one extra entry
        /// keyed by the preload bundle file name.
        /// </summary>
        private Dictionary<string, AssetBundleInfo> mUrlToAssetBundleInfo = new Dictionary<string, AssetBundleInfo>();
        private string BUNDLE_MANIFEST_FILE = "manifest.unity3d";
        private string PRELOAD_BUNDLE_FILE = "preload.unity3d";

        /// <summary>
        /// Url remapping applied at the very start of Load, before caches or pending requests are
        /// checked.
        /// </summary>
        private Dictionary<string, string> mDataOverrides;
        /// <summary>
        /// Each manifest result is held here until both have arrived, because ProcessManifests
        /// needs the pair.
        /// </summary>
        private object mManifestOld;
        private object mManifestNew;

        public delegate byte[] ReadFileCallback(string path);

        public ReadFileCallback ReadFileDelegate;

        /// <summary>
        /// Largest byte estimate reported so far for each downloading url; an entry only grows.
        /// </summary>
        private Dictionary<string, long> mDownloadedData = new Dictionary<string, long>();
		public DataManager()
		{
		}
        public Dictionary<string, long> DownloadedData => mDownloadedData;

        public void UnloadTexture(string url, ref Texture texture)
        {
            texture = null;
        }

        /// <summary>
        /// Builds the mip variant url: the file moves into a "mips" subfolder of its directory and
        /// "_2" goes before "_alpha." if present, else before the last dot. "tex/ship.png" gives
        /// "tex/mips/ship_2.png" and "tex/ship_alpha.png" gives "tex/mips/ship_2_alpha.png".
        /// </summary>
        public string GetMipUrl(string url)
        {
            string fileName = string.Empty;
            string directory = string.Empty;
            try
            {
                fileName = Path.GetFileName(url);
                directory = Path.GetDirectoryName(url);
            }
            catch (Exception ex)
            {
                // After a parse exception fileName stays empty, no dot is found, and the url comes
                // back unchanged.
                log.Error("Failed to get mip url for: ", url, ", exception: ", ex);
            }

            int underscoreIndex = fileName.LastIndexOf("_alpha.");
            if (underscoreIndex < 0)
            {
                underscoreIndex = fileName.LastIndexOf(".");
            }
            if (underscoreIndex >= 0)
            {
                return directory + "/" + PRIORITY_SORT_KEY_MIP + "/" + fileName.Substring(0, underscoreIndex) + "_2" + fileName.Substring(underscoreIndex);
            }
            else
            {
                return url;
            }
        }
        // puts the file into the medium level of detail directory and adds the matching suffix
        public string GetMidLevelTextureUrl(string url)
        {
            // "ui/a.png" becomes "ui/lodmedium/a_lodmedium.png".
            return Path.GetDirectoryName(url) + "/" + MID_LEVEL_TEXTURE_DIR + "/" + Path.GetFileNameWithoutExtension(url) + "_lodmedium" + Path.GetExtension(url);
        }

        public bool LoadMidLevelTextures
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Caches the format in mAndroidTextureFormat on the first call, so later calls skip the
        /// logging. With the value set here the token is "apk_etc"; GetDescriptorPackUrl embeds it
        /// in pack urls.
        /// </summary>
        public string GetPlatformToken()
        {
            if (string.IsNullOrEmpty(mAndroidTextureFormat))
            {
                mAndroidTextureFormat = "etc";
                log.Info("Android texture format:", mAndroidTextureFormat);
            }

            return "apk_" + mAndroidTextureFormat;
        }

        /// <summary>
        /// Asks a Java helper class for the device's GL extension string and picks a texture format
        /// from it. Checks run in a fixed order and the first hit wins, so a device listing both
        /// s3tc and pvrtc gets "dxt". A null or empty string keeps "etc".
        /// </summary>
        public string CalcAndroidCompressionFormat()
        {
            string result = "etc";
            log.Info("Unity GL Extensions");
            using (var openGLExtensions = new AndroidJavaClass("com.belvora.openglextensions.OpenGLExtensions"))
            {
                string extensionsString = openGLExtensions.CallStatic<string>("GetExtensions");

                if (!string.IsNullOrEmpty(extensionsString))
                {
                    if (extensionsString.Contains("GL_EXT_texture_compression_s3tc"))
                    {
                        result = "dxt";
                    }
                    else if (extensionsString.Contains("GL_ATI_texture_compression_atitc") || extensionsString.Contains("GL_AMD_compressed_ATC_texture"))
                    {
                        result = "atc";
                    }
                    else if (extensionsString.Contains("GL_IMG_texture_compression_pvrtc"))
                    {
                        result = "pvr";
                    }
                    else if (extensionsString.Contains("GL_OES_compressed_ETC1_RGB8_texture"))
                    {
                        result = "etc";
                    }
                    else
                    {
                        // no compressed texture support
                        result = "etc";
                    }

                    log.Info(extensionsString);
                }
            }

            log.Info("Android texture format:", result);
            return result;
        }

        /// <summary>
        /// Must run before Load and Update: it sets the base path, decides between http and local
        /// mode, and in http play mode starts the manifest download that gates every other request.
        /// </summary>
        public void Init(string basePath)
        {
            mBasePath = basePath;

            mLoadBinaryDescriptors = Application.isPlaying;

            mHttpRequests = mBasePath.IndexOf("://") >= 0;

            if (mHttpRequests && Application.isPlaying)
            {
                mBasePathBundle = mBasePath;
                // Expects the base path to end in its separator, since the last character is
                // removed unconditionally before "_" is added.
                mBasePathBundle = mBasePathBundle.Remove(mBasePathBundle.Length - 1);
                mBasePathBundle += "_";   // file prefix e.g data/ -> data_

                // Stops a second Init during a running manifest download from issuing duplicate
                // manifest loads. The failure handler clears the flag, so a later Init can retry.
                if (!mManifestDownloadStarted)
                {
                    StartManifestDownload();
                }
            }
        }

        /// <summary>
        /// Replaces the whole map. It only affects Load calls made afterwards; null turns remapping
        /// off.
        /// </summary>
        public void SetDataOverrides(Dictionary<string, string> dataOverrides)
        {
            mDataOverrides = dataOverrides;
        }

        // get the number of stuff we're downloading, and stuff that's pending (i.e. waiting for the download below to finish)
        public int PendingCount
        {
            get
            {
                // Sums the five request queues; loaded descriptor packs and cached objects are not
                // counted.
                return mPendingRequests.Count + mRequests.Count + mLocalBundleRequests.Count + mDownloadBundleRequests.Count + mBundlePendingRequests.Count;
            }
        }

        public void DebugPrintPending()
        {
            for (int i = 0; i < mPendingRequests.Count; i++)
            {
                UnityEngine.Debug.Log("pending url=" + mPendingRequests[i].url);
            }

            for (int i = 0; i < mRequests.Count; i++)
            {
                UnityEngine.Debug.Log("requests url=" + mRequests[i].url);
            }

            for (int i = 0; i < mLocalBundleRequests.Count; i++)
            {
                UnityEngine.Debug.Log("bundle (local) requests url=" + mLocalBundleRequests[i].url);
            }
            
            for (int i = 0; i < mDownloadBundleRequests.Count; i++)
            {
                UnityEngine.Debug.Log("bundle (downloading) requests url=" + mDownloadBundleRequests[i].url);
            }
            
            for (int i = 0; i < mBundlePendingRequests.Count; i++)
            {
                UnityEngine.Debug.Log("bundle pending requests url=" + mBundlePendingRequests[i].url);
            }
            
        }

        /// <summary>
        /// Only the hard (audio) cache is emptied; weak entries stay until their targets die.
        /// </summary>
        public void ClearCache()
        {
            mAssetCacheHard.Clear();
        }

        // this is mainly for android testing from within the editor, where we don't want to
        // Reset all the descriptors everytime we tweak models or data
        public void Reset()
        {
            // New lists are assigned rather than cleared, so a list obtained earlier from
            // PendingRequests or Requests keeps its old contents.
            mPendingRequests = new List<URLRequest>();
            mRequests = new List<URLRequest>();
            // mDescriptorPacks starts empty, so the next text load that uses packs reloads them.
            mDescriptorPacks = new Dictionary<string, BinaryDescriptorPack>();

            // Clear cache
            mAssetCacheWeak.Clear();
            mAssetCacheHard.Clear();

            // With the map empty, GetBundleInfo misses, so loads fall back to Resources until the
            // manifests are processed again.
            mUrlToAssetBundleInfo = new Dictionary<string, AssetBundleInfo>();

            mUrlToAssetBundleInfo = new Dictionary<string, AssetBundleInfo>();
        }

        public void ForceLoadBinaryDescriptors()
        {
        }

        public List<URLRequest> PendingRequests { get { return mPendingRequests; } }
        public List<URLRequest> Requests { get { return mRequests; } }

        /// <summary>
        /// Only in play mode on low-memory devices: drops every pack not read for more than seven
        /// seconds of TimeManager time. Keys are collected first because a dictionary cannot be
        /// changed while it is being enumerated. A later text load rebuilds a dropped pack through
        /// LoadDescriptorPack.
        /// </summary>
        private void UpdateDescriptorPackCache()
        {
            // due to the number of allocations here, we only want to do this on mobile platforms
            if (mLoadBinaryDescriptors && Singleton<GfxQualitySettings>.Inst.IsLowMemoryDevice())
            {
                List<string> removeList = new List<string>();
                foreach (var item in mDescriptorPacks)
                {
                    float elapsedTimeSeconds = TimeManager.GetTimeSeconds() - item.Value.LastAccessedTime;

                    // remove all descriptors after we leave the loading screen
                    if ( elapsedTimeSeconds > 7 )
                    {
                        removeList.Add( item.Key );
                    }
                }

                for (int i = 0; i < removeList.Count; i++)
                {
                    mDescriptorPacks.Remove( removeList[i] );
                }
            }
        }

        // this should be called within PendingRequest, because we need to do extra saftey checks here
        private bool ProcessDescriptorPack(BinaryDescriptorPack pack, URLRequest urlRequest)
        {
            // Refreshing the time here keeps a pack in use from being evicted by
            // UpdateDescriptorPackCache.
            pack.LastAccessedTime = TimeManager.GetTimeSeconds();

            string descriptorResourceUrl = urlRequest.url;

            int dataStartPosition = 0;
            // A url missing from the pack index returns false without firing any callback.
            if (pack.DescriptorsUrlToDataPosition.TryGetValue(descriptorResourceUrl, out dataStartPosition))
            {
                pack.MemStream.Position = dataStartPosition;

                Reader reader = pack.Reader;


                if (reader != null)
                {
                    // Each descriptor entry starts with a bool flag followed by a byte array. A
                    // set flag only asserts and the method ends with false.
                    bool hasError = reader.SerializeBool();
                    if (hasError)
                    {
                        DebugUtils.Assert(false, "no longer supported");
                    }
                    else
                    {
                        byte[] bytes = reader.SerializeArrayOfBytes();
                        if (bytes != null)
                        {
                            // Callbacks receive the raw descriptor bytes; decoding them is left to
                            // the callers.
                            ProcessPendingCallbacks(urlRequest, bytes);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The first path token names the pack, with "ui" requests split further by their second
        /// token: "ui/layouts/a.txt" gives "ui_layouts" and "ships/a.txt" gives "ships". It relies
        /// on urlPathTokens, which Load fills only for Text requests.
        /// </summary>
        private string GetPackName(URLRequest urlRequest)
        {
            string packName = urlRequest.urlPathTokens[0];
            // if this is an ui request, get components and layout separately
            if (packName == UI_DIR)
            {
                packName = packName + "_" + urlRequest.urlPathTokens[1];
            }

            return packName;
        }

        /// <summary>
        /// Outside play mode this returns false, so the text request falls through to mRequests and
        /// is read from disk. In play mode a missing pack starts an async load and counts as
        /// success; the callbacks fire later from OnDescriptorPackLoaded.
        /// </summary>
        private bool LoadDescriptor(URLRequest urlRequest)
        {
            bool success = false;

            // text files are binary serialized
            if ( mLoadBinaryDescriptors )
            {
                string packName = GetPackName(urlRequest);

                BinaryDescriptorPack descriptorPack;
                if (!mDescriptorPacks.TryGetValue(packName, out descriptorPack))
                {
                    // The pack url contains "descriptors", so CalcRequestPriority puts it in group
                    // 0. Several text requests for one pack arriving before it loads each call
                    // Load on the same pack url, and mPendingSearch folds them into one download,
                    // each with its own bound urlRequest.
                    LoadDescriptorPack(packName, urlRequest);
                    success = true;
                }

                // since the descriptor pack might be async-ly loaded. we need to load it now, if it's available
                if (descriptorPack != null)
                {
                    success = ProcessDescriptorPack(descriptorPack, urlRequest);
                }
            }
            return success;
        }

        /// <summary>
        /// Reads two int32 values, magic then version, and returns false on the first mismatch
        /// after asserting.
        /// </summary>
        private bool ReadPackHeader(BinaryReader br)
        {
            // check magic
            int magic = br.ReadInt32();
            DebugUtils.Assert(magic == PACK_HEADER_MAGIC, "invalid descriptor data, please run jam!, got magic: " + magic + "  expected: " + PACK_HEADER_MAGIC);
            if (magic != PACK_HEADER_MAGIC)
            {
                return false;
            }

            // check version
            int version = br.ReadInt32();
            DebugUtils.Assert(version == PACK_VERSION_NUMBER, "invalid descriptor version, please run jam!, got version: " + version + "  expected: " + PACK_VERSION_NUMBER);
            if (version != PACK_VERSION_NUMBER)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The next text request for this pack downloads and decodes it again.
        /// </summary>
        public void RemoveDescriptorPack(string name)
        {
            mDescriptorPacks.Remove(name);
        }

        /// <summary>
        /// With platform token "apk_etc", pack "ships" maps to
        /// "descriptors/ships/ships_apk_etc.bytes". Without http or a CDN wait, the token is empty:
        /// "descriptors/ships/ships_.bytes".
        /// </summary>
        public string GetDescriptorPackUrl(string packName)
        {
            string platform = string.Empty;
            if (mHttpRequests || Config.Inst.WAIT_FOR_CDN_PATH)
                platform = GetPlatformToken();
            
            return "descriptors/" + packName + "/" + packName + "_" + platform + DataManager.PACK_EXTENSION;
        }

        private void LoadDescriptorPack(string filename, URLRequest urlRequest)
        {
            /// filename is something like "componentsinfo_orig.bytes"... we need to get the simple name, aka.. "componentsinfo"
            string packName = filename.Replace(PACK_EXTENSION, string.Empty);

            string descriptorPackUrl = GetDescriptorPackUrl(packName);
            
            // The pack name and triggering request are bound into the callback, so each waiting
            // text request is served with its own url once the shared pack arrives.
            Load(descriptorPackUrl, Call<object>.Make<string, URLRequest>(OnDescriptorPackLoaded, packName, urlRequest), null);
        }

        /// <summary>
        /// A previously decoded pack under the same name is reused rather than decoded twice, which
        /// matters when several bound callbacks for one pack download fire in turn.
        /// </summary>
        private void OnDescriptorPackLoaded(object obj, string packName, URLRequest urlRequest)
        {
            if (obj != null)
            {
                BinaryDescriptorPack descriptorPack;
                if (!mDescriptorPacks.TryGetValue(packName, out descriptorPack))
                {
                    byte[] rawData = obj as byte[];
                    descriptorPack = SerializeDescriptorPack(rawData, packName);
                }

                // since the descriptor pack might be async-ly loaded. we need to load it now, if it's available
                if (descriptorPack != null)
                {
                    ProcessDescriptorPack(descriptorPack, urlRequest);
                }
            }
        }

        /// <summary>
        /// Pack layout: magic and version int32s, an int32 entry count, then per entry a
        /// BinaryReader string url and an int32 offset, then the body. A repeated url keeps its
        /// first offset. Returns null for null bytes; callers check the name is absent first,
        /// because Dictionary.Add throws on a duplicate key.
        /// </summary>
        private BinaryDescriptorPack SerializeDescriptorPack(byte[] bytes, string packName)
        {
            if (bytes != null)
            {
                using (var ms = new MemoryStream(bytes))
                {
                    using (var br = new BinaryReader(ms))
                    {
                        BinaryDescriptorPack pack = new BinaryDescriptorPack();

                        ReadPackHeader(br);

                        int numDescriptors = br.ReadInt32();

                        /// read header info
                        pack.DescriptorsUrlToDataPosition = new Dictionary<string, int>(numDescriptors);
                        for (int i = 0; i < numDescriptors; i++)
                        {
                            string url = br.ReadString();
                            int dataPosition = br.ReadInt32();
                            if (!pack.DescriptorsUrlToDataPosition.ContainsKey(url))
                                pack.DescriptorsUrlToDataPosition.Add(url, dataPosition);
                        }

                        // For a 100-byte file whose index ends at byte 40, Data gets the last 60
                        // bytes and offsets index into those.
                        long streamLengthBytes = (ms.Length - ms.Position);
                        pack.Data = new byte[streamLengthBytes];
                        ms.Read(pack.Data, 0, (int)streamLengthBytes);
 
                        pack.MemStream = new MemoryStream(pack.Data);
                        pack.Reader = new Reader(pack.MemStream);

                        mDescriptorPacks.Add(packName, pack);

                        return pack;
                    }
                }
            }

            return null;
        }

        private AssetBundle LoadStreamingAssetBundle( string url )
        {
            var path = Path.Combine( Application.streamingAssetsPath, url );
            log.Info("  loading streamingasset bundle from ", path);
            var assetBundle = AssetBundle.LoadFromFile( path );
            if ( assetBundle == null )
            {
                log.RemoteGameError( "DataManager.ERROR", "Failed to load streamingasset bundle " + url );
            }
            log.Info("  loaded streamingasset bundle from ", path, "   result: ", assetBundle);
            
            return assetBundle;
        }

        /// <summary>
        /// Both manifest files are requested at once. Each success handler stores its result and
        /// calls ProcessManifests, which acts only once both are present, and either failure goes
        /// to the shared failure handler. Their urls mark the requests isManifest, which exempts
        /// them from the gate in UpdatePendingRequests.
        /// </summary>
        private void StartManifestDownload()
        {
            log.Info("StartManifestDownload");

            mManifestDownloaded = false;
            mManifestDownloadStarted = true;

            Load(BUNDLE_MANIFEST_FILE, Call<object>.Make(OnManifestDownloadedOld), Call<object>.Make(OnManifestDownloadedFailedCallback));
            Load(BundleManifest.ManifestFileName, Call<object>.Make(OnManifestDownloadedNew), Call<object>.Make(OnManifestDownloadedFailedCallback));
        }

        /// <summary>
        /// The flag is set before the type check so the request gate opens even if the result is
        /// unusable. GetAllAssetNames yields lower-case "assets/" paths, and cutting the prefix
        /// length turns each into the form LoadFromPreloadCache looks up.
        /// </summary>
        private void OnPreloadBundleDownloaded( object obj )
        {
            log.Info("OnPreloadBundleDownloaded: ", obj);
            mPreloadDownloaded = true;

            if ( obj is WWW )
            {
                var www = (WWW) obj;
                mPreloadBundle = www.assetBundle;
                log.Info("preload bundle: ", mPreloadBundle.name);

                mPreloadBundleAssets = mPreloadBundle.GetAllAssetNames().ToList();
                for ( int i = 0; i < mPreloadBundleAssets.Count; i++ )
                {
                    mPreloadBundleAssets[i] = mPreloadBundleAssets[i].Substring( PRELOAD_BUNDLE_EXCESS_PREFIX.Length );
                }
            }
            else
            {
                log.Remote( "Critical.Error Preload Bundle Invalid", "Preload Bundle was expected to be WWW, but was actually: ", obj );
            }
        }

        /// <summary>
        /// Handled like a manifest failure: flags reset and the event raised. mPreloadDownloaded
        /// stays false, so gated requests keep waiting.
        /// </summary>
        private void OnPreloadBundleFailed( object obj )
        {
            log.Error("OnPreloadBundleFailed: ", obj);
            OnManifestDownloadedFailedCallback( obj );
        }

        /// <summary>
        /// Clearing the started flag lets a later Init start the manifest download again.
        /// </summary>
        private void OnManifestDownloadedFailedCallback(object obj)
        {
            mManifestDownloaded = false;
            mManifestDownloadStarted = false;
            
            if (OnManifestDownloadFailed != null)
            {
                OnManifestDownloadFailed(obj as string);
            }
        }

        private void OnManifestDownloadedOld(object obj)
        {
            mManifestOld = obj;
            ProcessManifests();
        }

        private void OnManifestDownloadedNew(object obj)
        {
            mManifestNew = obj;
            ProcessManifests();
        }

        /// <summary>
        /// Runs only once both manifests are stored. The map is cleared, the old format is read
        /// before the new one, the preload entry is added, and only then is the preload bundle
        /// requested, so its request finds the version data Load copies from the map.
        /// </summary>
        private void ProcessManifests()
        {
            if (mManifestOld != null && mManifestNew != null)
            {
                mManifestDownloaded = true;
                mManifestDownloadStarted = false;

                mUrlToAssetBundleInfo.Clear();
                
                ProcessManifest(mManifestOld);
                mManifestOld = null;

                BundleManifest.ProcessManifest(mManifestNew, mUrlToAssetBundleInfo);
                mManifestNew = null;

                FindPreloadBundleInfo();

                // When no bundle is listed at all, anything left in Unity's bundle cache is
                // removed.
                if (mUrlToAssetBundleInfo.Count == 0 && Caching.spaceOccupied > 0)
                {
                    Caching.CleanCache();
                }

                // A second manifest round does not download the preload bundle again.
                if (!mPreloadDownloaded)
                {
                    Load(PRELOAD_BUNDLE_FILE, Call<object>.Make(OnPreloadBundleDownloaded), Call<object>.Make(OnPreloadBundleFailed));
                }
                else
                {
                    log.Warn("Preload Bundle already downloaded. This must be a reload");
                }
            }
        }

        /// <summary>
        /// Copies crc and hash from the first entry whose prefixed url contains the preload file
        /// name into a new entry keyed by that bare file name, with useHash on; Load reads it when
        /// the preload bundle is requested.
        /// </summary>
        private void FindPreloadBundleInfo()
        {
            foreach ( var item in mUrlToAssetBundleInfo )
            {
                var bundleInfo = item.Value;
                if ( bundleInfo.urlWithPrefix != null && bundleInfo.urlWithPrefix.Contains( PRELOAD_BUNDLE_FILE ) )
                {
                    var preloadInfo = new AssetBundleInfo
                    {
                        url = PRELOAD_BUNDLE_FILE,
                        urlWithPrefix = bundleInfo.urlWithPrefix,
                        crc = bundleInfo.crc,
                        hash = bundleInfo.hash,
                        useHash = true,
                        keepInCache = true
                    };
                    log.Info("AddPreloadInfoToAssetMappingBundle Found Preload BundleData url: ", preloadInfo.url, " urlWithPrefix: ", preloadInfo.urlWithPrefix, " crc: ", preloadInfo.crc, " hash: ", preloadInfo.hash);
                    mUrlToAssetBundleInfo[PRELOAD_BUNDLE_FILE] = preloadInfo;
                    break;
                }
            }
        }

        /// <summary>
        /// Old manifest format: a WWW bundle whose first asset is a TextAsset of records read until
        /// the stream ends, each a bundle url, int64 byte length, uint32 crc, int32 asset count and
        /// that many asset urls. Asset urls are lower-cased and all point at one shared record; if
        /// two bundles list the same asset, the first keeps it.
        /// </summary>
        private void ProcessManifest(object obj)
        {
            WWW manifest = obj as WWW;
            if (manifest != null)
            {
                AssetBundle ab = manifest.assetBundle;
                UnityEngine.Object[] assets = ab.LoadAllAssets();

                byte[] rawData = (assets[0] as TextAsset).bytes;

                using (var ms = new MemoryStream(rawData))
                {
                    using (var br = new BinaryReader(ms))
                    {
                        while (ms.Position < ms.Length)
                        {
                            string assetBundleUrl = br.ReadString();
                            long lengthBytes = br.ReadInt64();
                            uint crc = br.ReadUInt32();
                            int assetCount = br.ReadInt32();

                            AssetBundleInfo info = new AssetBundleInfo();
                            info.url = assetBundleUrl;
                            info.crc = crc;
                            info.useHash = false;
                            info.lengthBytes = lengthBytes;

                            for (int i = 0; i < assetCount; i++)
                            {
                                string assetUrl = br.ReadString().ToLower();

                                if (!mUrlToAssetBundleInfo.ContainsKey(assetUrl))
                                {
                                    mUrlToAssetBundleInfo.Add(assetUrl, info);
                                }
                            }
                        }
                    }

                    // The manifest bundle is unloaded and the WWW disposed once its records are
                    // read.
                    CleanupWWW(ref manifest);
                }
            }
        }

        private string StripExtension(string url)
        {
            // Cuts at the last dot: "ship.prefab" gives "ship"; a name without a dot is returned
            // unchanged.
            string stripped = url;
            int dotIndex = stripped.LastIndexOf('.');
            if (dotIndex >= 0)
            {
                stripped = stripped.Substring(0, dotIndex);
            }
            return stripped;
        }

        // prevents high memory object growth
        private void UpdateCache()
        {
            // Every ten seconds the hard cache is rebuilt with only the entries cached inside the
            // last 30 seconds of real time. At time 100 the cutoff is 70: an entry cached at 65 is
            // dropped, one at 80 kept. Weak entries are not pruned here.
            if (TimeManager.TimeTenSecondPassed)
            {
                float timeDifference = TimeManager.GetRealTimeSinceStartup() - TimeToKeepInCacheHard;
                var newCache = new Dictionary<string, CacheObjectInfo>();

                foreach (var kvp in mAssetCacheHard)
                {
                    var objInfo = kvp.Value;
                    if ( objInfo.LastCachedTime > timeDifference )
                    {
                        newCache[kvp.Key] = objInfo;
                    }
                }

                mAssetCacheHard.Clear();
                mAssetCacheHard = newCache;
            }
        }

        /// <summary>
        /// Audio goes into the hard cache with a timestamp; every other type is held through a
        /// WeakReference. Callers pass the lower-case url as key.
        /// </summary>
        private void AddToCache(string url, object obj, ResourceType resourceType)
        {
            if (resourceType == ResourceType.Audio)
            {
                // keep the audio loaded in the cache all the time
                mAssetCacheHard[url] = new CacheObjectInfo()
                {
                    Data = obj,
                    LastCachedTime = TimeManager.GetRealTimeSinceStartup()
                };
            }
            else
            {
                mAssetCacheWeak[url] = new WeakReference(obj);
            }
        }

        /// <summary>
        /// Bundle-type requests are never answered from cache. The lower-case url is tried first,
        /// then "data/" plus that url. A hit calls the callback synchronously before Load returns.
        /// </summary>
        private bool LoadFromCache(URLRequest request, Call<object> callback)
        {
            if (request.resourceType != ResourceType.UnityAssetBundle)
            {
                string cachedUrl = request.url.ToLower();

                if (request.resourceType == ResourceType.Audio)
                {
                    // check the cache first... no previous treatment needed here
                    CacheObjectInfo info = null;
                    if (mAssetCacheHard.TryGetValue(cachedUrl, out info))
                    {
                        // synchronous, immediate callback
                        callback.Process(info.Data);

                        return true;
                    }
                    // check the cache first, adding data to path if it doesn't exist
                    cachedUrl = mResourcePath + cachedUrl;
                    if (mAssetCacheHard.TryGetValue(cachedUrl, out info))
                    {
                        // synchronous, immediate callback
                        callback.Process(info.Data);

                        return true;
                    }
                }
                else
                {
                    // check the cache first... no previous treatment needed here
                    WeakReference weakReference;
                    if (mAssetCacheWeak.TryGetValue(cachedUrl, out weakReference))
                    {
                        // The cast uses Unity's null test, so destroyed objects count as missing.
                        // A target that is not a UnityEngine.Object, such as a byte array, also
                        // comes out null, so its entry is removed and the "data/" key is not
                        // tried.
                        Object resource = weakReference.Target as Object;

                        // undo any cache results that have been destroyed
                        if (resource == null)
                        {
                            mAssetCacheWeak.Remove(cachedUrl);
                            return false;
                        }
                        else
                        {
                            // synchronous, immediate callback
                            callback.Process(resource);
                        }

                        return true;
                    }

                    // check the cache first, adding data to path if it doesn't exist
                    cachedUrl = mResourcePath + cachedUrl;
                    if (mAssetCacheWeak.TryGetValue(cachedUrl, out weakReference))
                    {
                        Object resource = weakReference.Target as Object;

                        // undo any cache results that have been destroyed
                        if (resource == null)
                        {
                            mAssetCacheWeak.Remove(cachedUrl);
                            return false;
                        }
                        else
                        {
                            // synchronous, immediate callback
                            callback.Process(resource);
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Until the preload bundle arrives the name list is empty, so this returns false. A hit
        /// loads the asset synchronously, repairs prefab shaders and calls back; the object is not
        /// added to either cache.
        /// </summary>
        private bool LoadFromPreloadCache( URLRequest request, Call<object> callback )
        {
            string cachedUrl = request.url.ToLower();

            if ( mPreloadBundleAssets.Contains( cachedUrl ) )
            {
                Object resource = mPreloadBundle.LoadAsset<Object>( PRELOAD_BUNDLE_EXCESS_PREFIX + cachedUrl );
                FixBundlePrefabMaterials( resource as GameObject );
                callback.Process( resource );
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Same lookup as LoadFromPreloadCache, but the asset is returned instead of sent to a
        /// callback; LoadFromResourcesImmediately uses it.
        /// </summary>
        private object LoadFromPreloadCacheImmediately( string url )
        {
            string cachedUrl = url.ToLower();

            if ( mPreloadBundleAssets.Contains( cachedUrl ) )
            {
                Object resource = mPreloadBundle.LoadAsset<Object>( PRELOAD_BUNDLE_EXCESS_PREFIX + cachedUrl );
                FixBundlePrefabMaterials( resource as GameObject );
                return resource;
            }

            return null;
        }

        /// <summary>
        /// Walks every renderer, inactive children included, and rebinds each shared material's
        /// shader by name. Because sharedMaterials are edited, the change reaches every object
        /// using those materials.
        /// </summary>
        private void FixBundlePrefabMaterials(GameObject go)
        {
            if (go != null)
            {
                Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
                if (renderers != null)
                {
                    for (int j = 0; j < renderers.Length; j++)
                    {
                        Renderer childRenderer = renderers[j];
                        if (childRenderer != null)
                        {
                            Material[] materials = childRenderer.sharedMaterials;
                            for (int i = 0; i < materials.Length; i++)
                            {
                                FixupMaterialShaders(materials[i]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every asset request queued on the bundle gets its error callbacks, and the bundle's
        /// status returns to NONE so that a later request can start the download again.
        /// </summary>
        public void OnBundleDownloadError(object obj, URLRequest request, AssetBundleInfo bundleInfo)
        {
            // The list is copied and cleared and the status reset before callbacks run, so a
            // callback that loads from this bundle again starts a fresh download instead of
            // joining the failed list.
            URLRequest[] failedRequests = bundleInfo.pendingRequests.ToArray();
            bundleInfo.pendingRequests.Clear();
            bundleInfo.status = AssetBundleDownloadStatus.NONE;
            for (int i = 0; i < failedRequests.Length; i++)
            {
                ProcessPendingErrorCallbacks( failedRequests[i] );
            }
        }

        /// <summary>
        /// Called through the bundle download's pending callbacks, with the finished WWW passed on
        /// by LoadFromWWW. With status DOWNLOADED, a later LoadBundle for the same bundle starts a
        /// new download request.
        /// </summary>
        public void OnBundleDownloaded(object www, URLRequest request, AssetBundleInfo bundleInfo)
        {
            bundleInfo.status = AssetBundleDownloadStatus.DOWNLOADED;
            StartProcessingBundleRequests( bundleInfo,(WWW) www );
        }

        /// <summary>
        /// Extension to Unity type for loads that have no request, case-insensitive: ".PNG" gives
        /// Texture2D. Unknown extensions give GameObject.
        /// </summary>
        public static Type GetAssetSystemType(string assetPath)
        {
            string extension = Path.GetExtension(assetPath).ToLower();

            Type type;
            switch (extension)
            {
                case ".png":
                case ".tga":
                case ".gif":
                    type = typeof(Texture2D);
                    break;
                case ".asset":
                    type = typeof(ScriptableObject);
                    break;
                case ".txt":
                case ".json":
                case ".bytes":
                    type = typeof(TextAsset);
                    break;
                case ".prefab":
                case ".unity3d":
                    type = typeof(GameObject);
                    break;
                case ".wav":
                    type = typeof(AudioClip);
                    break;
                case ".fbx":
                    type = typeof(GameObject);
                    break;
                case ".mat":
                    type = typeof(Material);
                    break;
                default:
                    type = typeof(GameObject);
                    break;
            }
            return type;
        }

        /// <summary>
        /// Resource types without a case, such as None from an unknown extension, assert and return
        /// null; LoadResourceFile returns null on that.
        /// </summary>
        private Type ResourceTypeToSystemType(ResourceType resourceType, string url)
        {
            Type type;
            switch (resourceType)
            {
                case ResourceType.Image:
                    type = typeof(Texture2D);
                    break;
                case ResourceType.UnityScriptableObject:
                    type = typeof(ScriptableObject);
                    break;
                case ResourceType.Text:
                case ResourceType.BinaryDescriptorPack:
                    type = typeof(TextAsset);
                    break;
                case ResourceType.Prefab:
                case ResourceType.UnityAssetBundle:
                    type = typeof(GameObject);
                    break;
                case ResourceType.Mesh:
                    type = typeof(GameObject);
                    break;
                case ResourceType.Audio:
                    type = typeof(AudioClip);
                    break;
                case ResourceType.Material:
                    type = typeof(Material);
                    break;
                default:
                    DebugUtils.Assert(false, "DataManager.ResourceTypeToSystemType - Unsupported resource type : [" + resourceType + "]. URL: ", url);
                    type = null;
                    break;
            }
            return type;
        }

        /// <summary>
        /// Non-material objects are ignored. The shader is looked up by name and, when found,
        /// registered in the Gfx shader cache and assigned; otherwise the material keeps its
        /// shader.
        /// </summary>
        private void FixupMaterialShaders(Object obj)
        {
            Material material = obj as Material;
            if (material != null)
            {
                string shaderName = material.shader.name;
                Shader newShader = Shader.Find(shaderName);
                if (newShader != null)
                {
                    Singleton<Gfx>.Inst.AddToShaderCache(newShader);
                    material.shader = newShader;
                }
            }
        }

        /// <summary>
        /// The bundle is unloaded only after an error-free download, and Unload(false) keeps assets
        /// already loaded from it alive. The caller's reference is nulled through ref, so a
        /// request's www turns null and SumWWW stops counting it.
        /// </summary>
        public static void CleanupWWW(ref WWW www)
        {
            if (www != null)
            {
	            if (string.IsNullOrEmpty(www.error))
	            {
	                AssetBundle ab = www.assetBundle;
	                if (ab != null)
	                {
	                    ab.Unload(false);
	                }
	            }
                
                www.Dispose();
                www = null;
            }
        }

        private URLRequest GetPendingRequest(string url)
        {
            URLRequest request = null;
            mPendingSearch.TryGetValue(url, out request);
            return request;
        }

        /// <summary>
        /// The request is registered under its url on every call, so calling this again for a
        /// merged duplicate is harmless. The error callback is optional.
        /// </summary>
        private void AddPendingCallback(URLRequest request, Call<object> callback, Call<object> onErrorCallback = null)
        {
            request.pendingOnLoads.Add(callback);
            if (onErrorCallback != null)
            {
                request.pendingOnLoadError.Add(onErrorCallback);
            }
            
            mPendingSearch[request.url] = request;
        }

        /// <summary>
        /// Error callbacks get the url, not an error object. Removing the entry lets a later Load
        /// for the url start a new request.
        /// </summary>
        private void ProcessPendingErrorCallbacks(URLRequest request)
        {
            foreach (var cb in request.pendingOnLoadError)
            {
                cb.Process(request.url);
            }

            mPendingSearch.Remove(request.url);
        }

        /// <summary>
        /// The loop re-reads Count, and the entry is removed only afterwards, so a callback that
        /// loads the same url again and misses the caches joins this list and runs in the same
        /// pass.
        /// </summary>
        private void ProcessPendingCallbacks(URLRequest request, object obj)
        {
            for (int j = 0; j < request.pendingOnLoads.Count; j++)
            {
                Call<object> onLoad = request.pendingOnLoads[j];

                onLoad.Process(obj);
            }

            mPendingSearch.Remove(request.url);
        }

        /// <summary>
        /// Shaders are repaired before callbacks see the object, and the object is cached after
        /// they run.
        /// </summary>
        private void AssetBundleObjectLoaded(Object obj, URLRequest request)
        {
            FixupMaterialShaders(obj);

            string cachedUrl = request.url.ToLower();

            ProcessPendingCallbacks(request, obj);
            AddToCache(cachedUrl, obj, request.resourceType);
        }

        /// <summary>
        /// Ascending order, so lower priority values are served first. List.Sort is unstable, so
        /// requests with equal priority may swap places.
        /// </summary>
        private int PrioritySortRequests(URLRequest a, URLRequest b )
        {
            if ( a.priority < b.priority)
            {
                return -1;
            }
            if (a.priority > b.priority)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Removes each request LoadFromWWW reports finished; the i-- keeps the loop from skipping
        /// the element that shifts into the freed slot.
        /// </summary>
        private void UpdateWWWRequests( List<URLRequest> requests )
        {
            for ( int i=0; i<requests.Count; i++ )
            {
                URLRequest request = requests[i];
                if ( LoadFromWWW( request ) )
                {
                    requests.RemoveAt(i--);
                }
            }
        }

        /// <summary>
        /// Requests already in the Unity cache move to the local list with no limit; the rest move
        /// to the download list only while it holds fewer than eight. Urls without bundle info
        /// count as on disk. Both lists are then polled in the same frame.
        /// </summary>
        private void UpdateBundlePendingRequests()
        {
            mBundlePendingRequests.Sort(PrioritySortRequests);

            int maxDownloadRequests = 8;

            for ( int i=0; i<mBundlePendingRequests.Count; i++ )
            {                
                URLRequest request = mBundlePendingRequests[i];
                
                bool isOnDisk = IsFileOnDisk(request.url);
                
                if ( isOnDisk )
                {
                    mBundlePendingRequests.RemoveAt(i--);
                    mLocalBundleRequests.Add(request);
                }
                else if (mDownloadBundleRequests.Count < maxDownloadRequests)
                {
                    mBundlePendingRequests.RemoveAt(i--);
                    
                    mDownloadBundleRequests.Add(request);
                }
            }
            
            UpdateWWWRequests( mLocalBundleRequests );
            UpdateWWWRequests(mDownloadBundleRequests);
        }

        /// <summary>
        /// Each waiting request asks the bundle for its file name without path or extension, so
        /// "data/ships/hull.prefab" looks up "hull". TextAssets are delivered as their bytes
        /// without caching; other objects go through AssetBundleObjectLoaded. A missing asset is
        /// only logged. Afterwards the WWW is cleaned up, which unloads the bundle but keeps the
        /// loaded assets.
        /// </summary>
        private void StartProcessingBundleRequests(AssetBundleInfo bundleInfo, WWW www)
        {
             // process all the pending requests 
             for (int i = 0; i < bundleInfo.pendingRequests.Count; i++ )
             {
                URLRequest request = bundleInfo.pendingRequests[i];

                // With no slash this is -1, and the substring then starts at 0.
                int urlStartIndex = request.url.LastIndexOf("/");
                
                string url = StripExtension( request.url.Substring( urlStartIndex + 1 ) );
                
                AssetBundle bundle = www.assetBundle;
                var obj = bundle.LoadAsset(url);
				
				if ( obj != null )
				{
                    // also treat inner TextAssets as their bytes
                    TextAsset ta = obj as TextAsset;
					if ( ta!=null )
					{
                        ProcessPendingCallbacks( request, ta.bytes );
					}
					else
					{
                        AssetBundleObjectLoaded( obj, request );
					}
				}
				else
				{
                    log.Error("Unable load asset '", url, "' from bundle:", bundleInfo.url);
				}
           }
           
             bundleInfo.pendingRequests.Clear();
             CleanupWWW(ref www);
        }

        private void AddPendingRequest(URLRequest request)
        {
            mPendingRequests.Add(request);
        }

        private void AddPendingBundleRequests(URLRequest request)
        {
            mBundlePendingRequests.Add(request);
        }

        /// <summary>
        /// Tries the lower-case url, then "data/" plus it: "Ships/A.prefab" checks "ships/a.prefab"
        /// and then "data/ships/a.prefab".
        /// </summary>
        private AssetBundleInfo GetBundleInfo(string url)
        {
            AssetBundleInfo bundleInfo;

            string lowerCaseUrl = url.ToLower();
            string withResPathLowerCaseUrl = mResourcePath + lowerCaseUrl;

            if ( mUrlToAssetBundleInfo.TryGetValue(lowerCaseUrl, out bundleInfo) || mUrlToAssetBundleInfo.TryGetValue( withResPathLowerCaseUrl, out bundleInfo ) )
            {
                return bundleInfo;
            }

            return null;
        }

        /// <summary>
        /// Returns false when no manifest lists the url, and the caller falls back to Resources.
        /// Otherwise the request joins the bundle's waiting list and true is returned, whether or
        /// not a download was started here.
        /// </summary>
        private bool LoadBundle(URLRequest request)
        {
            AssetBundleInfo bundleInfo = GetBundleInfo(request.url);

            if ( bundleInfo != null )
            {
                // On tablet platforms an audio request clears keepInCache on the shared bundle
                // record; on every other platform it is set true.
                if ( Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform() )
                {
                    bundleInfo.keepInCache = request.resourceType != ResourceType.Audio;
                }
                else
                {
                    bundleInfo.keepInCache = true;
                }
                
                bundleInfo.pendingRequests.Add(request);
                // Only the first asset request for a bundle starts the download. Later requests
                // just join bundleInfo.pendingRequests and are served together when
                // OnBundleDownloaded fires. The status returns to NONE on error, so a failed
                // bundle can be requested again through this path.
                if ( bundleInfo.status != AssetBundleDownloadStatus.DOWNLOAD_STARTED )
                {
                    bundleInfo.status = AssetBundleDownloadStatus.DOWNLOAD_STARTED;
                    request.crc = bundleInfo.crc;
                    request.hash = bundleInfo.hash;
                    request.useHash = bundleInfo.useHash;
                    request.lengthBytes = bundleInfo.lengthBytes;
                    // The generic overload binds this request and the shared bundle record into
                    // both callbacks.
                    InternalLoadBundle( bundleInfo.url, bundleInfo.crc, bundleInfo.hash, bundleInfo.useHash, bundleInfo.lengthBytes, OnBundleDownloaded, OnBundleDownloadError, request, bundleInfo );
                }
                
                return true;
            }
            

            return false;
        }

        private bool LoadFromCacheOrPending(URLRequest request)
        {
            return false;
        }

        /// <summary>
        /// True if any manifest lists the url; otherwise the asset is actually loaded from
        /// Resources synchronously and then discarded. An unknown extension maps to None, which
        /// asserts and gives a null type.
        /// </summary>
        public bool FileExists(string url)
        {
            AssetBundleInfo bundleInfo = GetBundleInfo(url);
            if (bundleInfo != null)
            {
                return true;
            }

            Type systemType = ResourceTypeToSystemType(GetResourceType(url), url);
            if (systemType == null)
            {
                log.Error("Null type for resource: ", url);
            }

            return LoadFromResources(url, systemType) != null;
        }

        /// <summary>
        /// The lookup order for "ships/a.png" is "ships/a.png" as a ScriptableObject, then
        /// "data/ships/a", "ships/a" and "data/data/ships/a" with the requested type. A
        /// GameAssetReference is swapped for its Asset, and any TextAsset is returned as its byte
        /// array.
        /// </summary>
        private object LoadFromResources(string url, Type type)
        {
            Object obj = null;
            obj = Resources.Load(url, typeof(ScriptableObject));
            if (obj == null )
            {
                string urlWithoutExtension = Path.ChangeExtension(url, null);
                obj = Resources.Load(mResourcePath + urlWithoutExtension, type);
                if (obj == null)
                {
                    obj = Resources.Load(urlWithoutExtension, type);

                    // HACK: for whatever reason some of these load calls append the resource path and some don't
                    // adding a resource path check makes the data load reliably for all cases that were manifesting errors.
                    if (obj == null)
                    {
                        obj = Resources.Load(mResourcePath + mResourcePath + urlWithoutExtension, type);
                    }
                }
            }
            
            if (obj != null)
            {
                // resolve game asset references to the asset directly, we dont want to keep references to the cheap game asset 
                // reference object
                GameAssetReference gameAssetReference = obj as GameAssetReference;
                if (gameAssetReference != null)
                {
                    obj = gameAssetReference.Asset;
                }

                TextAsset textAsset = obj as TextAsset;
                if (textAsset != null)
                {
                    return textAsset.bytes;
                }
            }
            return obj;
        }
        
        /// <summary>
        /// Synchronous and callback-free: the preload bundle is tried first, then Resources with a
        /// type derived from the extension. Results are not cached, and a miss is reported remotely
        /// and returned as null.
        /// </summary>
        public object LoadFromResourcesImmediately(string url)
        {
            object obj = LoadFromPreloadCacheImmediately(url);
            
            if ( obj != null )
            {
                return obj;
            }

            Type type = GetAssetSystemType( url );
            obj = LoadFromResources( url, type );
            if ( obj == null )
            {
                log.Remote( "CRITICAL.DataManager.LoadFromResourcesImmediately", "Failed loading resource [", url, "] of type [", type, "]" );
            }
            return obj;
        }

        /// <summary>
        /// Loads from Resources, runs the request's callbacks, then caches the object. An exception
        /// thrown by a callback is caught and logged, and null is returned, which the caller treats
        /// as a failed load.
        /// </summary>
        private object LoadResourceFile(URLRequest request)
        {
            if (request.resourceType == ResourceType.Unknown)
            {
                log.Info("Loading resource with unknown type [", request.resourceType, "], url is ", request.url);
            }

            Type type = ResourceTypeToSystemType(request.resourceType, request.url);
            if (type == null)
            {
                return null;
            }

            object obj = LoadFromResources( request.url, type );
            try
            {
	            if (obj != null)
	            {
                    ProcessPendingCallbacks(request, obj);

                    string cachedUrl = request.url.ToLower();
	                AddToCache(cachedUrl, obj, request.resourceType);
	                
	                return obj;
	            }
            }
            catch (Exception e)
            {
                log.Remote("CRITICAL.DataManager.LoadResourceFile", "Failed loading resource. File: ", request.url, ". Exception: ", e);
                obj = null;
            }
            return null;
        }

        /// <summary>
        /// In play mode, requests that pass the manifest gate leave the list and try a
        /// manifest-listed bundle first, then descriptor packs for text or Resources for everything
        /// else. Anything still unfinished moves to mRequests for WWW or disk handling. Outside
        /// play mode every request moves straight to mRequests.
        /// </summary>
        private void UpdatePendingRequests()
        {
            if (mRequests.Count > 0)
            {
                mPendingRequests.Sort(PrioritySortRequests);
            }

            // The i-- after each removal keeps the index on the element that shifts into the freed
            // slot.
            for (int i = 0; i < mPendingRequests.Count && i < MAX_REQUESTS; i++)
            {
                URLRequest request = mPendingRequests[i];

                if (!Application.isPlaying)
                {
                    mPendingRequests.RemoveAt(i--);
                    mRequests.Add(request);

                    continue;
                }
                    
                // while we're using http assets, we need to make sure all data requests are issued after our initial request comes in
                // this will not be the case here, if we've already started downloading our manifest
                // however, if we load them directly to the device, we don't want to wait 
                else if ( ( mHttpRequests || Config.Inst.WAIT_FOR_CDN_PATH ) && ( !request.isManifest && !request.isPreloadBundle && ( !mManifestDownloaded || !mPreloadDownloaded ) ) )
                {
                    // In http mode, a texture request made before the preload bundle arrives stays
                    // in the list and is checked again next frame, while the manifest and preload
                    // requests themselves pass.
                    continue;
                }
                else
                {
                    mPendingRequests.RemoveAt(i--);
                }

                // Bundle files skip the manifest lookup, since the map indexes assets inside
                // bundles, not the bundle files.
                bool isUnityResourceBundle = request.resourceType == ResourceType.UnityAssetBundle;

                if ( !isUnityResourceBundle )
                {
                    if ( LoadBundle( request ) )
                    {
                        continue;
                    }
                }
                
                // let the pending state handle unity bundles when we're not using unpacked data
                bool queueAsWwwRequest = mHttpRequests && isUnityResourceBundle;

                // In local mode bundle-type requests take the Resources path below; in http mode
                // they go straight to mRequests for a WWW download.
                bool loadedFromResources = false;

                if ( !queueAsWwwRequest)
                {
                    if ( request.resourceType == ResourceType.Text )
                    {
                        loadedFromResources = LoadDescriptor( request );
                    }
                    else
                    {
                        loadedFromResources = LoadResourceFile(request ) != null;
                    }
                    
                    if ( !loadedFromResources )
                    {
                        log.Error("DataManager loading error: Unable to load from resources:", request.url);
                    }
                }

                // Failed loads still go to mRequests.
                if (!loadedFromResources)
                {
                    mRequests.Add(request);
                }
            }
        }
        
        /// <summary>
        /// Checks Unity's bundle cache under the bundle prefix plus the bundle url with "/" turned
        /// into "_", versioned by hash or crc as the manifest says. With base path "data/",
        /// "ships/hull.unity3d" is checked as "data_ships_hull.unity3d". Urls without bundle info
        /// return true.
        /// </summary>
        public bool IsFileOnDisk(string url)
        {
            AssetBundleInfo info = GetBundleInfo( url );
            if ( info != null )
            {
                string cacheName = mBasePathBundle + info.url.Replace( "/", "_" );
                if (info.useHash)
                {
                    return Caching.IsVersionCached( cacheName, info.hash );
                }
                else
                {
                    return Caching.IsVersionCached( cacheName, (int)info.crc );
                }
            }
            
            return true;
        }

        /// <summary>
        /// Returns true when the request is finished, by success or final failure, so the caller
        /// drops it, and false to poll again. A new WWW is started only for bundle-type requests in
        /// http mode, and only while under the concurrency cap.
        /// </summary>
        private bool LoadFromWWW(URLRequest request)
        {
            WWW www = request.www;
            bool isUnityResourceBundle = request.resourceType == ResourceType.UnityAssetBundle;

            if (mHttpRequests && isUnityResourceBundle && www == null)
            {
                // too many downloads running at once
                if (mNumCurrentWWWRequests > MAX_CONCURRENT_WWW_REQUESTS)
                {
                    // requeue and try later
                    return false;
                }
                
                // Bundle files sit flat on the server: "ships/hull.unity3d" is fetched as
                // "ships_hull.unity3d" after the bundle prefix.
                string url = request.url.Replace("/", "_");
                // Manifests use a plain WWW, so they are fetched anew each time; other bundles go
                // through Unity's cache, versioned by hash or, failing that, by crc.
                if ( request.isManifest )
                {
                    www = new WWW( mBasePathBundle + url );
                }
                else
                {
                    if ( request.useHash )
                    {
                        www = WWW.LoadFromCacheOrDownload( mBasePathBundle + url, request.hash );
                    }
                    else
                    {
                        // The crc serves both as the cache version number and as the integrity
                        // check value.
                        www = WWW.LoadFromCacheOrDownload(mBasePathBundle + url, (int)request.crc, request.crc);
                    }
                }
                
                mNumCurrentWWWRequests++;
                request.www = www;
            }
            if (www != null)
            {
                // At progress 0.25 of a 4,000,000 byte bundle this records 1,000,000. Manifests
                // carry length 0, so they record nothing.
                long downloadedBytes = (long)(www.progress * request.lengthBytes);
                long previousDownloadedData = 0;
                mDownloadedData.TryGetValue(request.url, out previousDownloadedData);
                if (downloadedBytes > previousDownloadedData)
                {
                    mDownloadedData[request.url] = downloadedBytes;
                }
                
                if (www.isDone)
                {
                    if (string.IsNullOrEmpty(www.error))
	                {
		                if (www.assetBundle != null)
		                {
		                    // Callbacks receive the WWW itself, and the receiving callback is the
		                    // one that cleans it up, so it is not disposed here.
		                    ProcessPendingCallbacks(request, www);
		                }
		                else
		                {
                            log.Error("Unable to download non bundle asset:", request.url);
                            CleanupWWW(ref request.www);
		                }
                        return true;
                    }
                    else if ( request.numErrorRetryRemaining-- > 0 )
                    {
                        OnWarning( request );
                        CleanupWWW(ref request.www);
                        return false;
                    }
                    else
	                {
                        OnError(request);
		                CleanupWWW(ref request.www);
		                return true;
	                }
                }
            }

            return false;
        }

        private void UpdateRequests()
        {
            if (mRequests.Count > 0)
            {
                mRequests.Sort(PrioritySortRequests);
            }
            for (int i = 0; i < mRequests.Count; i++)
            {
                URLRequest request = mRequests[i];
                
                if (Application.isPlaying)
                { 
                    // Run WWW requests
                    if ( LoadFromWWW( request ) )
                    {
                        mRequests.RemoveAt( i-- );
                    }
                }
                else
                {
                    mRequests.RemoveAt(i--);

                    // Outside play mode image files are not read; callers receive an empty 4x4
                    // texture.
                    if ( !Application.isPlaying && request.resourceType == ResourceType.Image)
                    {
                        Texture2D image = new Texture2D(4,4);

                        ProcessPendingCallbacks(request, image);
                        continue;
                    }

                    byte[] bytes = null;

                    bytes = File.ReadAllBytes(mBasePath + request.url); // throws error

                    if (bytes != null)
                    {
                        if ( request.resourceType != ResourceType.Image)
                        {
                            ProcessPendingCallbacks(request, bytes);
                        }
                        else
                        {
                            Texture2D image = new Texture2D(4,4);
                            image.LoadImage(bytes);
                            
                            ProcessPendingCallbacks(request, image);
                        }
                    }
                    else if ( !Application.isPlaying )
                    {
                        throw new Exception("Error: Unable to load:" + request.url);
                    }

                }
            }
        }

        private void OnError(URLRequest request, string errorOverride = null )
        {
            // The message is read before the null check, so the request must not be null here.
            log.Error("Error Loading [", request.url, "] ErrorMessage:", errorOverride == null ? request.www.error : errorOverride );

            // can happen for bundles that are already being downloaded
            if (request != null)
            {
                ProcessPendingErrorCallbacks(request);
            }
        }

        private void OnWarning(URLRequest request, string errorOverride = null ) 
        {
            log.Warn("Unable to load [", request.url, "], retrying. ErrorMessage:", errorOverride == null ? request.www.error : errorOverride );
        }

        /// <summary>
        /// Runs once per frame in this order: count live downloads, route new requests, poll WWW
        /// and disk requests, advance bundle requests, evict packs, prune the audio cache. The
        /// count comes first so LoadFromWWW's cap sees this frame's figure.
        /// </summary>
        public void Update()
        {
            if (Config.Inst.WAIT_FOR_CDN_PATH)
            {
                // while waiting for an AssetBundleManifest to be dowloaded and (if present) to ready all AssetBundleInfo for the WWW services.
                if (!mHttpRequests)
                {
                    // With a CDN wait configured but a non-http base path, nothing advances, so
                    // loads only queue.
                    return;
                }
            }
            CalculateCurrentWWWRequests();
            UpdatePendingRequests();
            UpdateRequests();
            UpdateBundlePendingRequests();
            UpdateDescriptorPackCache();
            UpdateCache();
        }

        private void CalculateCurrentWWWRequests()
        {
            // mPendingRequests is left out because its requests have not started a WWW yet.
            mNumCurrentWWWRequests = SumWWW(mRequests)
                + SumWWW(mDownloadBundleRequests)
                + SumWWW(mBundlePendingRequests)
                + SumWWW(mLocalBundleRequests);
        }

        private int SumWWW(List<URLRequest> list)
        {
            int activeCount = 0;
            int count = list.Count;
            for (int i = 0; i < count; i++)
            {
                if (list[i].www != null) ++activeCount;
            }
            return activeCount;
        }

        /// <summary>
        /// Priority is group * 10 + index, where index 9 means no SortPriority entry matched.
        /// "descriptors/Ship/a.txt" gives 0 + 1 = 1, a "mips/Planets" url gives 10 + 2 = 12, and
        /// "ui/x.png" gives 20 + 9 = 29. Each group spans ten values, so groups never overlap.
        /// </summary>
        private void CalcRequestPriority(URLRequest request)
        {
            int fileSortIndex = 0;
            for (; fileSortIndex < SortPriority.Length; fileSortIndex++)
            {
                if (request.url.Contains(SortPriority[fileSortIndex]))
                {
                    break;
                }
            }

            int groupIndex;
            string url = request.url;
            if (url.Contains(PRIORITY_SORT_KEY_DESCRIPTORS))
            {
                groupIndex = 0;
            }
            else if (url.Contains(PRIORITY_SORT_KEY_MIP))
            {
                groupIndex = 1;
            }
            else
            {
                groupIndex = 2;
            }

            request.priority = (groupIndex * (SortPriority.Length + 1)) + fileSortIndex;
        }

        public void LogPendingRequests()
        {
            List<URLRequest> pendingRequests = PendingRequests;
            List<URLRequest> requests = Requests;

            log.Info("DataManager pending requests: ", requests.Count + pendingRequests.Count);

            string textToShow = string.Empty;

            foreach (var request in requests)
            {
                log.Info("url:", request.url);

                // Urls stop being appended once the text reaches 1000 characters; the last url
                // added can take it past that.
                if (textToShow.Length < 1000)
                {
                    textToShow += "\n" + request.url;
                }
            }

            foreach (var request in pendingRequests)
            {
                log.Info("url:", request.url);

                if (textToShow.Length < 1000)
                {
                    textToShow += "\n" + request.url;
                }
            }

            Services.Inst.DebugText.Add("DataManager pending requests: " + (requests.Count + pendingRequests.Count) + textToShow, 10);
        }

        /// <summary>
        /// Creates a bundle-type request for the bundle file itself, or adds the callbacks to one
        /// already in flight for that url. New requests go to mBundlePendingRequests rather than
        /// mPendingRequests, so they skip the manifest gate and the bundle lookup.
        /// </summary>
        private void InternalLoadBundle(string url, uint crc, Hash128 hash, bool useHash, long length, Call<object> onLoad, Call<object> onError)
        {
            URLRequest request = new URLRequest();
            request.url = url;
            request.resourceType = ResourceType.UnityAssetBundle;

            URLRequest pendingRequest = GetPendingRequest(url);
            if (pendingRequest != null)
            {
                AddPendingCallback(pendingRequest, onLoad, onError);
                return;
            }

            request.www = null;
            request.isManifest = url == BUNDLE_MANIFEST_FILE || url == BundleManifest.ManifestFileName;
            request.isPreloadBundle = url == PRELOAD_BUNDLE_FILE;
            request.crc = crc;
            request.hash = hash;
            request.useHash = useHash;
            request.lengthBytes = length;
            CalcRequestPriority(request);
            AddPendingCallback(request, onLoad, onError);
            AddPendingBundleRequests(request);
        }

        private ResourceType GetResourceType(string url)
        {
            // Case-insensitive; an unknown extension gives None, which ResourceTypeToSystemType
            // does not accept.
            string extension = Path.GetExtension(url).ToLower();
            ResourceType resourceType;
            switch (extension)
            {
                case ".png":
                case ".tga":
                case ".gif":
                    resourceType = ResourceType.Image;
                    break;
                case ".asset":
                    resourceType = ResourceType.UnityScriptableObject;
                    break;
                case ".txt":
                case ".json":
                    resourceType = ResourceType.Text;
                    break;
                case ".prefab":
                    resourceType = ResourceType.Prefab;
                    break;
                case ".bytes":
                    resourceType = ResourceType.BinaryDescriptorPack;
                    break;
                case ".unity3d":
                    resourceType = ResourceType.UnityAssetBundle;
                    break;
                case ".wav":
                    resourceType = ResourceType.Audio;
                    break;
                case ".fbx":
                    resourceType = ResourceType.Mesh;
                    break;
                case ".mat":
                    resourceType = ResourceType.Material;
                    break;
                default:
                    resourceType = ResourceType.None;
                    break;
            }
            return resourceType;
        }

        /// <summary>
        /// Entry point for all loads. The url is remapped by any override, then served
        /// synchronously from the preload bundle or caches, merged into an in-flight request for
        /// the same url, or queued as a new request. On a cache hit onError is never used.
        /// </summary>
        public void Load(string url, Call<object> onLoad, Call<object> onError = null )
        {
            if (mDataOverrides != null && mDataOverrides.ContainsKey(url))
            {
                log.Info("Dialog Override: ", url, " -> ", mDataOverrides[url]);
                url = mDataOverrides[url];
            }
            
            URLRequest request = new URLRequest();

            request.url = url;
            request.resourceType = GetResourceType(url);
            
            // The preload bundle is checked first, so an asset found both there and in a cache
            // comes from the preload bundle.
            if (LoadFromPreloadCache( request, onLoad ) || LoadFromCache(request, onLoad ))
            {
                log.Info("Loaded from Cache: ", request.url);
                return;
            }

            URLRequest pendingRequest = GetPendingRequest(url);
            if (pendingRequest != null)
            {
                // A merged caller shares the first request's type, priority and result.
                AddPendingCallback(pendingRequest, onLoad, onError);
                return;
            }
            
            request.www = null;
            request.url = url;
            request.isManifest = url == BUNDLE_MANIFEST_FILE || url == BundleManifest.ManifestFileName;
            request.isPreloadBundle = url == PRELOAD_BUNDLE_FILE;
            if ( request.isPreloadBundle )
            {
                // If FindPreloadBundleInfo did not register the preload entry, because the
                // manifests held no url containing the preload file name, the bundle is loaded
                // without a hash or crc.
                AssetBundleInfo preloadManifest;
                if (mUrlToAssetBundleInfo.TryGetValue(request.url, out preloadManifest))
                {
                    request.hash = preloadManifest.hash;
                    request.useHash = preloadManifest.useHash;
                    request.crc = preloadManifest.crc;
                }
                else
                {
                    log.Warn("No manifest entry for preload bundle: ", request.url);
                }
                log.Info( "preload bundle request hash: ", request.hash, " crc: ", request.crc, " resource type: ", request.resourceType );
            }
            
            if ( request.resourceType == ResourceType.Text )
            {
                // Only text requests get path tokens, which GetPackName needs; backslashes are
                // normalized first, so "ui\\layouts\\a.txt" splits into "ui", "layouts" and
                // "a.txt".
                request.urlPathTokens = url.Replace("\\", "/").Split( '/' );
            }
            
            CalcRequestPriority(request);
            AddPendingCallback(request, onLoad, onError);
            AddPendingRequest(request);
        }

        private void InternalLoadBundle<B, C>(string url, uint crc, Hash128 hash, bool useHash, long length, Delegate<object, B, C> onLoad, Delegate<object, B, C> onLoadError, B b, C c)
        {
             // Wraps both delegates with the same bound arguments, so the success and error
             // handlers see the same request and bundle record.
             InternalLoadBundle(url, crc, hash, useHash, length, Call<object>.Make(onLoad, b, c), Call<object>.Make(onLoadError, b, c));
        }

        public void Load(string url, Delegate<object> onLoad)
        {
            // These convenience overloads register no error callback, so failures reach only the
            // log.
            Load(url, Call<object>.Make(onLoad), null);
        }

        public void Load<B>(string url, Delegate<object, B> onLoad, B b)
        {
            Load(url, Call<object>.Make(onLoad, b), null);
        }

        public void Load<B, C>(string url, Delegate<object, B, C> onLoad, B b, C c)
        {
            Load(url, Call<object>.Make(onLoad, b, c), null);
        }

        public void Load<B, C, D>(string url, Delegate<object, B, C, D> onLoad, B b, C c, D d)
        {
            Load(url, Call<object>.Make(onLoad, b, c, d), null);
        }

        public void Load<B, C, D, E>(string url, Delegate<object, B, C, D, E> onLoad, B b, C c, D d, E e)
        {
            Load(url, Call<object>.Make(onLoad, b, c, d, e), null);
        }

        public void Load<B, C, D, E, F>(string url, Delegate<object, B, C, D, E, F> onLoad, B b, C c, D d, E e, F f)
        {
            Load(url, Call<object>.Make(onLoad, b, c, d, e, f), null);
        }

        public void InitDeviceSpecificStrings()
        {
            // Points one dialog key at the mouse wording on desktop devices and at the touch
            // wording on all others.
            if (Singleton<GfxQualitySettings>.Inst.CurrentDevice == com.belvora.net.proto.DeviceTypes.DESKTOP)
            {
                Lib.Engine.GameData.Context.Root["dialog.inputtext.module_rotate"] = "[/s.input_mouse_rotate_module]";
            }
            else
            {
                Lib.Engine.GameData.Context.Root["dialog.inputtext.module_rotate"] = "[/s.input_touch_rotate_module]";
            }
        }

        public static void LoadUITextureFromBytes(string path, UITexture textureComponent)
        {
            // Synchronous load that expects a byte array, as LoadFromResources produces for
            // TextAssets. Other results, such as a texture, are logged as errors.
            object dataObj = Inst.LoadFromResourcesImmediately(path);
            if (dataObj != null)
            {
                byte[] byteArray = dataObj as byte[];

                if (byteArray != null)
                {
                    Texture2D textureToLoadInto = new Texture2D(4, 4);
                    textureToLoadInto.LoadImage(byteArray);

                    // The decoded pixels are copied into a new texture of the same size and format
                    // created without mipmaps, and that texture is assigned to the component.
                    Texture2D newTexture = new Texture2D(textureToLoadInto.width, textureToLoadInto.height, textureToLoadInto.format, false);
                    var colors = textureToLoadInto.GetPixels32();
                    newTexture.SetPixels32(colors);
                    newTexture.Apply();

                    textureComponent.mainTexture = newTexture;
                }
                else
                {
                    log.Error("cannot get bytes from : ", path);
                }
            }
            else
            {
                log.Error("failed to load: ", path);
            }
        }


        /// <summary>
        /// Same decode-and-copy as the path overload, for bytes the caller already holds; null is
        /// only logged.
        /// </summary>
        public static void LoadUITextureFromBytes(byte[] bytes, UITexture textureComponent)
        {
            if (bytes != null)
            {
                log.Info("LoadUITextureFromBytes. Length: ", bytes.Length);
                Texture2D textureToLoadInto = new Texture2D(4, 4);
                textureToLoadInto.LoadImage(bytes);

                Texture2D newTexture = new Texture2D(textureToLoadInto.width, textureToLoadInto.height, textureToLoadInto.format, false);
                var colors = textureToLoadInto.GetPixels32();
                newTexture.SetPixels32(colors);
                newTexture.Apply();

                textureComponent.mainTexture = newTexture;
            }
            else
            {
                log.Error("LoadUITextureFromBytes null byteArray passed in");
            }
        }
    }
}
