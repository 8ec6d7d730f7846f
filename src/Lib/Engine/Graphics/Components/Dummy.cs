/*
 * Holds a serializable named point with a position and radius; a non-empty mesh or skin name
 * limits which mesh or skin it is assigned to.
 */
using UnityEngine;

namespace Lib.Engine.Graphics.Components
{
	[System.Serializable]
	public struct Dummy
	{
		public string Name;
		public Vector3 Position;
		public float Radius;
		
		[Tooltip("If not empty, dummy is assigned only with mesh with matching name")]
		public string MeshName;

		[Tooltip("If not empty, dummy is assigned only with skin with matching name")]
		public string SkinName;
	}
}
