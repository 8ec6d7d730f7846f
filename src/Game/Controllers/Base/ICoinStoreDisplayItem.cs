namespace Game.Controllers.Base
{
	/// <summary>
	/// Interface so we can pass structs to TableBind
	/// </summary>
	public interface ICoinStoreDisplayItem
	{
		/// <summary>
		/// A struct passed through this interface is boxed, so changes made through the interface
		/// do not reach the original value.
		/// </summary>
		int SortOrder { get; }
	}
}
