using Game.Comms.MessageIn;
using Game.Comms.MessageOut;
using Game.Controllers;
using Game.Data;
using Game.Data.GameState;
using Game.Data.SourceTables;
using Game.Desc;
using Game.Desc.Blueprints;
using Game.Desc.Desc;
using Game.Entity;
using Game.Entity.Module;
using Game.Params;
using Game.Params.Avatar;
using Foundation.Base;
using Game.UIControllers.Blueprints.DynamicBlueprintsDialog.Components.Item;
using Game.UIControllers.Tech;
using Game.Utils;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components.GUI.Page;
using Lib.Engine.GameData;
using Lib.Engine.GUI;
using UnityEngine;

namespace Game.UIControllers.Blueprints.DynamicBlueprintsDialog
{
	/// <summary>
	/// The members are numbered 0 to 4 in declaration order, with Hull first. Inserting a member
	/// renumbers every member after it.
	/// </summary>
	internal enum BlueprintTabs
	{
		Hull,
		Weapon,
		Armor,
		Shield,
		Special
	}
}
