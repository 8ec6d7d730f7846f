using Lib.Engine.Entity;

namespace Lib.Engine.Params
{
	/// <summary>
	/// Params an entity is made from: Class names the entity type registered with the
	/// EntityManager.
	/// </summary>
	public class EntityParams : ParamsBase
	{
		public string Class = "Visual";

		/// <summary>
		/// Makes an entity of the registered Class and constructs it from these params.
		/// </summary>
		public global::Lib.Engine.Entity.Entity CreateEntity()
		{
			return EntityManager.Inst.CreateEntity(Class, this);
		}
	}
}
