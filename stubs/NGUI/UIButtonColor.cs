// Stands in for NGUI: UIButtonColor, which colours a target widget after the button's state
// (normal or disabled). No input device is read, so nothing hovers or presses it.
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
	public enum State
	{
		Normal,
		Disabled,
	}

	public GameObject tweenTarget;
	public Color hover = new Color(225f / 255f, 200f / 255f, 150f / 255f, 1f);
	public Color pressed = new Color(183f / 255f, 163f / 255f, 123f / 255f, 1f);
	public Color disabledColor = Color.grey;

	[SerializeField] protected Color mDefaultColor = Color.white;
	[SerializeField] protected bool mDefaultColorSet;

	protected State mState = State.Normal;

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
		if (newState == State.Disabled) c = disabledColor;
		ApplyColor(c);
	}

	private void ApplyColor(Color c)
	{
		UIWidget w = TargetWidget;
		if (w != null) w.color = c;
	}
}
