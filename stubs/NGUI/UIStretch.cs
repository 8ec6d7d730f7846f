// Stands in for NGUI: UIStretch, which sizes the widget on its object (or else its scale) to a
// container widget or panel (or the camera's view).
using UnityEngine;

public class UIStretch : MonoBehaviour
{
	public enum Style
	{
		None,
		Horizontal,
		Vertical,
		Both,
		BasedOnHeight,
		FillKeepingRatio,
		FitInternalKeepingRatio,
	}

	public Camera uiCamera;
	public GameObject container;
	public Style style = Style.None;
	/// <summary>When set, the stretch sizes its object once and then turns itself off.</summary>
	public bool runOnlyOnce = true;
	public Vector2 relativeSize = Vector2.one;
	/// <summary>The size whose ratio the keeping-ratio styles hold.</summary>
	public Vector2 initialSize = Vector2.one;
	public Vector2 borderPadding = Vector2.zero;

	void Start()
	{
		UpdateNow();
	}

	void Update()
	{
		UpdateNow();
	}

	/// <summary>Sizes the object now.</summary>
	public void UpdateNow()
	{
		if (style == Style.None) return;
		Vector3[] c = ContainerCorners();
		if (c == null) return;
		Transform parent = transform.parent;
		Vector3 bl = parent != null ? parent.InverseTransformPoint(c[0]) : c[0];
		Vector3 tr = parent != null ? parent.InverseTransformPoint(c[2]) : c[2];
		float w = Mathf.Abs(tr.x - bl.x) * relativeSize.x - borderPadding.x * 2f;
		float h = Mathf.Abs(tr.y - bl.y) * relativeSize.y - borderPadding.y * 2f;

		UIWidget widget = GetComponent<UIWidget>();
		Vector2 size = widget != null ? new Vector2(widget.width, widget.height) : new Vector2(transform.localScale.x, transform.localScale.y);
		switch (style)
		{
			case Style.Horizontal: size.x = w; break;
			case Style.Vertical: size.y = h; break;
			case Style.Both: size = new Vector2(w, h); break;
			case Style.BasedOnHeight:
				size = new Vector2(Mathf.Abs(tr.y - bl.y) * relativeSize.x - borderPadding.x * 2f, h);
				break;
			case Style.FillKeepingRatio:
			case Style.FitInternalKeepingRatio:
				float ratio = initialSize.y != 0f ? initialSize.x / initialSize.y : 1f;
				bool byWidth = (w / Mathf.Max(h, 0.0001f) > ratio) == (style == Style.FillKeepingRatio);
				size = byWidth ? new Vector2(w, w / ratio) : new Vector2(h * ratio, h);
				break;
		}
		if (widget != null)
		{
			widget.width = Mathf.RoundToInt(size.x);
			widget.height = Mathf.RoundToInt(size.y);
		}
		else transform.localScale = new Vector3(size.x, size.y, transform.localScale.z);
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
