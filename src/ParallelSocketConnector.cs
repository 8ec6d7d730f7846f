/*
 * Connects to a server by trying each address family of its addresses at once and reporting one
 * result to the callback given to the constructor. Start either resolves the hostname or, when the
 * hostname reads "error", uses only the fallback IP. The parsed addresses are grouped into one
 * bucket per address family, and one SocketConnector per bucket is started. Every connector
 * reports back to OnConnectorComplete: a success is passed on straight away, while a failure is
 * passed on only once every connector of the round has failed. The IP and port indexes of a
 * success are kept as the starting offsets for the next Connect, and Continue starts a new round
 * on the same connectors until Cleanup stops them.
 */
using Lib.Core.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

public class ParallelSocketConnector : Game.Entity.Base.BaseObject
{
	private const int TIMEOUT					= 5000;
	private const int TIMEOUT_INCREMENT			= 2000;
	private const int TIMEOUT_MAX				= 12000;

	private SocketConnector[] 						mActiveConnectors;
	/// <summary>
	/// Counts the failed reports in the current round and is compared with mActiveConnectors.Length
	/// to decide when every connector has failed.
	/// </summary>
	private int										mFailedConnectorCount;

	private string									mLogTag		= string.Empty;
	
	// Used to maintain the connection index
	private int										mSuccessfulIpOffset;
	/// <summary>
	/// Taken from a successful result and passed as the starting offsets on the next Connect; both
	/// are zero before the first success.
	/// </summary>
	private int 									mSuccessfulPortOffset;
	private Lib.Core.Process.Call<SocketConnector.SocketDescOut>	mCallback;

	/// <summary>
	/// Holds one array of address strings per address family, in the order the dictionary
	/// enumerates them.
	/// </summary>
	private string[][] mIpBuckets;
	private int[]									mPorts;
	private string 									mHostname	= string.Empty;
	private string 									mFallbackIP = string.Empty;
	private bool 									mEncrypted 	= true;

	public string AnalyticHostname					= string.Empty;
	public Game.Comms.GameConnectionAnalytics Analytics;

	public ParallelSocketConnector(string logTag, string hostname, string fallbackIp, int[] ports, bool encrypted, Lib.Core.Process.Call<SocketConnector.SocketDescOut> callback)
	{
		mLogTag 		= logTag;
		mCallback 		= callback;

		mHostname 		= hostname;
		AnalyticHostname  = hostname;
		mFallbackIP 	= fallbackIp;
		mPorts 			= ports;
		mEncrypted 		= encrypted;
	}
	private static readonly Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass (typeof(ParallelSocketConnector));
	public void Start()
	{
		// The match ignores case, so "Error" lowers to "error" and CompareTo returns 0; this
		// branch skips resolution and passes an empty hostname on to EndResolve.
		if ( !string.IsNullOrEmpty( mHostname ) && mHostname.ToLower().CompareTo( "error" ) == 0 )
		{
			log.Remote("Service.Status.InvalidData Hostname", "Hostname received from Service/Status is ", mHostname);
			if ( !string.IsNullOrEmpty( mFallbackIP ) )
			{
				EndResolve(new string[] { mFallbackIP }, string.Empty);
			}
			else
			{
				Fail();
			}
			return;
		}

		// EndResolve receives the resolved addresses together with the hostname bound into the
		// call.
		Lib.Core.Utils.Singleton<Lib.Core.Utils.Services>.Inst.WebService.ResolveHostName(mHostname, Lib.Core.Process.Call<string[]>.Make(EndResolve, mHostname));
	}

	private void EndResolve(string[] ips, string hostname)
	{
		log.Trace(mLogTag, " EndResolve for hostname: ", hostname);
		// An empty result is logged but does not end the attempt, because a fallback IP can still
		// give a usable bucket below.
		if(ips == null || ips.Length == 0) 
		{
			log.Error(mLogTag, " EndResolve no ip address resolved. object: ", ips);
			AnalyticHostname = string.Empty;
			if (Analytics != null)
			{
				Analytics.Log_HostnameResolveStage(false, hostname, null);
			}
		}

		if(!SplitIPsBasedOnAddressFamily(ips, mFallbackIP))
		{
			log.Error( mLogTag," Could not parse and resolved IPs or fallback IP");
			Fail();
		}
		else
		{
			Connect();
		}
	}

	// returns false if no usable IP address
	private bool SplitIPsBasedOnAddressFamily(string[] input, string fallbackIp)
	{
		// Treating null as empty lets the fallback IP alone decide the result.
		if (input == null)
		{
			input = new string[] { };
		}

		log.Info(mLogTag, " SplitIPsBasedOnAddressFamily Number of Resolved IPs:", input.Length, ", FallbackIP: ", fallbackIp);
		Dictionary<AddressFamily, List<string>> addressFamily = new Dictionary<AddressFamily, List<string>>();
		bool resolveSucceed = false;

		for (int i = 0; i < input.Length; i++)
		{
			string ipString = input[i];
			IPAddress ipAddress;
			if (IPAddress.TryParse(ipString, out ipAddress))
			{
				if (!addressFamily.ContainsKey(ipAddress.AddressFamily))
				{
					addressFamily[ipAddress.AddressFamily] = new List<string>();
				}

				// Duplicates are dropped within a family, so two identical IPv4 strings give one
				// entry.
				if (!addressFamily[ipAddress.AddressFamily].Contains(ipString))
				{
					addressFamily[ipAddress.AddressFamily].Add(ipString);
				}

				resolveSucceed = true;
			}
		}

		// Only resolved addresses count for this analytics call; a fallback-only success is not
		// logged here.
		if (resolveSucceed && Analytics != null)
		{
			Analytics.Log_HostnameResolveStage(true, AnalyticHostname, input);
		}

		IPAddress fallbackIpAddress;
		// The fallback is appended after the resolved addresses of its family unless it is already
		// listed.
		if (!string.IsNullOrEmpty(fallbackIp) && IPAddress.TryParse(fallbackIp, out fallbackIpAddress))
		{
			if (!addressFamily.ContainsKey(fallbackIpAddress.AddressFamily))
			{
				addressFamily[fallbackIpAddress.AddressFamily] = new List<string>();
			}

			if (!addressFamily[fallbackIpAddress.AddressFamily].Contains(fallbackIp))
			{
				addressFamily[fallbackIpAddress.AddressFamily].Add(fallbackIp);
			}

			resolveSucceed = true;
		}

		if (resolveSucceed)
		{
			// mIpBuckets is replaced only on success; for example, two IPv4 addresses and one IPv6
			// address give two buckets.
			mIpBuckets = new string[addressFamily.Keys.Count][];
			int index = 0;
			foreach (var pair in addressFamily)
			{
				mIpBuckets[index] = pair.Value.ToArray();
				index++;
			}
		}

		return resolveSucceed;
	}

