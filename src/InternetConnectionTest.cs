using UnityEngine;
using Lib.Core;
using System.Collections.Generic;
using System;
using Lib.Core.Logging;

public class InternetConnectionTest : SyviTia {

	private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(InternetConnectionTest));

	public enum TestState {
		Inactive,
		Working,
		Successful,
		Failed
	}

	private const int NUM_SERVERS_TO_PING_TEST				= 3;
	
	public int TestTimeMillis								= -1;			// -1 for not tested yet :]
	
	private List<Ping> mInternetTest						= new List<Ping>();

	//List of IP addresses to test						
	private List<string> mInternetPingTests					= new List<string> { "8.8.8.8", "4.2.2.1", "4.2.2.2", "198.41.0.4", "192.228.79.201", "192.33.4.12", "199.7.91.13", "192.203.230.10", "192.5.5.241", "128.63.2.53", "192.36.148.17", "192.58.128.30", "193.0.14.129", "199.7.83.42", "202.12.27.33" };

	public InternetConnectionTest() {
		
	}	

	public void Init() {
		
		log.Info("InternetCheck Setup Started");

		if (NUM_SERVERS_TO_PING_TEST > mInternetPingTests.Count) {
			log.Info("NUM_SERVERS_TO_PING_TEST is greater than the number of IPs to PING");
		}

		TestTimeMillis = -1;
		// The seed is minute times second, so it is zero during any minute's first second or the
		// hour's first minute.
		int newSeed = DateTime.UtcNow.Minute * DateTime.UtcNow.Second;
		UnityEngine.Random.seed = newSeed;
		
		// Picks servers at random without repeats until three pings are started or the list runs
		// out; an address whose Ping throws is dropped from the list and not picked again.
		while(mInternetPingTests.Count > 0) {

			//Pick an IP address from the list at random
			int targetIPAddressIndex = UnityEngine.Random.Range(0, mInternetPingTests.Count);

			string targetIPAddress = mInternetPingTests[targetIPAddressIndex];
			log.Info("Internet Test. Ping: ", targetIPAddress);			
			try {
				Ping pingItem = new Ping(targetIPAddress);

				//Remove from pingTest results list
				mInternetPingTests.RemoveAt(targetIPAddressIndex);
				mInternetTest.Add(pingItem);
				
				if (mInternetTest.Count == NUM_SERVERS_TO_PING_TEST) {
					break;
				}
			} catch (Exception e) {
				log.Remote("PING FAILED", "Caught exception on Ping(ip) - ", e);
				mInternetPingTests.RemoveAt(targetIPAddressIndex);
			}
		}
		 
		log.Info("InternetCheck Setup Finished");
	}
	
	public void Init(string ipaddress) {
		log.Info("Init with single IP Address target: ", ipaddress);

		TestTimeMillis = -1;
		Ping pingItem = new Ping(ipaddress);
		
		mInternetTest.Add(pingItem);
	}

	public TestState Update() {

		// With no pings left, every one failed or none could be started.
		if (mInternetTest != null && mInternetTest.Count == 0) {
			return TestState.Failed;
		}

		//Iterate backwards since entries will be removed for ping timeouts (time is negative for those)
		for (int i = mInternetTest.Count - 1; i >= 0; i--) {		
			Ping ping = mInternetTest[i];
			if (ping.isDone) {
				log.Info("Internet Test. Ping Response: ", ping.ip, " with Time: ", ping.time);
				
				// A finished ping with a non-positive time counts as a timeout; the first positive
				// time ends the test as successful.
				if (ping.time > 0) {
					log.Info("Ping is valid time");
					TestTimeMillis = ping.time;
					return TestState.Successful;
				} else {
					log.Warn("Ping is NOT valid");
					mInternetTest.RemoveAt(i);
				}
			}

		}
		
		return TestState.Working;
	}
	
	/// <summary>
	/// After Dispose the list is null, so Update must not be called again.
	/// </summary>
	public void Dispose() {

		foreach (Ping ping in mInternetTest) {
			ping.DestroyPing();
		}
		mInternetTest = null;
	}
}
