using UnityEngine;

namespace Lib.Core.Math
{
	/// <summary>
	/// Converts between the three planes a view works in: server coordinates (SERVER_UNITS_PER_TILE
	/// units to a grid cell), cartesian grid coordinates (one unit to a cell) and iso world
	/// coordinates. The iso projection turns the grid by 45 degrees, so the grid diagonal (1, 1) runs
	/// along the world x axis, and squashes world y by the sine of the view angle.
	/// </summary>
	public class IsoCartXForms : SyviTia
	{
		/// <summary>
		/// Server units in one grid cell.
		/// </summary>
		public const float SERVER_UNITS_PER_TILE = 100.0f;

		/// <summary>
		/// World length of one side of a grid cell.
		/// </summary>
		public float mGlobalTileSize;

		public readonly float ViewAngleRad;
		public readonly float ViewAngleSin;

		/// <param name="tileSize">world length of a cell side</param>
		/// <param name="viewAngle">camera elevation in degrees</param>
		public IsoCartXForms(float tileSize, float viewAngle)
		{
			mGlobalTileSize = tileSize;
			ViewAngleRad = viewAngle * Mathf.Deg2Rad;
			ViewAngleSin = Mathf.Sin(ViewAngleRad);
		}

		public float GlobalTileSize
		{
			get { return mGlobalTileSize; }
		}

		public Vector2 cartToIsoCoords(float x, float y)
		{
			float u = x * mGlobalTileSize;
			float v = y * mGlobalTileSize;
			return new Vector2((u + v) * MathUtils.SQRT1_2, (v - u) * MathUtils.SQRT1_2 * ViewAngleSin);
		}

		public Vector2 cartToIso(Vector2 cart)
		{
			return cartToIsoCoords(cart.x, cart.y);
		}

		/// <summary>
		/// The iso point of the centre of the last cell covered by a width by height block whose
		/// first cell is gridPos; for a single cell, the centre of gridPos.
		/// </summary>
		public Vector2 cartGridToIsoCellCenter(Vector2 gridPos, float width, float height)
		{
			return cartToIsoCoords(gridPos.x + width - 0.5f, gridPos.y + height - 0.5f);
		}

		/// <summary>
		/// Offset from the centre of a block's first cell to the centre of the whole block.
		/// </summary>
		public Vector2 getIsoOffsetFromSize(Vector2 size)
		{
			return cartToIsoCoords((size.x - 1.0f) * 0.5f, (size.y - 1.0f) * 0.5f);
		}

		/// <summary>
		/// The grid coordinates under an iso point; with snap, the cell that holds it.
		/// </summary>
		public Vector2 getCartesianGridCoordinatesAt(Vector2 iso, bool snap)
		{
			Vector2 cart = IsoToCart(iso.x, iso.y);
			if (snap)
			{
				cart.x = Mathf.Floor(cart.x);
				cart.y = Mathf.Floor(cart.y);
			}
			return cart;
		}

		public Vector2 serverToIsoCoords(float x, float y)
		{
			return cartToIsoCoords(x / SERVER_UNITS_PER_TILE, y / SERVER_UNITS_PER_TILE);
		}

		public Vector2 serverToIsoCoords(Vector2 server)
		{
			return serverToIsoCoords(server.x, server.y);
		}

		public void serverToIsoCoords(float x, float y, out Vector2 iso)
		{
			iso = serverToIsoCoords(x, y);
		}

		public Vector2 isoToServerCoords(float x, float y)
		{
			return IsoToCart(x, y) * SERVER_UNITS_PER_TILE;
		}

		/// <summary>
		/// World length of a server distance laid along the world direction (dirx, diry): the
		/// rotation keeps lengths, only the y part is squashed. (1, 0) gives the horizontal radius
		/// of a server circle, (0, 1) its vertical radius.
		/// </summary>
		public float serverToIsoLength(float dirx, float diry, float length)
		{
			float sy = diry * ViewAngleSin;
			return length / SERVER_UNITS_PER_TILE * mGlobalTileSize * Mathf.Sqrt(dirx * dirx + sy * sy);
		}

		private Vector2 IsoToCart(float x, float y)
		{
			// x = (u + v) / sqrt2 and y = (v - u) / sqrt2 * sin, solved for u and v. With a flat view
			// (sine 0) y carries nothing, so it is ignored.
			float sum = x / MathUtils.SQRT1_2;
			float diff = ViewAngleSin != 0.0f ? y / (MathUtils.SQRT1_2 * ViewAngleSin) : 0.0f;
			float u = (sum - diff) * 0.5f;
			float v = (sum + diff) * 0.5f;
			if (mGlobalTileSize == 0.0f)
			{
				return Vector2.zero;
			}
			return new Vector2(u / mGlobalTileSize, v / mGlobalTileSize);
		}
	}
}
