/*
 * A Unity component that makes WWW requests, resolves hostnames, captures screenshots and opens
 * URLs. Requests queued by Load go into mRequests, and Update checks them each frame: it calls the
 * failure or success callback and then removes the entry. Get and the Post overloads start a
 * coroutine that only logs the outcome, and they return the WWW for the caller to watch. The
 * DNSTest that the service owns resolves a fixed list of hosts and reports the failures after
 * every answer has arrived.
 */
using UnityEngine;
using System;
using System.Net;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using Game;

using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Components;

namespace Lib.Core
{
    public class WebService : TaldevexBehaviour
    {
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(WebService));

        public delegate void WWWRequestCallback(Request wwwr);
        
        /// <summary>
        /// Request is a struct. The copy that Load returns is therefore separate from the entry in
        /// mRequests, although both refer to the same WWW and the same callbacks.
        /// </summary>
        public struct Request
        {
            public int id;
            public WWW www;
            public WWWRequestCallback success;
            public WWWRequestCallback failed;
        }

        /// <summary>
        /// Pending requests that Update polls. Each one is removed after it errors or finishes.
        /// </summary>
        private List<Request> mRequests = new List<Request>();

        DNSTest mDnsTest = new DNSTest();
        
        public WebService()
        {
        }

        void Start ()
        {
        }

        public Request Load (int id, string url, WWWRequestCallback successCallback, WWWRequestCallback failedCallback, Dictionary<string, string> headers = null)
        {
            Request request = new Request();
            request.id = id;
            request.success = successCallback;
            request.failed = failedCallback;
            // With headers, the WWW is built with null post data and the headers. Without headers,
            // only the URL is used.
            if (headers != null) {
                request.www = new WWW(url, null, headers);
            } else {
                request.www = new WWW(url);
            }

            // Queuing the request here is what lets Update dispatch a callback when the download
            // errors or completes.
            mRequests.Add(request);

            return request;
        }

        public void ResolveHostName(string hostname, Call<String[]> callback)
        {
            if (callback != null)
            {
                // The lookup is synchronous, so the callback runs before this method returns. It
                // receives null if the lookup threw.
                callback.Process(InternalResolveHostname(hostname));
            }
        }

        public void ResolveOneFromHostname(string hostname, Call<String> callback)
        {
             if (callback != null)
            {
                var ipResults = InternalResolveHostname(hostname);
                // Only the first address is passed on. Null covers both a failed lookup and an
                // empty address list.
                var result = ipResults != null && ipResults.Length > 0 ? ipResults[0] : null;
                callback.Process(result);
            }
        }

        private string[] InternalResolveHostname(string hostname)
        {
            IPAddress[] addresses = null;
            try
            {
                addresses = Dns.GetHostAddresses(hostname);
            }
            catch (Exception e)
            {
                log.Info("Resolving hostname: ", hostname);
                // In the en-US culture the exception itself is sent to the remote log. In any
                // other culture it is logged locally, and the remote entry carries only the
                // message.
                if (Singleton<Config>.Inst.CURRENT_CULTURE.Name == "en-US")
                {
                    log.Remote("CRITICAL.WebService.ResolveHostName", "Caught Exception on WebService.ResolveHostName Dns.GetHostAddresses: ", e);
                }
                else
                {
                    log.Error("CRITICAL.WebService.ResolveHostName. Caught Exception on WebService.ResolveHostName: ", e);
                    log.Remote("CRITICAL.WebService.ResolveHostName", "Caught Exception on WebService.ResolveHostName Dns.GetHostAddresses");
                }
            }

            // addresses stays null only when GetHostAddresses threw.
            if (addresses == null)
            {
                return null;
            }

            log.Info("ResolveHostName. Found ", addresses.Length, " IPAddresses for Host ", hostname);

            List<string> addressStrings = new List<string>();
            foreach (var address in addresses)
            {
                // Null entries and empty strings are skipped, so the result can be shorter than
                // addresses, or even empty.
                if (address != null)
                {
                    string ip = address.ToString();
                    log.Info("iparray - ", ip);
                    if (!string.IsNullOrEmpty(ip))
                    {
                        addressStrings.Add(ip);
                    }
                }
            }

            return addressStrings.ToArray();
        }

        public WWW Get (string url)
        {
            WWW www = new WWW(url);
            // The coroutine only logs the result. Callers must check the returned WWW for
            // completion themselves.
            StartCoroutine(WaitForRequest(www, "GET"));
            return www;
        }

        public WWW Post(string url, WWWForm form, Dictionary<string, string> headers)
        { 
            WWW www = new WWW(url, form.data, headers);
            StartCoroutine(WaitForRequest(www, "POST"));
            return www;
        }

