using Lib.Core.Process;
using Lib.Engine.GameData;

namespace Game.Entity
{
	/// <summary>
	/// A plain object that follows context values: RecreateBinds binds GetBindString() relative
	/// to ContextBindPath, and UpdateBind runs whenever a bound value changes. The binds go with
	/// Dispose.
	/// </summary>
	public abstract class BindableObject : Disposable, IBindable
	{
		private IBind[] mBinds;

		/// <summary>
		/// The context path the bind string is relative to; the root by default.
		/// </summary>
		protected virtual string ContextBindPath
		{
			get { return string.Empty; }
		}

		protected abstract string GetBindString();

		public abstract void UpdateBind();

		public void RecreateBinds()
		{
			Context.RemoveContextBinds(ref mBinds, this);
			if (IsDisposed)
			{
				return;
			}
			string bindString = GetBindString();
			if (!string.IsNullOrEmpty(bindString))
			{
				Context.SetContextBinds(ref mBinds, this, Context.Root, ContextBindPath, bindString);
			}
			UpdateBind();
		}

		public override void Dispose()
		{
			Context.RemoveContextBinds(ref mBinds, this);
			base.Dispose();
		}
	}
}
