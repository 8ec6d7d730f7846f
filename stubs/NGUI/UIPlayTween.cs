// Stands in for NGUI: UIPlayTween, which plays the tweens of a target object (of one tween group)
// when clicked or asked, and runs its onFinished delegates when they have all ended.
using System.Collections.Generic;
using AnimationOrTween;
using UnityEngine;

public class UIPlayTween : MonoBehaviour
{
	public GameObject tweenTarget;
	public int tweenGroup = 0;
	public Trigger trigger = Trigger.OnClick;
	public Direction playDirection = Direction.Forward;
	public bool resetOnPlay = false;
	public bool includeChildren = false;
	public List<EventDelegate> onFinished = new List<EventDelegate>();

	private int mActive = 0;

	void OnClick()
	{
		if (enabled && trigger == Trigger.OnClick) Play(true);
	}

	/// <summary>Plays the target's tweens in the play direction (forward) or against it.</summary>
	public void Play(bool forward)
	{
		GameObject go = tweenTarget != null ? tweenTarget : gameObject;
		UITweener[] tweens = includeChildren ? go.GetComponentsInChildren<UITweener>(true) : go.GetComponents<UITweener>();
		int dir = (int)playDirection * (forward ? 1 : -1);
		mActive = 0;
		foreach (UITweener tw in tweens)
		{
			if (tw.tweenGroup != tweenGroup) continue;
			++mActive;
			EventDelegate done = new EventDelegate(OnTweenFinished);
			done.oneShot = true;
			tw.onFinished.Add(done);
			if (dir == 0) tw.Toggle();
			else
			{
				if (resetOnPlay) tw.ResetToBeginning();
				tw.Play(dir > 0);
			}
		}
	}

	private void OnTweenFinished()
	{
		if (--mActive == 0) EventDelegate.Execute(onFinished);
	}
}
