using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Entity
{
	/// <summary>
	/// One running effect of a Visual's effect group: the effect's id in the FxManager and where it
	/// sits relative to the visual.
	/// </summary>
	public class FxGroupInstance
	{
		public FxGroupParams GroupParams;
		public FxGroupParams.Item Item;
		public uint FxId;

		/// <summary>The dummy position plus the item's offset.</summary>
		public Vector3 Offset;

		public float Scale;
	}
}
