/*
 * Keeps one instance of a prefab as a child of this object and replaces it on demand while keeping
 * its local position, rotation and scale.
 */
using UnityEngine;

using Lib.Core.Components;

namespace Game.UIControllers.Common
{
    public class PrefabPlaceHolder : TaldevexBehaviour
    {
        // Use this for initialization
        void Start()
        {
            if(clobberPrefabInstanceOnStart)
            {
                RefreshPrefabInstance();
            }
        }

        public void RefreshPrefabInstance()
        {
            Vector3 lastPosition = Vector3.zero;
            Quaternion lastRotation = Quaternion.identity;
            Vector3 lastScale = Vector3.one;
            if(prefabInstance != null)
            {
                lastPosition = prefabInstance.transform.localPosition;
                lastRotation = prefabInstance.transform.localRotation;
                lastScale = prefabInstance.transform.localScale;
                // DestroyImmediate removes the old copy at once, before the new one is created.
                DestroyImmediate(prefabInstance);
                prefabInstance = null;
            }
            
            // With no target set, the old instance is only removed.
            if(prefabTarget)
            {
                prefabInstance = Instantiate(prefabTarget);
                prefabInstance.transform.parent = transform;
                prefabInstance.transform.localPosition = lastPosition;
                prefabInstance.transform.localRotation = lastRotation;
                prefabInstance.transform.localScale = lastScale;
            }
        }

        public void DestroyPrefabInstance()
        {
            if (prefabInstance == null)
                return;

            DestroyImmediate(prefabInstance);
            prefabInstance = null;
        }
        
        public GameObject prefabTarget;
        [SerializeField]
        public GameObject prefabInstance;
        [SerializeField, HideInInspector]
        public bool clobberPrefabInstanceOnStart = false;
    }
}
