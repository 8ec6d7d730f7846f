using Lib.Engine.Event;

/// <summary>
/// The commands the site menu and the dialogs beside it answer to, as input action ids.
/// </summary>
public static class MainSiteMenuController
{
	public enum Command
	{
		BACK = (int)InputManager.GameInputAction.GoBack
	}
}
