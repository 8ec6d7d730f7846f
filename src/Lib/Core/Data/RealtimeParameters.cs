using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Core.Data
{
	/// <summary>
	/// Shared state of all RealtimeParameters: the cache of loaded parameter objects, keyed by
	/// resource name, and the live instances that Update watches.
	/// </summary>
	public abstract class RealtimeParametersBase : Disposable
	{
		protected static Dictionary<string, object> sCache = new Dictionary<string, object>();
		protected static List<RealtimeParametersBase> sInstances = new List<RealtimeParametersBase>();

		/// <summary>
		/// Forgets the loaded objects, so the next instance for a resource loads it again. Live
		/// instances keep the data they hold.
		/// </summary>
		public static void ClearCache()
		{
			sCache.Clear();
		}

		/// <summary>
		/// Called once a frame. An instance whose data object has been destroyed (for example by an
		/// unload after ClearCache) loads its resource again and raises OnReloaded.
		/// </summary>
		public static void Update()
		{
			for (int i = sInstances.Count - 1; i >= 0; --i)
			{
				if (i < sInstances.Count && sInstances[i].IsDataLost())
				{
					sInstances[i].Reload();
				}
			}
		}

		protected abstract bool IsDataLost();

		protected abstract void Reload();
	}

	/// <summary>
	/// Parameters loaded from a resource (usually a prefab holding a params component) as soon as
	/// the object is made, so Data can be read right away. Data is null when the resource or the
	/// component is missing.
	/// </summary>
	public class RealtimeParameters<T> : RealtimeParametersBase where T : class
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(RealtimeParameters<T>));

		private readonly string mResourceName;
		private T mData;

		/// <summary>
		/// Raised after the data has been loaded again.
		/// </summary>
		public event Delegate<RealtimeParameters<T>> OnReloaded;

		public RealtimeParameters(string resourceName)
		{
			mResourceName = resourceName;
			object cached;
			if (sCache.TryGetValue(resourceName, out cached) && !IsDestroyed(cached as T))
			{
				mData = cached as T;
			}
			else
			{
				mData = Load(resourceName);
			}
			sInstances.Add(this);
		}

		public T Data
		{
			get { return mData; }
		}

		public string ResourceName
		{
			get { return mResourceName; }
		}

		protected override void Reload()
		{
			sCache.Remove(mResourceName);
			mData = Load(mResourceName);
			if (OnReloaded != null)
			{
				OnReloaded(this);
			}
		}

		public override void Dispose()
		{
			sInstances.Remove(this);
			OnReloaded = null;
			mData = null;
			base.Dispose();
		}

		protected override bool IsDataLost()
		{
			return mData != null && IsDestroyed(mData);
		}

		private static bool IsDestroyed(T data)
		{
			// Unity's == reports a destroyed object as null.
			return data is Object && (data as Object) == null;
		}

		private static T Load(string resourceName)
		{
			object obj = Singleton<DataManager>.Inst.LoadFromResourcesImmediately(resourceName);
			T data = obj as T;
			GameObject prefab = obj as GameObject;
			if (data == null && prefab != null && typeof(Component).IsAssignableFrom(typeof(T)))
			{
				data = prefab.GetComponent(typeof(T)) as T;
			}
			if (data == null)
			{
				log.Error("No ", typeof(T).Name, " in resource: ", resourceName);
				return null;
			}

			ParamsBase paramsBase = data as ParamsBase;
			if (paramsBase != null)
			{
				paramsBase.ResourceName = resourceName;
				paramsBase.OnInit();
			}
			sCache[resourceName] = data;
			return data;
		}
	}
}
