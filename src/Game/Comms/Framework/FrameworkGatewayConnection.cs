/*
 * Sends requests to the framework service over the gateway provider and routes each response back
 * to the callback registered for it. Send numbers every outgoing call from a counter kept per
 * instance, stores the callback in mPendingCalls under that number, and then hands the request to
 * the provider. OnFrameworkMessage is subscribed in the constructor; it looks up the number in
 * each incoming message, removes the entry and delivers a FrameworkResponse. The public endpoint
 * methods differ only in the endpoint name and in whether their input goes in the params array or
 * in the data string. Dispose unsubscribes from the provider and forgets every pending callback.
 */
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Comms;

namespace Game.Comms.Framework
{
	/// <summary>
	/// Calls the endpoints of the framework service through the gateway. Each call goes out with a
	/// correlation id of its own; the response that carries it back is handed to that call's
	/// callback as a FrameworkResponse, once. Responses to the repeating keep-alive ("-1") and to
	/// calls without a callback are dropped.
	/// </summary>
	public class FrameworkGatewayConnection : GameGatewayConnection
	{
		private static Logger log = Log.GetLoggerForClass(typeof(FrameworkGatewayConnection));

		/// <summary>
		/// Callbacks still waiting for a response, keyed by correlation id. An entry is added only
		/// when a callback is given. It is removed as soon as its response arrives, or together
		/// with all others in Dispose.
		/// </summary>
		private Dictionary<string, Call<FrameworkResponse>> mPendingCalls = new Dictionary<string, Call<FrameworkResponse>>();
		/// <summary>
		/// This is the last id handed out. Send increments it before use, so the first call gets
		/// "1" and ids do not repeat within one instance.
		/// </summary>
		private int mLastCorrelationId;

		public FrameworkGatewayConnection(GameServiceProvider gatewayComms) : base(gatewayComms)
		{
			// Subscribing here routes responses from construction on. Dispose removes this handler
			// again.
			mGatewayProvider.OnFrameworkMessage += OnFrameworkMessage;
		}

		public override void Dispose()
		{
			if (mGatewayProvider != null)
			{
				mGatewayProvider.OnFrameworkMessage -= OnFrameworkMessage;
			}
			// Callbacks of calls still in flight are dropped without being called, so their
			// callers never get a response.
			mPendingCalls.Clear();
			base.Dispose();
		}

		/// <summary>
		/// Sends endpoint with its params and data; returns the call's correlation id, or null when
		/// the connection is disposed.
		/// </summary>
		private string Send(string endpoint, string[] paramData, string data, Call<FrameworkResponse> callback)
		{
			if (mGatewayProvider == null)
			{
				log.Warn("Comms have been disposed. Dropped framework call ", endpoint);
				return null;
			}

			// Pre-increment: with mLastCorrelationId at 4, this call gets "5".
			string correlationId = (++mLastCorrelationId).ToString();
			// Without a callback nothing is stored, so the response to this call finds no entry
			// and OnFrameworkMessage ignores it.
			if (callback != null)
			{
				mPendingCalls[correlationId] = callback;
			}
			log.Info("SendFrameworkMessage[", correlationId, "] ", endpoint);
			// The callback is registered before the message goes out, so a response can never
			// arrive ahead of its entry.
			mGatewayProvider.SendFrameworkMessage(correlationId, endpoint, paramData, data);
			return correlationId;
		}

		private void OnFrameworkMessage(string correlationId, bool successful, string data)
		{
			Call<FrameworkResponse> callback;
			// Messages that have no id, or whose id was already answered or never registered, stop
			// here.
			if (correlationId == null || !mPendingCalls.TryGetValue(correlationId, out callback))
			{
				return;
			}
			// The entry is removed before the callback runs. A repeated message with the same id
			// is then ignored, and the callback fires at most once even if it throws.
			mPendingCalls.Remove(correlationId);

			FrameworkResponse response;
			response.Successful = successful;
			response.Data = data;
			callback.Process(response);
		}

		public RepeatingSendHandle KeepAliveRepeating(float interval)
		{
			// This keep-alive goes straight to the provider's repeating send rather than through
			// Send. It therefore takes no id from the counter and registers no callback.
			if (mGatewayProvider == null)
			{
				return RepeatingSendHandle.Empty;
			}
			return mGatewayProvider.SendFrameworkMessageRepeating(interval, "keepAlive");
		}

