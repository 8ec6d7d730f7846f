using Lib.Core.Data;
using Lib.Engine.GameData;

using Lib.Core.Process;

namespace Game.Controllers.Interfaces
{
	/// <summary>
	/// Interface for all controllers - like ships, modules, hangers
	/// </summary>
	public interface IObjectController
	{
		/// <summary>
		/// Id and Kind are both settable, so a controller can be re-identified after it is created.
		/// </summary>
		string Id { get; set; }
		string Kind { get; set; }
		Context CurrentContext { get; }
		string FullContextStr { get; }
	}
}
