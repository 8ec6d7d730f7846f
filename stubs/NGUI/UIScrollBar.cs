// Stands in for NGUI: UIScrollBar, a progress bar whose value is a scroll position and whose bar
// size is the visible share of the content.
using UnityEngine;

public class UIScrollBar : UIProgressBar
{
	[SerializeField] protected float mSize = 1f;

	/// <summary>The share of the content that shows, 0 to 1.</summary>
	public float barSize
	{
		get { return mSize; }
		set
		{
			float v = Mathf.Clamp01(value);
			if (mSize == v) return;
			mSize = v;
			ForceUpdate();
		}
	}

	/// <summary>Sets the value without running the onChange delegates.</summary>
	internal void SetQuietly(float v)
	{
		Set(v, false);
	}
}
