// Stands in for the Unity engine: UnityEngine.GameObject, a node of the scene hierarchy holding
// components; activation runs Awake/OnEnable/OnDisable on its behaviours like Unity. A prefab asset
// that Resources loads stays outside the scene and never wakes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum SendMessageOptions
	{
		RequireReceiver = 0,
		DontRequireReceiver = 1
	}

	public sealed class GameObject : Object
	{
		// Every live GameObject, in creation order (the scene).
		private static readonly List<GameObject> sAll = new List<GameObject>();

		private readonly List<Component> mComponents = new List<Component>();
		private readonly Transform mTransform;
		private bool mActiveSelf = true;
		private bool mIsAsset;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name)
		{
			this.name = name;
			mTransform = new Transform(this);
			mComponents.Add(mTransform);
			tag = "Untagged";
			sAll.Add(this);
		}

		/// <summary>A prefab asset: outside the scene and never active in the hierarchy, so its behaviours don't wake; Instantiate makes scene copies.</summary>
		internal static GameObject NewAsset(string name)
		{
			GameObject go = new GameObject(name);
			sAll.Remove(go);
			go.mIsAsset = true;
			return go;
		}

		internal static List<GameObject> All { get { return sAll; } }

		internal bool DontDestroy { get; set; }

		/// <summary>For Instantiate: takes the copied object's own state without running any life cycle.</summary>
		internal void CopyStateFrom(GameObject original)
		{
			mActiveSelf = original.mActiveSelf;
			layer = original.layer;
			tag = original.tag;
		}

		public Transform transform { get { return mTransform; } }

		public GameObject gameObject { get { return this; } }

		/// <summary>
		/// Any int is kept as the layer here; Unity accepts only layers 0 to 31 and logs an error
		/// for others.
		/// </summary>
		public int layer { get; set; }

		/// <summary>
		/// Any string is taken as the tag here; Unity throws when the tag is not defined in the
		/// project.
		/// </summary>
		public string tag { get; set; }

		public bool activeSelf { get { return mActiveSelf; } }

		public bool activeInHierarchy
		{
			get
			{
				if (!mActiveSelf || mIsAsset || IsDestroyed) return false;
				Transform parent = mTransform.parent;
				return parent == null || parent.gameObject.activeInHierarchy;
			}
		}

		public void SetActive(bool value)
		{
			if (mActiveSelf == value || IsDestroyed) return;
			bool wasActive = activeInHierarchy;
			mActiveSelf = value;
			bool nowActive = activeInHierarchy;
			if (wasActive != nowActive)
			{
				HierarchyActivationChanged(nowActive);
			}
		}

		/// <summary>Runs Awake/OnEnable or OnDisable on this object and on the children whose state follows it.</summary>
		internal void HierarchyActivationChanged(bool nowActive)
		{
			if (IsDestroyed) return;
			Component[] components = mComponents.ToArray();
			foreach (Component c in components)
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb == null || mb.IsDestroyed) continue;
				if (nowActive) mb.EngineActivate();
				else mb.EngineDeactivate();
			}
			foreach (Transform t in mTransform.Children())
			{
				if (t.gameObject.mActiveSelf) t.gameObject.HierarchyActivationChanged(nowActive);
			}
		}

		internal List<Component> Components { get { return mComponents; } }

		// Components

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type componentType)
		{
			if (IsDestroyed) throw new InvalidOperationException("The GameObject has been destroyed but you are still trying to access it.");
			if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType) || componentType == typeof(Transform))
			{
				Debug.LogError("AddComponent cannot add a component of type " + componentType.Name);
				return null;
			}
			foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
			{
				foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
				{
					if (needed != null && GetComponent(needed) == null)
					{
						AddComponent(needed);
					}
				}
			}
			// A type marked [DisallowMultipleComponent] gets a second instance here, while Unity
			// refuses to add it when one is already present.
			Component component = Component.Create(componentType, this);
			mComponents.Add(component);
			MonoBehaviour mb = component as MonoBehaviour;
			if (mb != null && activeInHierarchy)
			{
				mb.EngineActivate();
			}
			return component;
		}

		internal void RemoveComponent(Component component)
		{
			mComponents.Remove(component);
		}

		public T GetComponent<T>()
		{
			return (T)(object)GetComponent(typeof(T));
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in mComponents)
			{
				if (type.IsInstanceOfType(c) && !c.IsDestroyed) return c;
			}
			return null;
		}

		/// <summary>Finds a component by the name of its type.</summary>
		public Component GetComponent(string type)
		{
			foreach (Component c in mComponents)
			{
				for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
				{
					if (t.Name == type && !c.IsDestroyed) return c;
				}
			}
			return null;
		}

		public T[] GetComponents<T>()
		{
			List<T> list = new List<T>();
			foreach (Component c in mComponents)
			{
				if (c is T && !c.IsDestroyed) list.Add((T)(object)c);
			}
			return list.ToArray();
		}

		public Component[] GetComponents(Type type)
		{
			List<Component> list = new List<Component>();
			foreach (Component c in mComponents)
			{
				if (type.IsInstanceOfType(c) && !c.IsDestroyed) list.Add(c);
			}
			return list.ToArray();
		}

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			return (T)(object)FindInChildren(typeof(T), includeInactive);
		}

		private Component FindInChildren(Type type, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) return null;
			Component own = GetComponent(type);
			if (own != null) return own;
			for (int i = 0; i < mTransform.childCount; i++)
			{
				Component found = mTransform.GetChild(i).gameObject.FindInChildren(type, includeInactive);
				if (found != null) return found;
			}
			return null;
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			CollectInChildren(typeof(T), includeInactive, c => list.Add((T)(object)c));
			return list.ToArray();
		}

		private void CollectInChildren(Type type, bool includeInactive, Action<Component> add)
		{
			if (!includeInactive && !activeInHierarchy) return;
			foreach (Component c in mComponents)
			{
				if (type.IsInstanceOfType(c) && !c.IsDestroyed) add(c);
			}
			for (int i = 0; i < mTransform.childCount; i++)
			{
				mTransform.GetChild(i).gameObject.CollectInChildren(type, includeInactive, add);
			}
		}

		public T GetComponentInParent<T>()
		{
			for (Transform t = mTransform; t != null; t = t.parent)
			{
				if (!t.gameObject.activeInHierarchy) continue;
				Component c = t.gameObject.GetComponent(typeof(T));
				if (c != null) return (T)(object)c;
			}
			return default(T);
		}

		// Messages

		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }

		/// <summary>Calls the named method (any visibility, no argument or one that fits value) on every behaviour of this object.</summary>
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			bool received = false;
			// Behaviours get the message here even when the GameObject is inactive; Unity does not
			// send messages to inactive objects.
			foreach (Component c in mComponents.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb == null || mb.IsDestroyed) continue;
				MethodInfo method = Messages.FindMethod(mb.GetType(), methodName, value);
				if (method == null) continue;
				received = true;
				try
				{
					method.Invoke(mb, method.GetParameters().Length == 0 ? null : new object[] { value });
				}
				catch (TargetInvocationException e)
				{
					Debug.LogException(e.InnerException ?? e);
				}
			}
			if (!received && options == SendMessageOptions.RequireReceiver)
			{
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
			}
		}

		// Finding

		/// <summary>Finds an active GameObject by name, or by a path such as "Root/Child".</summary>
		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			string path = name.TrimStart('/');
			int slash = path.IndexOf('/');
			if (slash >= 0)
			{
				string rootName = path.Substring(0, slash);
				foreach (GameObject go in sAll.ToArray())
				{
					if (go.mTransform.parent == null && go.name == rootName && go.activeInHierarchy)
					{
						Transform found = go.mTransform.Find(path.Substring(slash + 1));
						if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
					}
				}
				return null;
			}
			foreach (GameObject go in sAll.ToArray())
			{
				if (go.name == path && go.activeInHierarchy) return go;
			}
			return null;
		}

		// Destroying and copying

		internal override void DestroyNow()
		{
			if (IsDestroyed) return;
			if (activeInHierarchy)
			{
				HierarchyActivationChanged(false);
			}
			DestroyHierarchy();
			Transform parent = mTransform.parent;
			if (parent != null)
			{
				parent.RemoveChild(mTransform);
			}
		}

		private void DestroyHierarchy()
		{
			foreach (Component c in mComponents.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb != null) mb.EngineDestroy();
			}
			foreach (Transform t in mTransform.Children())
			{
				t.gameObject.DestroyHierarchy();
			}
			foreach (Component c in mComponents) c.MarkDestroyed();
			MarkDestroyed();
			sAll.Remove(this);
		}

		internal override Object CloneObject() { return Cloner.CloneHierarchy(this, null, null); }

		internal override Object CloneObject(Vector3 position, Quaternion rotation) { return Cloner.CloneHierarchy(this, position, rotation); }
	}
}
