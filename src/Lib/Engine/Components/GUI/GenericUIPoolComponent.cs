/*
 * Stack-based pool of instances of one prefab. GetItem pops a pooled instance or creates a new
 * child under the given parent. ReturnToPool deactivates an instance and stacks it for reuse.
 * TriggerItemPressed relays a string to any OnItemPressed subscribers.
 */
namespace Lib.Engine.Components.GUI
{
	using System;
	using System.Collections.Generic;
	using Core.Components;
	using UnityEngine;

	public class GenericUIPoolComponent : TaldevexBehaviour
	{
		[SerializeField]
		private GameObject m_ItemPrefab;

		[SerializeField]
		private Transform m_PoolRoot;

		public event Action<string> OnItemPressed; 
		
		private Stack<GameObject> mObjectPool = new Stack<GameObject>();
		
		public GameObject GetItem(Transform t, UIWidget depthProvider)
		{
			GameObject obj;
			
			if (mObjectPool.Count > 0)
			{
				obj = mObjectPool.Pop();

				// A pooled instance may have been moved under the pool root, so it is reparented
				// and its local transform is reset before it is shown again.
				obj.transform.SetParent(t);
                obj.transform.localPosition = Vector3.zero;
                obj.transform.localScale = Vector3.one;
                obj.transform.localRotation = Quaternion.identity;
				obj.SetActive(true);
			}
			else
			{
				obj = NGUITools.AddChild(t.gameObject, m_ItemPrefab);

				// Depth is only set on first creation; a reused instance keeps the depth it was
				// given then.
				if (depthProvider != null)
				{
					NGUITools.AdjustDepth(obj, depthProvider.depth);
				}
			}
			
			return obj;
		}

		public void ReturnToPool(GameObject obj)
		{
			// The object is deactivated. It is reparented only when a pool root is set.
			obj.SetActive(false);
			mObjectPool.Push(obj);
            if (m_PoolRoot != null)
            {
                obj.transform.SetParent(m_PoolRoot);
            }
		}

		public void TriggerItemPressed(string item)
		{
			if (OnItemPressed != null)
			{
				OnItemPressed(item);
			}
		}
	}
}
