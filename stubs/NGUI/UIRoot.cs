// Stands in for NGUI: UIRoot, the top of a user interface. It scales itself so that the screen is
// activeHeight units tall, and says how many units a screen pixel is.
using System.Collections.Generic;
using UnityEngine;

public class UIRoot : MonoBehaviour
{
	/// <summary>Every enabled root.</summary>
	public static List<UIRoot> list = new List<UIRoot>();

	/// <summary>The height the screen has in units.</summary>
	public int manualHeight = 720;

	public int activeHeight
	{
		get { return Mathf.Max(2, manualHeight); }
	}

	/// <summary>Units per screen pixel.</summary>
	public float pixelSizeAdjustment
	{
		get { return GetPixelSizeAdjustment(Screen.height); }
	}

	public float GetPixelSizeAdjustment(int height)
	{
		height = Mathf.Max(2, height);
		return (float)activeHeight / height;
	}

	/// <summary>Units per screen pixel under the root that holds go; 1 without a root.</summary>
	public static float GetPixelSizeAdjustment(GameObject go)
	{
		UIRoot root = NGUITools.FindInParents<UIRoot>(go);
		return root != null ? root.pixelSizeAdjustment : 1f;
	}

	void OnEnable()
	{
		list.Add(this);
	}

	void OnDisable()
	{
		list.Remove(this);
	}

	void Start()
	{
		UpdateScale();
	}

	void Update()
	{
		UpdateScale();
	}

	/// <summary>With a camera of orthographic size 1, the screen spans 2 world units: activeHeight units must fit in them.</summary>
	private void UpdateScale()
	{
		float s = 2f / activeHeight;
		Vector3 ls = transform.localScale;
		if (Mathf.Abs(ls.x - s) > float.Epsilon || Mathf.Abs(ls.y - s) > float.Epsilon || Mathf.Abs(ls.z - s) > float.Epsilon)
			transform.localScale = new Vector3(s, s, s);
	}
}
