namespace Lib.Engine.Script.Detail
{
	using Lib.Core;
	
	

	/// <summary>
	/// A reference to this type is the only handle that script managers will maintain
	/// for script libraries. They are equivalent to delegates, but work for a generic
	/// type as well.
	/// </summary>
	public abstract class Creator : SyviTia
	{
		public abstract ScriptFunctionLibrary New();
	}

	/// <summary>
	/// Implementor of dynamic dispatch for a generic type that is a specialization of
	/// <see cref="ScriptFunctionLibrary"/>
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class Creator<T> : Creator where T : ScriptFunctionLibrary, new()
	{
		/// <summary>
		/// The constructor is private, so Inst is the only instance of each closed type;
		/// RegisterLibrary relies on that when it checks Contains on the default list.
		/// </summary>
		private Creator()
		{
		}

		public static readonly Creator<T> Inst = new Creator<T>();

		public override ScriptFunctionLibrary New()
		{
			// Every call builds a fresh library, so no two script instances share library state.
			return new T();
		}
	}
}
