namespace Game.UIControllers.ChatDialog.Data
{
	public enum ChatMessageType
	{
		Chat,
		SystemInfo,
		SystemError,
		SystemPlayerLine,
		Macro,
		BattleReplay,
		Text = Chat,
	}
	
	/// <summary>
	/// The flag values are powers of two, so Private and Announcement can be combined; None is
	/// neither.
	/// </summary>
	[System.Flags]
	public enum ChatMessageAttribute
	{
		None = 0x0,
		Private = 0x1,
		Announcement = 0x2,
	}
}
