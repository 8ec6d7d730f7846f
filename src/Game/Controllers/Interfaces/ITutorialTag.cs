using Game.Data;

namespace Game.Controllers.Interfaces
{
	/// <summary>
	/// ITutorialTag.
	/// Interface for objects that expose a tutorial tag.
	/// </summary>
	internal interface ITutorialTag
	{
		/// <summary>
		/// This interface is internal, so only this assembly can implement or query it.
		/// </summary>
		string TutorialTag { get; }
	}
}
