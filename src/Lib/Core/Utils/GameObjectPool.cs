/*
 * Reuses prefab instances keyed by name. Alloc hands back the most recently freed instance for
 * that name, unparented and active, or instantiates the prefab loaded through DataManager when
 * none is free. Free deactivates an instance and parks it under a container GameObject created in
 * the constructor. Dispose destroys that container, and with it any parked instances.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Data;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Core.Utils
{
    public class GameObjectPool : Disposable
    {
        static Logger log = Log.GetLoggerForClass(typeof(GameObjectPool));

        public class NameEntry
        {
            public List<GameObject> Instances = null;
        }

        Dictionary<string, NameEntry> mPool = new Dictionary<string, NameEntry>();
        GameObject DebugGO;

        public GameObjectPool(string name, GameObject debugParent)
        {
            DebugGO = new GameObject(name);
            if (debugParent != null)
            {
                DebugGO.transform.parent = debugParent.transform;
            }
        }
        
        public override void Dispose()
        {
            if (DebugGO != null)
            {
                UnityEngine.Object.Destroy(DebugGO);
                DebugGO = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// Loads name + ".prefab" and names the clone after the key; if loading fails it logs an
        /// error and returns null, which Alloc passes on.
        /// </summary>
        private GameObject CreateInstance(string name)
        {
            object asset = Singleton<DataManager>.Inst.LoadFromResourcesImmediately(name + ".prefab");

            UnityEngine.Object obj = asset as UnityEngine.Object;

            GameObject instance = null;
            if (obj)
            {
                instance = UnityEngine.Object.Instantiate(obj) as GameObject;
                instance.name = name;
            }
            else
            {
                log.Error("Failed to load " + name);
            }

            return instance;
        }

        /// <summary>
        /// Creates an empty entry the first time a name is seen, so Alloc and Free never get null.
        /// </summary>
        private NameEntry GetNameEntry(string name)
        {
            NameEntry ne = null;
            if (!mPool.TryGetValue(name, out ne))
            {
                ne = new NameEntry()
                {
                    Instances = new List<GameObject>(),
                };

                mPool.Add(name, ne);
            }

            return ne;
        }

        public GameObject Alloc(string name)
        {
            GameObject ga = null;

            NameEntry ne = GetNameEntry(name);

            int count = ne.Instances.Count;
            if (count > 0)
            {
                int last = count - 1;
                ga = ne.Instances[last];
                ne.Instances.RemoveAt(last);

                ga.transform.parent = null;
                ga.SetActive(true);
            }
            else
            {
                ga = CreateInstance(name);
            }

            return ga;
        }

        /// <summary>
        /// The name must be the one used in Alloc, and each object should be freed only once; Free
        /// after Dispose fails because the container is gone.
        /// </summary>
        public void Free(string name, GameObject obj)
        {
            NameEntry ne = GetNameEntry(name);

            ne.Instances.Add(obj);

            obj.transform.parent = DebugGO.transform;
            obj.SetActive(false);
        }
    }
}
