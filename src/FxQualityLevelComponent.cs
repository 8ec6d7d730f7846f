/*
 * Spawns each configured effect prefab under this object's hierarchy if its quality level is
 * currently visible, then switches the spawned effects on and off in response to named animation
 * events. CreatePrefabs instantiates the visible entries and stores the spawned object and its
 * ParticleSystem in the entry's runtime fields. TriggerAnimation reads those fields, so it must
 * run after CreatePrefabs. Entries that were skipped keep a null GameObjectInstance and are
 * ignored. Particle effects are driven with Play and Stop, and other effects with SetActive.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using System;
using System.Collections.Generic;
using UnityEngine;

public class FxQualityLevelComponent : MonoBehaviour
{
    /// <summary>
    /// Always entries are never touched by TriggerAnimation. The other two are switched on only by
    /// the name "activate" or "deactivate" respectively, and switched off by any other name.
    /// </summary>
    public enum ActiveState
    {
        Always,
        OnAnimActivate ,
        OnAnimDeactivate ,
    }

    [Serializable]
    public class PrefabInstance
    {
        public Vector3 Position;
        public Vector3 Rotation;
        /// <summary>
        /// Starts at one, because a zero scale would spawn the effect collapsed to nothing.
        /// </summary>
        public Vector3 Scale = new Vector3(1f, 1f, 1f);
        public GameObject Prefab;
        /// <summary>
        /// Path passed to Transform.Find relative to this object. Null or empty parents the effect
        /// directly to this object.
        /// </summary>
        public string HierarchyName;
        /// <summary>
        /// Cast to int and used as the index into EventLevelVisible.
        /// </summary>
        public GfxQualitySettings.Level Quality = GfxQualitySettings.Level.Low;
        public ActiveState ActiveState;
        public bool ActiveOnStart;
        /// <summary>
        /// Runtime-only results of CreatePrefabs. They stay null when the entry was not spawned.
        /// </summary>
        [NonSerialized]
        public GameObject GameObjectInstance;
        [NonSerialized]
        public ParticleSystem ParticleSystemInstance;
    }

    public List<PrefabInstance> Instances;

    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(FxQualityLevelComponent));

    public void CreatePrefabs()
    {
        if (Instances != null)
        {
            foreach (PrefabInstance inst in Instances)
            {
                if (inst.Prefab != null)
                {
                    // An entry whose level is not visible is skipped entirely, so no later trigger
                    // can show it.
                    bool visible = Gfx.Inst.FxManager.EventLevelVisible[(int)inst.Quality];
                    if (visible)
                    {
                        Transform parentTransform = gameObject.transform;
                        if (!string.IsNullOrEmpty(inst.HierarchyName))
                        {
                            // Find returns null when no child matches the path. The error below
                            // then fires, and this entry is not spawned.
                            parentTransform = parentTransform.Find(inst.HierarchyName);
                            if (parentTransform == null)
                            {
                                log.Error("Object ", gameObject.name, " references child name in its hierarchy ", inst.HierarchyName, " which doesn't exist. Effect will not be created.");
                            }
                        }

                        if (parentTransform != null)
                        {
                            GameObject obj = GameObject.Instantiate(inst.Prefab);
                            // Setting the parent first makes the position, rotation and scale
                            // below relative to the chosen parent.
                            obj.transform.parent = parentTransform;
                            obj.transform.localPosition = inst.Position;
                            obj.transform.localEulerAngles = inst.Rotation;
                            obj.transform.localScale = inst.Scale;
                            inst.GameObjectInstance = obj;
                            inst.ParticleSystemInstance = obj.GetComponent<ParticleSystem>();

                            // Triggered entries start off unless ActiveOnStart is set. A particle
                            // effect is stopped rather than deactivated, which matches how
                            // TriggerAnimation later drives it.
                            if (inst.ActiveState != ActiveState.Always && !inst.ActiveOnStart)
                            {
                                if (inst.ParticleSystemInstance == null)
                                {
                                    obj.SetActive(false);
                                }
                                else
                                {
                                    inst.ParticleSystemInstance.Stop();
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public void TriggerAnimation(string name)
    {
        if (Instances != null)
        {
            for (int i = 0; i < Instances.Count; i++)
            {
                PrefabInstance inst = Instances[i];

                if (inst.GameObjectInstance != null)
                {
                    if (inst.ActiveState != ActiveState.Always)
                    {
                        // Worked example: an OnAnimActivate entry receiving "deactivate" leaves
                        // active false, so its particles stop or its object is hidden.
                        bool active = false;
                        if (inst.ActiveState == ActiveState.OnAnimActivate && name == "activate")
                        {
                            active = true;
                        }
                        if (inst.ActiveState == ActiveState.OnAnimDeactivate && name == "deactivate")
                        {
                            active = true;
                        }
                        // Trigger animation on Particle System instance
                        if (inst.ParticleSystemInstance != null)
                        {
                            if (active)
                            {
                                inst.ParticleSystemInstance.Play();
                            }
                            else
                            {
                                inst.ParticleSystemInstance.Stop();
                            }
                        }
                        else // Trigger animation on Game Object instance
                        {
                            inst.GameObjectInstance.SetActive(active);
                        }
                    }
                }
            }
        }
    }
}
