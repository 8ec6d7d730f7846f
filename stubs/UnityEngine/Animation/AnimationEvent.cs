// Stands in for the Unity engine: the event an animation clip raises at a key frame, with its
// parameters. No clip plays here, so only a caller builds one.
namespace UnityEngine
{
	public sealed class AnimationEvent
	{
		public string stringParameter { get; set; }
	}
}
