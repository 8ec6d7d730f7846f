namespace Game.Descriptor.Framework
{
	public struct FrameworkFriendsDescr
	{
		public int userid;
		public int level;
		public int planetId;
		public string nickname;
	}
	
	/// <summary>
	/// The IDs to use for previous and next when paging through a list of release notes.
	/// </summary>
	public struct FrameworkReleaseNotesPaging
	{
		/// <summary>
		/// Both ids are plain ints, so a default instance has previous and next both set to 0.
		/// </summary>
		public int previousId;
		public int nextId;
	}
}
