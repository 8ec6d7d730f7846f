// Stands in for the Unity engine: UnityEngine.Object, the base of every engine object. A destroyed
// object compares equal to null (and tests false) like in Unity; Destroy waits for the end of the frame.
using System;

namespace UnityEngine
{
	public enum HideFlags
	{
		HideAndDontSave = 61
	}

	public class Object
	{
		private string mName = string.Empty;
		private bool mDestroyed;

		public Object()
		{
		}

		/// <summary>True once the engine has destroyed the object.</summary>
		internal bool IsDestroyed { get { return mDestroyed; } }

		internal void MarkDestroyed() { mDestroyed = true; }

		/// <summary>Set when Destroy was called and the object waits for the end of the frame.</summary>
		internal bool PendingDestroy { get; set; }

		public string name
		{
			get { return GetName(); }
			set { SetName(value); }
		}

		internal virtual string GetName() { return mName; }
		internal virtual void SetName(string value) { mName = value ?? string.Empty; }

		public HideFlags hideFlags { get; set; }

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		public override bool Equals(object other)
		{
			Object o = other as Object;
			if (o == null && other != null && !(other is Object)) return false;
			return this == o;
		}

		public override int GetHashCode() { return base.GetHashCode(); }

		private static bool IsNull(Object o) { return (object)o == null || o.mDestroyed; }

		public static bool operator ==(Object x, Object y)
		{
			bool xNull = (object)x == null;
			bool yNull = (object)y == null;
			if (xNull && yNull) return true;
			if (yNull) return x.mDestroyed;
			if (xNull) return y.mDestroyed;
			return ReferenceEquals(x, y);
		}

		public static bool operator !=(Object x, Object y) { return !(x == y); }

		public static implicit operator bool(Object exists) { return !IsNull(exists); }

		// Destroying

		/// <summary>Destroys at the end of the current frame.</summary>
		public static void Destroy(Object obj) { Destroy(obj, 0f); }

		/// <summary>Destroys once t seconds of game time have passed, at the end of that frame.</summary>
		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj)) return;
			EngineLoop.ScheduleDestroy(obj, t);
		}

		/// <summary>Old name of Destroy.</summary>
		public static void DestroyObject(Object obj) { Destroy(obj, 0f); }

		public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (IsNull(obj)) return;
			obj.DestroyNow();
		}

		/// <summary>Tears the object down at once; GameObject and Component do their hierarchy work.</summary>
		internal virtual void DestroyNow()
		{
			mDestroyed = true;
		}

		/// <summary>No scene is ever unloaded here; the object simply stays.</summary>
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject;
			if (go == null && target is Component) go = ((Component)target).gameObject;
			if (go != null) go.transform.root.gameObject.DontDestroy = true;
		}

		// Copying

		public static Object Instantiate(Object original)
		{
			if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			return original.CloneObject();
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)Instantiate((Object)original);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			return original.CloneObject(position, rotation);
		}

		/// <summary>Copies a plain asset (texture, material ...); GameObject and Component copy their hierarchy.</summary>
		internal virtual Object CloneObject()
		{
			Object copy = (Object)MemberwiseClone();
			copy.mDestroyed = false;
			copy.PendingDestroy = false;
			copy.mName = mName + "(Clone)";
			return copy;
		}

		internal virtual Object CloneObject(Vector3 position, Quaternion rotation) { return CloneObject(); }
	}
}
