using System.Collections.Generic;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Core.Process
{
	/// <summary>
	/// Spreads the cost of destroying UI objects over frames. DisposeObject takes the object out of
	/// play at once (its IReceivesDelayedDisposeEnqueue components are told, it is deactivated and
	/// parked under the dispose pool), and Update destroys a few queued objects each frame.
	/// </summary>
	public class DisposeDelayedManager : Singleton<DisposeDelayedManager>
	{
		private const int MAX_DESTROYS_PER_UPDATE = 4;

		private Transform mDisposePool;
		private Queue<GameObject> mQueue = new Queue<GameObject>();

		public void SetDisposePoolObject(Transform pool)
		{
			mDisposePool = pool;
		}

		public void DisposeObject(GameObject obj)
		{
			if (obj == null)
			{
				return;
			}

			var behaviours = obj.GetComponentsInChildren<MonoBehaviour>(true);
			foreach (var behaviour in behaviours)
			{
				var receiver = behaviour as IReceivesDelayedDisposeEnqueue;
				if (receiver != null)
				{
					receiver.OnDelayedDisposeEnqueue();
				}
			}

			obj.SetActive(false);
			if (mDisposePool != null)
			{
				obj.transform.SetParent(mDisposePool, false);
			}
			mQueue.Enqueue(obj);
		}

		public void Update(float dt)
		{
			for (int i = 0; i < MAX_DESTROYS_PER_UPDATE && mQueue.Count > 0; ++i)
			{
				Destroy(mQueue.Dequeue());
			}
		}

		public void DisposeAllNow()
		{
			while (mQueue.Count > 0)
			{
				Destroy(mQueue.Dequeue());
			}
		}

		public override void Dispose()
		{
			DisposeAllNow();
			base.Dispose();
		}

		private static void Destroy(GameObject obj)
		{
			// An object already destroyed by its owner compares equal to null.
			if (obj != null)
			{
				Object.Destroy(obj);
			}
		}
	}
}
