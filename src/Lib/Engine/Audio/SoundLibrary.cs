/*
 * Caches audio categories, banks, events and pools by name, creating each from a fixed folder path
 * on first request and returning the same data after that. GetBank also resolves the bank's
 * category, pool and lookup events when it first loads it, and points each found event back at the
 * bank. Init only marks the library loaded and raises the static loaded event, once per instance.
 */
using System.Collections.Generic;

using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;

using Lib.Engine.Params;

namespace Lib.Engine.Audio
{
    public class SoundLibrary : Lib.Core.SyviTia
    {
        public delegate void LibLoadedCallback(SoundLibrary soundLibrary);
        /// <summary>
        /// Static event raised from Init only on its first run for an instance.
        /// </summary>
        public static event LibLoadedCallback libLoadedCallback;
        private bool mLoaded = false;
        private Dictionary<string, RealtimeParameters<AudioBankParams>> mBanks = new Dictionary<string,RealtimeParameters<AudioBankParams>>();
        private Dictionary<string, RealtimeParameters<AudioCategoryParams>> mCategories = new Dictionary<string,RealtimeParameters<AudioCategoryParams>>();
        private Dictionary<string, RealtimeParameters<AudioEventParams>> mEvents = new Dictionary<string,RealtimeParameters<AudioEventParams>>();
        private Dictionary<string, RealtimeParameters<AudioPoolParams>> mPools = new Dictionary<string,RealtimeParameters<AudioPoolParams>>();
        
        public Dictionary<string, RealtimeParameters<AudioBankParams>> Banks { get { return mBanks; } }

        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(SoundLibrary));

        private static string AUDIO_PATH_CATEGORIES = "GameAssets/Audio/Categories/";
        private static string AUDIO_PATH_BANKS = "GameAssets/Audio/Banks/";
        private static string AUDIO_PATH_EVENTS = "GameAssets/Audio/Events/";
        private static string AUDIO_PATH_POOLS = "GameAssets/Audio/Pools/";

        public void Init()
        {
            // Later calls return here, so subscribers are notified once per instance.
            if (mLoaded)
                return;

            log.Info("Sound Library Init");
            mLoaded = true;

            if ( libLoadedCallback != null)
                libLoadedCallback(this);
        }

        public void Dispose()
        {

        }

        public bool IsLoaded
        {
            get { return mLoaded; }
        }
        
        //------------ get params, or find it on disk and load ----------------
        public delegate void OnParamCreated<T>(RealtimeParameters<T> param, string name) where T : class;
        /// <summary>
        /// On a cache miss it builds RealtimeParameters from dir + name, for example
        /// "GameAssets/Audio/Events/" + "Hit", caches it and runs onParamCreated. An entry whose
        /// Data is null stays cached, so later calls return null without loading again.
        /// </summary>
        public T GetParams<T>(string name, Dictionary<string, RealtimeParameters<T>> dict, string dir, OnParamCreated<T> onParamCreated = null) where T : class
        {
            RealtimeParameters<T> value = null;
            if (dict.TryGetValue(name, out value) == false)
            {
                value = new RealtimeParameters<T>(dir + name);

                //nothing created, skip
                if (value == null)
                {
                    return null;
                }

                // Cached before the callback runs, so a lookup of the same name during the
                // callback finds this entry instead of creating another.
                dict.Add(name, value);
                if (onParamCreated != null)
                    onParamCreated(value, name);
            }

            if ( value != null )
                return value.Data;

            return null;
        }

        //------------ get category ----------------
        public AudioCategoryParams GetCategory( string name )
        {
            return GetParams<AudioCategoryParams>(name, mCategories, AUDIO_PATH_CATEGORIES);
        }

        //------------ get pool ----------------
        public AudioPoolParams GetPool( string name )
        {
            return GetParams<AudioPoolParams>( name, mPools, AUDIO_PATH_POOLS );
        }

        //------------ get bank ----------------
        public AudioBankParams GetBank( string name )
        {
            // The wiring callback runs only when the bank is first created, not on later cache
            // hits.
            return GetParams<AudioBankParams>(
                name, 
                mBanks, 
                AUDIO_PATH_BANKS,
                (RealtimeParameters<AudioBankParams> param, string bankName) =>
                {
                    AudioBankParams config = param.Data;
                    if (config != null)
                    {
                        // Category and Pool hold names; they are resolved through the cached
                        // getters.
                        if (config.Category != null)
                        {
                            config.CategoryObject = GetCategory(config.Category);
                        }

                        if (config.Pool != null)
                        {
                            config.PoolObject = GetPool(config.Pool);
                        }

                        //hook up the lookup params to the event (which we actually have already found by now)
                        if (config.Lookups != null)
                        {
                            foreach (AudioLookupParams lookup in config.Lookups)
                            {
                                // Loads each lookup's event through the event cache; an event
                                // shared by several banks ends up pointing at the bank wired last.
                                lookup.EventObject = GetEvent(lookup.Event);

                                if (lookup.EventObject != null)
                                {
                                    //hook up the event back to the bank (no need for callback)
                                    lookup.EventObject.BankObject = config;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The null entry stays cached, so this is logged once per bank name.
                        log.Error( "Bank not found - ", bankName );
                    }
                }
             );
        }

        //------------ get event ----------------
        public AudioEventParams GetEvent( string name)
        {
            return GetParams<AudioEventParams>( name, mEvents, AUDIO_PATH_EVENTS );
        }

        public bool HasEvent(string name)
        {
            // Checks only the cache: it is true for names already requested, including ones whose
            // data failed to load, and false for events never requested.
            return mEvents.ContainsKey(name);
        }
    }
}
