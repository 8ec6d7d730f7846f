/*
 * Sets up the data layer and entity system at start-up and maps the string type names used in game
 * data to entity classes. Init initialises DataManager with the given path, then EntityManager and
 * SerializbleTypes, and registers the entities last. Update only forwards to DataManager.
 */
using Lib.Core;
using Lib.Core.Data;
using Lib.Engine.Entity;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Meta;
using Game.Entity.Combat;
using Lib.Core.Utils;

namespace Game
{
	public static class Registration
	{
		public static void Init(string path)
		{
			// The path goes only to DataManager; the other managers take no arguments.
			Singleton<DataManager>.Inst.Init(path);
			Singleton<EntityManager>.Inst.Init();
			Singleton<SerializbleTypes>.Inst.Init();

			// Runs after EntityManager.Init, so registration happens on the initialised manager.
			RegisterEntities();	
		}
		
		public static void Update()
		{
			Singleton<DataManager>.Inst.Update();
		}

		public static void RegisterEntities()
		{
			EntityManager entityManager = Singleton<EntityManager>.Inst;

			// Each call links a name to a class, and several names share a class. ModuleComponent
			// serves both component names, MetaObject also serves "Salvage", and the engine's own
			// Visual is used for "Obstacle".
			entityManager.Register<Module>("Building");
			entityManager.Register<ModuleComponent>("ModuleComponent");
			entityManager.Register<ModuleComponent>("ModuleTurretComponent");
			entityManager.Register<BonusNode>("BonusNode");
			entityManager.Register<ChildVisual>("ChildVisual");
			entityManager.Register<MetaFleet>("Fleet");
			entityManager.Register<PlanetComplex>("Complex");
			entityManager.Register<PlanetAsteroid>("Asteroid");
			entityManager.Register<MetaObject>("Bookmark");
			entityManager.Register<MetaStar>("Star");
			entityManager.Register<PlanetArtifact>("Artifact");
			entityManager.Register<MetaObject>("Salvage");
			entityManager.Register<MetaBase>("Base");
			entityManager.Register<MetaPlanet>("Planet");
			entityManager.Register<WarpGate>("WarpGate");
			entityManager.Register<Ship>("Ship");
			entityManager.Register<MegaShip>("MegaShip");
			entityManager.Register<MetaBookmark>("Bookmark");
			entityManager.Register<MetaEffect>("MetaEffect");
			entityManager.Register<FootprintVisual>("Footprint");
			entityManager.Register<PlanetBlackMarket>("BlackMarket");
			entityManager.Register<MetaGeneralStore>("GeneralStore");
			entityManager.Register<MetaComet>("Comet");
			entityManager.Register<Lib.Engine.Entity.Visual>("Obstacle");
			entityManager.Register<EntityPlanet>("BasePlanet");
			entityManager.Register<MetaRift>("Rift");
			entityManager.Register<AlienWarpGate>("AlienWarpGate");
		}
	}
}
