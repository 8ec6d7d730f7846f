using System;
using game.combat.comms;
using game.combat.comms.client;

namespace Game.Comms.Combat
{
    /// <summary>
    /// The Game's interface to our backend Battle Comm. Loose coupling.
    /// </summary>
    public interface IBattleComms : IDisposable
    {
        #region Events

        /// <summary>
        /// A callback event that notifies the subscriber that the connection has been opened correctly.
        /// </summary>
        event Action OnConnected;

        /// <summary>
        /// A callback event that notifies the subscriber that we were unable to create a TCP and UDP connection
        /// </summary>
        event Action OnConnectionFailed;

        /// <summary>
        /// A callback event that notifies the subscriber that we've now joined a sepecific battle.
        /// </summary>
        event Action OnBattleJoined;

        #endregion

        /// <summary>
        /// Is this currently connected to an ongoing battle.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Tells the server that this battle is a tutorial battle
        /// </summary>
        bool IsTutorial { get; set; }


        /// <summary>
        /// Sends a connect request to the backend server.
        /// </summary>
        void ConnectToBattle(string battleIndex, string battleUId, bool isSpectator, string playerName, uint aiMode, int testBattleSide);

        /// <summary>
        /// Sends a connect request to the backend server.
        /// </summary>
        void ConnectToEncounter( string encounterId, int fleetId, string playerName, uint aiMode );

        /// <summary>
        /// Fire a weapon!
        /// </summary>
        void SendWeaponFireCommand(string aoeType, int srcId, uint slotIndex, float posX, float posY, float direction);

        /// <summary>
        /// Lets the server know that we're now ready to recieve battle data..
        /// </summary>
        void SendClientReadyCommand(int userId);

        /// <summary>
        /// used to notify the server-side handler that the tutorial step is completed so it can send the next tutorial step to the client
        /// </summary>
        void SendNextTutorialStep();

        /// <summary>
        /// used to notify the server-side handler that the tutorial step is completed so it can send the next tutorial step to the client
        /// </summary>
        /// <param name="id">The next tutorial step ID</param>
        void SendNextTutorialStepID(int id);

        void SendCommand(Command cmd );

        /// <summary>
        /// Takes the same uint as the aiMode argument of ConnectToBattle and ConnectToEncounter.
        /// </summary>
        void SetAIMode(uint mode);

        void Update(float dt);

        void ClearFrameCounter();

        /// <summary>
        /// Distinct from Dispose, which the interface also requires through IDisposable.
        /// </summary>
        void DisposeUDPConnection();

        void DisconnectExpected();

        string ConnectionDetails { get; }
    }

    /// <summary>
    /// Supplies the battle states received from the backend.
    /// </summary>
    public interface IBattleStateListener
    {
        int NumQueuedStates { get; }

        int NumStatesInSocketBuffer { get; }

        BattleState NextBattleState { get; }

        /// <summary>
        /// Times are uint, so a difference taken from them wraps instead of going negative: 5u -
        /// 10u is 4294967291.
        /// </summary>
        uint CalculateQueuedTime(uint serverTime);

        /// <summary>
        /// A long, unlike the uint serverTime above; convert explicitly before comparing the two.
        /// </summary>
        long LastMessageTimestamp { get; }
    }
}
