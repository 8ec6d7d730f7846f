// Stands in for NGUI: UIScrollView, which scrolls the content of its panel: it moves the panel
// and its clip region the other way, keeps the content within the view and drives its scroll bars.
using UnityEngine;

[RequireComponent(typeof(UIPanel))]
public class UIScrollView : MonoBehaviour
{
	public enum Movement
	{
		Horizontal,
		Vertical,
		Unrestricted,
		Custom,
	}

	public delegate void OnDragNotification();

	public Movement movement = Movement.Horizontal;
	public Vector2 customMovement = new Vector2(1f, 0f);
	public bool restrictWithinPanel = true;
	public float momentumAmount = 35f;
	public UIProgressBar horizontalScrollBar;
	public UIProgressBar verticalScrollBar;
	/// <summary>Where ResetPosition puts the view: 0,0 is the top left of the content, 1,1 the bottom right.</summary>
	public Vector2 relativePositionOnReset = Vector2.zero;

	[System.NonSerialized] public OnDragNotification onDragStarted;
	[System.NonSerialized] public OnDragNotification onDragFinished;

	/// <summary>The drag speed the view keeps moving with after it is let go.</summary>
	[System.NonSerialized] public Vector3 currentMomentum = Vector3.zero;

	private UIPanel mPanel;
	private bool mIgnoreCallbacks;

	public UIPanel panel
	{
		get
		{
			if (mPanel == null) mPanel = GetComponent<UIPanel>();
			return mPanel;
		}
	}

	/// <summary>The box around the content in the panel's space.</summary>
	public Bounds bounds { get { return NGUIMath.CalculateRelativeWidgetBounds(transform, transform); } }

	public bool canMoveHorizontally
	{
		get { return movement == Movement.Horizontal || movement == Movement.Unrestricted || (movement == Movement.Custom && customMovement.x != 0f); }
	}

	public bool canMoveVertically
	{
		get { return movement == Movement.Vertical || movement == Movement.Unrestricted || (movement == Movement.Custom && customMovement.y != 0f); }
	}

	/// <summary>True when the content is taller than the view.</summary>
	public bool shouldMoveVertically
	{
		get { return panel != null && bounds.size.y > panel.finalClipRegion.w - 2f * panel.clipSoftness.y; }
	}

	void Start()
	{
		if (horizontalScrollBar != null) EventDelegate.Add(horizontalScrollBar.onChange, OnScrollBar);
		if (verticalScrollBar != null) EventDelegate.Add(verticalScrollBar.onChange, OnScrollBar);
		UpdateScrollbars(true);
	}

	/// <summary>Moves the content by relative (the panel's space).</summary>
	public void MoveRelative(Vector3 relative)
	{
		transform.localPosition += relative;
		if (panel != null)
		{
			Vector2 co = panel.clipOffset;
			co.x -= relative.x;
			co.y -= relative.y;
			panel.clipOffset = co;
		}
		UpdateScrollbars(false);
	}

	/// <summary>Stops a spring that moves the view.</summary>
	public void DisableSpring()
	{
		SpringPanel sp = GetComponent<SpringPanel>();
		if (sp != null) sp.enabled = false;
	}

	/// <summary>Brings content that has left the view back in, at once or by a spring. True when it had to move.</summary>
	public bool RestrictWithinBounds(bool instant)
	{
		if (panel == null) return false;
		Bounds b = bounds;
		Vector3 constraint = panel.CalculateConstrainOffset(b.min, b.max);
		if (!canMoveHorizontally) constraint.x = 0f;
		if (!canMoveVertically) constraint.y = 0f;
		if (constraint.sqrMagnitude <= 0.1f) return false;
		if (instant)
		{
			MoveRelative(constraint);
			currentMomentum = Vector3.zero;
		}
		else SpringPanel.Begin(gameObject, transform.localPosition + constraint, 13f);
		return true;
	}