        public WWW Post(string url, string textData)
        {
            var headers = new Dictionary<string, string>();
            // The body is sent as raw bytes, so the JSON content type has to be set in the
            // headers.
            headers.Add("Content-Type", "application/json");

            // UTF-8 encoding keeps any non-ASCII character in the JSON intact.
            byte[] pData = System.Text.Encoding.UTF8.GetBytes(textData.ToCharArray());
            WWW www = new WWW(url, pData, headers);
            StartCoroutine(WaitForRequest(www, "POST"));
            return www;
        }
        
        public WWW Post(string url, WWWForm form)
        { 
            WWW www = new WWW(url, form);
            StartCoroutine(WaitForRequest(www, "POST"));
            return www;
        }

        public WWW Post(string url, Dictionary<string, string> post)
        {
            WWWForm form = new WWWForm();
            // Each pair becomes a form field, and the WWWForm overload then sends the form.
            foreach (KeyValuePair<string, string> post_arg in post)
            {
                form.AddField(post_arg.Key, post_arg.Value);
            }
            return Post(url, form);
        }

        private IEnumerator WaitForRequest(WWW www, string name)
        {
            // Yielding a WWW suspends the coroutine until the request finishes.
            yield return www;
            if (www.error != null) {
                log.Error("WebService " + name + " error, url: " + www.url + ", error: " + www.error);
            } else {
                log.Info("WebService " + name + " success, url: " + www.url);
            }
        }

        public void CaptureScreenshot(string returnFunctionName)
        {
            log.Info("CaptureScreenshot called");

            StartCoroutine(ScreenshotEncode(returnFunctionName));
        }

        IEnumerator ScreenshotEncode(string returnFunctionName)
        {
            // wait for graphics to render
            yield return new WaitForEndOfFrame();

            byte[] bytes = CaptureScreenshotBytes();
            
            // Encode as Base64
            string bytesString = System.Convert.ToBase64String (bytes);
            
            log.Info("Screenshot captured, encoded length: ", bytesString.Length);

            // Without a function name, the screenshot is encoded and logged but not delivered
            // anywhere.
            if (!string.IsNullOrEmpty(returnFunctionName)) {
                log.Info ("Screenshot returning by calling [", returnFunctionName, "], data size ", bytesString.Length);
            
                // Passes the Base64 string to the named function in the page that hosts the
                // player.
                Application.ExternalCall (returnFunctionName, bytesString);
            }
        }

        public byte[] CaptureScreenshotBytes()
        {
            Texture2D photo = new Texture2D (Screen.width, Screen.height, TextureFormat.RGB24, false);

            // ReadPixels copies from the current render target. It gives the finished frame only
            // because both coroutines wait for the end of the frame first.
            photo.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            photo.Apply ();

            byte[] bytes = photo.EncodeToPNG ();
            // The temporary texture is destroyed after encoding, so every capture releases its own
            // texture.
            UnityEngine.Object.Destroy(photo);
            return bytes;
        }
        public void CaptureScreenshot(string fileName, Call onDone)
        {
            StartCoroutine(ScreenshotEncode(fileName, onDone));
        }

        IEnumerator ScreenshotEncode(string fileName, Call onDone)
        {
            // wait for graphics to render
            yield return new WaitForEndOfFrame();

            // The PNG is written synchronously. If the write throws, the coroutine stops and
            // onDone is not called.
            System.IO.File.WriteAllBytes(fileName, CaptureScreenshotBytes());

            onDone.Process();
        }

