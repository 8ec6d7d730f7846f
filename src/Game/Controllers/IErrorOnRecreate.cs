namespace Game.Controllers
{
	/// <summary>
	/// Marks an object the server should create only once: creating it again under the same id is
	/// reported as an error.
	/// </summary>
	public interface IErrorOnRecreate
	{
	}
}
