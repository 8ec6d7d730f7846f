namespace Game.UIControllers.StoreDialog.Components.Events
{
	/// <summary>
	/// Keys of an event notification's context: when the event ends (UTC seconds) and the node its
	/// countdown writes to.
	/// </summary>
	public static class Manifest
	{
		public const string KEY_CONTEXT_ENDTIME = "endTime";
		public const string OBJ_CONTEXT_TIMER = "timer";
	}
}
