using System;
using System.Collections.Generic;


using Game.Descriptor.Achievements;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine.Utils;

namespace Game.Comms.Platform.Implementation
{
    public class PlatformComms : Disposable
    {
        private static Logger log = Log.GetLoggerForClass(typeof(PlatformComms));

        /// <summary>
        /// The counter is static, so ids are unique across every PlatformComms instance. It is not
        /// thread-safe, and each read of UniqueResponseId uses up one id.
        /// </summary>
        private static int sUniquePlatformResponseId = 0;

        protected int UniqueResponseId
        {
            get
            {
                // The post-increment hands out 0, 1, 2 and so on.
                return sUniquePlatformResponseId++;
            }
        }

        /// <summary>
        /// Current platform responses that are waiting for craziness from the platform interop.
        /// </summary>
        private readonly List<IPendingPlatformResponse> mPlatformResponse = new List<IPendingPlatformResponse>();

        private interface IPendingPlatformResponse
        {
            int ResponseId { get; }
            void SendResponse(object data);
        }

        /// <summary>
        /// Used to hold a callback for a platform response that will trigger the '2-step' call process. This is called when
        /// the game issues an asynchronous call to the native platforms (like FB) that will not return an immediate value. The
        /// return results come at some later time. For example if the game calls into native FB requesting the player's friend list, it will
        /// have to wait until the response from native Facebook comes back before it can process the result and set it in the appropriate game
        /// object (like the PlatformManager so that all the other native message comms responsibilities still work).
        /// </summary>
        private sealed class PendingPlatformResponse<T> : SyviTia, IPendingPlatformResponse where T : class
        {
            private readonly int mResponseId;
            private readonly Call<T> mCallback;

            internal PendingPlatformResponse(int id, Call<T> callback)
            {
                // A null callback would only fail later in SendResponse, so the assert flags it at
                // the point of registration.
                DebugUtils.Assert(callback != null, "Callback must not be null");
                mResponseId = id;
                mCallback = callback;
            }

            public int ResponseId
            {
                get { return mResponseId; }
            }

            public void SendResponse(object data)
            {
                // A null response is allowed; the cast to T passes null through.
                DebugUtils.Assert(data is T || data == null, "Response data is of invalid type. Expected: ", typeof(T).FullName, ", Received: ", (data == null) ? "null" : data.GetType().FullName);
                mCallback.Process((T) data);
            }
        }

        /// <summary>
        /// Adds a new response callback to handle the response state from native. This keeps track of the callback
        /// and the sequence id so that we can pair up the native response with the request on the native side.
        /// </summary>
        protected void QueuePlatformResponseCall<T>(int responseId, Call<T> callback) where T : class
        {
            mPlatformResponse.Add(new PendingPlatformResponse<T>(responseId, callback));
        }

        /// <summary>
        /// Pairs up a platform response with its corresponding callback based on the sequence id
        /// and passes the response along with a post status to the callback for further processing.
        /// </summary>
        /// <param name="responseId">The id for this response (from native)</param>
        /// <param name="data">The data returned from native.</param>
        protected void TriggerPlatformResponse(int responseId, Object data)
        {
            // Callback objects can unregister during playback, so we need to be careful here
            for (int i = 0; i < mPlatformResponse.Count; ++i)
            {
                IPendingPlatformResponse response = mPlatformResponse[i];
                if (response.ResponseId == responseId)
                {
                    try
                    {
                        response.SendResponse(data);
                    }
                    catch (Exception ex)
                    {
                        // A throwing callback is logged, and its entry is still removed below, so
                        // it is never retried.
                        log.Remote("CRITICAL.MobilePlatformComms.TriggerPlatformResponse", "Exception thrown processing platform response: ", ex);
                    }
                    mPlatformResponse.RemoveAt(i);
                    // Stepping back keeps the index on the element that shifted into the removed
                    // slot.
                    --i;
                }
            }
        }

        /// <summary>
        /// Allows platforms to pre-process responses prior to sending to the calback.
        /// </summary>
        /// <param name="response">The platform response.</param>
        /// <returns>The processed version of the platform response.</returns>
        protected virtual Object PreProcessResponse(Object response)
        {
            return response;
        }

        /// <summary>
        /// Attempts to unmarshell the JSON data to the test type. If successful handles response to the platform.
        /// If the response was deserialized a positive result is returned, otherwise false.
        /// </summary>
        protected bool TriggerPlatformJSONResponse<T>(int responseId, string jsonData) where T : class
        {
            // A null result covers both bad JSON and an empty string, and in that case no response
            // is triggered.
            T result = JSONUtils.DeserialiseStr<T>(jsonData);
            if (result == null)
            {
                log.Error("Failed to parse achievement plugin response JSON: ", jsonData);
                return false;
            }

            // Convert server to client values as pert he platform
            result = (T) PreProcessResponse(result);
            if (result == null)
            {
                log.Error("PreProcessResponse returned a null object");
                return false;
            }

            TriggerPlatformResponse(responseId, result);
            return true;
        }

        /// <summary>
        /// Register the appboy push notifications - implementation is optional for the platform to override as desired.
        /// </summary>
        public virtual void RegisterAppboyNotifications() { }

        public virtual void SetAppboyUserid(string appboyUserid) { }

        public virtual void SetAppboyEmail(string email) { }

        public virtual void SetAppboySubscribeToNotifs(bool subscribe) { }

        public virtual void SetSenderId()
        { }
    }
}
