using Game.Data;
using UnityEngine;
using game.combat.comms;

namespace Game.Controllers.Interfaces
{
	/// <summary>
	/// IWeaponComponentController.
	/// Interface for weapon components - the guns/shields controller child objects
	/// on module controllers.
	/// </summary>
	public interface IWeaponComponentController : IComponentController
	{
		float RangeMin { get; set; }
		float RangeMax { get; set; }
		/// <summary>
		/// FireStatus is read-only here, while the ranges above can be set by callers.
		/// </summary>
		ComponentState.FireStatus FireStatus { get; }
		void UpdateWeaponBoosters(IModuleController moduleController);
		string SlotName();
	}

}
