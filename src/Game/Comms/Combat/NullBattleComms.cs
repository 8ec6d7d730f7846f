using System;
using game.combat.comms.client;

namespace Game.Comms.Combat
{
	/// <summary>
	/// The battle comms of a replay: there is no battle server, so nothing connects, commands go
	/// nowhere and the events never fire. The recorded states come from a BattleReplayStream.
	/// </summary>
	public class NullBattleComms : IBattleComms
	{
		public event Action OnConnected { add { } remove { } }
		public event Action OnConnectionFailed { add { } remove { } }
		public event Action OnBattleJoined { add { } remove { } }

		public bool IsConnected { get { return false; } }

		public bool IsTutorial { get; set; }

		public string ConnectionDetails { get { return string.Empty; } }

		public void ConnectToBattle(string battleIndex, string battleUId, bool isSpectator, string playerName, uint aiMode, int testBattleSide) { }

		public void ConnectToEncounter(string encounterId, int fleetId, string playerName, uint aiMode) { }

		public void SendWeaponFireCommand(string aoeType, int srcId, uint slotIndex, float posX, float posY, float direction) { }

		public void SendClientReadyCommand(int userId) { }

		public void SendNextTutorialStep() { }

		public void SendNextTutorialStepID(int id) { }

		public void SendCommand(Command cmd) { }

		public void SetAIMode(uint mode) { }

		public void Update(float dt) { }

		public void ClearFrameCounter() { }

		public void DisposeUDPConnection() { }

		public void DisconnectExpected() { }

		public void Dispose() { }
	}
}
