// Stands in for the Unity engine: UnityEngine.Events. An event's listeners are the persistent ones
// that the editor would serialize; none exist here, so their count is 0 and Invoke calls nobody.

namespace UnityEngine.Events
{
	public abstract class UnityEventBase
	{
		/// <summary>Listeners set up in the editor; there is no editor data here.</summary>
		public int GetPersistentEventCount() { return 0; }
	}

	public class UnityEvent : UnityEventBase
	{
		public void Invoke()
		{
		}
	}

	public abstract class UnityEvent<T0> : UnityEventBase
	{
		public void Invoke(T0 arg0)
		{
		}
	}
}
