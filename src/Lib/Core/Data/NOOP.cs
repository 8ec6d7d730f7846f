namespace Lib.Core.Data
{
	/// <summary>
	/// Marker argument for the constructors that skip initialisation because the object's state is
	/// about to be read by Serialize.
	/// </summary>
	public sealed class NOOP
	{
	}
}
