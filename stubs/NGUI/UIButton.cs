// Stands in for NGUI: UIButton, a button that runs its onClick delegates when clicked, if it is
// enabled (its collider on), and colours its target after its state.
using System.Collections.Generic;
using UnityEngine;

public class UIButton : UIButtonColor
{
	/// <summary>The button whose onClick delegates are running.</summary>
	public static UIButton current;

	/// <summary>Called when any button is clicked.</summary>
	public static event UIEventListener.VoidDelegate OnAnyButtonClick;

	public List<EventDelegate> onClick = new List<EventDelegate>();

	/// <summary>Clickable: the component is enabled and its collider, if any, is on.</summary>
	public override bool isEnabled
	{
		get
		{
			if (!enabled) return false;
			Collider col = GetComponent<Collider>();
			return col == null || col.enabled;
		}
		set
		{
			if (isEnabled == value) return;
			Collider col = GetComponent<Collider>();
			if (col != null) col.enabled = value;
			else enabled = value;
			UpdateColor(value, false);
		}
	}

	/// <summary>Shows the enabled or disabled colour.</summary>
	public void UpdateColor(bool shouldBeEnabled, bool immediate)
	{
		SetState(shouldBeEnabled ? State.Normal : State.Disabled, immediate);
	}

	void OnClick()
	{
		if (current != null || !isEnabled) return;
		current = this;
		try
		{
			EventDelegate.Execute(onClick);
		}
		finally
		{
			current = null;
		}
		if (OnAnyButtonClick != null) OnAnyButtonClick(gameObject);
	}
}
