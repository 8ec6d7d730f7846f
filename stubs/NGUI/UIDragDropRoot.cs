// Stands in for NGUI: UIDragDropRoot, the object that dragged items are moved under while dragged.
using UnityEngine;

public class UIDragDropRoot : MonoBehaviour
{
	/// <summary>The enabled drag root's transform, or null.</summary>
	public static Transform root;

	void OnEnable()
	{
		root = transform;
	}

	void OnDisable()
	{
		if (root == transform) root = null;
	}
}
