/*
 * Drives one game-server socket connection. ConnectToServer stores the target and starts a
 * ParallelSocketConnector, and the OnConnectorComplete callback queues each socket it opens.
 * TryNextConnection takes the first queued socket as mConnection under mThreadLock, hooks its
 * events and sends a discovery ping; HandlePong then closes the other queued sockets and raises
 * OnConnected. Update, expected once per frame, polls the response timer and the reachability
 * tests. A missed discovery ping moves on to the next socket, while a long silence sends an
 * investigate ping, and if that also goes unanswered the whole object is disposed. Subclasses
 * provide the actual ping, the buffered-message count and failure handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine;
using Game;
using Game.Comms;

namespace Lib.Engine.Comms
{
	public abstract class GameConnection : Disposable
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(GameConnection));

		#region publics
		public enum PingType 
		{
			DISCOVERY,
			INVESTIGATE,
			KEEPALIVE,
			SAMPLE
		}

		public event Action OnConnected;
		public event Action OnPingResponse;

		public GameConnection()
		{
			mThreadLock = new object();
			UserTriggeredDisconnect = false;
		}

		virtual protected string ConnectionType 
		{ 
			get 
			{ 
				return "[NOT SET]";
			} 
		}

		/// <summary>
		/// Resetting the count re-opens the startup grace period in CheckResponseTimers, which
		/// keeps checking even with the response timer stopped until more than ten frames have
		/// passed.
		/// </summary>
		public void ClearFrameCounter()
		{
			mFrameCounter = 0;
		}

		public bool NetworkStable { get; set;}

		public bool IsConnected
		{
			get { return mConnection != null && mConnection.IsConnected; }
		}

		protected string HostName
		{	
			get { return mHostName; }
		}

		public string RemoteIP
		{
			get { return mRemoteIP; }
		}

		public bool UserTriggeredDisconnect { get; set; }

		public bool ClosedRemotely
		{
			get { return mConnection != null ? mConnection.ClosedRemotely : false; }
		}

		/// <summary>
		/// Counts silent reconnect attempts. HandlePong resets it to zero after a successful
		/// discovery ping, and the setter traces every change.
		/// </summary>
		protected int AttemptingSilentReconnect 
		{
			get 
			{
				return mAttemptingSilentReconnect;
			}
			set
			{
                log.Trace( ConnectionType, " mAttemptingSilentReconnect from ", mAttemptingSilentReconnect, " to ", value);
				mAttemptingSilentReconnect = value;
			}
		}

		abstract public int GetNumBufferedMessages();

		public string ConnectionDetails
		{
			get
			{
				if(mConnection != null)
				{
					return mConnection.ConnectionDetails;
				}

				return string.Empty;
			}
		}
		#endregion

		#region connection

		public void ConnectToServer(string ip, string hostname, int[] ports)
		{
			log.Trace( ConnectionType, "ConnectToServer hostname: ", hostname, ", ip: ", ip );
			mRemoteIP = ip;
			mHostName = hostname;
			mPorts = ports;
			Connect();
		}

		/// <summary>
		/// Drops any current socket first. The connector is created with the host, IP and ports
		/// current at that moment, and later calls reuse it and only Start it again.
		/// </summary>
		virtual protected void Connect()
		{
			DisposeConnection();

			mWaitingForInitialPing = false;

			// Create connector for this attempt
			if( mConnector == null )
			{
				mConnector = new ParallelSocketConnector( ConnectionType, HostName, RemoteIP, mPorts, mIsEncrypted, Lib.Core.Process.Call<SocketConnector.SocketDescOut>.Make( OnConnectorComplete ) );
				mConnector.Analytics = mConnectionAnalytics;
			}

			mConnector.Start();
		}

		public void ForceDispose()
		{
            log.Trace( ConnectionType, " ForceDispose\n", Environment.StackTrace );

			if( mConnection != null )
			{
				mConnection.Dispose();
			}
		}

		/// <summary>
		/// Releases the current socket and moves to the next queued one, or asks the connector for
		/// more when the queue is empty.
		/// </summary>
		protected void Reconnect()
		{
			DisposeConnection();
			TryNextConnection();
		}

		/// <summary>
		/// The field is swapped to null under the lock so other callers see no connection, and the
		/// socket is released outside the lock. Returns true only when there was a socket to
		/// release.
		/// </summary>
		virtual protected bool DisposeConnection()
		{
			IConnection socket;
			lock( mThreadLock )
			{
				socket = mConnection;
				mConnection = null;
			}

			if( socket != null )
			{
				socket.SilentDispose();
				socket.DataReceived -= OnDataReceived;
				socket.Errored -= OnConnectionError;
				socket.Disconnected -= OnDisconnect;
				return true;
			}

			return false;
		}

		#endregion

		#region dispose
		override public void Dispose()
		{
			base.Dispose();
			
			if( mBuffer != null )
			{
				mBuffer.Dispose();
				mBuffer = null;
			}

			if( mConnector != null )
			{
				mConnector.Dispose();
				mConnector = null;
			}

			// Event fields are cleared so that subscribers get no OnConnected or OnPingResponse
			// after disposal.
			OnConnected = null;
			OnPingResponse = null;

			DisposeConnection();

			if( !DisposeConnection() )
			{
				OnDisconnect( null );
			}
		}

		#endregion

		#region update

		/// <summary>
		/// Must run each frame: the response-timer checks and reachability polling happen only
		/// here, and the frame count feeds the startup grace period.
		/// </summary>
		virtual public void Update()
		{
			CheckResponseTimers();
			UpdateInternetTest();

            mFrameCounter++;
        }

		virtual protected void HandlePong()
		{
			// Only the first pong after a discovery ping completes the connection; later pongs go
			// to OnPingResponse subscribers.
			if( mWaitingForInitialPing )
			{
				mWaitingForInitialPing = false;
				mDiscoveryPingReceived = true;

				log.Info( ConnectionType, " Discovery Ping Received. Connection Successful ", mConnection.SocketIdentifier );

				if( AttemptingSilentReconnect > 0 )
				{
					AttemptingSilentReconnect = 0;
					log.Remote( "INFO."+ConnectionType+".HandlePong. SilentReconnect Successful", string.Empty );
				}

				mSilentReconnectStartTime = 0;

				ConnectComplete();
			}
			else if( OnPingResponse != null )
			{
				OnPingResponse();
			}

			// Stopping the averaging timer closes the sample started in PingServer, so the next
			// ping can start a fresh one.
			mAveragePingTimer.Stop();

			log.Info( ConnectionType, " Received Pong. Average time: ", mAveragePingTimer.GetAverage() );
		}

		private void CheckResponseTimers()
		{
			// Skips the checks when no reply is awaited, except during the first ten frames after
			// the counter was cleared, when they run regardless.
			if( !mResponseTimer.IsRunning && mFrameCounter > IGNORE_BAD_CONNECTION_FOR_FIRST_X_FRAMES )
            {
				return;
			}

			long runningTime = mResponseTimer.GetRunningTime();

			if( mWaitingForInitialPing )
			{
				// When the discovery ping gets no pong within PING_TIMEOUT, the next socket is
				// tried instead of disposing everything.
				if( runningTime > ConnectionConfig.PING_TIMEOUT )
				{	
					log.Warn( ConnectionType, " Initial Ping Timed Out. Elapsed: ", runningTime );

					OnFirstPingTimedOut();
				}
			}
			else
            {
				// Silence longer than UNSTABLE_NETWORK_TIMEOUT only marks the network unstable;
				// the next received data sets it back to true.
				if( runningTime > ConnectionConfig.UNSTABLE_NETWORK_TIMEOUT )
                {
					NetworkStable = false;
				}

				// Only one investigate ping is sent per silent spell, because
				// mWarningMessageLogged stays set until OnDataReceived clears it.
				if( !mWarningMessageLogged )
				{
					if( runningTime > ConnectionConfig.RESPONSE_TIMEOUT_WARNING )
					{	
						mWarningMessageLogged = true;

						log.Info( ConnectionType, " Connection Warning at elapsed: ", runningTime );

						PingServer( PingType.INVESTIGATE );
						mElapsedTimeWhenInvestigatePingSent = runningTime;
					}
				}
                else
                {
					// The deadline counts from when the investigate ping was sent. For example, a
					// warning at 5000 ms with a 3000 ms ping timeout disposes the connection once
					// elapsed time passes 8000 ms.
					long failureTimeout = ( mElapsedTimeWhenInvestigatePingSent + ConnectionConfig.PING_TIMEOUT );
					if( runningTime > failureTimeout )
                    {
						log.Warn( ConnectionType, " Investigate Ping sent with no response. Elapsed: ", runningTime );

						OnPingTimedOut();
					}
				}
			}
		}

		public void PingServer( PingType pingType )
		{
            // Every ping starts the response timer so that CheckResponseTimers can measure the
            // wait for a reply.
            mResponseTimer.Start();

			if( pingType == PingType.DISCOVERY )
			{
				log.Info( ConnectionType, " PingServer - Initial Discovery Test ", mConnection.SocketIdentifier );

				// A discovery ping arms the initial-ping state checked by HandlePong and
				// CheckResponseTimers, and reports the loading step as finished.
				mWaitingForInitialPing = true;
				mDiscoveryPingReceived = false;
				Game.Game.Inst.LoadingScreen.ItemFinishedLoading( 1.0f );
			}
			else if( pingType == PingType.INVESTIGATE )
			{
				log.Info( ConnectionType, " PingServer - Investigate" );

				PerformInternetTest();
			}
			else if( pingType == PingType.KEEPALIVE )
			{
				log.Info( ConnectionType, " PingServer - KeepAlive" );
			}
			else if( pingType == PingType.SAMPLE )
			{
				log.Info( ConnectionType, " PingServer - Sample" );
			}

			// Only one ping sample is timed at a time; a ping sent before the previous pong
			// arrives keeps the older start time.
			if( !mAveragePingTimer.IsRunning )
			{
				mAveragePingTimer.Start();
			}
			else
			{
				log.Warn( "Overlapped Ping Timer for Game Connection. Results for this sample may be incorrect" );
			}

			PingServerInternal();
		}

		abstract protected void PingServerInternal();

		private void OnPingTimedOut() 
		{	
			log.Warn( ConnectionType, " Ping timed out. More than ", ConnectionConfig.PING_TIMEOUT, " millis have elapsed" );

			// Disposes the whole object, not just the socket, so nothing in this class retries
			// after an unanswered investigate ping.
			Dispose();
		}

		private void OnFirstPingTimedOut()
		{
			// Ignores a timeout reported after the discovery pong has already arrived.
			if( mDiscoveryPingReceived )
			{
				return;
			}

			log.Warn( ConnectionType, " Initial Gateway Ping has timed out. Timeout: ", ConnectionConfig.PING_TIMEOUT, " millis ", mConnection.SocketIdentifier );            

			DisposeConnection();
			TryNextConnection();
		}

		virtual protected void OnDataSent( IConnection sender )
		{
			// The timer is started only when idle, so it measures from the first unanswered send
			// rather than the latest one.
			if( !mResponseTimer.IsRunning )
			{
				mResponseTimer.Start();
			}
		}

		virtual protected void OnDataReceived( IConnection sender, MemoryStream data )
		{
			// Any incoming data counts as a response: the timer is stopped, the network is marked
			// stable and the warning state is reset for the next silence.
			mResponseTimer.Stop();
			NetworkStable = true;
			
			mWarningMessageLogged = false;
		}

		virtual protected void OnConnectionError( Exception obj )
		{
			log.Error( ConnectionType, " OnConnectionError: ", obj );

			// An error tears down the whole connection object through Dispose, not just the
			// socket.
			Dispose();
		}

		virtual protected void OnDisconnect( IConnection sender )
		{
			// Disconnects flagged as user-triggered are not logged. Others log the average ping,
			// the reachability result and whether the remote end closed.
			if( !UserTriggeredDisconnect )
			{
				log.Info( ConnectionType, " User Disconnected. Average Ping Time: ", mAveragePingTimer.GetAverage(),", 3rd Party Reachable: ",m3rdPartyServerReachable,", ClosedRemotely: ",ClosedRemotely );

				log.Remote( "INFO.GameConnection.OnDisconnect",ConnectionType," User Disconnected");
			}
		}

		/// <summary>
		/// Runs two reachability tests side by side: one against the configured internet-check
		/// address and one against the game server's IP. Tests from an earlier round are disposed
		/// and replaced.
		/// </summary>
		protected void PerformInternetTest()
		{
			log.Info( "PerformInternetTest" );

			if( mRootNameServerReachabilityTest != null )
			{
				mRootNameServerReachabilityTest.Dispose();
			}

			mRootNameServerReachabilityTest = new InternetConnectionTest();
			// The reference ping goes to the internet-check address of the settings, as the start's check does.
			mRootNameServerReachabilityTest.Init( Config.Inst.INTERNET_CHECK_ADDRESS );

			if( mServerReachabilityTest != null )
			{
				mServerReachabilityTest.Dispose();
			}

			// The flag is reset so that it reflects only this round; UpdateInternetTest sets it
			// when the internet-check test succeeds.
			m3rdPartyServerReachable = false;
			mServerReachabilityTest = new InternetConnectionTest();
			mServerReachabilityTest.Init( RemoteIP );
		}

		private void UpdateInternetTest()
		{
			// Each test is polled until it leaves Working, then disposed and cleared so it is not
			// polled again. Only the first test's success sets m3rdPartyServerReachable; the
			// server test's result is just logged.
			if( mRootNameServerReachabilityTest != null )
			{
				InternetConnectionTest.TestState state = mRootNameServerReachabilityTest.Update();
				if( state != InternetConnectionTest.TestState.Working )
				{
					log.Info( "Internet Availability Test (Root Name Servers) Complete: " + state );

					mRootNameServerReachabilityTest.Dispose();
					mRootNameServerReachabilityTest = null;

					if( state == InternetConnectionTest.TestState.Successful )
					{
						m3rdPartyServerReachable = true;
					}
				}
			}

			if( mServerReachabilityTest != null )
			{
				InternetConnectionTest.TestState state = mServerReachabilityTest.Update();
				if( state != InternetConnectionTest.TestState.Working )
				{
					log.Info( "Internet Availability Test (VEGA Servers) Complete: " + state );

					mServerReachabilityTest.Dispose();
					mServerReachabilityTest = null;
				}
			}
		}

		private void ConnectComplete()
		{
			log.Trace( "ConnectComplete" );

			// Once a socket has answered the discovery ping, any other opened sockets still queued
			// are closed silently.
			if( mPendingOpenConnections != null )
			{
				log.Trace( "ConnectComplete Socket Selected ", mConnection.SocketIdentifier, " Connection Details: ", mConnection.ConnectionDetails, ". Shutdown alternative connections" );

				while( mPendingOpenConnections.Count > 0 )
				{
					IConnection shutdown = mPendingOpenConnections.Dequeue();
					shutdown.SilentDispose();
				}

				log.Trace( "ConnectComplete Shutdown alternative connections complete" );
			}

			if( OnConnected != null )
			{
				OnConnected();
			}
			else
			{
				log.Warn( ConnectionType, " No Connected callback" );
			}
		}

		#endregion
		/** SocketConnectorDelegate */
		private void OnConnectorComplete( SocketConnector.SocketDescOut result )
		{	
			// A success records the address the connector actually reached, logs a successful
			// connect stage to analytics and queues the socket. TryNextConnection then takes the
			// socket only if none is selected yet.
			if( result.Successful )
			{
				log.Info( "OnConnectorComplete ID: [", result.Id, "] successful [", result.RemoteIP, "][", result.Port, "]" );
				mRemoteIP = result.RemoteIP;

				mConnectionAnalytics.Log_ConnectStage( true, RemoteIP, mConnector.AnalyticHostname );

				lock( mThreadLock )
				{
					mPendingOpenConnections.Enqueue( result.Socket );
				}

				TryNextConnection();
			}
			else
			{
				// Connecting failed for this connection
				// Go back to the connector and see if it is waiting on any other connections
				// The connector will let us know if there are other attempts or if all connections have failed

				log.Info( "OnConnectorComplete ID: [", result.Id, "] failed" );

				bool connectionSelected = true;

				lock( mThreadLock )
				{
					// mConnection is read under the lock because TryNextConnection and
					// DisposeConnection assign it there.
					connectionSelected = mConnection == null;
				}

				if( connectionSelected )
				{
					// Connector has failed, no connection selected
					// We never connected
					log.Error( "Could not connection on any connections" );

					HandleConnectionFailed();
				}
				else
				{
					// Connector has failed, connection selected but is in the process of cleanup
					// We don't want to be calling any other connector callbacks
					log.Warn( "Connector failed but is still working on a successful connection" );
				}
			}
		}

		abstract protected void HandleConnectionFailed();

		/// <summary>
		/// Only the socket assignment happens under the lock. Event hooking and the discovery ping
		/// come after it, once this call owns mConnection.
		/// </summary>
		private void TryNextConnection()
		{
			log.Trace( "TryNextConnection" );

			bool tryingNextConnection = false;
			bool checkConnector = false;

			lock( mThreadLock )
			{
				if( mConnection == null )
				{
					// We haven't picked a connection successful connection yet
					tryingNextConnection = true;

					if( mPendingOpenConnections.Count > 0 )
					{
						// Grab the new connection so no other callbacks happen
						mConnection = mPendingOpenConnections.Dequeue();
					}
					else
					{
						// We don't have any pending connections
						// Go back to the connector and see if he has any other successful connections
						checkConnector = true;
					}
				}
				else
				{
					// Connecting is handled in an async fasion
					// At some point we will test all available connections
					// There is a race condition if we grabbed the connection inbetween the connector returning and OnConnectorComplete getting called
					// We must make sure the connector is closed connecting to all other sockets
					// At that point he will call the OnConnectorComplete again and we check the process state then
					// If we already have the connection, OnConnectorComplete will efectively be a no-op
					// If we have passed this by, we can begin checking the connection status again
				}
			}

			if( !tryingNextConnection )
			{
				log.Trace( "TryNextConnection already in process" );
				return;
			}

			if( checkConnector )
			{
				log.Trace( "TryNextConnection going back to connector for more connections" );
				// Nothing is selected here; a socket the connector opens later arrives through
				// OnConnectorComplete and re-enters this method.
				mConnector.Continue();
				return;
			}
			log.Trace( "TryNextConnection use next pending connection ", mConnection.SocketIdentifier, " Connection Details: ", mConnection.ConnectionDetails );
			mConnection.DataReceived += new ConnectionDataEventHandler(OnDataReceived);
			mConnection.DataSent += new ConnectionEventHandler(OnDataSent);
			mConnection.Errored += new Action<Exception>(OnConnectionError);
			mConnection.Disconnected += new ConnectionEventHandler(OnDisconnect);

			PingServer( PingType.DISCOVERY );
		}

		#region variables
		/// <summary>
		/// The selected socket, which this class writes only under mThreadLock; it is null while no
		/// socket has been selected.
		/// </summary>
		protected IConnection mConnection;

		private ParallelSocketConnector mConnector;
		/// <summary>
		/// Sockets opened by the connector and not yet picked. OnConnectorComplete fills the queue,
		/// and TryNextConnection and ConnectComplete drain it.
		/// </summary>
		private Queue<IConnection> mPendingOpenConnections = new Queue<IConnection>();

		private bool mWarningMessageLogged;
		/// <summary>
		/// Response-timer reading taken when the investigate ping went out; it is the base for the
		/// failure deadline.
		/// </summary>
		private long mElapsedTimeWhenInvestigatePingSent;
		
		protected AveragingTimer mAveragePingTimer = new AveragingTimer();
		private SimpleTimer mResponseTimer = new SimpleTimer();
		/// <summary>
		/// Frames since ClearFrameCounter. While this is at most
		/// IGNORE_BAD_CONNECTION_FOR_FIRST_X_FRAMES, the timer checks run even with no reply
		/// pending.
		/// </summary>
		private int mFrameCounter;

		protected bool mDiscoveryPingReceived;
		protected bool mIsEncrypted;
		protected bool mWaitingForInitialPing;
		
		protected string mHostName;
		private string mRemoteIP = string.Empty;
		protected int[] mPorts;

		protected object mThreadLock;
		protected MemoryStream mBuffer;

		private int mAttemptingSilentReconnect;
		protected long mSilentReconnectStartTime;

		private const int IGNORE_BAD_CONNECTION_FOR_FIRST_X_FRAMES = 10;

		/// <summary>
		/// Handed to the connector in Connect, and OnConnectorComplete logs successful connect
		/// stages into it, so both feed one funnel list.
		/// </summary>
		protected GameConnectionAnalytics mConnectionAnalytics = new GameConnectionAnalytics();

		private InternetConnectionTest mRootNameServerReachabilityTest;
		private InternetConnectionTest mServerReachabilityTest;
		/// <summary>
		/// Set only when the internet-check reachability test succeeds, and reported in the
		/// disconnect log.
		/// </summary>
		private bool m3rdPartyServerReachable = false;

		#endregion variables
	}
}
