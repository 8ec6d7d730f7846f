// Stands in for the Unity engine: UnityEngine.Events. An event calls its listeners in order; the
// persistent listeners that the editor would serialize don't exist here, so their count is 0.
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public delegate void UnityAction<T0>(T0 arg0);

	public abstract class UnityEventBase
	{
		/// <summary>Listeners set up in the editor; there is no editor data here.</summary>
		public int GetPersistentEventCount() { return 0; }
	}

	public class UnityEvent : UnityEventBase
	{
		private readonly List<UnityAction> mListeners = new List<UnityAction>();

		public void AddListener(UnityAction call) { mListeners.Add(call); }
		public void RemoveListener(UnityAction call) { mListeners.Remove(call); }

		public void Invoke()
		{
			foreach (UnityAction call in mListeners.ToArray()) call();
		}
	}

	public abstract class UnityEvent<T0> : UnityEventBase
	{
		private readonly List<UnityAction<T0>> mListeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) { mListeners.Add(call); }
		public void RemoveListener(UnityAction<T0> call) { mListeners.Remove(call); }

		public void Invoke(T0 arg0)
		{
			foreach (UnityAction<T0> call in mListeners.ToArray()) call(arg0);
		}
	}
}
