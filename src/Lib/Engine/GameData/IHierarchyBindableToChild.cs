/*
 * Declares attaching a bindable under a string key, returning a ContextNode.
 */
namespace Lib.Engine.GameData
{
	public interface IHierarchyBindableToChild
	{
		ContextNode AddChildBind(string k, IBindable b);
	}
}
