namespace AnimationOrTween
{
/// <summary>
/// When to start playing the tween.
/// </summary>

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

/// <summary>
/// To which direction we should animate the tween when all of its requirements have been met.
/// </summary>

public enum Direction : int
{
	/// <summary>
	/// Signed values so the sign gives the direction; Toggle is 0, which is also
	/// default(Direction).
	/// </summary>
	Reverse = -1,
	Toggle = 0,
	Forward = 1,
}

public enum EnableCondition
{
	DoNothing,
	EnableThenPlay,
}

/// <summary>
/// What to do with the collider that's on the same object.
/// </summary>

public enum DisableCondition
{
	/// <summary>
	/// Uses the same -1, 0, 1 pattern as Direction.
	/// </summary>
	DisableAfterReverse = -1,
	DoNotDisable = 0,
	DisableAfterForward = 1,
}
} // namespace AnimationOrTween
