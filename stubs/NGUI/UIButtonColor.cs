// Stands in for NGUI: UIButtonColor, which colours a target widget after the button's state
// (normal, hovered, pressed, disabled).
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
	public enum State
	{
		Normal,
		Hover,
		Pressed,
		Disabled,
	}

	public GameObject tweenTarget;
	public Color hover = new Color(225f / 255f, 200f / 255f, 150f / 255f, 1f);
	public Color pressed = new Color(183f / 255f, 163f / 255f, 123f / 255f, 1f);
	public Color disabledColor = Color.grey;

	[SerializeField] protected Color mDefaultColor = Color.white;
	[SerializeField] protected bool mDefaultColorSet;

	protected State mState = State.Normal;
	protected bool mIsHovered;
	protected bool mIsPressed;

	/// <summary>The colour of the normal state; by default the target widget's colour.</summary>
	public Color defaultColor
	{
		get
		{
			if (!mDefaultColorSet)
			{
				UIWidget w = TargetWidget;
				if (w != null) mDefaultColor = w.color;
				mDefaultColorSet = true;
			}
			return mDefaultColor;
		}
		set
		{
			mDefaultColor = value;
			mDefaultColorSet = true;
			if (mState == State.Normal) ApplyColor(value);
		}
	}

	public State state
	{
		get { return mState; }
		set { SetState(value, false); }
	}

	protected UIWidget TargetWidget
	{
		get
		{
			GameObject target = tweenTarget != null ? tweenTarget : gameObject;
			return target.GetComponent<UIWidget>();
		}
	}

	public virtual bool isEnabled
	{
		get { return enabled; }
		set { enabled = value; }
	}

	public virtual void SetState(State newState, bool instant)
	{
		Color c = defaultColor;
		mState = newState;
		switch (newState)
		{
			case State.Hover: c = hover; break;
			case State.Pressed: c = pressed; break;
			case State.Disabled: c = disabledColor; break;
		}
		ApplyColor(c);
	}

	private void ApplyColor(Color c)
	{
		UIWidget w = TargetWidget;
		if (w != null) w.color = c;
	}

	protected virtual void OnHover(bool isOver)
	{
		if (!isEnabled) return;
		mIsHovered = isOver;
		SetState(mIsPressed ? State.Pressed : isOver ? State.Hover : State.Normal, false);
	}

	protected virtual void OnPress(bool isPressed)
	{
		if (!isEnabled) return;
		mIsPressed = isPressed;
		SetState(isPressed ? State.Pressed : mIsHovered ? State.Hover : State.Normal, false);
	}
}
