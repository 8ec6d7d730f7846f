/*
 * A behaviour whose only state is an on/off flag and a prefab reference held in public fields.
 */
using Lib.Engine.Script;
using Lib.Core.Components;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core;

namespace Lib.Engine.Utils
{
	public class FleetFormationEditor : TaldevexBehaviour
	{
		public bool Enabled;
		public GameObject FleetFormationPrefab;
	}
}
