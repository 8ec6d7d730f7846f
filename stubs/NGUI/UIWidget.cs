// Stands in for NGUI: UIWidget, a rectangle of the user interface. It keeps its size, pivot,
// colour, alpha and depth; nothing is drawn.
using UnityEngine;

public class UIWidget : UIRect
{
	public enum Pivot
	{
		TopLeft,
		Top,
		TopRight,
		Left,
		Center,
		Right,
		Bottom,
		BottomRight,
	}

	public delegate void OnDimensionsChanged();

	/// <summary>Called when the widget's size or look changes.</summary>
	[System.NonSerialized] public OnDimensionsChanged onChange;

	public bool autoResizeBoxCollider = false;

	[SerializeField] protected Color mColor = Color.white;
	[SerializeField] protected Pivot mPivot = Pivot.Center;
	[SerializeField] protected int mWidth = 100;
	[SerializeField] protected int mHeight = 100;
	[SerializeField] protected int mDepth = 0;

	protected UIPanel mPanel;
	protected bool mChanged = true;

	public Color color
	{
		get { return mColor; }
		set
		{
			if (mColor != value)
			{
				mColor = value;
				MarkAsChanged();
			}
		}
	}

	public override float alpha
	{
		get { return mColor.a; }
		set
		{
			if (mColor.a != value)
			{
				mColor.a = value;
				MarkAsChanged();
			}
		}
	}

	public Pivot pivot
	{
		get { return mPivot; }
		set
		{
			if (mPivot == value) return;
			// The widget keeps its place on screen: the position moves with the pivot.
			Vector3 before = worldCorners[0];
			mPivot = value;
			Vector3 after = worldCorners[0];
			Transform t = cachedTransform;
			Vector3 delta = t.parent != null ? t.parent.InverseTransformPoint(before) - t.parent.InverseTransformPoint(after) : before - after;
			t.localPosition += delta;
			MarkAsChanged();
		}
	}

	/// <summary>Where the pivot sits within the rectangle, 0 to 1 on each axis.</summary>
	public Vector2 pivotOffset { get { return NGUIMath.GetPivotOffset(mPivot); } }

	public int depth
	{
		get { return mDepth; }
		set
		{
			if (mDepth != value)
			{
				mDepth = value;
				MarkAsChanged();
			}
		}
	}

	public virtual int minWidth { get { return 2; } }
	public virtual int minHeight { get { return 2; } }

	public int width
	{
		get { return mWidth; }
		set { SetDimensions(value, mHeight); }
	}

	public int height
	{
		get { return mHeight; }
		set { SetDimensions(mWidth, value); }
	}

	public Vector2 localSize { get { return new Vector2(mWidth, mHeight); } }

	/// <summary>The panel the widget belongs to: the nearest one up the hierarchy.</summary>
	public UIPanel panel
	{
		get
		{
			if (mPanel == null) mPanel = NGUITools.FindInParents<UIPanel>(gameObject);
			return mPanel;
		}
	}

	/// <summary>Corners in the widget's own space: bottom-left, top-left, top-right, bottom-right.</summary>
	public Vector3[] localCorners
	{
		get
		{
			Vector2 po = pivotOffset;
			float x0 = -po.x * mWidth;
			float y0 = -po.y * mHeight;
			float x1 = x0 + mWidth;
			float y1 = y0 + mHeight;
			return new Vector3[] { new Vector3(x0, y0), new Vector3(x0, y1), new Vector3(x1, y1), new Vector3(x1, y0) };
		}
	}

	public override Vector3[] worldCorners
	{
		get
		{
			Vector3[] c = localCorners;
			Transform t = cachedTransform;
			for (int i = 0; i < 4; ++i) c[i] = t.TransformPoint(c[i]);
			return c;
		}
	}

	/// <summary>The widget's rectangle in its own space.</summary>
	public Bounds CalculateBounds()
	{
		Vector3[] c = localCorners;
		Bounds b = new Bounds(c[0], Vector3.zero);
		for (int i = 1; i < 4; ++i) b.Encapsulate(c[i]);
		return b;
	}

	public virtual void SetDimensions(int w, int h)
	{
		w = Mathf.Max(w, minWidth);
		h = Mathf.Max(h, minHeight);
		if (mWidth == w && mHeight == h) return;
		mWidth = w;
		mHeight = h;
		if (autoResizeBoxCollider) ResizeCollider();
		MarkAsChanged();
	}

	/// <summary>Fits the box collider on the widget's object to the widget's rectangle.</summary>
	public void ResizeCollider()
	{
		BoxCollider box = GetComponent<BoxCollider>();
		if (box == null) return;
		Vector3[] c = localCorners;
		Vector3 center = Vector3.Lerp(c[0], c[2], 0.5f);
		box.center = new Vector3(center.x, center.y, box.center.z);
		box.size = new Vector3(mWidth, mHeight, box.size.z);
	}

	/// <summary>The widget moved in the hierarchy: its panel is found again.</summary>
	public void ParentHasChanged()
	{
		mPanel = null;
		mChanged = true;
	}

	public void SetDirty()
	{
		mChanged = true;
	}

	public virtual void MarkAsChanged()
	{
		mChanged = true;
		if (onChange != null) onChange();
	}

	/// <summary>Orders widgets by their panel's depth, then by their own depth.</summary>
	public static int FullCompareFunc(UIWidget left, UIWidget right)
	{
		int lp = left.panel != null ? left.panel.depth : 0;
		int rp = right.panel != null ? right.panel.depth : 0;
		if (lp != rp) return lp < rp ? -1 : 1;
		return PanelCompareFunc(left, right);
	}

	private static int PanelCompareFunc(UIWidget left, UIWidget right)
	{
		if (left.mDepth < right.mDepth) return -1;
		if (left.mDepth > right.mDepth) return 1;
		return 0;
	}

	protected override void OnAnchor()
	{
		Transform t = cachedTransform;
		Transform parent = t.parent;
		Vector3 pos = t.localPosition;
		Vector2 po = pivotOffset;

		float lt = pos.x - po.x * mWidth;
		float rt = lt + mWidth;
		float bt = pos.y - po.y * mHeight;
		float tt = bt + mHeight;

		if (leftAnchor.target != null) lt = AnchorValue(leftAnchor, parent, true);
		if (rightAnchor.target != null) rt = AnchorValue(rightAnchor, parent, true);
		if (bottomAnchor.target != null) bt = AnchorValue(bottomAnchor, parent, false);
		if (topAnchor.target != null) tt = AnchorValue(topAnchor, parent, false);

		int w = Mathf.Max(Mathf.FloorToInt(rt - lt + 0.5f), minWidth);
		int h = Mathf.Max(Mathf.FloorToInt(tt - bt + 0.5f), minHeight);
		Vector3 newPos = new Vector3(Mathf.Round(lt + po.x * w), Mathf.Round(bt + po.y * h), pos.z);
		if (newPos != pos) t.localPosition = newPos;
		SetDimensions(w, h);
	}

	protected override void OnEnable()
	{
		mPanel = null;
		base.OnEnable();
	}
}