	/// <summary>Puts the view at a share of the scrollable range: 0,0 top left, 1,1 bottom right.</summary>
	public void SetDragAmount(float x, float y, bool updateScrollbars)
	{
		if (panel == null) return;
		DisableSpring();
		Bounds b = bounds;
		Vector4 clip = panel.finalClipRegion;
		float hx = clip.z * 0.5f - panel.clipSoftness.x;
		float hy = clip.w * 0.5f - panel.clipSoftness.y;
		float left = b.min.x + hx;
		float right = Mathf.Max(b.max.x - hx, left);
		float top = b.max.y - hy;
		float bottom = Mathf.Min(b.min.y + hy, top);
		Vector3 move = Vector3.zero;
		if (canMoveHorizontally) move.x = clip.x - Mathf.Lerp(left, right, x);
		if (canMoveVertically) move.y = clip.y - Mathf.Lerp(top, bottom, y);
		transform.localPosition += move;
		Vector2 co = panel.clipOffset;
		co.x -= move.x;
		co.y -= move.y;
		panel.clipOffset = co;
		if (updateScrollbars) UpdateScrollbars(false);
	}

	/// <summary>Puts the view at relativePositionOnReset.</summary>
	public void ResetPosition()
	{
		if (!NGUITools.GetActive(this)) return;
		currentMomentum = Vector3.zero;
		SetDragAmount(relativePositionOnReset.x, relativePositionOnReset.y, true);
	}

	/// <summary>Shows on the scroll bars where the view is and how much of the content it shows.</summary>
	public void UpdateScrollbars(bool recalculateBounds)
	{
		if (panel == null || (horizontalScrollBar == null && verticalScrollBar == null)) return;
		Bounds b = bounds;
		Vector4 clip = panel.finalClipRegion;
		mIgnoreCallbacks = true;
		try
		{
			if (horizontalScrollBar != null)
				UpdateScrollbar(horizontalScrollBar, b.min.x, b.max.x, clip.x - clip.z * 0.5f, clip.x + clip.z * 0.5f, false);
			if (verticalScrollBar != null)
				UpdateScrollbar(verticalScrollBar, b.min.y, b.max.y, clip.y - clip.w * 0.5f, clip.y + clip.w * 0.5f, true);
		}
		finally
		{
			mIgnoreCallbacks = false;
		}
	}

	private static void UpdateScrollbar(UIProgressBar bar, float contentMin, float contentMax, float viewMin, float viewMax, bool inverted)
	{
		float contentSize = contentMax - contentMin;
		float viewSize = viewMax - viewMin;
		float range = contentSize - viewSize;
		float v = range > 0f ? Mathf.Clamp01((viewMin - contentMin) / range) : 0f;
		if (inverted) v = range > 0f ? 1f - v : 0f;
		UIScrollBar sb = bar as UIScrollBar;
		if (sb != null)
		{
			sb.barSize = contentSize > 0f ? Mathf.Clamp01(viewSize / contentSize) : 1f;
			sb.SetQuietly(v);
		}
		else bar.value = v;
	}

	private void OnScrollBar()
	{
		if (mIgnoreCallbacks) return;
		float x = horizontalScrollBar != null ? horizontalScrollBar.value : 0f;
		float y = verticalScrollBar != null ? verticalScrollBar.value : 0f;
		SetDragAmount(x, y, false);
	}

	void LateUpdate()
	{
		if (currentMomentum.sqrMagnitude < 0.0001f) return;
		float delta = Time.unscaledDeltaTime;
		MoveRelative(currentMomentum * NGUIMath.SpringLerp(9f, delta));
		currentMomentum = Vector3.Lerp(currentMomentum, Vector3.zero, NGUIMath.SpringLerp(9f, delta));
		if (currentMomentum.sqrMagnitude < 0.0001f)
		{
			currentMomentum = Vector3.zero;
			if (restrictWithinPanel) RestrictWithinBounds(false);
		}
	}
}
