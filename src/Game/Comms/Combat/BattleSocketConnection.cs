/*
 * Maintains a combat-server connection over TCP, with an optional UDP side channel, and turns its
 * traffic into a queue of BattleState messages for the game loop. Commands are built as protobuf
 * messages and sent length-delimited over TCP, while UDP messages go out undelimited. Receive
 * callbacks decode states, from a TCP reassembly buffer or from single UDP datagrams, into
 * mBufferedBattleStates under mThreadLock. Update later drains that list on the caller's thread:
 * it handles ping replies, join results and UDP setup, and queues the rest in
 * mPendingBattleStatesMainThread. A UDP session lives in one UDPVars object shared by the UDP
 * receive callback, a ping thread and disposal, and on disconnect the connection either reconnects
 * silently within a count and time limit or reports the loss.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using ProtoBuf;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Profile;
using Lib.Engine.Comms;
using game.combat.comms;
using combat = game.combat.comms.client;
using Game.Controllers;
using Game.Entity;


namespace Game.Comms.Combat
{
	public class BattleSocketConnection : GameConnection, IDisposable, IBattleComms, IBattleStateListener
	{
		private static Logger log = Log.GetLoggerForClass(typeof(BattleSocketConnection));
		/// <summary>
		/// Trace level. At 0 nothing extra is logged; any non-zero value logs each state buffered
		/// by AddToBattleStateArr, and 2 also logs each UDP packet's length, its frame number and
		/// each UDP send length.
		/// </summary>
		private static int DEBUG = 0;

		/// <summary>
		/// OnConnectionFailed is raised from HandleConnectionFailed after Game is told;
		/// OnBattleJoined is raised from Update when a battleConnection state reports the connected
		/// value.
		/// </summary>
		public event Action OnConnectionFailed;
		public event Action OnBattleJoined;

		/// <summary>
		/// Values of battleConnection.connectionState checked in Update: 0 raises OnBattleJoined, 1
		/// and 2 report a rejection and mark the disconnect as user-triggered, and 3 or any other
		/// value is only logged.
		/// </summary>
		public const int CONNECTION_STATE_COMBAT_CONNECTED = 0;
		public const int CONNECTION_STATE_COMBAT_NOT_FOUND = 1;
		public const int CONNECTION_STATE_COMBAT_FULL = 2;
		public const int CONNECTION_STATE_COMBAT_ERROR = 3;

		private VCProto mProtoBuffSerialiser;
		/// <summary>
		/// Filled by Update from the drained buffer and read through NumQueuedStates,
		/// NextBattleState and CalculateQueuedTime; none of these take a lock, so they belong on
		/// the same thread as Update.
		/// </summary>
		private Queue<BattleState> mPendingBattleStatesMainThread;
		/// <summary>
		/// UTC milliseconds of the last Update call. While it is -1, PingServerInternal reports a
		/// delta of 0 and Update skips its stall warning.
		/// </summary>
		private long mLastUpdateTime = -1;
		private int mPlayerId;
		private string mBattleId;
		private long mLastMessageTimestamp;
		/// <summary>
		/// Whether incoming states are decoded as compressed. Connect resets it to false, and any
		/// state carrying a version field updates it in OnDataReceived.
		/// </summary>
		private bool mIsStateCompressed;
		/// <summary>
		/// Frame number of the newest non-full framed state added to the buffer. Connect starts it
		/// at -10000 so early frames, negative ones included, pass the staleness check in
		/// AddToBattleStateArr.
		/// </summary>
		private int mLastFrameNum;
		/// <summary>
		/// States decoded on receive callbacks that wait for Update. Adds, counts and drains all
		/// take mThreadLock.
		/// </summary>
		private List<BattleState> mBufferedBattleStates;
		/// <summary>
		/// SendCommand sets syncSpeed and syncRotSpeed to true only when both of these flags are
		/// true.
		/// </summary>
		public bool ShouldSyncGroupedUnits = false;
		public bool CurrentSelectionIsGroup = false;

		/// <summary>
		/// Guards the mUDPVars field itself. Each UDPVars instance also serves as the lock for its
		/// own contents, and code that needs both takes this field lock first.
		/// </summary>
		private object mUDPVarsLock = new object();
        /// <summary>
        /// UDP frame statistics for one session. OnUDPDataReceived updates them, and UDPPingThread
        /// reports them and resets the per-interval counters.
        /// </summary>
        internal class UDPStats
        {
            /// <summary>
            /// Sentinel for "no frame seen yet". The ping thread sends nothing while lastFrame
            /// holds it.
            /// </summary>
            public const int none = int.MaxValue;

            public int lastFrame = none;
            public int skipped = 0;
            public int outOfOrder = 0;
            public long lastFrameTime = 0;
            public long maxUpdateDeltaTime = 0;
            public int framesProcessed = 0;
            /// <summary>
            /// Set by InitUDPConnection. The first frame numbered 0 or higher clears it and
            /// restarts frame tracking from that frame.
            /// </summary>
            public bool countdown = false;
        }
        /// <summary>
        /// All state for one UDP session. DisposeUDPConnection can drop the field while the ping
        /// thread keeps its own reference and sees mUDPThreadStop on its next check.
        /// </summary>
        internal class UDPVars
        {
            public IConnection mUDPConnection;
            public Thread mUDPPingThread;
            public bool mUDPThreadStop;
            public long mUDPLastPingTime;
            public uint mUDPPingNum;
            public UDPStats mUDPStats = new UDPStats();
        }
        /// <summary>
        /// Milliseconds between UDP pings. InitUDPConnection replaces it with the server's
        /// pingInterval, or 500 if none is given, and the ping thread reads it without a lock.
        /// </summary>
        private long mUDPPingTime = 500;
        private UDPVars mUDPVars;

        private bool mIsTutorial;
        public bool IsTutorial
        {
            get { return mIsTutorial; }
            set { mIsTutorial = value; }
        }

        protected override string ConnectionType
		{
			get { return "[BattleSocketConnection]"; }
		}

		public long LastMessageTimestamp
		{
			get{ return mLastMessageTimestamp; }
		}

		/// <summary>
		/// HandleOnConnected is subscribed before ConnectToServer, so the first connected event
		/// records the combat IP.
		/// </summary>
		public BattleSocketConnection(int playerId, string hostname, string hostip, int[] ports)
		{
			mPlayerId = playerId;
            
            OnConnected += HandleOnConnected;
			ConnectToServer(hostip, hostname, ports);
		}

		/// <summary>
		/// Resets decoding state on every connect, including silent reconnects. Compression is
		/// turned off, frame tracking goes back to -10000, and the receive buffer and state list
		/// are replaced, so bytes or frames from an earlier socket are not mixed with the new one.
		/// </summary>
		protected override void Connect()
		{
			mProtoBuffSerialiser = new VCProto();
			mIsStateCompressed = false;
			mLastFrameNum = -10000;
			mBuffer = new MemoryStream();
			mBufferedBattleStates = new List<BattleState>();
			base.Connect();
		}

		/// <summary>
		/// After the base disposal, clears queued and buffered states and the receive buffer, tears
		/// down any UDP session, and returns the base result.
		/// </summary>
		protected override bool DisposeConnection()
		{
			bool result = base.DisposeConnection();
			mPendingBattleStatesMainThread = new Queue<BattleState>();
			mBufferedBattleStates = new List<BattleState>();
			mBuffer = new MemoryStream ();

            DisposeUDPConnection();

			return result;
		}
		
		/// <summary>
		/// Clearing mDiscoveryPingReceived makes CheckIfShouldSilentReconnect return false, and
		/// Update drops every state except ping id 0 replies until the flag is set again.
		/// </summary>
		protected override void OnConnectionError(Exception obj)
		{
		    mDiscoveryPingReceived = false;

            log.Error("ERROR.BattleSocketConnection.OnConnectionError", obj);
            log.Remote("ERROR.BattleSocketConnection.OnConnectionError", String.Empty);
			RootView.Inst.OnBattleDisconnected(this);
		}

        /// <summary>
        /// Unsubscribes itself, so only the first connected event after construction sets
        /// PingSampler's combat IP.
        /// </summary>
        void HandleOnConnected()
        {
            OnConnected -= HandleOnConnected;
            PingSampler.Inst.CombatIp = RemoteIP;
        }

		protected override void OnDisconnect(IConnection sender)
		{
            log.Info("OnDisconnect");

            // The reconnect check must run before mDiscoveryPingReceived is cleared, because that
            // flag is one of its conditions.
            bool silentReconnect = CheckIfShouldSilentReconnect();
            mDiscoveryPingReceived = false;

            if (silentReconnect)
            {
                SilentReconnect();
            }
			else
			{
	            log.Trace("Disconnect normally");
	            RootView.Inst.OnBattleDisconnected(this);
	            // Clearing the start time means a later disconnect starts a fresh reconnect
	            // window.
	            mSilentReconnectStartTime = 0;
	            PingSampler.Inst.CombatIp = null;

	            // Only unexpected disconnects are logged remotely along with the average ping.
	            // DisconnectExpected sets the flag that skips this and also blocks silent
	            // reconnects.
	            if (UserTriggeredDisconnect == false)
	            {
	                log.Info(ConnectionType, " User Disconnected. Average Ping Time: ", mAveragePingTimer.GetAverage());

	                if (IsTutorial)
	                {
	                    log.Remote ("INFO.BattleSocketConnection.OnDisconnect Tutorial", " User Disconnected in tutorial");
	                } 
				    else
	                {
	                    log.Remote ("INFO.BattleSocketConnection.OnDisconnect", " User Disconnected");
	                }
	            }
			}

		}
		
		/// <summary>
		/// Call before an intended close, so OnDisconnect neither reconnects silently nor reports
		/// the disconnect as unexpected.
		/// </summary>
		public void DisconnectExpected()
		{
			log.Trace (ConnectionType, "DisconnectExpected");
			UserTriggeredDisconnect = true;		
		}
		/// <summary>
		/// Returns false when the disconnect was requested locally, was closed remotely, or came
		/// before any discovery ping. It also returns false once an attempt window exists and
		/// either 5 attempts were made or the last start is over 5000 ms old. A start time of 0
		/// means no attempt yet, so the count and time limits are skipped.
		/// </summary>
		protected Boolean CheckIfShouldSilentReconnect()
        {
            if (UserTriggeredDisconnect || ClosedRemotely || ((mSilentReconnectStartTime != 0) 
                && ((AttemptingSilentReconnect >= 5) || (OSTime.GetUTCTimeMilli() - mSilentReconnectStartTime > 5000)))
                    || mDiscoveryPingReceived == false)
            {
                return false;
            }

            return true;
        }
		
		/// <summary>
		/// Counts the attempt and stamps the window start before reconnecting, and from the second
		/// attempt on blocks the calling thread for one second first. The stamp is overwritten on
		/// every attempt, so the 5000 ms limit measures time since the latest attempt.
		/// </summary>
		protected void SilentReconnect()
		{
			log.Trace("Attempting Silent Reconnect. Current Reconnect Count: ", AttemptingSilentReconnect);
            if (IsTutorial)
            {
                log.Remote ("INFO.BattleSocketConnection.SilentReconnect Tutorial", "Attempting Silent Reconnect");
            } 
            else
            {
                log.Remote ("INFO.BattleSocketConnection.SilentReconnect", "Attempting Silent Reconnect");
            }

			AttemptingSilentReconnect++;
			mSilentReconnectStartTime = OSTime.GetUTCTimeMilli();

			if (AttemptingSilentReconnect > 1)
			{
				Thread.Sleep (1000);
			}

			Connect();
		}

		/// <summary>
		/// True while the silent reconnect counter is non-zero.
		/// </summary>
		public Boolean IsReconnecting ()
		{
			return AttemptingSilentReconnect != 0;
		}
		
		protected override void HandleConnectionFailed()
		{
			mDiscoveryPingReceived = false;
			Game.Inst.OnCombatServerFail ("BattleSocketConnection.HandleConnectionFailed ", "bdc");
			
			if (OnConnectionFailed != null)
			{
				OnConnectionFailed();
			}
		}

        /// <summary>
        /// Builds the join request. udp_mode comes from the udp_mode feature state and falls back
        /// to 0 when no base controller or feature set exists. The server's answer arrives later as
        /// a battleConnection state handled in Update.
        /// </summary>
        public void ConnectToBattle(string battleIndex, string battleUId, bool isSpectator, string playerName, uint aiMode, int testBattleSide)
        {
            log.Info("Connecting to battle. Index: ", battleIndex, ", UID: ", battleUId, ", Spectator: ", isSpectator, ", Player Name: ", playerName);
			mBattleId = battleIndex;

            var msg = new combat::Command();
            msg.connect = new combat::Connect();
            msg.connect.clientVersion = (uint)Config.Inst.CLIENT_VERSION;
            msg.connect.battleId = battleIndex;
            msg.connect.battleUId = battleUId;
            msg.connect.userId = mPlayerId;
            msg.connect.playerName = playerName;
            msg.connect.isSpectator = isSpectator;
            msg.connect.aiMode = aiMode;
            msg.connect.devicePlatform = (uint)RootView.Inst.PlatformComms.PlatformType;
            msg.connect.enablePvEReplay = CombatReplayController.sDebugPvEReplay;
            msg.connect.testBattleSide = testBattleSide;

            msg.connect.udp_mode = RootView.Inst.BaseControl != null && RootView.Inst.BaseControl.GameFeatures != null
                ? RootView.Inst.BaseControl.GameFeatures.GetState("udp_mode") : 0;

            SendCommand(msg);
        }

        /// <summary>
        /// Joins a PvE encounter using the home planet as map id. fleetId is cast to uint, so a
        /// negative value wraps to a large number.
        /// </summary>
        public void ConnectToEncounter(string encounterId, int fleetId, string playerName, uint aiMode)
        {
            log.Info("Connecting to encounter ", encounterId, ", fleetId ", fleetId, ", Player Name: ", playerName);

            var msg = new combat::Command();
            msg.connect = new combat::Connect();
            msg.connect.clientVersion = (uint)Config.Inst.CLIENT_VERSION;
            msg.connect.encounterId = encounterId;
            msg.connect.fleetBId = (uint)fleetId;
            msg.connect.mapId = RootView.Inst.HomePlanet;
            msg.connect.userId = mPlayerId;
            msg.connect.playerName = playerName;
            msg.connect.aiMode = aiMode;
            msg.connect.devicePlatform = (uint)RootView.Inst.PlatformComms.PlatformType;
            msg.connect.enablePvEReplay = CombatReplayController.sDebugPvEReplay;

            msg.connect.udp_mode = 0; // disable UDP for PvE

            SendCommand(msg);
        }

        public void LeaveBattleCommand()
        {
			var msg = new combat::Command();
			msg.leaveBattle = new combat::LeaveBattle();
			SendCommand(msg);
		}
		
		public void SendBattleRestartCommand()
		{
			var msg = new combat::Command();
			msg.debugRestartCommand = new combat::DebugRestart();
			SendCommand(msg);
		}
		
		public void SendMaxDamageCommand(float maxDamage)
		{
			var msg = new combat::Command();
			msg.setMaxDamage = new combat::MaxDamage();
            msg.setMaxDamage.damage = maxDamage;
            SendCommand(msg);
		}

		public void DebugStopBattleCommand(uint outcome, uint numStars, uint damagePercentage)
		{
			var msg = new combat::Command();
			msg.debugStopBattle = new combat::DebugStopBattle();
            msg.debugStopBattle.outcome = outcome;
            msg.debugStopBattle.stars = numStars;
            msg.debugStopBattle.damagePercentage = damagePercentage;
			SendCommand(msg);
		}

        public void DebugDamageFleetCommand(float targetHealth, uint side)
		{
			var msg = new combat::Command();
			msg.debugDamageFleet = new combat::DebugDamageFleet();
            msg.debugDamageFleet.targethealth = targetHealth;
            msg.debugDamageFleet.side = side;
			SendCommand(msg);
		}

		/// <summary>
		/// An aoeType of "circ" is aimed at a position, and every other type at a direction; only
		/// the chosen fields are set. The command is the single entry in unitCommands, so
		/// SendCommand applies the group sync flags to it.
		/// </summary>
		public void SendWeaponFireCommand(string aoeType, int srcId, uint slotIndex, float posX, float posY, float direction)
		{
			var msg = new combat::Command();
			var unitCommand = new combat::UnitCommand();
			unitCommand.fireActiveAbilitiesWeapon = new combat::FireActiveAbilitiesWeapon();
			if (aoeType == "circ")
            {
                unitCommand.fireActiveAbilitiesWeapon.posX = posX;
                unitCommand.fireActiveAbilitiesWeapon.posY = posY;
            }
            else
            {
                unitCommand.fireActiveAbilitiesWeapon.direction = direction;
            }
			unitCommand.fireActiveAbilitiesWeapon.slotInd = slotIndex;
			unitCommand.unit = srcId;
			msg.unitCommands.Add(unitCommand);
			
			SendCommand(msg);
		}

        public void SetAIMode(uint mode)
        {
            log.Info("SetAIMode: ", mode);
            var msg = new combat::Command();
            msg.setAIMode = new combat::AIMode();
            msg.setAIMode.mode = mode;
            SendCommand(msg);
        }
	
		/// <summary>
		/// Tells the server that the given user is ready.
		/// </summary>
		public void SendClientReadyCommand(int userId)
		{
			var msg = new combat::Command();
			msg.clientReady = new combat::ClientReady();
			msg.clientReady.userId = userId;
			SendCommand(msg);
		}

		public void SendNextTutorialStep()
		{
			var msg = new combat::Command();
			msg.tutorial = new combat::Tutorial();
			msg.tutorial.resumeScript = new combat::ResumeScript();
			SendCommand(msg);
		}

		/// <summary>
		/// Like SendNextTutorialStep, but names the script step to resume.
		/// </summary>
		public void SendNextTutorialStepID(int id)
		{
			var msg = new combat::Command();
			msg.tutorial = new combat::Tutorial();
			msg.tutorial.resumeScript = new combat::ResumeScript();
			msg.tutorial.resumeScript.id = id;
			SendCommand(msg);
		}

		/// <summary>
		/// Places a map marker on a target id; SendMapMarkerPos places one at a world position
		/// instead.
		/// </summary>
		public void SendMapMarkerId(uint id)
		{
			var msg = new combat::Command();
			msg.mapMarker = new MapMarker();
			msg.mapMarker.targetId = id;
			SendCommand(msg);
		}

		public void SendMapMarkerPos(float x, float y)
		{
			var msg = new combat::Command();
			msg.mapMarker = new MapMarker();
			msg.mapMarker.x = x;
			msg.mapMarker.y = y;
			SendCommand(msg);
		}

		/// <summary>
		/// Drops the message with an error log when not connected. Otherwise the message is written
		/// length-delimited into a fresh stream and sent as one byte array.
		/// </summary>
		public void SendCommand(combat::Command msg)
		{
			if (IsConnected == false)
			{
				log.Error("Unable to send command as connection has not been established");
				return;
			}

			// Sync flags are only touched on messages that carry unit commands; other messages
			// keep their defaults.
			if (msg.unitCommands != null && msg.unitCommands.Count > 0)
			{
				bool syncUnits = ShouldSyncGroupedUnits && CurrentSelectionIsGroup;
				msg.syncSpeed = syncUnits;
				msg.syncRotSpeed = syncUnits;
			}
			
			using (var output = new MemoryStream())
			{
				ProtoBufferUtils.EncodeDelimited(mProtoBuffSerialiser, output, msg);
				mConnection.Send(output.ToArray(), 0, (int)output.Length);
			}
		}

		public int NumQueuedStates
		{
			get{ return mPendingBattleStatesMainThread.Count; }
		}

		/// <summary>
		/// Removes and returns the oldest queued state. Queue.Dequeue throws
		/// InvalidOperationException when the queue is empty, so check NumQueuedStates first.
		/// </summary>
		public BattleState NextBattleState
		{
			get{ return mPendingBattleStatesMainThread.Dequeue(); }
		}

		public int NumStatesInSocketBuffer
		{
			get{ return GetNumBufferedMessages(); }
		}

		/// <summary>
		/// Returns how far the latest queued serverTime is ahead of currServerTime, ignoring states
		/// without one. Example: queued times 100, 250 and 180 with currServerTime 200 give 50.
		/// With currServerTime 300 the result is 0, which also keeps the uint subtraction from
		/// wrapping.
		/// </summary>
		public uint CalculateQueuedTime(uint currServerTime)
		{
			uint maxServerTime = 0;
			foreach(var battleState in mPendingBattleStatesMainThread)
			{
				if (battleState.serverTimeSpecified)
				{
					if (battleState.serverTime > maxServerTime)
					{
						maxServerTime = battleState.serverTime;
					}
				}
			}
			return maxServerTime > currServerTime ? maxServerTime - currServerTime : 0;
		}
		
		/// <summary>
		/// Logs the queue size and the time since the last Update, then sends ping id 0, which
		/// Update recognises in replies and routes to HandlePong.
		/// </summary>
		protected override void PingServerInternal ()
		{
			long updateTimeDelta = (mLastUpdateTime > 0) ? OSTime.GetUTCTimeMilli() - mLastUpdateTime : 0;
			log.Info("PingServerInternal. States ", NumQueuedStates, " last update ", updateTimeDelta);
			SendPingCommand (0);
		}

		private void SendPingCommand(uint id)
		{
			var msg = new combat::Command();
			msg.pingCommand = new PingPong();
			msg.pingCommand.id = id;
			SendCommand(msg);
		}

        /// <summary>
        /// Passes the newest ping sample, cast to int, to the performance manager after the base
        /// handling.
        /// </summary>
        protected override void HandlePong()
        {
            base.HandlePong();
            PerformanceManager.Inst.AddCombatPingSample((int)mAveragePingTimer.GetMostRecentSample());
        }

		/// <summary>
		/// Counts states decoded but not yet drained by Update, under the same lock the receive
		/// path uses.
		/// </summary>
		public override int GetNumBufferedMessages ()
		{
			int numBufferedBattles;
			lock(mThreadLock)
            {
				numBufferedBattles = mBufferedBattleStates.Count;
			}
			return numBufferedBattles;
		}

		/// <summary>
		/// Main-thread pump that does nothing when disposed or disconnected. It runs the base
		/// update, warns when over 1000 ms passed since the last call, and drains every buffered
		/// state in one step. Each state takes exactly one route: a pong, dropped before discovery,
		/// a join result, UDP setup or test, or the queue.
		/// </summary>
		public void Update(float dt)
		{
			if (IsDisposed || !IsConnected)
				return;

			base.Update ();
			long updateTimeNow = OSTime.GetUTCTimeMilli();
			if (mLastUpdateTime > 0 && updateTimeNow - mLastUpdateTime > 1000) {
				log.Warn ("Update time ", updateTimeNow - mLastUpdateTime);
			}
			mLastUpdateTime = updateTimeNow;
			var battleStates = GetAllBufferedBattleStates ();
			if (battleStates != null)
			{
				// Queue size before this batch, used to measure how many states this call adds.
				var numBattleStates = mPendingBattleStatesMainThread.Count;

                foreach (var battleState in battleStates)
                {
                    if (battleState.pingResponse != null && battleState.pingResponse.id == 0)
                    {
                        HandlePong();
                        continue;
                    }
                    
                    if (mDiscoveryPingReceived == false)
                    {
                        continue;
                    }
                    
                    if (battleState.battleConnection != null)
                    {
                        // An unspecified connectionState reads as 0, which counts as connected.
                        uint connectionState = 0;
                        if (battleState.battleConnection.connectionStateSpecified)
                            connectionState = battleState.battleConnection.connectionState;

                        log.Info("Battle Connection State.  Was Specified(", battleState.battleConnection.connectionStateSpecified, ") : ", connectionState);

                        if (connectionState == CONNECTION_STATE_COMBAT_CONNECTED)
                        {
                            log.Info("BattleConnection");

                            if (OnBattleJoined != null)
                            {
                                OnBattleJoined();
                            }
                        }
                        else if (connectionState == CONNECTION_STATE_COMBAT_NOT_FOUND || connectionState == CONNECTION_STATE_COMBAT_FULL)
                        {
                            RootView.Inst.OnCombatRejected(connectionState);
                            // Marking the disconnect as user-triggered stops OnDisconnect from
                            // reconnecting silently after a rejection.
                            UserTriggeredDisconnect = true;
                        }
                    }
                    else if (battleState.udp != null)
                    {
                        if (battleState.udp.portSpecified)
                        {
                            // A port starts a new UDP session, replacing any existing one, with
                            // the server's ping interval or a 500 ms default.
                            InitUDPConnection((int)battleState.udp.port, (battleState.udp.pingIntervalSpecified ? battleState.udp.pingInterval : 500));
                        }
                        else if (battleState.udp.testpacketsizeSpecified)
                        {
                            // Echoes the test packet size back to the server over TCP.
                            log.Info("Test packet " + battleState.udp.testpacketsize);
                            combat.Command cmd = new combat.Command();
                            cmd.udpResponse = new combat.UDPhandshakeResponse();
                            cmd.udpResponse.testpacket = battleState.udp.testpacketsize;
                            SendCommand(cmd);
                        }
                    }
                    else
                    {
                        mPendingBattleStatesMainThread.Enqueue(battleState);
                    }
                }

				// Logs an error when more than 100 states were added in this call and an info line
				// at 10 or more. Example: 40 queued before and 155 after logs both.
				if (mPendingBattleStatesMainThread.Count > numBattleStates+100)
				{
					log.Error("Too many battle states stored this frame, ensure something is processing these states. Total: ", mPendingBattleStatesMainThread.Count);
				}
				
				if (mPendingBattleStatesMainThread.Count >= numBattleStates+10)
				{
					log.Info("Battle states stored this frame: ", mPendingBattleStatesMainThread.Count - numBattleStates);
				}
			}
		}

		/// <summary>
		/// Disposes any previous session, then builds a new UDPVars with handlers attached and
		/// counters reset and starts its ping thread, all under the field lock so other threads
		/// never see a half-built session. The connect call uses the TCP connection's host name and
		/// IP and is made after the lock is released.
		/// </summary>
		private void InitUDPConnection(int port, uint pingInterval)
        {
            DisposeUDPConnection();

            UDPConnectionAsync udpConn = new UDPConnectionAsync();
            lock (mUDPVarsLock)
            {
                mUDPVars = new UDPVars();
                mUDPVars.mUDPConnection = udpConn;
                mUDPVars.mUDPConnection.Connected += OnUDPConnect;
                mUDPVars.mUDPConnection.Disconnected += OnUDPDisconnect;
                mUDPVars.mUDPConnection.Errored += OnUDPConnectionError;
                mUDPVars.mUDPConnection.DataReceived += this.OnUDPDataReceived;
                mUDPVars.mUDPPingNum = 0;
                mUDPVars.mUDPLastPingTime = 0;
                mUDPVars.mUDPStats.lastFrame = UDPStats.none;
                mUDPVars.mUDPStats.outOfOrder = 0;
                mUDPVars.mUDPStats.skipped = 0;
                mUDPVars.mUDPStats.maxUpdateDeltaTime = 0;
                mUDPVars.mUDPStats.lastFrameTime = 0;
                mUDPVars.mUDPStats.framesProcessed = 0;
                mUDPVars.mUDPStats.countdown = true;
                mUDPVars.mUDPThreadStop = false;
                mUDPVars.mUDPPingThread = new Thread(UDPPingThread);
                mUDPVars.mUDPPingThread.Start(mUDPVars);
                mUDPPingTime = pingInterval;
            }

            log.Info("UDP connection " + HostName + " " + RemoteIP + ":" + port);

            udpConn.Connect(HostName, RemoteIP, port, 3000);
		}

        /// <summary>
        /// An error tears down only the UDP session; the TCP connection stays as it is.
        /// </summary>
        protected void OnUDPConnectionError(Exception obj)
        {
            log.Remote("ERROR.BattleSocketUDPConnection.OnConnectionError", String.Empty);
            DisposeUDPConnection();
		}

        /// <summary>
        /// Identifies this client to the server over UDP with the battle id from ConnectToBattle
        /// and the player id from the constructor.
        /// </summary>
        protected void OnUDPConnect(IConnection sender)
        {
            log.Info("OnUDPConnect " + mBattleId + " player " + mPlayerId);

            combat.UDPClientMessage msg = new combat.UDPClientMessage();

            msg.connect = new combat.UDPConnect();
            msg.connect.battleId = mBattleId;
            msg.connect.userId = mPlayerId;
            SendUDPMessage(msg);
        }

        protected void OnUDPDisconnect(IConnection sender)
        {
            log.Info("OnUDPDisconnect");
            DisposeUDPConnection();
        }

        /// <summary>
        /// Each datagram is decoded whole as one BattleState rather than through the delimited TCP
        /// buffer. Frame statistics are updated only for packets from the current session's
        /// connection, but the state is buffered either way, on the same path as TCP states.
        /// </summary>
        protected void OnUDPDataReceived(IConnection sender, MemoryStream data) 
        {
            if (data == null || data.Length == 0)
                return;

            if (DEBUG == 2)
            {
                log.Trace("OnUDPDataReceived: length " + data.Length);
            }

            base.OnDataReceived (sender, data);
            mLastMessageTimestamp = OSTime.GetUTCTimeMilli ();
            
            var battleState = ProtoBufferUtils.DecodeMessage<BattleState>(mProtoBuffSerialiser, data, mIsStateCompressed);

            if (battleState.frameNumSpecified)
            {
                if (DEBUG == 2)
                {
                    log.Trace("OnUDPDataReceived: Frame " + battleState.frameNum);
                }
                // This locks the current UDPVars instance, the same lock the ping thread and
                // DisposeUDPConnection take. The field lock is taken first, and a cleared or
                // replaced instance is skipped.
                lock (mUDPVarsLock)
                if (mUDPVars != null && mUDPVars.mUDPConnection == sender)
                lock (mUDPVars)
                {
                    var now = OSTime.GetUTCTimeMilli();
                    if (battleState.frameNum >= 0 && mUDPVars.mUDPStats.countdown)
                    {
                        mUDPVars.mUDPStats.countdown = false;
                        mUDPVars.mUDPStats.lastFrame = UDPStats.none;
                    }
                    // Negative frame numbers are compared by magnitude.
                    int frameNum = Math.Abs(battleState.frameNum);
                    // Frame 0, or having seen no frame yet, restarts the timing and sets lastFrame
                    // one below the current frame, so this packet counts as in order with no
                    // skips. Example: a first packet with frame 40 sets lastFrame to 39, and 40 is
                    // then exactly lastFrame + 1.
                    if (battleState.frameNum == 0 || mUDPVars.mUDPStats.lastFrame == UDPStats.none || mUDPVars.mUDPStats.lastFrameTime == 0)
                    {
                        mUDPVars.mUDPStats.lastFrameTime = now;
                    }
                    if (battleState.frameNum == 0 || mUDPVars.mUDPStats.lastFrame == UDPStats.none)
                    {
                        mUDPVars.mUDPStats.lastFrame = frameNum - 1;
                    }
                    if (mUDPVars.mUDPLastPingTime == 0)
                    {
                        mUDPVars.mUDPLastPingTime = now;
                    }

                    // A frame below the last one only counts as out of order, while a repeat of
                    // the last frame is treated as in order. Example: with last 10, receiving 14
                    // adds 3 skipped and sets last to 14, and a later 12 adds one out-of-order.
                    if (frameNum < mUDPVars.mUDPStats.lastFrame)
                    {
                        mUDPVars.mUDPStats.outOfOrder += 1;
                    }
                    else
                    {
                        if (frameNum > mUDPVars.mUDPStats.lastFrame + 1)
                        {
                            mUDPVars.mUDPStats.skipped += frameNum - (mUDPVars.mUDPStats.lastFrame + 1);
                        }
                        // Tracks the largest gap between in-order packets since the last ping and
                        // logs any gap over a second.
                        var delta = now - mUDPVars.mUDPStats.lastFrameTime;
                        mUDPVars.mUDPStats.maxUpdateDeltaTime = Math.Max(mUDPVars.mUDPStats.maxUpdateDeltaTime, delta);
                        if (delta > 1000)
                        {
                            log.Warn("OnUDPDataReceived: update dt " + delta + " frame " + frameNum);
                        }
                        mUDPVars.mUDPStats.lastFrame = frameNum;
                        mUDPVars.mUDPStats.lastFrameTime = now;
                        mUDPVars.mUDPStats.framesProcessed++;
                    }
                }
            }

            AddToBattleStateArr(battleState);
        }

        /// <summary>
        /// Sends one message as a bare datagram, and does nothing if no UDP session or connection
        /// exists.
        /// </summary>
        protected void SendUDPMessage(combat.UDPClientMessage message)
        {
            using (var output = new MemoryStream())
            {
                // Client message over UDP does not need to be length delimited as packet size is well defined
                mProtoBuffSerialiser.Serialize(output, message);
                
                if (DEBUG == 2)
                {
                    log.Trace("Send UDP message: len " + output.Length);
                }
                
                lock (mUDPVarsLock)
                {
                    if (mUDPVars != null)
                    {
                        lock (mUDPVars)
                        {
                            if (mUDPVars.mUDPConnection != null)
                            {
                                mUDPVars.mUDPConnection.Send(output.ToArray(), 0, (int)output.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when no session exists. Otherwise it disposes the connection, detaches its
        /// handlers, flags the ping thread to stop and drops the field. The thread still holds the
        /// instance and exits on its next check, within about 100 ms.
        /// </summary>
        public void DisposeUDPConnection()
        {
            lock (mUDPVarsLock)
            {
                if (mUDPVars != null)
                {
                    lock (mUDPVars)
                    {
                        if (mUDPVars.mUDPConnection != null)
                        {
                            mUDPVars.mUDPConnection.SilentDispose();
                            mUDPVars.mUDPConnection.Connected -= OnUDPConnect;
                            mUDPVars.mUDPConnection.Disconnected -= OnUDPDisconnect;
                            mUDPVars.mUDPConnection.Errored -= OnUDPConnectionError;
                            mUDPVars.mUDPConnection.DataReceived -= this.OnUDPDataReceived;
                        }
                        mUDPVars.mUDPThreadStop = true;
                    }
                    mUDPVars = null;
                }
            }
        }

        /// <summary>
        /// Loop for one session, run every 100 ms. It exits on the stop flag; once a frame has been
        /// seen and mUDPPingTime has elapsed, it builds a ping carrying the frame stats and resets
        /// the per-interval counters. The message is built under the instance lock, serialised
        /// outside it, and sent under the lock again.
        /// </summary>
        private void UDPPingThread(object vars)
        {
            UDPVars v = (vars as UDPVars);
            while (true)
            {
                long now = OSTime.GetUTCTimeMilli();
                combat.UDPClientMessage msg = null;

                lock (v)
                {
                    if (v.mUDPThreadStop)
                    {
                        v.mUDPPingThread = null;
                        break;
                    }
                    if (v.mUDPStats.lastFrame != UDPStats.none)
                    {
                        if (now >= (v.mUDPLastPingTime + mUDPPingTime))
                        {
                            ++v.mUDPPingNum;
                            v.mUDPLastPingTime = now;
                            // With no frames since the last ping, the time since the last frame is
                            // folded into the max delta, and that max is kept rather than reset,
                            // so a stall keeps growing in later reports. Example: a last frame
                            // 1500 ms ago reports at least 1500.
                            if (v.mUDPStats.framesProcessed == 0) {
                                v.mUDPStats.maxUpdateDeltaTime = Math.Max (v.mUDPStats.maxUpdateDeltaTime, now - v.mUDPStats.lastFrameTime);
                            }

					        msg = new combat::UDPClientMessage();
                            msg.ping = new combat::UDPPing();
					        msg.ping.pingNum = v.mUDPPingNum;
                            msg.ping.lastFrameNum = v.mUDPStats.lastFrame;
                            msg.ping.skipped = (uint)v.mUDPStats.skipped;
                            msg.ping.outOfOrder = (uint)v.mUDPStats.outOfOrder;
                            msg.ping.maxUpdateDeltaTime = (uint)v.mUDPStats.maxUpdateDeltaTime;
                            v.mUDPStats.skipped = 0;
                            v.mUDPStats.outOfOrder = 0;
                            if (v.mUDPStats.framesProcessed != 0) {
                                v.mUDPStats.maxUpdateDeltaTime = 0;
                            }
                            v.mUDPStats.framesProcessed = 0;
                        }
                    }
                }
                if (msg != null)
                {
                    using (var output = new MemoryStream())
                    {
                        mProtoBuffSerialiser.Serialize(output, msg);
                        lock (v)
                        {
                            if (v.mUDPConnection != null)
                            {
                                v.mUDPConnection.Send(output.ToArray(), 0, (int)output.Length);
                            }
                        }
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Called from both TCP and UDP receive callbacks. Full states go ahead of the first
        /// buffered framed state and leave mLastFrameNum alone. Other framed states below
        /// mLastFrameNum are dropped unless they carry a battle log, equal frames are kept, and
        /// unframed states are always appended.
        /// </summary>
        private void AddToBattleStateArr(BattleState battleState)
		{
            if (battleState.frameNumSpecified)
			{
				//Don't store old battle states after receiving a battle log
				if (!battleState.isfullstateSpecified || !battleState.isfullstate)
				{
					if (!battleState.battleLogSpecified && battleState.frameNum < mLastFrameNum)
						return;
				}
			}

			lock(mThreadLock)
			{
				if (battleState.isfullstateSpecified && battleState.isfullstate)
				{
					// Example: a buffer of [unframed A, frame 5, frame 6] becomes [A, full, 5, 6],
					// so the full state is drained before the frames it precedes.
					int index = mBufferedBattleStates.FindIndex(state => state.frameNumSpecified);
					if (index >= 0)
					{
						mBufferedBattleStates.Insert(index, battleState);
					}
					else
					{
						mBufferedBattleStates.Add(battleState);
					}

					if (DEBUG != 0)
						log.Trace("BattleState frame " + (battleState.frameNumSpecified ? battleState.frameNum : -10000) + " fullstate");
					return;
				}

				if (DEBUG != 0)
				{
					int gap = battleState.frameNumSpecified && mLastFrameNum > 0 ? (battleState.frameNum - mLastFrameNum - 1) : 0;
					log.Trace ("BattleState frame " + (battleState.frameNumSpecified ? battleState.frameNum : -10000)
						+ " (" + gap + ") " + (battleState.isfullstate ? " fullstate" : String.Empty)
						+ (battleState.battleLogSpecified ? " battleEnd" : String.Empty));
				}
				if (battleState.frameNumSpecified)
					mLastFrameNum = battleState.frameNum;
				mBufferedBattleStates.Add(battleState);
			}
		}

		/// <summary>
		/// Copies and clears the buffer in one locked step, so no state is lost or read twice
		/// between threads. Returns null, not an empty array, when nothing is buffered.
		/// </summary>
		BattleState[] GetAllBufferedBattleStates()
		{
            DebugUtils.Assert(mThreadLock != null, "mThreadLock is null");

            lock(mThreadLock)
			{
				if (mBufferedBattleStates == null || mBufferedBattleStates.Count == 0)
					return null;

				BattleState[] states = mBufferedBattleStates.ToArray ();
				mBufferedBattleStates.Clear();
				return states;
			}
		}

		/// <summary>
		/// TCP chunks are appended to mBuffer and decoded in a loop until DecodeDelimited returns
		/// null, so one chunk can yield zero or several states. A version field turns compression
		/// on only when the client version is positive and the version is non-zero, and the setting
		/// applies to the states decoded after it.
		/// </summary>
		protected override void OnDataReceived(IConnection sender, MemoryStream data)
		{
			base.OnDataReceived(sender, data);

			if (data == null || data.Length == 0)
				return;

			mLastMessageTimestamp = OSTime.GetUTCTimeMilli ();

			if (mBuffer != null)
			{
                data.WriteTo(mBuffer);

                while (true)
                {
                    BattleState battleState = ProtoBufferUtils.DecodeDelimited<BattleState>(mProtoBuffSerialiser, ref mBuffer, mIsStateCompressed);
                    if (battleState == null)
                        return;

                    if (battleState.versionSpecified)
                    {
                        mIsStateCompressed = Config.Inst.CLIENT_VERSION > 0 && battleState.version != 0;
                    }

                    AddToBattleStateArr(battleState);
                }
			}
		}

		/// <summary>
		/// These explicit IBattleComms members forward to the base connection's members of the same
		/// name.
		/// </summary>
		void IBattleComms.ClearFrameCounter()
		{
			ClearFrameCounter ();
		}

		bool IBattleComms.IsConnected
		{
			get { return IsConnected; }
		}

		string IBattleComms.ConnectionDetails
		{
			get { return ConnectionDetails; }
		}

		event Action IBattleComms.OnConnected
		{
			add { OnConnected += value; }
			remove { OnConnected -= value; }
		}

	}
}
