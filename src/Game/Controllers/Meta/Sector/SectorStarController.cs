/*
 * Places the star from its constant attributes and raises OnStarPositioned with the position and
 * colour, so listeners that attach later read StarPositioned, Pos and Color instead.
 */
using System;
using UnityEngine;

namespace Game.Controllers.Meta.Sector
{
	/// <summary>
	/// The sector's star. Its constant attributes place it and give its light colour:
	/// [2] x, [3] y, [4] red, [5] green, [6] blue (0-1).
	/// </summary>
	public class SectorStarController : MetaObjectController
	{
		/// <summary>
		/// Stays white unless the attributes carry all three colour channels.
		/// </summary>
		private Vector3 mColor = Vector3.one;
		private bool mStarPositioned;

		public event Action<Vector2, Vector3> OnStarPositioned;

		public Vector3 Color
		{
			get { return mColor; }
		}

		public bool StarPositioned
		{
			get { return mStarPositioned; }
		}

		protected override void ResponseOnConstAttr(string[] tokens)
		{
			// Without both coordinates nothing is set and no event fires.
			if (tokens.Length < 4)
			{
				return;
			}
			Pos = new Vector2(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
			// Four to six tokens move the star but keep the previous colour.
			if (tokens.Length >= 7)
			{
				mColor = new Vector3(float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[5], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[6], System.Globalization.CultureInfo.InvariantCulture));
			}
			mStarPositioned = true;
			if (OnStarPositioned != null)
			{
				OnStarPositioned(Pos, mColor);
			}
		}

		public override void Dispose()
		{
			// Drops the handlers so no listener is referenced after disposal.
			OnStarPositioned = null;
			base.Dispose();
		}
	}
}
