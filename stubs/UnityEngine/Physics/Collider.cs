// Stands in for the Unity engine: colliders. Physics is not simulated; a collider keeps its shape
// and enabled state.
namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled { get; set; } = true;

		/// <summary>The world-space box around the collider (empty when disabled).</summary>
		public Bounds bounds
		{
			get { return enabled && gameObject.activeInHierarchy ? WorldBounds() : new Bounds(); }
		}

		internal virtual Bounds WorldBounds() { return new Bounds(transform.position, Vector3.zero); }
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		internal override Bounds WorldBounds()
		{
			Bounds result = new Bounds(transform.TransformPoint(center), Vector3.zero);
			for (int i = 0; i < 8; i++)
			{
				Vector3 corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
				result.Encapsulate(transform.TransformPoint(center + Vector3.Scale(corner, size)));
			}
			return result;
		}
	}

	/// <summary>What a ray hit; without physics a ray hits nothing, so the default (no collider).</summary>
	public struct RaycastHit
	{
		public Collider collider { get; set; }
	}

	/// <summary>A contact, handed to OnCollisionEnter; with no physics simulation none is ever made.</summary>
	public class Collision
	{
		private Collision()
		{
		}

		public Collider collider { get; private set; }

		public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
	}
}