		public void GetSettings(Call<FrameworkResponse> callback)
		{
			Send("getSettings", null, null, callback);
		}

		public void SetSettings(string json, Call<FrameworkResponse> callback)
		{
			Send("setSettings", null, json, callback);
		}

		public void SetLanguage(string json, Call<FrameworkResponse> callback)
		{
			Send("setLanguage", null, json, callback);
		}

		/// <summary>
		/// This call passes no callback, so whatever the service replies is discarded.
		/// </summary>
		public void SetPush(string json)
		{
			Send("setPush", null, json, null);
		}

		public void PutAuthorisationCode(string json, Call<FrameworkResponse> callback)
		{
			Send("putAuthorisationCode", null, json, callback);
		}

		public void GetPlayerAvatar(Call<FrameworkResponse> callback)
		{
			Send("getPlayerAvatar", null, null, callback);
		}

		/// <summary>
		/// Uploads the avatar image, base64 encoded; returns the call's correlation id.
		/// </summary>
		public string SetPlayerAvatar(string base64Image, Call<FrameworkResponse> callback)
		{
			return Send("setPlayerAvatar", null, base64Image, callback);
		}

		public void GetFriendsData(Call<FrameworkResponse> callback)
		{
			Send("getFriendsData", null, null, callback);
		}

		public void PostFriendsData(string friendIds, Call<FrameworkResponse> callback)
		{
			Send("postFriendsData", null, friendIds, callback);
		}

		public void GetInviteCode(Call<FrameworkResponse> callback)
		{
			Send("getInviteCode", null, null, callback);
		}

		public void CheckInviteCode(string code, Call<FrameworkResponse> callback)
		{
			// The code travels in the params array, not in the data string that the JSON endpoints
			// use.
			Send("checkInviteCode", new string[] { code }, null, callback);
		}

		public void PutInviteCode(string code, Call<FrameworkResponse> callback)
		{
			Send("putInviteCode", new string[] { code }, null, callback);
		}

		public void GetActiveLinks(Call<FrameworkResponse> callback)
		{
			Send("getActiveLinks", null, null, callback);
		}

		public void GetValidLinks(Call<FrameworkResponse> callback)
		{
			Send("getValidLinks", null, null, callback);
		}

		/// <summary>
		/// Asks for the base of the account that the given credentials sign in to.
		/// </summary>
		public void GetAccountLink(string platform, string authType, string authData, string devicePlatform, Call<FrameworkResponse> callback)
		{
			Send("getAccountLink", new string[] { platform, authType, authData, devicePlatform }, null, callback);
		}

		public void PutAccountLink(string json, Call<FrameworkResponse> callback)
		{
			Send("putAccountLink", null, json, callback);
		}

		public void GetGoogleSKUs(Call<FrameworkResponse> callback)
		{
			Send("getGoogleSKUs", null, null, callback);
		}

		public void PutGooglePayment(string json, Call<FrameworkResponse> callback)
		{
			Send("putGooglePayment", null, json, callback);
		}

		public void PostGooglePayment(string json, Call<FrameworkResponse> callback)
		{
			Send("postGooglePayment", null, json, callback);
		}

		public void PostFacebookPricing(string json, Call<FrameworkResponse> callback)
		{
			Send("postFacebookPricing", null, json, callback);
		}

		public void PutFacebookPayment(string json, Call<FrameworkResponse> callback)
		{
			Send("putFacebookPayment", null, json, callback);
		}

		public void PostBELVORAPricing(string json, Call<FrameworkResponse> callback)
		{
			Send("postBELVORAPricing", null, json, callback);
		}

		public void PutBELVORAPayment(string json, Call<FrameworkResponse> callback)
		{
			Send("putBELVORAPayment", null, json, callback);
		}

		public void PostDHUnionPricing(string json, Call<FrameworkResponse> callback)
		{
			Send("postDHUnionPricing", null, json, callback);
		}

		public void PutDHUnionPayment(string json, Call<FrameworkResponse> callback)
		{
			Send("putDHUnionPayment", null, json, callback);
		}
	}
}
