using Game.Controllers.Base;
using Game.Data;
using Game.Data.GameState;
using Game.Descriptor;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Managers
{
	/// <summary>
	/// Contains the result of an action on a battle result so it can be handled from outside this class
	/// </summary>
	public struct BattleResultResponse
	{
		/// <summary>
		/// Being a struct, it is copied on assignment, so changing ScoreDelta on one copy does not
		/// affect another.
		/// </summary>
		public BattleResultController Controller;
		public int ScoreDelta;
		public BattleResultDescr Data;
	}
}
