// Stands in for NGUI: UIAnchor, which places its object at a side or corner of a container
// widget or panel (or of the camera's view) plus offsets.
using UnityEngine;

public class UIAnchor : MonoBehaviour
{
	public enum Side
	{
		BottomLeft,
		Left,
		TopLeft,
		Top,
		TopRight,
		Right,
		BottomRight,
		Bottom,
		Center,
	}

	public Camera uiCamera;
	public GameObject container;
	public Side side = Side.Center;
	/// <summary>When set, the anchor places its object once and then turns itself off.</summary>
	public bool runOnlyOnce = true;
	/// <summary>An offset in shares of the container's size.</summary>
	public Vector2 relativeOffset = Vector2.zero;
	/// <summary>An offset in screen pixels.</summary>
	public Vector2 pixelOffset = Vector2.zero;

	void Start()
	{
		UpdateNow();
	}

	void Update()
	{
		UpdateNow();
	}

	/// <summary>Places the object now.</summary>
	public void UpdateNow()
	{
		Vector3[] c = ContainerCorners();
		if (c == null) return;
		float hx = side == Side.BottomLeft || side == Side.Left || side == Side.TopLeft ? 0f : side == Side.TopRight || side == Side.Right || side == Side.BottomRight ? 1f : 0.5f;
		float hy = side == Side.BottomLeft || side == Side.Bottom || side == Side.BottomRight ? 0f : side == Side.TopLeft || side == Side.Top || side == Side.TopRight ? 1f : 0.5f;
		Vector3 bl = c[0];
		Vector3 tr = c[2];
		Vector3 v = new Vector3(Mathf.Lerp(bl.x, tr.x, hx + relativeOffset.x), Mathf.Lerp(bl.y, tr.y, hy + relativeOffset.y), transform.position.z);
		Transform parent = transform.parent;
		Vector3 local = parent != null ? parent.InverseTransformPoint(v) : v;
		float adjust = UIRoot.GetPixelSizeAdjustment(gameObject);
		local.x = Mathf.Round(local.x + pixelOffset.x * adjust);
		local.y = Mathf.Round(local.y + pixelOffset.y * adjust);
		local.z = transform.localPosition.z;
		if (transform.localPosition != local) transform.localPosition = local;
		if (runOnlyOnce) enabled = false;
	}

	private Vector3[] ContainerCorners()
	{
		if (container != null)
		{
			UIRect rect = container.GetComponent<UIRect>();
			if (rect != null) return rect.worldCorners;
		}
		if (uiCamera == null) uiCamera = NGUITools.FindCameraForLayer(gameObject.layer);
		return uiCamera != null ? NGUITools.GetWorldCorners(uiCamera) : null;
	}
}
