// Stands in for NGUI: UIProgressBar, a value from 0 to 1 shown by a foreground widget. Changing the
// value runs the onChange delegates.
using System.Collections.Generic;
using UnityEngine;

public class UIProgressBar : MonoBehaviour
{
	public delegate void OnDragFinished();

	/// <summary>The bar whose onChange delegates are running.</summary>
	private static UIProgressBar current;

	/// <summary>Called when the user lets go of the bar after dragging it.</summary>
	[System.NonSerialized] public OnDragFinished onDragFinished;

	public List<EventDelegate> onChange = new List<EventDelegate>();

	/// <summary>The widget that shows the value: a filled sprite's fill, else its width.</summary>
	public UIWidget foregroundWidget;

	/// <summary>The count of values the bar snaps to; 0 or 1 for no steps.</summary>
	public int numberOfSteps = 0;

	[SerializeField] protected float mValue = 1f;

	private int mFullWidth = -1;

	public float value
	{
		get
		{
			if (numberOfSteps > 1) return Mathf.Round(mValue * (numberOfSteps - 1)) / (numberOfSteps - 1);
			return mValue;
		}
		set { Set(value, true); }
	}

	protected void Set(float input, bool notify)
	{
		float v = Mathf.Clamp01(input);
		if (mValue == v) return;
		float before = value;
		mValue = v;
		ForceUpdate();
		if (notify && before != value && current == null)
		{
			current = this;
			try
			{
				EventDelegate.Execute(onChange);
			}
			finally
			{
				current = null;
			}
		}
	}

	/// <summary>Shows the value on the foreground widget.</summary>
	public virtual void ForceUpdate()
	{
		if (foregroundWidget == null) return;
		UISprite sprite = foregroundWidget as UISprite;
		if (sprite != null && sprite.type == UISprite.Type.Filled)
		{
			sprite.fillAmount = value;
			return;
		}
		if (mFullWidth < 0) mFullWidth = foregroundWidget.width;
		foregroundWidget.width = Mathf.RoundToInt(mFullWidth * value);
	}
}
