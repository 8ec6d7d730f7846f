namespace Lib.Core.SoundLookup
{
	/// <summary>
	/// Property keys that sound banks ask of an audio property provider (HasAudioProperty) to pick
	/// a sound variant.
	/// </summary>
	public static class SoundLookup
	{
		/// <summary>
		/// Matched against the object's "type.soundLookup" context value.
		/// </summary>
		public const string Category = "category";
	}
}
