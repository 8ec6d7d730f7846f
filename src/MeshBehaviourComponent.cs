/*
 * Accumulates a local rotation from per-axis angle rates scaled by the frame delta, and can
 * optionally apply it to the transform. UpdateBehaviour has to be called by other code each frame.
 * UpdateTransform writes the rotation only when the latest UpdateBehaviour call changed it.
 */
using Lib.Core.Utils;
using System;
using UnityEngine;

public class MeshBehaviourComponent : MonoBehaviour
{
    [Serializable]
    public class BaseBehaviour
    {
        public bool Enabled;
    }

    [Serializable]
    public class RotateBehaviour : BaseBehaviour
    {
        public Vector3 Angles;
    }

    public bool OverrideTransform;
    public RotateBehaviour Rotation;

    [HideInInspector]
    public bool LocalRotationChanged;
    [HideInInspector]
    public Quaternion LocalRotation = Quaternion.identity;

    public void UpdateBehaviour()
    {
        float dt = TimeManager.GetDtScaled();
        // Reset each call, so a disabled rotation is not written again.
        LocalRotationChanged = false;
        
        if (Rotation.Enabled)
        {
            // Multiplying on the right applies the step in local space. Example: Angles of (0, 90,
            // 0) with a dt of 0.5 add 45 degrees about the local Y axis.
            LocalRotation = LocalRotation * Quaternion.Euler(Rotation.Angles * dt);
            LocalRotationChanged = true;
        }

        if (OverrideTransform)
        {
            UpdateTransform();
        }
    }

    // Used when real-time updates of behaviour are to be overriden
    // Subclass can call this if manual updates use this functionality
    public void UpdateTransform()
    {
        Transform tf = gameObject.transform;

        if (LocalRotationChanged)
        {
            // The stored rotation overwrites the transform's local rotation.
            tf.localRotation = LocalRotation;
        }
    }
}
