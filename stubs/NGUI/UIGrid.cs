// Stands in for NGUI: UIGrid, which places its children in cells of a fixed size, row after row.
using System.Collections.Generic;
using UnityEngine;

public class UIGrid : MonoBehaviour
{
	public delegate void OnReposition();

	/// <summary>Called after the children have been placed.</summary>
	[System.NonSerialized] public OnReposition onReposition;

	/// <summary>Cells per row; 0 for one endless row.</summary>
	public int maxPerLine = 0;
	public float cellWidth = 200f;
	public float cellHeight = 200f;
	public bool sorted = false;
	public bool hideInactive = true;
	/// <summary>Set to place the children on the next frame.</summary>
	public bool repositionNow = false;

	void Start()
	{
		Reposition();
	}

	void Update()
	{
		if (repositionNow) Reposition();
	}

	/// <summary>Places the children now if a reposition is waiting.</summary>
	public void UpdateNow()
	{
		if (repositionNow) Reposition();
	}

	/// <summary>The children that take a cell, in order.</summary>
	private List<Transform> GetChildList()
	{
		Transform t = transform;
		List<Transform> list = new List<Transform>();
		for (int i = 0; i < t.childCount; ++i)
		{
			Transform child = t.GetChild(i);
			if (!hideInactive || child.gameObject.activeSelf) list.Add(child);
		}
		if (sorted) list.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
		return list;
	}

	public void Reposition()
	{
		repositionNow = false;
		int x = 0;
		int y = 0;
		foreach (Transform child in GetChildList())
		{
			float depth = child.localPosition.z;
			child.localPosition = new Vector3(cellWidth * x, -cellHeight * y, depth);
			if (++x >= maxPerLine && maxPerLine > 0)
			{
				x = 0;
				++y;
			}
		}
		if (onReposition != null) onReposition();
	}
}
