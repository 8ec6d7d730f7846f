using Game.Comms;
using Game.Data;
using Game.Data.GameState;
using Game.Entity.Base;
using Game.Params;
using Game.Utils;
using Lib;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Worker;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.Components.Interfaces;
using Lib.Engine.GameData;
using UnityEngine;
using Game.Descriptor;

namespace Game.Entity
{
	/// <summary>
	/// Used to override grid placement during module creation
	/// </summary>
	public delegate bool OverrideGridPlacementDelegate(GridPlacementManager placementManager, Base.Module module, out Vec2 pos);
}
