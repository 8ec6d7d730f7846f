using Game.Comms;
using Game.Comms.MessageIn;
using Game.Comms.MessageOut;
using Game.Controllers.LargeObjects;
using Game.Data;
using Game.Data.GameState;
using Game.Data.GameState.LargeObjects;
using Game.Data.SourceTables;
using Game.Desc;
using Game.Entity.Base;
using Game.Entity.Module;
using Game.Entity.Module.Devices;
using Game.Entity.Module.Storage;
using Game.Params;
using Game.Params.Avatar;
using Game.Utils;
using Lib;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Text;
using Lib.Core.Worker;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.Components.Interfaces;
using Lib.Engine.GameData;
using Lib.Engine.GUI;
using Lib.Engine.GUI.TaldevexTable;
using Lib.Engine.Net;
using UnityEngine;
using Game.Tables;
using Game.Tables.Source;
using Game.Data.Support;
using Game.Descriptor;
using Game.Entity.Module.Storage.Config;
using Foundation.Tasks;

namespace Game.Entity
{
	/// <summary>
	/// Used to override grid placement during module creation
	/// </summary>
	public delegate bool OverrideGridPlacementDelegate(GridPlacementManager placementManager, Base.Module module, out Vec2 pos);
}
