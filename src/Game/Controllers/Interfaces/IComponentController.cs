using Game.Data;
using UnityEngine;

namespace Game.Controllers.Interfaces
{
	/// <summary>
	/// Interface for all placable controllers - like heroes, module, bullets, ships, etc
	/// </summary>
	public interface IComponentController : IObjectController
	{
		bool IsHangar { get; }
		bool IsShield { get; }
		bool DoIdleAnimation { get; }

		/// <summary>
		/// Equip and unequip are called with the same pair: the owning controller and the slot id.
		/// </summary>
		void OnEquippedTo(IComponentController obj, string slotId);
		void OnUnequippedFrom(IComponentController obj, string slotId);
	}
}
