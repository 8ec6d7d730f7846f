// Stands in for the Unity engine: UnityEngine.ScriptableObject, a data object outside the hierarchy.
namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		public ScriptableObject()
		{
		}
	}
}
