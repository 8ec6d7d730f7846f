/*
 * Base for components that read values from the shared Context tree at their resolved path.
 * RefreshContext works in one of two modes. With DynamicBind it drops the old binds, looks the
 * path up, registers new binds from the subclass's GetBindString and pushes the current value
 * through UpdateBind. Otherwise it reads the context once, calls UpdateValue and can remove itself
 * afterwards. While the GameObject is inactive the work is deferred through two flags that
 * OnEnable consumes. Protected helpers split condition text into bracketed bind strings and
 * literals, and later read those values back.
 */
using System.Collections.Generic;
using System.Text;

namespace Lib.Engine.Components
{
	using Core;
	using Core.Components;
	using Core.Logging;
	using Engine.GameData;
	using Engine.Utils;

	using UnityEngine;

	[AddComponentMenu("")]
	public abstract class ContextBindComponent : ContextComponent, IBindable
	{
		[SerializeField]
		[Tooltip("Only use if the data is likely to change while viewing")]
		private bool DynamicBind;

		[SerializeField]
		[Tooltip("Only use as a last resort. Must be used in conjuction with dynamic bind.  " +
				 "Otherwise, Dynamic bind will not update while this is disabled.")]
		private bool UpdateWhileDisabled;

		[SerializeField]
		[Header("DO NOT USE RefreshContextOnEnable")]
		[Tooltip("DO NOT USE THIS : Talk to Sam or Dana if this is required")]
		private bool RefreshContextOnEnable;

		[SpaceAttribute(5f)]
		[SerializeField]
		private bool RemoveAfterBind;

		/// <summary>
		/// Context found by the last dynamic bind; it stays null in one-shot mode, so UpdateBind
		/// does nothing there.
		/// </summary>
		private Context mOriginalBoundContext;
		private IBind[] mBinds;
		/// <summary>
		/// Kept only for the disposed-object diagnostics in RefreshContext.
		/// </summary>
		private string mLastBindString;
		/// <summary>
		/// These two flags are set when a value update or a full refresh was skipped because the
		/// object was inactive; OnEnable clears them and acts on them.
		/// </summary>
		private bool mNeedsRefreshOnEnable;
		private bool mNeedsContextRefreshOnEnable;
		private bool mIsDisposed;
		/// <summary>
		/// Time of the last DisposeBinds call, or -1 after a successful bind; it is read only by
		/// the diagnostics.
		/// </summary>
		private float mDisposeBindsTime = -1f;

		private static Logger log = Log.GetLoggerForClass(typeof(ContextBindComponent));

		protected Context BoundContext
		{
			get
			{
				return this.mOriginalBoundContext;
			}
		}

		public int NumActiveBinds
		{
			get
			{
				return this.mBinds != null ? this.mBinds.Length : 0;
			}
		}

		public bool IsDynamicBind
		{
			get
			{
				return this.DynamicBind;
			}
		}

		public bool IsUpdateWhileDisabled
		{
			get
			{
				return this.UpdateWhileDisabled;
			}
		}

		public bool IsRefreshContextOnEnable
		{
			get
			{
				return this.RefreshContextOnEnable;
			}
		}

		protected override void Start()
		{
			base.Start();
			this.RefreshContext();
		}

		protected override void OnTaldevexDestroy()
		{
			// The flag is set before teardown so the diagnostics in RefreshContext can report
			// whether destruction ran.
			this.mIsDisposed = true;
			base.OnTaldevexDestroy();
			this.DisposeBinds();
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			// A requested or pending context refresh wins over a pending value update, because
			// RefreshContext also updates the value.
			if (this.RefreshContextOnEnable || this.mNeedsContextRefreshOnEnable)
			{
				this.mNeedsContextRefreshOnEnable = false;
				this.RefreshContext();
			}
			else if (this.mNeedsRefreshOnEnable)
			{
				this.mNeedsRefreshOnEnable = false;
				this.UpdateBind();
			}
		}

