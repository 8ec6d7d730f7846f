namespace Game.Controllers.Base
{
	/// <summary>
	/// A resource store of the base (ore, rads, zyn, void ...). Its amounts live in its context,
	/// which BaseController links under the resource's type name.
	/// </summary>
	public class BaseResourceController : BaseObjectController
	{
	}
}
