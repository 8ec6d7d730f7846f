// Stands in for NGUI: UIRect, the base of widgets and panels. It keeps the four anchors and moves
// and sizes the rectangle to its anchor targets when the anchors are updated.
using System;
using UnityEngine;

public abstract class UIRect : MonoBehaviour
{
	/// <summary>One side's anchor: a point between the target's two sides plus a pixel offset.</summary>
	[Serializable]
	public class AnchorPoint
	{
		public Transform target;
		public float relative = 0f;
		public int absolute = 0;
		[NonSerialized] public UIRect rect;
		[NonSerialized] public Camera targetCam;

		public AnchorPoint() { }
		public AnchorPoint(float relative) { this.relative = relative; }

		public void Set(float relative, float absolute)
		{
			this.relative = relative;
			this.absolute = Mathf.FloorToInt(absolute + 0.5f);
		}

		public void Set(Transform target, float relative, float absolute)
		{
			this.target = target;
			Set(relative, absolute);
		}

		/// <summary>Finds the rectangle or camera on the target.</summary>
		public void Resolve()
		{
			rect = target != null ? target.GetComponent<UIRect>() : null;
			targetCam = target != null && rect == null ? target.GetComponent<Camera>() : null;
		}

		/// <summary>The target's sides (left, top, right, bottom) in relativeTo's space, or null for a plain transform.</summary>
		public Vector3[] GetSides(Transform relativeTo)
		{
			if (target == null) return null;
			if (rect == null && targetCam == null) Resolve();
			if (rect != null) return rect.GetSides(relativeTo);
			if (targetCam != null) return NGUITools.GetSides(targetCam, relativeTo);
			return null;
		}
	}

	public enum AnchorUpdate
	{
		OnEnable,
		OnUpdate,
	}

	public AnchorPoint leftAnchor = new AnchorPoint();
	public AnchorPoint rightAnchor = new AnchorPoint(1f);
	public AnchorPoint bottomAnchor = new AnchorPoint();
	public AnchorPoint topAnchor = new AnchorPoint(1f);
	public AnchorUpdate updateAnchors = AnchorUpdate.OnUpdate;

	protected bool mStarted;

	public Transform cachedTransform { get { return transform; } }

	public abstract float alpha { get; set; }

	/// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
	public abstract Vector3[] worldCorners { get; }

	public bool isAnchored
	{
		get { return leftAnchor.target != null || rightAnchor.target != null || bottomAnchor.target != null || topAnchor.target != null; }
	}

	/// <summary>The middles of the left, top, right and bottom sides in relativeTo's space.</summary>
	public virtual Vector3[] GetSides(Transform relativeTo)
	{
		Vector3[] c = worldCorners;
		Vector3[] sides = new Vector3[4];
		sides[0] = Vector3.Lerp(c[0], c[1], 0.5f);
		sides[1] = Vector3.Lerp(c[1], c[2], 0.5f);
		sides[2] = Vector3.Lerp(c[2], c[3], 0.5f);
		sides[3] = Vector3.Lerp(c[3], c[0], 0.5f);
		if (relativeTo != null)
			for (int i = 0; i < 4; ++i) sides[i] = relativeTo.InverseTransformPoint(sides[i]);
		return sides;
	}

	/// <summary>Finds again what each anchor's target is (a rectangle, a camera or a transform).</summary>
	public void ResetAnchors()
	{
		leftAnchor.Resolve();
		rightAnchor.Resolve();
		bottomAnchor.Resolve();
		topAnchor.Resolve();
	}

	public void UpdateAnchors()
	{
		if (isAnchored) OnAnchor();
	}

	/// <summary>Anchors all four sides to the object's edges, with no offset.</summary>
	public void SetAnchor(GameObject go)
	{
		SetAnchor(go != null ? go.transform : null, 0, 0, 0, 0);
	}

	public void SetAnchor(GameObject go, int left, int bottom, int right, int top)
	{
		SetAnchor(go != null ? go.transform : null, left, bottom, right, top);
	}

	private void SetAnchor(Transform t, int left, int bottom, int right, int top)
	{
		leftAnchor.Set(t, 0f, left);
		rightAnchor.Set(t, 1f, right);
		bottomAnchor.Set(t, 0f, bottom);
		topAnchor.Set(t, 1f, top);
		ResetAnchors();
		UpdateAnchors();
	}

	/// <summary>Where an anchored side lands along one axis in the parent's space.</summary>
	protected float AnchorValue(AnchorPoint ap, Transform parent, bool horizontal)
	{
		Vector3[] sides = ap.GetSides(parent);
		if (sides != null)
		{
			if (horizontal) return sides[0].x + (sides[2].x - sides[0].x) * ap.relative + ap.absolute;
			return sides[3].y + (sides[1].y - sides[3].y) * ap.relative + ap.absolute;
		}
		Vector3 p = parent != null ? parent.InverseTransformPoint(ap.target.position) : ap.target.position;
		return (horizontal ? p.x : p.y) + ap.absolute;
	}

	/// <summary>Moves and sizes the rectangle to its anchors.</summary>
	protected abstract void OnAnchor();

	protected virtual void OnEnable()
	{
		if (mStarted && updateAnchors == AnchorUpdate.OnEnable) UpdateAnchors();
	}

	protected virtual void Start()
	{
		mStarted = true;
		if (isAnchored)
		{
			ResetAnchors();
			UpdateAnchors();
		}
	}

	protected virtual void Update()
	{
		if (updateAnchors == AnchorUpdate.OnUpdate && isAnchored) OnAnchor();
	}
}
