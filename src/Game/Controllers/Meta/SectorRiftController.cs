using System;
using UnityEngine;

namespace Game.Controllers.Meta
{
	/// <summary>
	/// A rift that opens to spawn enemy waves. The constant attributes give [2] x and [3] y; the
	/// variable attributes give [2] whether it is spawning (1) and [3] how many waves it has
	/// spawned. Opening, closing and each new wave raise their events.
	/// </summary>
	public class SectorRiftController : MetaObjectController
	{
		private bool mSpawning;
		private int mSpawnCount;

		public event Action OnSpawnStart;
		public event Action OnSpawnEnd;
		public event Action OnSpawn;

		public override void Dispose()
		{
			OnSpawnStart = null;
			OnSpawnEnd = null;
			OnSpawn = null;
			base.Dispose();
		}

		protected override void ResponseOnConstAttr(string[] tokens)
		{
			if (tokens.Length >= 4)
			{
				Pos = new Vector2(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
			}
		}

		protected override void ResponseOnVarAttr(string[] tokens)
		{
			if (tokens.Length < 3)
			{
				return;
			}
			bool spawning = tokens[2] == "1";
			if (spawning != mSpawning)
			{
				mSpawning = spawning;
				CurrentContext["spawning"] = spawning ? 1 : 0;
				Action handler = spawning ? OnSpawnStart : OnSpawnEnd;
				if (handler != null)
				{
					handler();
				}
			}
			int count;
			if (tokens.Length > 3 && int.TryParse(tokens[3], out count))
			{
				bool spawned = count > mSpawnCount;
				mSpawnCount = count;
				if (spawned && OnSpawn != null)
				{
					OnSpawn();
				}
			}
		}
	}
}
