/*
 * Holds the state of one load request: the URL, the WWW in flight, cache hash or CRC data, the
 * retry budget, the priority, and the callbacks waiting on success or error.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lib.Core.Data
{
    public class URLRequest : Lib.Core.SyviTia
    {
        public string url;
        public WWW www;
        public ResourceType resourceType;

        public string[] urlPathTokens;

        public bool isHttpRequest;
        public bool isManifest;
        /// <summary>
        /// Each request starts with three error retries.
        /// </summary>
        public int numErrorRetryRemaining = 3;
        public bool isPreloadBundle;
        public bool useHash;
        public uint crc;
        public Hash128 hash;
        public long lengthBytes;
        public int priority;


        //Callbacks
        public List<Call<object>> pendingOnLoadError = new List<Call<object>>();
        public List<Call<object>> pendingOnLoads = new List<Call<object>>();

    }
}
