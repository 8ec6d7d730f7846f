/*
 * Tests hit testing on EntityManager's entity tree and how the script commands lockInput and
 * stopLockingInput change which entity a hit finds. It also checks that unknown entity types give
 * null. NoServer fills IScriptComms with methods that do nothing. At gives an entity a position
 * and a 10 by 10 area, placed relative to that position as the hit results show. Run builds a
 * script command: fixed leading tokens, the command name, then each argument prefixed with a
 * backtick. It requires Dispatch to accept the command.
 */
using Lib.Core.Utils;
using Lib.Engine.Entity;
using GameEntity = Lib.Engine.Entity.Entity;
using Lib.Engine.Entity.Script;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using UnityEngine;

namespace Game.Tests.LibEngine;

public class EntityTests
{
	private class NoServer : IScriptComms
	{
		public void SkipTutorial() { }
		public void ResumeScript(string id, string responseId) { }
		public void ReturnScriptVariable(string id, string responseId, string data) { }
		public void SendClientScriptVersion(string id, int version) { }
	}

	private static GameEntity At(string id, float x, float y)
	{
		return new GameEntity { Id = id, Pos = new Vector2(x, y), Area = new Rect(0f, 0f, 10f, 10f) };
	}

	private static void Run(string cmd, params string[] args)
	{
		List<string> tokens = new List<string> { "crs", "1", "r", "b", "1", cmd };
		tokens.AddRange(args.Select(a => "`" + a));
		Assert.True(ScriptManager.Inst.Dispatch(tokens.ToArray()));
	}

	[Fact]
	public void HitsFindTheFrontEntityAndAScriptLockLetsOnlyItsEntitiesThrough()
	{
		Context.Init();
		Singleton<EntityManager>.RecreateSingleton();
		Singleton<ScriptManager>.RecreateSingleton();
		EntityManager.Inst.Init();
		Root root = EntityManager.Inst.EntityRoot;
		GameEntity view = new GameEntity { Id = "view" };
		root.AddChild(view);
		GameEntity ship = At("ship", 0f, 0f), module = At("module", 5f, 0f), button = At("button", 40f, 0f);
		view.AddChild(ship);
		view.AddChild(module);
		view.AddChild(button);

		// At x 7 the ship (0 to 10) and the module (5 to 15) overlap, and the ship is the one
		// expected. At x 12 only the module covers the point.
		Assert.Same(ship, root.FindAt(7f, 5f));
		Assert.Same(module, root.FindAt(12f, 5f));
		// A point that hits no child returns the root itself.
		Assert.Same(root, root.FindAt(100f, 100f));
		Assert.Same(button, EntityManager.Inst["view"].FindChild("button"));

		ScriptManager.Inst.Init(new NoServer());
		ScriptManager.Inst.Dispatch(new[] { "nsc", "1" });
		Run("lockInput", "view.button");
		// While input is locked, a hit outside the locked entity finds the LockInputToEntity
		// entity.
		GameEntity locker = root.FindAt(7f, 5f);
		Assert.IsType<LockInputToEntity>(locker);
		// The locked entity itself can still be hit.
		Assert.Same(button, root.FindAt(45f, 5f));

		Run("stopLockingInput");
		Assert.Same(ship, root.FindAt(7f, 5f));
		// Replaces the ScriptManager singleton, so its state does not carry over to later tests.
		Singleton<ScriptManager>.RecreateSingleton();
	}

	[Fact]
	public void AnUnregisteredEntityTypeGivesNoEntity()
	{
		Context.Init();
		Singleton<EntityManager>.RecreateSingleton();
		EntityManager.Inst.Init();
		// Both ways of creating an entity return null for an unregistered type instead of
		// throwing.
		Assert.Null(EntityManager.Inst.CreateEntity("NoSuchEntity", null));
		Assert.Null(EntityManager.Inst.CreateBlankEntity("x", "NoSuchEntity"));
	}
}
