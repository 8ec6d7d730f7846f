namespace Game.UIControllers
{
	/// <summary>
	/// Queue sub-priorities of dialogs opened by name rather than through a registration.
	/// </summary>
	public enum DialogID
	{
		ConsumableStatDeltaPopupDialogController = 1
	}
}
