using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers
{
	/// <summary>
	/// Base of the controllers that own one view's object tree (base, meta map, battle, alliance,
	/// messaging, friends). Object kinds are registered to controller classes; Create builds the
	/// registered class for a kind, and the objects are kept by id, in creation order, until they
	/// are disposed or the controller is cleared.
	/// </summary>
	public abstract class GameController : Disposable
	{
		private static readonly Logger log = Log.GetLoggerForClass(typeof(GameController));

		/// <summary>
		/// A list of found objects that can also be read as an array.
		/// </summary>
		public sealed class ObjectList<T> : List<T>
		{
			/// <summary>
			/// The count, under the name arrays use.
			/// </summary>
			public int Length
			{
				get { return Count; }
			}

			public static implicit operator T[](ObjectList<T> list)
			{
				return list == null ? null : list.ToArray();
			}
		}

		private Dictionary<string, Type> mKindTypes = new Dictionary<string, Type>();
		private HashSet<Type> mSingleInstanceTypes = new HashSet<Type>();
		private Type mDefaultType;
		private List<ObjectController> mObjects = new List<ObjectController>();
		private Dictionary<string, ObjectController> mObjectsById = new Dictionary<string, ObjectController>();
		private Rect mBounds;
		private bool mBoundsSet;

		protected int mMapId;

		public event Action OnDisposed;
		public event Action<ObjectController> OnObjectRemoved;

		public abstract string ControllerTypeName { get; }

		public abstract Context CurrentContext { get; }

		public virtual int MapId
		{
			get { return mMapId; }
		}

		/// <summary>
		/// The extent of the controller's map; BoundsSet turns true on the first assignment.
		/// </summary>
		public Rect Bounds
		{
			get { return mBounds; }
			protected set
			{
				mBounds = value;
				mBoundsSet = true;
			}
		}

		public bool BoundsSet
		{
			get { return mBoundsSet; }
		}

		/// <summary>
		/// Every live object, in creation order. The list is the controller's own: copy it before
		/// disposing objects while walking it.
		/// </summary>
		public List<ObjectController> AllObjects
		{
			get { return mObjects; }
		}

		public virtual void Init()
		{
			if (mObjects == null)
			{
				mObjects = new List<ObjectController>();
			}
			if (mObjectsById == null)
			{
				mObjectsById = new Dictionary<string, ObjectController>();
			}
		}

		/// <summary>
		/// Disposes every object, then raises OnDisposed before the base disposal.
		/// </summary>
		public override void Dispose()
		{
			if (IsDisposed)
			{
				return;
			}
			Clear();
			if (OnDisposed != null)
			{
				OnDisposed();
			}
			OnDisposed = null;
			OnObjectRemoved = null;
			base.Dispose();
		}

		/// <summary>
		/// Disposes all objects, newest first. The type registrations stay.
		/// </summary>
		protected virtual void Clear()
		{
			if (mObjects == null)
			{
				return;
			}
			ObjectController[] objects = mObjects.ToArray();
			for (int i = objects.Length - 1; i >= 0; --i)
			{
				if (!objects[i].IsDisposed)
				{
					objects[i].Dispose();
				}
			}
			mObjects.Clear();
			mObjectsById.Clear();
		}

		/// <summary>
		/// The class built for kinds that have no registration.
		/// </summary>
		protected void SetDefaultType<T>() where T : ObjectController
		{
			mDefaultType = typeof(T);
		}

		/// <summary>
		/// Builds T for objects of the kind. With singleInstance, creating a T disposes the live
		/// objects of exactly that class first, so at most one exists at a time.
		/// </summary>
		protected void Register<T>(string kind, bool singleInstance = false) where T : ObjectController
		{
			mKindTypes[kind] = typeof(T);
			if (singleInstance)
			{
				mSingleInstanceTypes.Add(typeof(T));
			}
		}

		protected void RegisterMultiple<T>(string[] kinds) where T : ObjectController
		{
			for (int i = 0; i < kinds.Length; ++i)
			{
				Register<T>(kinds[i]);
			}
		}

		/// <summary>
		/// Builds the class registered for kind (the default class when none is) and keeps it under
		/// id. A live object with the same id is disposed first. Returns null when no class applies.
		/// </summary>
		protected ObjectController Create(string id, string kind)
		{
			Type type;
			if (kind == null || !mKindTypes.TryGetValue(kind, out type))
			{
				type = mDefaultType;
			}
			if (type == null)
			{
				log.Error(ControllerTypeName, ": no controller class for kind '", kind, "' of object ", id);
				return null;
			}

			ObjectController existing;
			if (id != null && mObjectsById.TryGetValue(id, out existing))
			{
				if (existing is IErrorOnRecreate)
				{
					log.Error(ControllerTypeName, ": object ", id, " of kind '", existing.Kind, "' was created again");
				}
				existing.Dispose();
			}
			if (mSingleInstanceTypes.Contains(type))
			{
				ObjectController[] objects = mObjects.ToArray();
				for (int i = 0; i < objects.Length; ++i)
				{
					if (objects[i].GetType() == type)
					{
						objects[i].Dispose();
					}
				}
			}

			ObjectController obj = (ObjectController)Activator.CreateInstance(type);
			obj.Id = id;
			obj.Kind = kind;
			mObjects.Add(obj);
			if (id != null)
			{
				mObjectsById[id] = obj;
			}
			obj.OnDisposing += OnObjectDisposing;
			return obj;
		}

		/// <summary>
		/// Drops the object from the controller and raises OnObjectRemoved.
		/// </summary>
		protected virtual void OnObjectDisposing(ObjectController controller)
		{
			controller.OnDisposing -= OnObjectDisposing;
			if (mObjects != null)
			{
				mObjects.Remove(controller);
			}
			ObjectController current;
			if (mObjectsById != null && controller.Id != null
			    && mObjectsById.TryGetValue(controller.Id, out current) && current == controller)
			{
				mObjectsById.Remove(controller.Id);
			}
			if (OnObjectRemoved != null)
			{
				OnObjectRemoved(controller);
			}
		}

		/// <summary>
		/// Hands the message to the object with the id; false when there is none or it did not
		/// handle it.
		/// </summary>
		protected bool DispatchToObject(string id, string[] tokens)
		{
			ObjectController obj = FindObj<ObjectController>(id);
			return obj != null && obj.Dispatch(tokens);
		}

		public ObjectController FindObj(string id)
		{
			return FindObj<ObjectController>(id);
		}

		public T FindObj<T>(string id) where T : class
		{
			ObjectController obj;
			if (id == null || mObjectsById == null || !mObjectsById.TryGetValue(id, out obj))
			{
				return null;
			}
			return obj as T;
		}

		public T FindObj<T>(Predicate<T> match) where T : class
		{
			if (mObjects == null)
			{
				return null;
			}
			for (int i = 0; i < mObjects.Count; ++i)
			{
				T obj = mObjects[i] as T;
				if (obj != null && (match == null || match(obj)))
				{
					return obj;
				}
			}
			return null;
		}

		public T FindFirstObj<T>() where T : class
		{
			return FindObj<T>((Predicate<T>)null);
		}

		public ObjectList<T> FindAllObjectsOf<T>() where T : class
		{
			return FindAllObjectsOfAsList<T>(null);
		}

		public ObjectList<T> FindAllObjectsOfAsList<T>(Predicate<T> match = null) where T : class
		{
			ObjectList<T> found = new ObjectList<T>();
			if (mObjects == null)
			{
				return found;
			}
			for (int i = 0; i < mObjects.Count; ++i)
			{
				T obj = mObjects[i] as T;
				if (obj != null && (match == null || match(obj)))
				{
					found.Add(obj);
				}
			}
			return found;
		}
	}
}
