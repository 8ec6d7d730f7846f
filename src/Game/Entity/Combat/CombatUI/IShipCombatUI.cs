/*
 * Ship combat UI contract, like the module one except that Init also takes a context.
 */
using System;
using Lib.Engine.GameData;

namespace Game.Entity.Combat.CombatUI {
	public interface IShipCombatUI : IDisposable
	{
		bool Visible { set; }
		float Alpha { set; }
		void Init(Ship target, GameView gameview, IContext context, string viewport);
		void OnUpdate();
	}
}
