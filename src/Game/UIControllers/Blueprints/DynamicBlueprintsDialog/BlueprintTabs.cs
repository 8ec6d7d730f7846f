/*
 * Tabs of the blueprints dialog, visible only inside this assembly; their implicit values run from
 * 0 for Hull to 4 for Special.
 */
using Game.Controllers;
using Game.Data;
using Game.Data.GameState;
using Game.Entity;
using Game.Params;
using Game.Utils;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Blueprints.DynamicBlueprintsDialog
{
	internal enum BlueprintTabs
	{
		Hull,
		Weapon,
		Armor,
		Shield,
		Special
	}
}
