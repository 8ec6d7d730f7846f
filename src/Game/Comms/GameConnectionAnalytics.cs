/*
 * Records connection-funnel entries for analytics. Each hostname-resolve or connect attempt
 * appends one ConnectFunnel to a shared list and increments its own counter. GetData hands back
 * that list, but first empties it and sends a remote log line when more than five resolves or more
 * than twenty connects have been logged since construction.
 */
namespace Game.Comms
{
	using System.Collections.Generic;

	public class GameConnectionAnalytics
	{
		/////////////////////////////////////////////////////////////////////
		#region CLASS VARS
		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass( typeof(GameConnectionAnalytics) );

		/// <summary>
		/// Stage labels written into each record's stage field: resolve records use the first and
		/// connect records the second.
		/// </summary>
		private const string STAGE_HOSTNAME_RESOLVE = "resolve";
		private const string STAGE_CONNECT = "connect";

		/// <summary>
		/// Limits checked in GetData with a strict greater-than, so five resolves still report and
		/// the sixth suppresses the data.
		/// </summary>
		private const int MAX_RESOLVE_COUNT = 5;
		private const int MAX_CONNECT_COUNT = 20;

		private int mResolveCounter = 0;
		private int mConnectCounter = 0;

		private List<com.belvora.net.proto.ConnectFunnel> mFunnelList = new List<com.belvora.net.proto.ConnectFunnel>();
		#endregion CLASS VARS

		/////////////////////////////////////////////////////////////////////
		#region FUNCTIONS
		public GameConnectionAnalytics() 
		{
		}

		public List<com.belvora.net.proto.ConnectFunnel> GetData()
		{
			// rc is the stored list itself, not a copy, so Clear below also discards the recorded
			// entries, and the caller receives the live list that later Log_ calls keep appending
			// to.
			List<com.belvora.net.proto.ConnectFunnel> rc = mFunnelList;
			
			if( mResolveCounter > MAX_RESOLVE_COUNT )
			{
				// make sure this event is not spammed.
				log.Remote
				(
					"GameConnectionAnalytics.Resolve.Error Too Many Resolves",
					"ResolveStage was logged ", mResolveCounter, " times. Nothing has been sent to Analytics"
				);
				
				rc.Clear();
			}
			
			if( mConnectCounter > MAX_CONNECT_COUNT )
			{
				// make sure this event is not spammed.
				log.Remote
				(
					"GameConnectionAnalytics.Connect.Error Too Many Connects",
					"ConnectStage was logged ", mConnectCounter, " times. Nothing has been sent to Analytics"
				);
				
				rc.Clear();                
			}

			return rc;
		}

		public void Log_HostnameResolveStage( bool result, string hostname, string[] ips )
		{
			log.Trace( "Log_HostnameResolveStage result: ", result, ", hostname: ", hostname );
			++mResolveCounter;

			com.belvora.net.proto.ConnectFunnel funnel = new com.belvora.net.proto.ConnectFunnel();
			funnel.stage = STAGE_HOSTNAME_RESOLVE;
			funnel.result = result;
			funnel.hostname = hostname;

			// Addresses are kept only for a successful resolve with at least one entry, joined by
			// commas, so {"a","b"} becomes "a,b"; in every other case ip is null.
			if( result && ips != null && ips.Length > 0 )
			{
				funnel.ip = string.Join(",", ips );
				log.Trace( "IPs: ", funnel.ip );
			}
			else
			{
				funnel.ip = null;
				log.Trace( "IPs: null" );
			}

			mFunnelList.Add( funnel );
		}

		public void Log_ConnectStage(  bool result, string ip, string hostname  )
		{
			log.Trace( "Log_ConnectStage result: ", result, ", IP: ", ip, ", Hostname: ", hostname );
			++mConnectCounter;

			com.belvora.net.proto.ConnectFunnel funnel = new com.belvora.net.proto.ConnectFunnel();		
			funnel.stage = STAGE_CONNECT;
			funnel.result = result;
			funnel.hostname = hostname;
			funnel.ip = ip;

			mFunnelList.Add( funnel );
		}
		#endregion FUNCTIONS
		/////////////////////////////////////////////////////////////////////
	}
}
