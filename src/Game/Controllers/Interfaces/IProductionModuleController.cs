using Game.Data;
using UnityEngine;

namespace Game.Controllers.Interfaces
{
	/// <summary>
	/// Direction of a production module's mining arm.
	/// </summary>
	public enum MiningArmDirection
	{
		/// <summary>
		/// None lies outside 0 to 3, so the real directions are exactly the non-negative values.
		/// </summary>
		None = -1,
		LeftBottom = 0,
		LeftTop = 1,
		RightBottom = 2,
		RightTop = 3,
	}
	
	internal interface IProductionModuleController : IModuleController
	{
		/// <summary>
		/// The mining arm direction.
		/// </summary>
		MiningArmDirection MiningArmDirection { get; }

		/// <summary>
		/// Whether the mining arm is active.
		/// </summary>
		bool MiningArmActive { get; }
	}  
}
