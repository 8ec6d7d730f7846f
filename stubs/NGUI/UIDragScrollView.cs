// Stands in for NGUI: UIDragScrollView, which links its object to the scroll view that dragging it moves.
// No input device is read, so nothing drags it.
using UnityEngine;

public class UIDragScrollView : MonoBehaviour
{
	public UIScrollView scrollView;

	void Start()
	{
		if (scrollView == null) scrollView = NGUITools.FindInParents<UIScrollView>(gameObject);
	}
}