	private void Connect()
	{
		TryConnectInParralel(mHostname, mIpBuckets, mSuccessfulIpOffset, mPorts, mSuccessfulPortOffset);
	}

	private void TryConnectInParralel(string hostname, string[][] ips, int ipOffset, int[] ports, int portOffset)
	{
		bool encrypted = mEncrypted;
		bool beginImmediately = true;

		// Create Socket connection timeout description
		SocketConnector.TimeoutDesc timeoutDesc = new SocketConnector.TimeoutDesc();
		timeoutDesc.TimeoutBegin = TIMEOUT;
		timeoutDesc.TimeoutIncrement = TIMEOUT_INCREMENT;
		timeoutDesc.TimeoutMax = TIMEOUT_MAX;

		// One connector is started per address-family bucket.
		int numThreads = ips.GetLength(0);
		Lib.Core.Process.Call<SocketConnector.SocketDescOut> connectorOnComplete = Lib.Core.Process.Call<SocketConnector.SocketDescOut>.Make(OnConnectorComplete);

		mActiveConnectors = new SocketConnector[numThreads];
		// Resetting the count starts a new round, so failures from an earlier round do not count
		// toward completion.
		mFailedConnectorCount = 0;
		for (int i = 0; i < numThreads; i++)
		{
			// This is the description of the socket client we want to create
			SocketConnector.SocketDescIn socketDescIn = new SocketConnector.SocketDescIn();
			socketDescIn.Hostname = hostname;
			socketDescIn.RemoteIPList = ips[i];
			socketDescIn.IPIndexOffset = ipOffset;
			socketDescIn.PortList = ports;
			socketDescIn.PortIndexOffset = portOffset;

			SocketConnector connector = new SocketConnector(i, socketDescIn, timeoutDesc, connectorOnComplete, beginImmediately, encrypted);
			connector.OnEverySocketConnectFailed += LogSocketFailedToConnectToPort;
			mActiveConnectors[i] = connector;
		}

		for (int i = 0; i < numThreads; i++)
		{
			mActiveConnectors[i].Start();
		}
	}

	private void LogSocketFailedToConnectToPort(string ip)
	{
		if (Analytics != null)
		{
			Analytics.Log_ConnectStage(false, ip, AnalyticHostname);
		}
	}

	/// <summary>
	/// This goes through OnConnectorComplete. When no connectors exist the failure completes at
	/// once; otherwise it counts as one more failed connector.
	/// </summary>
	private void Fail()
	{
		SocketConnector.SocketDescOut result = new SocketConnector.SocketDescOut();
		result.Successful = false;
		OnConnectorComplete(result);
	}

	private void OnConnectorComplete(SocketConnector.SocketDescOut result)
	{
		log.Trace(mLogTag, " OnConnectorComplete ID: ", result.Id, " Successful: ", result.Successful);
		bool complete = false;
		if (result.Successful)
		{
			mSuccessfulIpOffset = result.SuccessfulIPIndex;
			mSuccessfulPortOffset = result.SuccessfulPortIndex;
			complete = true;
		}
		else
		{
			// A null array completes at once without counting. With two connectors, the first
			// failure sets the count to 1 and nothing is reported; the second sets it to 2, and
			// that failed result goes to the callback.
			if (mActiveConnectors == null || ++mFailedConnectorCount >= mActiveConnectors.Length)
			{
				complete = true;
			}
		}

		if (complete)
		{
			// The callback is copied to a local before the null check and the call.
			Lib.Core.Process.Call<SocketConnector.SocketDescOut> callback = mCallback;
			if (callback != null)
			{
				callback.Process(result);
			}
		}
	}

	public void Cleanup()
	{
		for (int i = 0; i < mActiveConnectors.Length; i++)
		{
			mActiveConnectors[i].Stop();
		}

        // Clearing the array makes a later Continue report failure through Fail.
        mActiveConnectors = null;
	}

	public void Continue()
	{
		// Without connectors, either before Connect or after Cleanup, there is nothing to resume,
		// so the caller gets a failed result.
		if (mActiveConnectors == null)
		{
			Fail();
			return;
		}

		// Every connector reports again, so failures from the earlier round are not counted twice.
		mFailedConnectorCount = 0;

		for (int i = 0; i < mActiveConnectors.Length; i++)
		{
			mActiveConnectors[i].Continue();
		}
	}
}
