namespace Lib.Engine.GameData
{
	/// <summary>
	/// Marks a node that takes binds for its parent's key itself: when a context binds a key whose
	/// node is hierarchy-bindable, it asks that node to add the bind, so changes it forwards (such
	/// as a redirect's target) reach the bindable.
	/// </summary>
	public interface IHierarchyBindable
	{
	}
}
