/*
 * Positions and sizes a selection-rectangle widget that sits on the same GameObject. SetPos turns
 * a screen point into a world position through the UI camera and stores that point. SetSize scales
 * a fractional size by the UI root's virtual dimensions and writes the result into the widget's
 * width and height. GetRect combines the stored start point with the stored fractional size.
 */
using UnityEngine;

using Lib.Core.Components;
using Lib.Engine.Components;

public class AdjustWidgetSize : TaldevexBehaviour
{
	private UIWidget mSelectionRectWidget = null;
	private UIPlayTween mPlayTween = null;
	private Vector2 mStartScreenPoint;
	private Vector2 mSelectionRectSize;

	private void Awake() {
		// The widget and the tween may both be missing, so each later use checks for null first.
		mSelectionRectWidget = gameObject.GetComponent<UIWidget>();
		mPlayTween = gameObject.GetComponent<UIPlayTween>();
	}

	private void OnEnable() {
		if (mPlayTween != null) {
			// Plays the tween forward again each time the object is enabled.
			mPlayTween.Play(true);
		}
	}

	public void SetPos(Vector2 screenPos)
	{
		mStartScreenPoint = screenPos;

		Vector3 worldSpacePosition = UICamera.currentCamera.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, 0f));
		// Zeroing z keeps the object on the UI plane whatever depth the conversion returned.
		worldSpacePosition.z = 0.0f;
		transform.position = worldSpacePosition;
	}

	public void SetSize(Vector2 size) {
		if (mSelectionRectWidget != null)
		{
			Vector2 sizePoint = Vector2.zero;

			// Target the UIRoot.
			float rootHeight = Game.Game.Inst.UIRoot.GetComponent<UIRoot>().activeHeight;
			// The aspect is such that the screen width is proportional to the full width.
			float rootWidth = (rootHeight / Screen.height) * Screen.width;

			// Size is a fraction of the root. On a 1920x1080 screen with an active height of 720,
			// rootWidth is 1280, so a size of (0.5, 0.25) gives (640, 180).
			sizePoint.x += size.x * rootWidth;
			sizePoint.y += size.y * rootHeight;

			Vector2 newLoc = Camera.main.WorldToViewportPoint(new Vector3(sizePoint.x, sizePoint.y, 0));

			// Abs keeps the dimensions non-negative when the size components are negative.
			mSelectionRectWidget.width = Mathf.Abs((int)newLoc.x);
			mSelectionRectWidget.height = Mathf.Abs((int)newLoc.y);
		
			mSelectionRectSize = size;
		}
	}

	public Rect GetRect()
	{
		// Determine the rect that this item is drawing.
		if (mSelectionRectWidget != null)
		{
			Vector2 origin = Camera.main.ScreenToWorldPoint(mStartScreenPoint);
			// Width and height stay the fractional size passed to SetSize, not world units.
			return new Rect(origin.x, origin.y, mSelectionRectSize.x, mSelectionRectSize.y);
		}
		else
		{
			// Without a widget the result is a zero-sized rect at the origin.
			return new Rect();
		}
	}
}
