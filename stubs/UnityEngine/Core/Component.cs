// Stands in for the Unity engine: UnityEngine.Component, a part attached to a GameObject.
using System;

namespace UnityEngine
{
	public class Component : Object
	{
		// The GameObject that the component being constructed belongs to (set by AddComponent and Instantiate).
		[ThreadStatic] private static GameObject sConstructingFor;

		private GameObject mGameObject;

		/// <summary>
		/// Calling new outside AddComponent and Instantiate leaves the component with no GameObject
		/// and gives no warning, while Unity warns that a MonoBehaviour must be added with
		/// AddComponent.
		/// </summary>
		public Component()
		{
			mGameObject = sConstructingFor;
		}

		internal static Component Create(Type type, GameObject owner)
		{
			GameObject previous = sConstructingFor;
			sConstructingFor = owner;
			try
			{
				Component c = (Component)Activator.CreateInstance(type, true);
				c.mGameObject = owner;
				return c;
			}
			finally
			{
				sConstructingFor = previous;
			}
		}

		internal void Attach(GameObject owner) { mGameObject = owner; }

		public GameObject gameObject { get { return mGameObject; } }

		public Transform transform { get { return mGameObject != null ? mGameObject.transform : null; } }

		internal override string GetName() { return mGameObject != null ? mGameObject.name : base.GetName(); }

		internal override void SetName(string value)
		{
			if (mGameObject != null) mGameObject.name = value;
			else base.SetName(value);
		}

		public T GetComponent<T>() { return mGameObject.GetComponent<T>(); }
		public Component GetComponent(string type) { return mGameObject.GetComponent(type); }
		public T GetComponentInChildren<T>() { return mGameObject.GetComponentInChildren<T>(); }
		public T[] GetComponentsInChildren<T>() { return mGameObject.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return mGameObject.GetComponentsInChildren<T>(includeInactive); }
		public T GetComponentInParent<T>() { return mGameObject.GetComponentInParent<T>(); }

		/// <summary>Removes the component from its GameObject (a Transform can't be removed alone).</summary>
		internal override void DestroyNow()
		{
			if (IsDestroyed) return;
			if (this is Transform)
			{
				Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
				return;
			}
			MonoBehaviour mb = this as MonoBehaviour;
			if (mb != null)
			{
				mb.EngineDeactivate();
				mb.EngineDestroy();
			}
			if (mGameObject != null) mGameObject.RemoveComponent(this);
			MarkDestroyed();
		}

		internal override Object CloneObject() { return Cloner.CloneComponent(this, null, null); }

		internal override Object CloneObject(Vector3 position, Quaternion rotation) { return Cloner.CloneComponent(this, position, rotation); }
	}

	public class Behaviour : Component
	{
		private bool mEnabled = true;

		public bool enabled
		{
			get { return mEnabled; }
			set
			{
				if (mEnabled == value) return;
				mEnabled = value;
				MonoBehaviour mb = this as MonoBehaviour;
				if (mb != null && gameObject != null && gameObject.activeInHierarchy && !IsDestroyed)
				{
					if (value) mb.EngineEnable();
					else mb.EngineDisable();
				}
			}
		}

		internal void CopyEnabled(Behaviour from) { mEnabled = from.mEnabled; }

		public bool isActiveAndEnabled
		{
			get { return mEnabled && !IsDestroyed && gameObject != null && gameObject.activeInHierarchy; }
		}
	}
}
