/*
 * Base for components that take their context path from the nearest ContextPathComponent found by
 * walking up the transform hierarchy. The path is computed lazily and cached. ForceFullRebind
 * marks the cache dirty and calls the virtual RefreshContext, and that same method is subscribed
 * to the parent's OnContextChanged, so a change in the parent reaches every child. The
 * subscription is dropped on destroy and on delayed dispose.
 */
namespace Lib.Engine.Components
{
	using Core.Components;
	using Core.Logging;
	using Core.Process;
	using Core.Utils;
	using Engine.GameData;

	using System.Diagnostics;

	using UnityEngine;

	[AddComponentMenu("")]
	public class ContextComponent : TaldevexBehaviour,
		IReceivesDelayedDisposeEnqueue, IDestroyable
	{
		public string FullContextPath
		{
			get
			{
				// The cache is rebuilt only after ForceFullRebind, so reparenting alone does not
				// change the path until a rebind happens.
				if (this.mFullContextDirty)
				{
					this.mFullContextDirty = false;
					this.mFullContext = this.GenerateFullContextPath();
				}

				return this.mFullContext;
			}
		}

		protected virtual string GenerateFullContextPath()
		{
			if (this == null)
			{
				log.Remote(
					"ERROR.ContextComponent.GenerateFullContextPath",
					"Unable to generate full context path as this object is disposed: ", this.GetType().Name);
				return string.Empty;
			}

			ContextPathComponent parent = null;

			// The iterator reads the component on the current transform and then steps up, so the
			// search includes this object. A component that is itself the ContextPathComponent
			// skips its own instance and keeps climbing.
			for (var currentXform = this.transform;
				currentXform != null && (parent == null || parent == this);
				parent = currentXform.GetComponent<ContextPathComponent>(),
				currentXform = currentXform.parent) { }

			if (parent != null && parent != this)
			{
				this.SetParentContext(parent);
				// The base path is simply the parent's path; with no parent it is empty.
				return parent.FullContextPath;
			}

			return string.Empty;
		}

		public virtual void RecreateBinds()
		{
			this.ForceFullRebind();
		}

		[ContextMenu("Force Full Rebind")]
		public void ForceFullRebind()
		{
			this.mFullContextDirty = true;
			this.RefreshContext();
		}

		protected void SetParentContext(ContextPathComponent parent)
		{
			DebugUtils.Assert(
				this != parent, "Cannot set this as a parent of itself");

			// Returning early on the same parent prevents a second subscription, and the old
			// handler is removed before a new one is added.
			if (this.mParentContext == parent) return;

			if (this.mParentContext != null)
			{
				this.mParentContext.OnContextChanged -= this.ForceFullRebind;
				this.mParentContext = null;
			}


			if (parent != null)
			{
				this.mParentContext = parent;
				this.mParentContext.OnContextChanged += this.ForceFullRebind;
			}
		}

		[ContextMenu("Refresh Context")]
		public virtual void RefreshContext()
		{
		}

		[Conditional("UNITY_EDITOR")]
		[ContextMenu("Log Full Path")]
		public void DebugLogFullPath()
		{
			UnityEngine.Debug.Log(this.FullContextPath);
		}

		[Conditional("UNITY_EDITOR")]
		[ContextMenu("Full Path To Console Input")]
		public void DebugSendFullPathToConsoleInput()
		{
		}

		[Conditional("UNITY_EDITOR")]
		[ContextMenu("Send 'ci' To Console Input")]
		public void DebugSendCIToConsoleInput()
		{
		}

		[Conditional("UNITY_EDITOR")]
		[ContextMenu("Send context info to log")]
		public void DebugSendContextInfoToLog()
		{
		}

		protected virtual void Start() { }

		protected virtual void Awake() { }

		protected virtual void OnEnable() { }

		protected virtual void OnDisable() { }

		public virtual bool IsDestroyed()
		{
			// Unity's overloaded equality reports destroyed components as null.
			return this == null;
		}

		protected override void OnTaldevexDestroy()
		{
			this.SetParentContext(null);
			base.OnTaldevexDestroy();
		}

		public virtual void OnDelayedDisposeEnqueue()
		{
			this.SetParentContext(null);
		}

		[Conditional("UNITY_EDITOR")]
		protected void RefreshBindDebugString()
		{
		}

		private ContextPathComponent mParentContext;

		private string mFullContext;

		private bool mFullContextDirty = true;

		private ContextEditorDisplay mEditorDebugDisplay;

		private static Logger log = Log.GetLoggerForClass(typeof(ContextComponent));
	}
}
