using UnityEngine;

namespace Game.Controllers.Meta.Sector
{
	/// <summary>
	/// A gate to another sector. The constant attributes give [2] x, [3] y and [4] the sector the
	/// gate always belongs to; the variable attributes give [2] the sector it currently leads to,
	/// -1 while it is locked.
	/// </summary>
	public class SectorWarpGateController : MetaObjectController
	{
		/// <summary>
		/// How a fleet passes the gate: a normal gate, an alien gate, or a rift.
		/// </summary>
		public enum WarpType
		{
			Normal,
			Alien,
			Rift,
		}

		private int mDestId = -1;
		private int mStaticDestId = -1;

		/// <summary>
		/// The sector the gate leads to now; -1 while it leads nowhere.
		/// </summary>
		public int DestId
		{
			get { return mDestId; }
		}

		public int StaticDestId
		{
			get { return mStaticDestId; }
		}

		protected override void ResponseOnConstAttr(string[] tokens)
		{
			if (tokens.Length >= 4)
			{
				Pos = new Vector2(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
			}
			if (tokens.Length >= 5)
			{
				mStaticDestId = int.Parse(tokens[4]);
				CurrentContext["staticDestId"] = mStaticDestId;
			}
		}

		protected override void ResponseOnVarAttr(string[] tokens)
		{
			if (tokens.Length > 2)
			{
				mDestId = int.Parse(tokens[2]);
				CurrentContext["destId"] = mDestId;
				TriggerContextMenuStateChange();
			}
		}
	}
}
