using System;
using UnityEngine;

/// <summary>
/// Hands Unity's per-frame update to whoever listens, while the component is enabled; the
/// listener turns it off when it has nothing to do.
/// </summary>
public class UnityEventCallbackComponent : MonoBehaviour
{
	public event Action OnUpdate;

	private void Update()
	{
		if (OnUpdate != null)
		{
			OnUpdate();
		}
	}

	private void OnDestroy()
	{
		OnUpdate = null;
	}
}
