namespace Lib.Engine.Entity.Detail
{
	using Lib.Core;

	/// <summary>
	/// The handle the EntityManager keeps for each registered entity type: it makes a new entity
	/// of that type, like a delegate that works for a generic type.
	/// </summary>
	public abstract class Creator : SyviTia
	{
		public abstract Entity New();
	}

	/// <summary>
	/// Implementor of dynamic dispatch for a specialization of <see cref="Entity"/>.
	/// </summary>
	public class Creator<T> : Creator where T : Entity, new()
	{
		/// <summary>
		/// The constructor is private, so Inst is the only instance of each closed type.
		/// </summary>
		private Creator()
		{
		}

		public static readonly Creator<T> Inst = new Creator<T>();

		public override Entity New()
		{
			return new T();
		}
	}
}
