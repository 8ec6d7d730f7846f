/*
 * Delays a layout refresh. Reposition enables the component, and Update counts down
 * RepositionCount frames, then refreshes the listed tables, stretches and anchors in that order
 * before disabling itself.
 */
using Lib.Core.Components;
using UnityEngine;

public class TableRepositionComponent : TaldevexBehaviour
{
	private int mReposition;

#pragma warning disable 0649
	[SerializeField]
	private UITable[] SortingTables;

	[SerializeField]
	private UIAnchor[] Anchors;

	[SerializeField]
	private UIStretch[] Stretches;

	[SerializeField]
	private int RepositionCount = 2;
#pragma warning restore 0649

	[ContextMenu("Trigger [RepositionCount] Frame Reposition")]
	public void Reposition()
	{
		mReposition = RepositionCount;
		enabled = true;
	}

	private void Awake()
	{
		// Starts disabled so Update runs only after Reposition.
		enabled = false;
	}

	private void Update()
	{
		// With RepositionCount 2 the refresh runs on the second Update; 0 or less runs it on the
		// first.
		if (--mReposition <= 0)
		{
			if (SortingTables != null)
			{
				foreach (UITable t in SortingTables)
				{
					t.UpdateNow();
				}
			}
			UpdatePositionAndDisplay();

			enabled = false;
		}
	}

	private void UpdatePositionAndDisplay()
	{
		if (Stretches != null)
		{
			foreach (UIStretch s in Stretches)
			{
				s.enabled = true;
				s.UpdateNow();
			}
		}

		if (Anchors != null)
		{
			foreach (UIAnchor anchor in Anchors)
			{
				anchor.enabled = true;
				anchor.UpdateNow();
			}
		}
	}
}
