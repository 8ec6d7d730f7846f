using Game.Data;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Controllers.Interfaces
{
	/// <summary>
	/// IModuleController.
	/// Interface for module controllers - controllers that correspond to a specific module on a ship.
	/// </summary>
	public interface IModuleController : IComponentController, IGridPositionableController
	{
		/// <summary>
		/// IObjectController is inherited through both base interfaces. C# treats its members as
		/// one, so an implementer provides Id and Kind only once.
		/// </summary>
		bool IsPlacement { get; }
		bool IsPowered { get; }
		
		/// <summary>
		/// All the stuff equipped to this module.
		/// </summary>
		/// <value>The childrens.</value>
		List<EquipedComponent> EquipedComponents { get; }

		/// <summary>
		/// Gets the component equipped in the given slot.
		/// </summary>
		/// <returns>The component in slot.</returns>
		/// <param name="slotId">Slot identifier.</param>
		IComponentController GetComponentInSlot(string slotId);
	}  
}
