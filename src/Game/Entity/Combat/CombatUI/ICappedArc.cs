/*
 * Arc contract: ArcUpdate takes a point, a minimum and maximum range and a moduleSize that
 * defaults to -1; visibility and a write-only alpha are set separately.
 */
using System;
using com.belvora.net.proto;
using Game.Controllers;
using Game.Data;
using Game.Params;
using Game.Utils;
using Lib;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Entity;
using UnityEngine;
using Lib.Engine.GameData;


namespace Game.Entity.Combat.CombatUI {
	public interface ICappedArc : IDisposable
	{
		void SetVisible(bool visible);
		float Alpha { set; }
		void ArcUpdate(float x, float y, float minRange, float maxRange, int moduleSize = -1);
	}
}
