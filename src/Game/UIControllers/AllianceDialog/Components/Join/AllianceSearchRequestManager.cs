/*
 * Queues alliance search requests and sends them one at a time. Request appends to mRequestQueue
 * and sends only when nothing is active; SendNextRequest sends the queue head but leaves it
 * queued. Each reply must go to ResponseOnSearchData. It matches the reply's key to the active
 * request, removes every queued request with that key, builds one AllianceSearchResponse for their
 * callbacks, and sends the next. The four RequestBy methods differ only in key prefix and command,
 * so identical searches share one key and one reply.
 */
using System.Collections.Generic;
using System.Text;
using Game.Comms.Messages;
using Game.Controllers;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.UIControllers.AllianceDialog.Components.Join
{
    public class AllianceSearchRequestManager
        : Singleton<AllianceSearchRequestManager>
    {
        static private Logger log = Log.GetLoggerForClass(typeof(AllianceSearchRequestManager));

        /// <summary>
        /// When this value is passed as the language, the key leaves out its language part.
        /// </summary>
        public static string ALLIANCE_LANGUAGE_NOT_SET = "unset";

        /// <summary>
        /// Display text for the unset language, resolved through Context.Root.Process on each read.
        /// </summary>
        public static string ALLIANCE_LANGUAGE_NOT_SET_STRING { get { return Context.Root.Process("[/s.alliance_language_any]"); } }

        /// <summary>
        /// The request that was sent and awaits its reply, or null. It stays in mRequestQueue until
        /// that reply.
        /// </summary>
        private AllianceSearchRequest mActiveRequest;
        private List<AllianceSearchRequest> mRequestQueue = new List<AllianceSearchRequest>();

        public void ResponseOnSearchData(string searchKey, int index, int totalResults, string results)
        {
            // Replies whose key does not match the active request are ignored.
            if (mActiveRequest.SearchKey == searchKey) {
                mActiveRequest = null;

                AllianceSearchResponse data = null;
                // Walks backward so RemoveAt does not shift entries still to be visited. Every
                // queued request with this key, including ones added after sending, is answered by
                // this one reply.
                for (int i = (mRequestQueue.Count - 1); i >= 0; --i) {
                    AllianceSearchRequest req = mRequestQueue[i];
                    if (req.SearchKey == searchKey) {
                        mRequestQueue.RemoveAt(i);
                        if (req.Callback != null) {
                            // The response is parsed once, and only if some callback remains;
                            // requests with cleared callbacks are just removed.
                            if (data == null) {
                                data = new AllianceSearchResponse(searchKey, index, totalResults, results);
                            }
                            req.Callback.Process(data);
                        }
                    }
                }

                SendNextRequest();
            }
        }

        /// <summary>
        /// Clears the callback and removes the first matching queue entry. An already-active
        /// request stays in mActiveRequest, so nothing else is sent until its reply arrives.
        /// </summary>
        public void CancelRequest(AllianceSearchRequest request)
        {
            if (request == null) return;

            request.ClearCallback();

            for (int i = 0, c = mRequestQueue.Count; i < c; ++i) {
                if (mRequestQueue[i] == request) {
                    mRequestQueue.RemoveAt(i);
                    return;
                }
            }
        }

        public AllianceSearchRequest RequestByName(string searchString, int index, int count, int membersMin, int membersMax, string language, Lib.Core.Process.Call<AllianceSearchResponse> callback) 
        {
            // The key joins type letter, index, count and search text with '-', then adds member
            // bounds and language. E.g. ("abc", 0, 100, 5, -1, "unset") gives "N0-100-abc-5"; with
            // membersMax 20 it gives "N0-100-abc-5-20".
            StringBuilder sb = StringUtil.EmptyStringBuilder.Append('N').Append(index).Append('-').Append(count).Append('-').Append(searchString);
            // A membersMax of -1 or below means no upper bound; in that case membersMin is added
            // only when it is above 0.
            if (membersMax > -1) {
                sb.Append("-").Append(membersMin).Append("-").Append(membersMax);
            }
            else if (membersMin > 0) {
                sb.Append("-").Append(membersMin);
            }
            if (language != AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET) {
                sb.Append("-").Append(language);
            }

            string key = sb.ToString();
            string command = AllianceMessage.AllianceClient2BaseFindByName(index, count, membersMin, membersMax, language, searchString).ToString();

            return Request(key.ToString(), command, callback);
        }

        public AllianceSearchRequest RequestByTag(string searchString, int index, int count, int membersMin, int membersMax, string language, Lib.Core.Process.Call<AllianceSearchResponse> callback) 
        {
            // Same key layout as RequestByName with prefix 'T', so name and tag searches for the
            // same text never share a reply.
            StringBuilder sb = StringUtil.EmptyStringBuilder.Append('T').Append(index).Append('-').Append(count).Append('-').Append(searchString);
            if (membersMax > -1) {
                sb.Append("-").Append(membersMin).Append("-").Append(membersMax);
            }
            else if (membersMin > 0) {
                sb.Append("-").Append(membersMin);
            }
            if (language != AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET) {
                sb.Append("-").Append(language);
            }

            string key = sb.ToString();
            string command = AllianceMessage.AllianceClient2BaseFindByTag(index, count, membersMin, membersMax, language, searchString).ToString();

            return Request(key.ToString(), command, callback);
        }

        public AllianceSearchRequest RequestByPlanet(int index, int count, int membersMin, int membersMax, string language, Lib.Core.Process.Call<AllianceSearchResponse> callback) 
        {
            // Uses the home planet in place of search text, with prefix 'P'.
            StringBuilder sb = StringUtil.EmptyStringBuilder.Append('P').Append(index).Append('-').Append(count).Append('-').Append(Singleton<RootView>.Inst.HomePlanet);
            if (membersMax > -1) {
                sb.Append("-").Append(membersMin).Append("-").Append(membersMax);
            }
            else if (membersMin > 0) {
                sb.Append("-").Append(membersMin);
            }
            if (language != AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET) {
                sb.Append("-").Append(language);
            }

            string key = sb.ToString();
            string command = AllianceMessage.AllianceClient2BaseFindByPlanet(index, count, membersMin, membersMax, language).ToString();

            return Request(key.ToString(), command, callback);
        }

        public AllianceSearchRequest RequestBySector(int index, int count, int membersMin, int membersMax, string language, Lib.Core.Process.Call<AllianceSearchResponse> callback) 
        {
            // Uses the home sector in place of search text, with prefix 'S'.
            StringBuilder sb = StringUtil.EmptyStringBuilder.Append('S').Append(index).Append('-').Append(count).Append('-').Append(Singleton<RootView>.Inst.HomeSector);
            if (membersMax > -1) {
                sb.Append("-").Append(membersMin).Append("-").Append(membersMax);
            }
            else if (membersMin > 0) {
                sb.Append("-").Append(membersMin);
            }
            if (language != AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET) {
                sb.Append("-").Append(language);
            }

            string key = sb.ToString();
            string command = AllianceMessage.AllianceClient2BaseFindBySector(index, count, membersMin, membersMax, language).ToString();

            return Request(key.ToString(), command, callback);
        }

        private void SendNextRequest()
        {
            // Nothing is sent while a request is active; the head stays queued until its reply
            // removes it.
            if (mActiveRequest == null && mRequestQueue.Count > 0) {
                mActiveRequest = mRequestQueue[0];
                mActiveRequest.Send();
            }
        }

        private AllianceSearchRequest Request(string searchKey, string command, Call<AllianceSearchResponse> callback)
        {
            AllianceSearchRequest req = new AllianceSearchRequest(searchKey, command, callback);
            mRequestQueue.Add(req);

            // Only a request added to an idle manager goes out at once; later ones wait for
            // ResponseOnSearchData.
            if (mActiveRequest == null) {
                SendNextRequest();
            }

            return req;
        }
    }
}