        // Update is called once per frame
        public void Update ()
        {
            // An index loop is used because entries are removed in place. The i-- after RemoveAt
            // stops the next entry from being skipped. For example, with three requests where the
            // first is done: it is removed at i=0, i drops to -1 and then steps to 0, so the
            // former second request is checked next.
            for(int i=0 ; i < mRequests.Count ; i++)
            {
                var request = mRequests[i];
                // The error is checked first, so a request with an error goes to the failed
                // callback even if isDone is also true.
                if (!string.IsNullOrEmpty(request.www.error))
                {                    
                    log.Error("Could not download from ", request.www.url, " with id: ", request.id, ", is Done: ", request.www.isDone, ", bytes downloaded: ", request.www.bytesDownloaded, " | ERROR: ", request.www.error);
                    if (request.failed != null) {
                        // The loop reads Count on every pass. A request that a callback queues
                        // through Load is therefore examined in this same frame.
                        request.failed(request);
                    }
                    
                    mRequests.RemoveAt(i);
                    i--;
                }
                else if (request.www.isDone)
                {
                    if (request.success != null)
                    {
                        request.success(request);
                    }
                    
                    mRequests.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Custom format; each value is URL-escaped.
        /// </summary>
        public string BuildUrlWithGetParams(string baseurl, Dictionary<string, string> getParams)
        {
            var sb = StringUtil.EmptyStringBuilder;
            sb.Append(baseurl);
            var first = true;
            foreach (KeyValuePair<string, string> param in getParams)
            {
                // The first pair is preceded by '?' and each later pair by '&', in the
                // dictionary's enumeration order. Only values are URL-escaped; keys are appended
                // as given. For example, base B with a=1 and b=2 gives "B?a=1&b=2".
                if (first)
                {
                    first = false;
                    sb.Append("?").Append(param.Key).Append("=").Append(WWW.EscapeURL(param.Value));
                }
                else
                {
                    sb.Append("&").Append(param.Key).Append("=").Append(WWW.EscapeURL(param.Value));
                }
            }

            var url = sb.ToString();
            log.Info("BuildUrlWithGetParams result: ", url);
            return url;
        }

        public void SpawnExternalUrl(string url)
        {
            // The stack trace is logged with the URL to show which caller opened it.
            log.Info("SpawExternalUrl: ", url, "\n", System.Environment.StackTrace);
            Application.OpenURL(url);
        }

        public void RunDNSTest()
        {
            log.Info("RunDNSTest");
            // A call made while a test is still pending is ignored by DNSTest.Run.
            mDnsTest.Run();
        }
    }

    /// <summary>
    /// Resolves a fixed set of hostnames and logs which ones fail, sending a remote report when any
    /// fail.
    /// </summary>
    public class DNSTest : SyviTia
    {
        /// <summary>
        /// Logs under the WebService class rather than its own type.
        /// </summary>
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(WebService));

        /// <summary>
        /// Set from Run until the last lookup answers, which blocks overlapping runs.
        /// </summary>
        private bool mActive;
        private int mPendingDNSTestCount;
        private int mTotalDNSTestCount;

        private List<string> mSuccessfulDNSTests;
        private List<string> mFailedDNSTests;

        public DNSTest()
        {
        }

        public void Run()
        {
            if (mActive)
            {
                return;
            }

            mActive = true;
            // Both counts must equal the number of AddTest calls below, which is ten. Completion
            // fires when the pending count reaches zero.
            mPendingDNSTestCount = 10;
            mTotalDNSTestCount = 10;
            mSuccessfulDNSTests = new List<string>();
            mFailedDNSTests = new List<string>();

            AddTest("www.google.com");
            AddTest("www.studio.example");

            AddTest("battle01.prod.studio.example");
            AddTest("battle02.prod.studio.example");
            AddTest("battle03.prod.studio.example");
            AddTest("battle04.prod.studio.example");
            AddTest("monolith01.prod.studio.example");
            AddTest("monolith02.prod.studio.example");
            AddTest("monolith03.prod.studio.example");
            AddTest("monolith04.prod.studio.example");
        }

        private void AddTest(string host)
        {
            // Each callback decrements the pending count. It then records the host as passed
            // together with its address, or as failed when no address came back.
            Singleton<Services>.Inst.WebService.ResolveOneFromHostname(host, Call<string>.Make((ip) => {
                mPendingDNSTestCount--;
                if (string.IsNullOrEmpty(ip))
                {
                    mFailedDNSTests.Add(host);
                }
                else
                {
                    mSuccessfulDNSTests.Add(StringUtil.EmptyStringBuilder.Append(host).Append(" -> ").Append(ip).ToString());
                }

                // Only the callback that brings the count to zero produces the report.
                if (mPendingDNSTestCount == 0)
                {
                    OnDNSTestComplete();
                }
            }));
        }

        private void OnDNSTestComplete()
        {
            // Cleared first so that a new Run is accepted.
            mActive = false;

            if (mFailedDNSTests.Count == 0)
            {
                log.Info("All DNS resolutions passed");
            }
            else
            {
                var count = mFailedDNSTests.Count;
                var pass = string.Join(", ", mSuccessfulDNSTests.ToArray());
                var fail = string.Join(", ", mFailedDNSTests.ToArray());

                log.Info("Hostnames successfully resolved: ", pass);
                log.Info("Hostnames failed to resolve: ", fail);

                // The remote tag embeds the counts. For example, 3 failures out of 10 give "Failed
                // to resolve 3/10 hostnames".
                log.Remote(StringUtil.EmptyStringBuilder.Append("Info.WebServices.DNSResolverTest Failed to resolve ").Append(count.ToString()).Append("/").Append(mTotalDNSTestCount).Append(" hostnames").ToString(), count, " hostnames failed test");
            }
        }
    }
}
