/*
 * Holds a per-object size scale and offset, set in the Inspector, and exposes both as read-only
 * properties.
 */
using Lib.Core.Components;
using UnityEngine;
[AddComponentMenu("NGUI/Interaction/NGUI Box Collider AutoSize Properties")]
public class UIBoxColliderAutoSizeProperties : TaldevexBehaviour
{
    [SerializeField]
    private Vector2 BoxSizeScaler = Vector2.one;
    [SerializeField]
    private Vector2 BoxSizeOffset = Vector2.zero;

	public UnityEngine.Vector2 SizeScaler
	{
		get
		{
			return BoxSizeScaler;
		}
	}

	public UnityEngine.Vector2 SizeOffset
	{
		get
		{
			return BoxSizeOffset;
		}
	}

}
