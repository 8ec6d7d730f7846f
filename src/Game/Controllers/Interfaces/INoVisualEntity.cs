namespace Game.Controllers.Interfaces
{
	/// <summary>
	/// Marks a controller whose object has no entity in the view.
	/// </summary>
	public interface INoVisualEntity
	{
	}
}
