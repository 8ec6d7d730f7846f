// Stands in for NGUI: UITable, which lays its children out in rows and columns sized to the
// children's widget bounds, with padding around each.
using System.Collections.Generic;
using UnityEngine;

public class UITable : MonoBehaviour
{
	public delegate void OnReposition();

	/// <summary>Called after the children have been placed.</summary>
	[System.NonSerialized] public OnReposition onReposition;

	/// <summary>Children per row; 0 for a single row.</summary>
	public int columns = 0;
	public bool sorted = false;
	/// <summary>The order of a sorted table (by name).</summary>
	public bool sortAscending = true;
	public bool hideInactive = true;
	public Vector2 padding = Vector2.zero;
	/// <summary>Set to place the children on the next frame.</summary>
	public bool repositionNow = false;

	private List<Transform> mChildren = new List<Transform>();

	/// <summary>True once the table has been destroyed.</summary>
	public bool IsDisposed { get { return this == null; } }

	/// <summary>The children as last gathered; filled again when empty.</summary>
	public List<Transform> children
	{
		get
		{
			if (mChildren.Count == 0) GatherChildren();
			return mChildren;
		}
	}

	private void GatherChildren()
	{
		mChildren.Clear();
		Transform t = transform;
		for (int i = 0; i < t.childCount; ++i)
		{
			Transform child = t.GetChild(i);
			if (child != null && child.gameObject != null && (!hideInactive || child.gameObject.activeSelf)) mChildren.Add(child);
		}
		if (sorted)
		{
			if (sortAscending) mChildren.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
			else mChildren.Sort((a, b) => string.CompareOrdinal(b.name, a.name));
		}
	}

	void Start()
	{
		Reposition();
	}

	void LateUpdate()
	{
		if (repositionNow) Reposition();
	}

	/// <summary>Places the children now if a reposition is waiting.</summary>
	public void UpdateNow()
	{
		if (repositionNow) Reposition();
	}

	public void Reposition()
	{
		repositionNow = false;
		GatherChildren();
		int count = mChildren.Count;
		int cols = columns > 0 ? columns : Mathf.Max(count, 1);
		int rows = (count + cols - 1) / cols;
		Bounds[] bounds = new Bounds[count];
		float[] colWidth = new float[cols];
		float[] rowHeight = new float[Mathf.Max(rows, 1)];

		for (int i = 0; i < count; ++i)
		{
			Bounds b = NGUIMath.CalculateRelativeWidgetBounds(mChildren[i], !hideInactive);
			Vector3 scale = mChildren[i].localScale;
			b.min = Vector3.Scale(b.min, scale);
			b.max = Vector3.Scale(b.max, scale);
			bounds[i] = b;
			colWidth[i % cols] = Mathf.Max(colWidth[i % cols], b.size.x);
			rowHeight[i / cols] = Mathf.Max(rowHeight[i / cols], b.size.y);
		}

		float y = 0f;
		for (int r = 0; r < rows; ++r)
		{
			float x = 0f;
			for (int c = 0; c < cols && r * cols + c < count; ++c)
			{
				int i = r * cols + c;
				Bounds b = bounds[i];
				Vector3 pos = mChildren[i].localPosition;
				pos.x = x + padding.x - b.min.x;
				pos.y = -(y + padding.y + b.max.y);
				mChildren[i].localPosition = pos;
				x += colWidth[c] + padding.x * 2f;
			}
			y += rowHeight[r] + padding.y * 2f;
		}
		if (onReposition != null) onReposition();
	}
}
