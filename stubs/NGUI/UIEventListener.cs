// Stands in for NGUI: UIEventListener, which hands the click messages its object receives to
// delegates.
using UnityEngine;

public class UIEventListener : MonoBehaviour
{
	public delegate void VoidDelegate(GameObject go);

	[System.NonSerialized] public VoidDelegate onClick;
	/// <summary>Called on a click too; scripts listen here apart from the game's own handlers.</summary>
	[System.NonSerialized] public VoidDelegate onScriptClick;

	void OnClick()
	{
		if (onClick != null) onClick(gameObject);
		if (onScriptClick != null) onScriptClick(gameObject);
	}

	/// <summary>The object's listener, added if it has none.</summary>
	public static UIEventListener Get(GameObject go)
	{
		UIEventListener listener = go.GetComponent<UIEventListener>();
		if (listener == null) listener = go.AddComponent<UIEventListener>();
		return listener;
	}
}
