// Stands in for NGUI: NGUITools, helpers that act on the object hierarchy (adding children,
// activating, destroying, depths) and find cameras and sides.
using System.Text;
using UnityEngine;

public static class NGUITools
{
	/// <summary>A new empty child of parent, on the parent's layer.</summary>
	public static GameObject AddChild(GameObject parent)
	{
		GameObject go = new GameObject();
		Attach(go, parent);
		return go;
	}

	/// <summary>A copy of prefab placed under parent at its origin, on the parent's layer.</summary>
	public static GameObject AddChild(this GameObject parent, GameObject prefab)
	{
		GameObject go = Object.Instantiate(prefab);
		Attach(go, parent);
		return go;
	}

	private static void Attach(GameObject go, GameObject parent)
	{
		if (go == null || parent == null) return;
		Transform t = go.transform;
		t.SetParent(parent.transform, false);
		t.localPosition = Vector3.zero;
		t.localRotation = Quaternion.identity;
		t.localScale = Vector3.one;
		go.layer = parent.layer;
		MarkParentAsChanged(go);
	}

	/// <summary>Moves the depth of go's panels, or else of its widgets, by adjustment. 1: panels moved, 2: widgets moved, 0: nothing.</summary>
	public static int AdjustDepth(GameObject go, int adjustment)
	{
		if (go == null) return 0;
		UIPanel[] panels = go.GetComponentsInChildren<UIPanel>(true);
		if (panels.Length > 0)
		{
			foreach (UIPanel p in panels) p.depth = p.depth + adjustment;
			return 1;
		}
		UIWidget[] widgets = go.GetComponentsInChildren<UIWidget>(true);
		foreach (UIWidget w in widgets) w.depth = w.depth + adjustment;
		return widgets.Length > 0 ? 2 : 0;
	}

	/// <summary>One more than the highest depth of the active widgets under go.</summary>
	public static int CalculateNextDepth(GameObject go)
	{
		return NextDepth(go, false);
	}

	/// <summary>One more than the highest depth of all widgets under go, inactive ones too.</summary>
	public static int CalculateNextDepthIncludeInactive(GameObject go)
	{
		return NextDepth(go, true);
	}

	private static int NextDepth(GameObject go, bool includeInactive)
	{
		int depth = -1;
		if (go != null)
			foreach (UIWidget w in go.GetComponentsInChildren<UIWidget>(includeInactive)) depth = Mathf.Max(depth, w.depth);
		return depth + 1;
	}

	/// <summary>Destroys the object; a GameObject leaves its parent at once.</summary>
	public static void Destroy(Object obj)
	{
		if (obj == null) return;
		GameObject go = obj as GameObject;
		if (go != null) go.transform.SetParent(null, true);
		Object.Destroy(obj);
	}

	public static void DestroyImmediate(Object obj)
	{
		if (obj != null) Object.DestroyImmediate(obj);
	}

	/// <summary>The camera that draws the layer: an event camera's first, then the main camera.</summary>
	public static Camera FindCameraForLayer(int layer)
	{
		int mask = 1 << layer;
		foreach (UICamera uc in UICamera.list)
		{
			Camera cam = uc.cachedCamera;
			if (cam != null && (cam.cullingMask & mask) != 0) return cam;
		}
		Camera main = Camera.main;
		if (main != null && (main.cullingMask & mask) != 0) return main;
		return null;
	}

	public static T FindInParents<T>(GameObject go) where T : Component
	{
		return go != null ? FindInParents<T>(go.transform) : null;
	}

	public static T FindInParents<T>(Transform t) where T : Component
	{
		for (; t != null; t = t.parent)
		{
			T comp = t.GetComponent<T>();
			if (comp != null) return comp;
		}
		return null;
	}

	public static bool GetActive(Behaviour mb)
	{
		return mb != null && mb.enabled && mb.gameObject.activeInHierarchy;
	}

	public static bool GetActive(GameObject go)
	{
		return go != null && go.activeInHierarchy;
	}

	/// <summary>The object's path from the top of its hierarchy, "root/child/name".</summary>
	public static string GetHierarchy(GameObject obj)
	{
		if (obj == null) return string.Empty;
		StringBuilder sb = new StringBuilder(obj.name);
		for (Transform t = obj.transform.parent; t != null; t = t.parent) sb.Insert(0, t.name + "/");
		return sb.ToString();
	}

	/// <summary>The top object of go's hierarchy.</summary>
	public static GameObject GetRoot(GameObject go)
	{
		if (go == null) return null;
		Transform t = go.transform;
		while (t.parent != null) t = t.parent;
		return t.gameObject;
	}

	/// <summary>The camera's view corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
	public static Vector3[] GetWorldCorners(Camera cam)
	{
		float depth = cam.orthographic ? 0f : Mathf.Lerp(cam.nearClipPlane, cam.farClipPlane, 0.5f);
		return new Vector3[]
		{
			cam.ViewportToWorldPoint(new Vector3(0f, 0f, depth)),
			cam.ViewportToWorldPoint(new Vector3(0f, 1f, depth)),
			cam.ViewportToWorldPoint(new Vector3(1f, 1f, depth)),
			cam.ViewportToWorldPoint(new Vector3(1f, 0f, depth)),
		};
	}

	/// <summary>The middles of the camera view's left, top, right and bottom sides in relativeTo's space.</summary>
	public static Vector3[] GetSides(Camera cam, Transform relativeTo)
	{
		Vector3[] c = GetWorldCorners(cam);
		Vector3[] sides = new Vector3[]
		{
			Vector3.Lerp(c[0], c[1], 0.5f),
			Vector3.Lerp(c[1], c[2], 0.5f),
			Vector3.Lerp(c[2], c[3], 0.5f),
			Vector3.Lerp(c[3], c[0], 0.5f),
		};
		if (relativeTo != null)
			for (int i = 0; i < 4; ++i) sides[i] = relativeTo.InverseTransformPoint(sides[i]);
		return sides;
	}

	/// <summary>Tells go's widgets that their parent changed, so they find their panel again.</summary>
	public static void MarkParentAsChanged(GameObject go)
	{
		if (go == null) return;
		foreach (UIWidget w in go.GetComponentsInChildren<UIWidget>(true)) w.ParentHasChanged();
	}

	public static void SetActive(GameObject go, bool state)
	{
		if (go != null) go.SetActive(state);
	}

	public static void SetActiveChildren(GameObject go, bool state)
	{
		if (go == null) return;
		Transform t = go.transform;
		for (int i = 0; i < t.childCount; ++i) t.GetChild(i).gameObject.SetActive(state);
	}
}
