// Stands in for NGUI: the AnimationOrTween enums that tweens and play components take.
namespace AnimationOrTween
{
	/// <summary>The event that starts a play component.</summary>
	public enum Trigger
	{
		OnClick,
		OnHover,
		OnPress,
		OnHoverTrue,
		OnHoverFalse,
		OnPressTrue,
		OnPressFalse,
		OnActivate,
		OnActivateTrue,
		OnActivateFalse,
		OnDoubleClick,
		OnSelect,
		OnSelectTrue,
		OnSelectFalse,
		Manual,
	}

	/// <summary>The way a tween plays; the sign is the direction.</summary>
	public enum Direction
	{
		Reverse = -1,
		Toggle = 0,
		Forward = 1,
	}

}
