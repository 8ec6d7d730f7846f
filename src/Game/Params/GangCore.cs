/*
 * Serializable settings: counts, a spawn radius, an effect object name, and a mesh name, skin and
 * scale with a scale range.
 */
using System;
using Game.Utils;
using UnityEngine;

namespace Game.Params
{
	/// <summary>
	/// Gang Core
	/// </summary>
	[Serializable]
	public struct GangCore
	{
		public int Count;
		public int ExtraCountHigh;
		public int SpawnRadius;

		[FxObjectName]
		public string FxObjectName;

		public string MeshName;
		public string MeshSkin;
		public float MeshScale;
		public float MeshScaleRange;
	}
}
