namespace SFB {
	/// <summary>
	/// A named group of file extensions (without the dot) that a file panel offers.
	/// </summary>
	public struct ExtensionFilter {
		public string Name;
		public string[] Extensions;

		public ExtensionFilter(string filterName, params string[] filterExtensions) {
			Name = filterName;
			Extensions = filterExtensions;
		}
	}
}
