/*
 * Reports through a method call whether the object is destroyed.
 */
namespace Lib.Engine.Components
{
	public interface IDestroyable
	{
		bool IsDestroyed();
	}
}
