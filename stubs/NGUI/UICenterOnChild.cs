// Stands in for NGUI: UICenterOnChild, which springs a scroll view so that a child of its object
// sits in the middle of the view.
using UnityEngine;

public class UICenterOnChild : MonoBehaviour
{
	public float springStrength = 8f;

	/// <summary>Called when the spring reaches the centred child.</summary>
	[System.NonSerialized] public SpringPanel.OnFinished onFinished;

	private UIScrollView mScrollView;
	private GameObject mCenteredObject;

	public GameObject centeredObject { get { return mCenteredObject; } }

	void Start()
	{
		Recenter();
	}

	/// <summary>Centres on the active child nearest to the view's middle.</summary>
	public void Recenter()
	{
		if (!FindScrollView()) return;
		Vector3 center = ViewCenter();
		Transform closest = null;
		float best = float.MaxValue;
		Transform t = transform;
		for (int i = 0; i < t.childCount; ++i)
		{
			Transform child = t.GetChild(i);
			if (!child.gameObject.activeInHierarchy) continue;
			float d = (child.position - center).sqrMagnitude;
			if (d < best)
			{
				best = d;
				closest = child;
			}
		}
		CenterOn(closest, center);
	}

	public void CenterOn(Transform target)
	{
		if (FindScrollView()) CenterOn(target, ViewCenter());
	}

	private bool FindScrollView()
	{
		if (mScrollView == null) mScrollView = NGUITools.FindInParents<UIScrollView>(gameObject);
		return mScrollView != null && mScrollView.panel != null;
	}

	private Vector3 ViewCenter()
	{
		Vector3[] corners = mScrollView.panel.worldCorners;
		return (corners[0] + corners[2]) * 0.5f;
	}

	private void CenterOn(Transform target, Vector3 panelCenter)
	{
		if (target == null) return;
		mCenteredObject = target.gameObject;
		Transform panelTrans = mScrollView.panel.cachedTransform;
		Vector3 offset = panelTrans.InverseTransformPoint(target.position) - panelTrans.InverseTransformPoint(panelCenter);
		if (!mScrollView.canMoveHorizontally) offset.x = 0f;
		if (!mScrollView.canMoveVertically) offset.y = 0f;
		offset.z = 0f;
		mScrollView.currentMomentum = Vector3.zero;
		SpringPanel.Begin(mScrollView.gameObject, panelTrans.localPosition - offset, springStrength).onFinished = onFinished;
	}
}
