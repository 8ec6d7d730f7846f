/*
 * Keeps one instance of m_Prefab under m_Root for each list entry and sets each instance's Path to
 * its index. Existing instances are reused, and only missing ones are created; surplus ones are
 * destroyed from the end. After each update the live instance list is passed to
 * m_OnPrefabsCreated.
 */
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Engine.Components.ContextLists
{
    public class ContextListItemSimplePrefabGenerator : ContextListItemGeneratorComponent
    {
        [System.Serializable]
        public class PrefabsCreatedEvent : UnityEngine.Events.UnityEvent<IEnumerable<ContextPathComponent>>
        { }

        [SerializeField]
        private ContextPathComponent m_Prefab = null;
        [SerializeField]
        private GameObject m_Root = null;
        [SerializeField]
        private UIWidget m_DepthProvider = null;
        [SerializeField]
        private bool m_IgnoreLast = false;

        [SerializeField]
        private PrefabsCreatedEvent m_OnPrefabsCreated = null;

        private List<ContextPathComponent> mActiveItems = new List<ContextPathComponent>();

        protected override void UpdateItems(int count, IContextList context)
        {
            // m_IgnoreLast leaves the final entry without an instance. The clamp makes an empty
            // list give 0 rather than -1.
            if (m_IgnoreLast)
            {
                --count;
            }
            count = Mathf.Max(count, 0);

            while(mActiveItems.Count > count)
            {
                int lastIdx = mActiveItems.Count - 1;
                GameObject go = mActiveItems[lastIdx].gameObject;
                mActiveItems.RemoveAt(lastIdx);
                Destroy(go);
            }

            for(int i = 0; i < count; ++i)
            {
                if(mActiveItems.Count <= i)
                {
                    // New instances are parented under m_Root and their depth is shifted by the
                    // depth provider's depth. The ContextPathComponent is taken from the
                    // instance's root object.
                    GameObject go = NGUITools.AddChild(m_Root, m_Prefab.gameObject);
                    NGUITools.AdjustDepth(go, m_DepthProvider.depth);

                    mActiveItems.Add(go.GetComponent<ContextPathComponent>());
                }
                // Path is reassigned on every update, including for reused instances.
                mActiveItems[i].Path = i.ToString();
            }
            // Invoked only when the event has persistent listeners set in the inspector. It
            // receives mActiveItems itself rather than a copy.
            if(m_OnPrefabsCreated != null && m_OnPrefabsCreated.GetPersistentEventCount() > 0)
            {
                m_OnPrefabsCreated.Invoke(mActiveItems);
            }
        }
    }
}
