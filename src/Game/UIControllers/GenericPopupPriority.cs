namespace Game.UIControllers
{
	/// <summary>
	/// Dialog queue layers of the generic popups (a lower layer is shown first); the value is the
	/// layer handed to the popup.
	/// </summary>
	public enum GenericPopupPriority
	{
		Popup_Mr = 40
	}

	/// <summary>
	/// Order of generic popups within one layer; the value is the sub-priority handed to the popup.
	/// </summary>
	public enum GenericPopupSort
	{
		QuitFullScreen = 0
	}
}
