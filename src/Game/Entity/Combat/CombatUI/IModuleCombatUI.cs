/*
 * Module combat UI contract: Init takes a module, a game view and a viewport name, and SetRanges
 * takes a minimum and maximum range; Visible and Alpha are write-only.
 */
using System;
using com.belvora.net.proto;
using Game.Controllers;
using Game.Data;
using Game.Params;
using Lib;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Entity;
using UnityEngine;

namespace Game.Entity.Combat.CombatUI {
	
	public interface IModuleCombatUI : IDisposable
	{
		bool Visible { set; }
		float Alpha { set; }
		void Init(global::Game.Entity.Base.Module target, GameView gameview, string viewport);
		void SetRanges(float rangeMin, float rangeMax);
		void OnUpdate();
	}
}
