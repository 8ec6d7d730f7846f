// Stands in for NGUI: UIEventTrigger, which runs its onClick delegates when its object is clicked.
using System.Collections.Generic;
using UnityEngine;

public class UIEventTrigger : MonoBehaviour
{
	/// <summary>The trigger whose delegates are running.</summary>
	private static UIEventTrigger current;

	/// <summary>Called when any trigger is clicked.</summary>
	public static event UIEventListener.VoidDelegate OnAnyTriggerClick;

	public List<EventDelegate> onClick = new List<EventDelegate>();

	void OnClick()
	{
		if (current != null) return;
		current = this;
		try
		{
			EventDelegate.Execute(onClick);
		}
		finally
		{
			current = null;
		}
		TriggerAnyTriggerClickEvent(gameObject);
	}

	/// <summary>Tells the any-click listeners that go was clicked.</summary>
	public static void TriggerAnyTriggerClickEvent(GameObject go)
	{
		if (OnAnyTriggerClick != null) OnAnyTriggerClick(go);
	}
}