		public override void OnDelayedDisposeEnqueue()
		{
			base.OnDelayedDisposeEnqueue();

			// With DynamicBind and RemoveAfterBind cleared, any later RefreshContext takes the
			// one-shot branch, registers no new binds and does not destroy the component.
			this.DynamicBind = false;
			this.UpdateWhileDisabled = false;
			this.RefreshContextOnEnable = false;
			this.RemoveAfterBind = false;

			this.DisposeBinds();
		}

		protected void DisposeBinds()
		{
			this.mDisposeBindsTime = Time.realtimeSinceStartup;
			// The bind array is passed by ref so the call can replace or clear the field itself.
			Context.RemoveContextBinds(ref this.mBinds, this);
		}

		[ContextMenu("Refresh Context")]
		public override void RefreshContext()
		{
			// Unity's overloaded equality makes this true once the native object is destroyed
			// while a managed reference still calls in; the fields stay readable, so they are
			// logged before the binds are dropped.
			if (this == null)
			{
				log.Info("Last bind string: ", this.mLastBindString);
				log.Info("This object is disposed and has ", (this.mBinds == null ? "no" : this.mBinds.Length.ToString()), " binds.");
				log.Info("Binds disposed at ", this.mDisposeBindsTime, ", current time: ", Time.realtimeSinceStartup);
				log.Info("Dispose function called: ", this.mIsDisposed);

				log.Remote(
					"ERROR.ContextBindComponent.RefreshContext",
					"Unable to refresh context as this object is disposed: ", GetType().Name);

				this.DisposeBinds();
				return;
			}

			// RemoveAfterBind overrides DynamicBind: with both set, the component reads once and
			// removes itself.
			if (this.DynamicBind && !this.RemoveAfterBind)
			{
				// Old binds are dropped first so a changed path or bind string never leaves
				// registrations for the previous one.
				this.DisposeBinds();

				var fullPath = this.FullContextPath;
				// The cast yields null when the path is missing or its node is not a Context, and
				// then no binds are registered.
				this.mOriginalBoundContext = Context.Root.Exists(fullPath) as Context;

				if (this.mOriginalBoundContext != null)
				{
					this.mDisposeBindsTime = -1f;
					var bindString = this.GetBindString();

					Context.SetContextBinds(
						ref this.mBinds, this, Context.Root, fullPath, bindString);

					this.mLastBindString = bindString;
					this.UpdateBind();
				}
			}
			else if (this.gameObject.activeInHierarchy || this.UpdateWhileDisabled)
			{
				// One-shot mode looks the path up fresh each time and keeps no reference to the
				// context.
				var context = Context.Root.Exists(this.FullContextPath) as Context;

				if (context != null)
				{
					this.UpdateValue(context);
				}

				if (this.RemoveAfterBind)
				{
					// Destroy removes only this component, not its GameObject, and it runs even
					// when no context was found.
					Destroy(this);
					return;
				}
			}
			else
			{
				// Inactive and not updating while disabled, so OnEnable will redo the full
				// refresh.
				this.mNeedsContextRefreshOnEnable = true;
			}
		}

		public void SetDynamicBind(bool isDynamic)
		{
			this.DynamicBind = isDynamic;

			// Turning dynamic binding off drops the existing binds; the forced rebind then takes
			// the one-shot path.
			if (!isDynamic)
			{
				this.DisposeBinds();
			}

			this.ForceFullRebind();
		}

		public void UpdateBind()
		{
			// Uses the context captured at bind time instead of looking the path up again; while
			// inactive it only marks the update for OnEnable.
			if (this.UpdateWhileDisabled || this.gameObject.activeInHierarchy)
			{
				if (this.BoundContext != null)
				{
					this.UpdateValue(this.BoundContext);
				}
			}
			else
			{
				this.mNeedsRefreshOnEnable = true;
			}
		}

		public abstract string GetBindString();

		protected abstract void UpdateValue(Context context);

