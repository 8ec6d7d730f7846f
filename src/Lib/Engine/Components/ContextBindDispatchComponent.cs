/*
 * Context-bound component that keeps its bind string in a serialized field. On every update it
 * notifies listeners in order: the event that takes the context, then the event without it, then
 * the UnityEvent wired in the inspector.
 */
namespace Lib.Engine.Components
{
	using Lib.Engine.GameData;

	using System;

	using UnityEngine;
	using UnityEngine.Events;

	[AddComponentMenu("Context/Context Bind Dispatch")]
	public class ContextBindDispatchComponent : ContextBindComponent
	{
		public void SetBindString(string value)
		{
			this.BindString = value;
			// The rebind registers the new string in place of the old one.
			this.ForceFullRebind();
		}

		public override string GetBindString()
		{
			return this.BindString;
		}

		protected override void UpdateValue(Context context)
		{
			if (this.OnBindUpdate != null)
			{
				this.OnBindUpdate(context);
			}

			if (this.OnBindUpdateNoContext != null)
			{
				this.OnBindUpdateNoContext();
			}

			if (this.m_ContextBindChanged != null)
			{
				this.m_ContextBindChanged.Invoke();
			}
		}

		[SerializeField]
		private ContextBindChangeEvent m_ContextBindChanged;
		
		[SerializeField]
		private string BindString = string.Empty;

		[Serializable]
		public class ContextBindChangeEvent : UnityEvent
		{
		}

		public event Action<Context> OnBindUpdate;

		public event Action OnBindUpdateNoContext;
	}
}
