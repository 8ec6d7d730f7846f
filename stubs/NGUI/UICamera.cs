// Stands in for NGUI: UICamera, the camera that user interface events come through. No input
// device is read here; it keeps the event state that the game reads and sets (touch, hit,
// cameras, input locks) and tells listeners when the screen size changes.
using System.Collections.Generic;
using UnityEngine;

public class UICamera : MonoBehaviour
{
	public delegate void OnScreenResize();

	/// <summary>Every enabled event camera, in the order they were enabled.</summary>
	public static List<UICamera> list = new List<UICamera>();

	/// <summary>Called when the screen's size changes.</summary>
	public static OnScreenResize onScreenResize;

	/// <summary>The touch of the current event: -1 left mouse button, -2 right, -3 middle, 0 and up fingers.</summary>
	public static int currentTouchID = -1;
	public static Vector2 lastTouchPosition = Vector2.zero;
	public static RaycastHit lastHit;
	/// <summary>An object that also hears of every event.</summary>
	public static GameObject genericEventHandler;

	/// <summary>When set, no user interface object takes input.</summary>
	public static bool LockUIInput = false;

	private static Camera sCurrentCamera;
	private static readonly List<GameObject> sInputLockObjects = new List<GameObject>();
	private static readonly List<GameObject> sRequiredParents = new List<GameObject>();
	private static int sScreenWidth = -1;
	private static int sScreenHeight = -1;

	/// <summary>The camera of the current event; the main event camera outside events.</summary>
	public static Camera currentCamera
	{
		get { return sCurrentCamera != null ? sCurrentCamera : mainCamera; }
		set { sCurrentCamera = value; }
	}

	/// <summary>The first event camera's camera.</summary>
	public static Camera mainCamera
	{
		get
		{
			foreach (UICamera uc in list)
				if (uc != null && uc.cachedCamera != null) return uc.cachedCamera;
			return null;
		}
	}

	/// <summary>True while a text field is being edited.</summary>
	public static bool inputHasFocus { get { return UIInput.selection != null; } }

	public Camera cachedCamera { get { return GetComponent<Camera>(); } }

	/// <summary>The event camera whose camera draws the layer.</summary>
	public static UICamera FindCameraForLayer(int layer)
	{
		int mask = 1 << layer;
		foreach (UICamera uc in list)
		{
			Camera cam = uc.cachedCamera;
			if (cam != null && (cam.cullingMask & mask) != 0) return uc;
		}
		return null;
	}

	/// <summary>Lets go (and what is under it) take input while input is locked to chosen objects.</summary>
	public static void AddInputLockObject(GameObject go)
	{
		if (go != null && !sInputLockObjects.Contains(go)) sInputLockObjects.Add(go);
	}

	public static void RemoveInputLockObject(GameObject go)
	{
		sInputLockObjects.Remove(go);
	}

	/// <summary>Only objects under one of the required parents take input.</summary>
	public static void AddLockInputRequiredParent(GameObject parent)
	{
		if (parent != null && !sRequiredParents.Contains(parent)) sRequiredParents.Add(parent);
	}

	public static void RemoveLockInputRequiredParent(GameObject parent)
	{
		sRequiredParents.Remove(parent);
	}

	public static void ClearAllLockData()
	{
		LockUIInput = false;
		sInputLockObjects.Clear();
		sRequiredParents.Clear();
	}

	/// <summary>Whether go takes input under the locks in force.</summary>
	public static bool CanInteractWith(GameObject go)
	{
		if (go == null || LockUIInput) return false;
		sInputLockObjects.RemoveAll(o => o == null);
		sRequiredParents.RemoveAll(o => o == null);
		if (sInputLockObjects.Count > 0 && !UnderAny(go, sInputLockObjects)) return false;
		if (sRequiredParents.Count > 0 && !UnderAny(go, sRequiredParents)) return false;
		return true;
	}

	private static bool UnderAny(GameObject go, List<GameObject> parents)
	{
		for (Transform t = go.transform; t != null; t = t.parent)
			if (parents.Contains(t.gameObject)) return true;
		return false;
	}

	void OnEnable()
	{
		list.Add(this);
	}

	void OnDisable()
	{
		list.Remove(this);
	}

	void Update()
	{
		if (list.Count == 0 || list[0] != this) return;
		if (sScreenWidth != Screen.width || sScreenHeight != Screen.height)
		{
			bool first = sScreenWidth < 0;
			sScreenWidth = Screen.width;
			sScreenHeight = Screen.height;
			if (!first && onScreenResize != null) onScreenResize();
		}
	}
}
