/*
 * Exposes a read-only, inspector-set flag for whether zoom may pass through.
 */
using UnityEngine;

using Lib.Core.Components;
using Lib.Core.Utils;

public class ColliderProperties : TaldevexBehaviour
{
	[SerializeField]
	private bool mAllowsZoomThrough = false;
	
	public bool AllowsZoomThrough { get { return mAllowsZoomThrough; } }
}