		protected string RemoveContextStringBrackets(string contextStr)
		{
			return ContextUtils.RemoveContextStringBrackets(contextStr);
		}

		/// <summary>
		/// Sorts one condition operand into a literal or a context reference. "2.5" parses with the
		/// invariant culture, giving a null trimmed string and the value 2.5. "[hp]" appends "[hp]"
		/// to the builder and trims to "hp". "hp" is wrapped as "[hp]" and also trims to "hp".
		/// Non-literals get defaultValue, which GetOptionalBindFloat falls back to when the lookup
		/// fails.
		/// </summary>
		protected void SetupOptionalBindFloat(
				StringBuilder builder, string contextString,
				out string trimmedContextString, out float nonContextValue, float defaultValue = 0f)
		{
			if (!string.IsNullOrEmpty(contextString))
			{
				if (float.TryParse(contextString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out nonContextValue))
				{
					trimmedContextString = null;
				}
				else if (contextString.IndexOf('[') == 0 && contextString.IndexOf(']') > 0)
				{
					// Only the text up to the first closing bracket is used, so "[a]b" binds "a"
					// and drops the rest.
					var endBracket = contextString.IndexOf(']');
					builder.Append(contextString.Substring(0, endBracket + 1));
					trimmedContextString = contextString.Substring(1, endBracket - 1);
					nonContextValue = defaultValue;
				}
				else
				{
					builder.Append('[').Append(contextString).Append(']');
					trimmedContextString = contextString;
					nonContextValue = defaultValue;
				}
			}
			else
			{
				trimmedContextString = null;
				nonContextValue = defaultValue;
			}
		}

		protected float GetOptionalBindFloat(Context context, string contextStr, float defaultValue)
		{
			// A null or empty key means the operand was a literal, so the stored literal comes
			// back unchanged. A failed lookup logs a warning and also yields the default.
			if (!string.IsNullOrEmpty(contextStr))
			{
				var value = defaultValue;
				if (context.TryGetValue(contextStr, out value))
				{
					return value;
				}

				log.Warn("Failed to get float context: ", contextStr, ". Full Path:", this.FullContextPath);
				return defaultValue;
			}

			return defaultValue;
		}

		protected void SetupOptionalBindString(
				StringBuilder builder, string contextString,
				out string trimmedContextString, out string nonContextValue)
		{
			// Unlike the float form, unbracketed text is never bound: it is kept as a literal, so
			// "hp" compares as the text itself.
			if (!string.IsNullOrEmpty(contextString) &&
				contextString.IndexOf('[') == 0 && contextString.IndexOf(']') > 0)
			{
				var endBracket = contextString.IndexOf(']');
				builder.Append(contextString.Substring(0, endBracket + 1));
				trimmedContextString = contextString.Substring(1, endBracket - 1);
				nonContextValue = null;
			}
			else
			{
				trimmedContextString = null;
				nonContextValue = contextString;
			}
		}

		protected string GetOptionalBindString(Context context, string value, string defaultResult)
		{
			if (!string.IsNullOrEmpty(value))
			{
				string result;
				if (context.TryGetValue(value, out result))
				{
					return result;
				}

				// A failed lookup returns null rather than the default, and the caller treats that
				// as an unmet condition.
				return null;
			}

			return defaultResult;
		}

		protected void EnableUnityEngineObjects(IEnumerable<UnityEngine.Object> objs, bool enabled)
		{
			if (objs == null)
			{
				return;
			}

			foreach (var obj in objs)
			{
				this.EnableUnityEngineObject(obj, enabled);
			}
		}

		protected void EnableUnityEngineObject(UnityEngine.Object obj, bool enabled)
		{
			// The parameter's static type selects Unity's equality, so destroyed objects are
			// skipped as well as null ones.
			if (obj == null)
			{
				return;
			}

			UIUtils.EnableUnityEngineObject(obj, enabled);
		}
	}
}
