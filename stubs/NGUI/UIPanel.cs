// Stands in for NGUI: UIPanel, the area that holds widgets. It keeps its depth, alpha and clip
// region (a panel whose clip region has a size clips to it; otherwise it covers its camera's view);
// nothing is drawn.
using UnityEngine;

public class UIPanel : UIRect
{
	public delegate void OnChangeDelegate();

	/// <summary>Called when the clip region or its offset changes, or the panel is invalidated.</summary>
	[System.NonSerialized] public OnChangeDelegate onChange;

	[SerializeField] private float mAlpha = 1f;
	[SerializeField] private int mDepth = 0;
	[SerializeField] private Vector4 mClipRange = Vector4.zero;
	[SerializeField] private Vector2 mClipOffset = Vector2.zero;
	[SerializeField] private Vector2 mClipSoftness = new Vector2(4f, 4f);

	public override float alpha
	{
		get { return mAlpha; }
		set
		{
			float v = Mathf.Clamp01(value);
			if (mAlpha == v) return;
			mAlpha = v;
			Invalidate(true);
		}
	}

	public int depth
	{
		get { return mDepth; }
		set { mDepth = value; }
	}

	public bool hasClipping { get { return mClipRange.z > 0f && mClipRange.w > 0f; } }

	/// <summary>The clip region before the offset: centre x, y and size z, w.</summary>
	public Vector4 baseClipRegion
	{
		get { return mClipRange; }
		set
		{
			if (mClipRange == value) return;
			mClipRange = value;
			Changed();
		}
	}

	public Vector2 clipOffset
	{
		get { return mClipOffset; }
		set
		{
			if (mClipOffset == value) return;
			mClipOffset = value;
			Changed();
		}
	}

	public Vector2 clipSoftness
	{
		get { return mClipSoftness; }
		set { mClipSoftness = value; }
	}

	/// <summary>The clip region with the offset applied.</summary>
	public Vector4 finalClipRegion
	{
		get
		{
			if (hasClipping) return new Vector4(mClipRange.x + mClipOffset.x, mClipRange.y + mClipOffset.y, mClipRange.z, mClipRange.w);
			Vector2 size = GetViewSize();
			return new Vector4(mClipOffset.x, mClipOffset.y, size.x, size.y);
		}
	}

	public float width { get { return GetViewSize().x; } }
	public float height { get { return GetViewSize().y; } }

	/// <summary>The size of the visible area: the clip region, or the screen in the root's units.</summary>
	public Vector2 GetViewSize()
	{
		if (hasClipping) return new Vector2(mClipRange.z, mClipRange.w);
		float adjust = UIRoot.GetPixelSizeAdjustment(gameObject);
		return new Vector2(Screen.width * adjust, Screen.height * adjust);
	}

	public override Vector3[] worldCorners
	{
		get
		{
			if (!hasClipping)
			{
				Camera cam = NGUITools.FindCameraForLayer(gameObject.layer);
				if (cam != null) return NGUITools.GetWorldCorners(cam);
			}
			Vector4 cr = finalClipRegion;
			float x0 = cr.x - 0.5f * cr.z;
			float y0 = cr.y - 0.5f * cr.w;
			float x1 = x0 + cr.z;
			float y1 = y0 + cr.w;
			Transform t = cachedTransform;
			return new Vector3[]
			{
				t.TransformPoint(new Vector3(x0, y0)),
				t.TransformPoint(new Vector3(x0, y1)),
				t.TransformPoint(new Vector3(x1, y1)),
				t.TransformPoint(new Vector3(x1, y0)),
			};
		}
	}

	/// <summary>Marks the panel's widgets as changed and tells the listeners.</summary>
	public void Invalidate(bool includeChildren)
	{
		if (includeChildren)
		{
			foreach (UIWidget w in GetComponentsInChildren<UIWidget>(true))
				if (w.panel == this) w.SetDirty();
		}
		Changed();
	}

	private void Changed()
	{
		if (onChange != null) onChange();
	}

	/// <summary>How far content spanning min..max (panel space) must move to sit within the clip region.</summary>
	public Vector3 CalculateConstrainOffset(Vector2 min, Vector2 max)
	{
		Vector4 cr = finalClipRegion;
		float halfX = cr.z * 0.5f - mClipSoftness.x;
		float halfY = cr.w * 0.5f - mClipSoftness.y;
		Vector2 viewMin = new Vector2(cr.x - halfX, cr.y - halfY);
		Vector2 viewMax = new Vector2(cr.x + halfX, cr.y + halfY);
		return new Vector3(ConstrainAxis(min.x, max.x, viewMin.x, viewMax.x), ConstrainAxis(min.y, max.y, viewMin.y, viewMax.y), 0f);
	}

	private static float ConstrainAxis(float contentMin, float contentMax, float viewMin, float viewMax)
	{
		float contentSize = contentMax - contentMin;
		float viewSize = viewMax - viewMin;
		if (contentSize < viewSize)
		{
			// Content smaller than the view keeps to the view's top/left side.
			if (contentMin < viewMin) return viewMin - contentMin;
			if (contentMax > viewMax) return viewMax - contentMax;
			return 0f;
		}
		if (contentMin > viewMin) return viewMin - contentMin;
		if (contentMax < viewMax) return viewMax - contentMax;
		return 0f;
	}

	protected override void OnAnchor()
	{
		if (!hasClipping) return;
		Transform t = cachedTransform;
		Transform parent = t.parent;
		Vector3 pos = t.localPosition;
		Vector4 cr = finalClipRegion;
		float lt = pos.x + cr.x - 0.5f * cr.z;
		float rt = lt + cr.z;
		float bt = pos.y + cr.y - 0.5f * cr.w;
		float tt = bt + cr.w;

		if (leftAnchor.target != null) lt = AnchorValue(leftAnchor, parent, true);
		if (rightAnchor.target != null) rt = AnchorValue(rightAnchor, parent, true);
		if (bottomAnchor.target != null) bt = AnchorValue(bottomAnchor, parent, false);
		if (topAnchor.target != null) tt = AnchorValue(topAnchor, parent, false);

		// The region is kept in the panel's own space, where the offset already applies.
		baseClipRegion = new Vector4((lt + rt) * 0.5f - pos.x - mClipOffset.x, (bt + tt) * 0.5f - pos.y - mClipOffset.y, Mathf.Max(rt - lt, 2f), Mathf.Max(tt - bt, 2f));
	}
}
