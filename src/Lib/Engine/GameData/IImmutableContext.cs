/*
 * Declares a context that can be locked, with IsLocked reporting that state.
 */
namespace Lib.Engine.GameData
{
	public interface IImmutableContext
	{
		bool IsLocked{ get; }

		void Lock();
	}
}
