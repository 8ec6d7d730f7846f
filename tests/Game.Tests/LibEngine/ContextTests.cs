/*
 * Tests Context, a tree of values addressed by dotted paths. Writing to a path creates its nodes.
 * An "_inherits" value starting with ">/" sends lookups of missing keys to another path, counted
 * from the root. Process fills in [path] templates, and SetContextBinds ties templates to
 * IBindable views, which get UpdateBind when a value changes and RecreateBinds when a redirect
 * moves. Each test calls Context.Init before using the shared Context.Root. Recorder counts both
 * callbacks and can run an action from inside an update.
 */
using Game.Tests.LibCore;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Tests.LibEngine;

public class ContextTests
{
	private class Recorder : IBindable
	{
		public int Updates;
		public int Rebinds;
		public Action OnUpdate;
		public void UpdateBind() { Updates++; OnUpdate?.Invoke(); }
		public void RecreateBinds() { Rebinds++; }
	}

	[Fact]
	public void TreeResolvesPathsInheritsAndProcessesTemplates()
	{
		Context.Init();
		Context root = Context.Root;
		root["ships.base.hp"] = 10;
		root["ships.base.name"] = "Hull";
		root["ships.mine._inherits"] = ">/ships.base";
		root["ships.mine.hp"] = 7;
		Context mine = root.Get("ships.mine");

		// The node's own value wins over the inherited one, while a missing key such as name falls
		// through to ships.base.
		Assert.Equal(7, root.GetValueOrElse("ships.mine.hp", 0));
		Assert.Equal("Hull", root.GetValueOrElse("ships.mine.name", ""));
		// A leading "/" resolves from the root even when the lookup starts at mine.
		Assert.Equal(10, mine.GetValueOrElse("/ships.base.hp", 0));
		Assert.Equal("Hull has 7", mine.Process("[name] has [hp]"));
		// "@path" names the context that the key resolves in, instead of the one Process was
		// called on.
		Assert.Equal("Hull", mine.Process("[name@/ships.base]"));

		bool hasError = false;
		// An unresolved key does not throw. It sets hasError and is left out of the text.
		Assert.Equal("a   b", mine.Process("a [missing] b", ref hasError));
		Assert.True(hasError);
		root.ClearData("ships.mine.hp");
		// Once mine's own hp is cleared, the inherited 10 shows through again.
		Assert.Equal(10, mine.GetValueOrElse("hp", 0));

		ContextList list = root.Get<ContextList>("lists.a", () => new ContextList("a"));
		// The factory runs only when the node is missing. The second call returns the same list
		// and ignores its factory.
		Assert.Same(list, root.Get<ContextList>("lists.a", () => new ContextList("b")));
		list["NEW"] = "x";
		// Each "NEW" write appends, so the list holds two items and index 1 (counting from zero)
		// holds "y".
		list["NEW"] = "y";
		Assert.Equal(2, root.GetValueOrElse("lists.a.count", 0));
		Assert.Equal("y", root.GetValueOrElse("lists.a.1", ""));
	}

	[Fact]
	public void BindsFireOnRealChangesAndRebindWhenRedirectMoves()
	{
		Context.Init();
		Context root = Context.Root;
		root["a.hp"] = 1;
		root["b.hp"] = 50;
		root["view._inherits"] = ">/a";
		Recorder r = new Recorder();
		IBind[] binds = null;
		Context.SetContextBinds(ref binds, r, root, "view", "[hp]");
		Assert.NotNull(binds);

		// Writing the same value again notifies no one. Only a real change calls UpdateBind.
		root["a.hp"] = 1;
		Assert.Equal(0, r.Updates);
		root["a.hp"] = 2;
		Assert.Equal(1, r.Updates);

		root["view._inherits"] = ">/b";
		// Moving the redirect calls RecreateBinds and not UpdateBind, because the bound path now
		// points at a different node.
		Assert.Equal(1, r.Rebinds);

		// Removes r's binds and sets the array to null, so later changes no longer reach r.
		Context.RemoveContextBinds(ref binds, r);
		root["a.hp"] = 3;
		Assert.Equal(1, r.Updates);
		Assert.Null(binds);
	}

	/// <summary>
	/// Input for WriteTypeReflected: a string, a bool, a null string and a nested instance of the
	/// same type.
	/// </summary>
	private class Scheme
	{
		public string name = "fb";
		public bool touch = true;
		public string missing = null;
		public Scheme inner;
	}

	[Fact]
	public void SwitchingBetweenValueAndRedirectRebindsViewsAndReflectedWritesFlatten()
	{
		Context.Init();
		Context root = Context.Root;
		root["ships.a.name"] = "A";
		root["ui.target"] = "none";
		Recorder r = new Recorder();
		IBind[] binds = null;
		Context.SetContextBinds(ref binds, r, root, "ui", "[target]");

		// Replacing a plain value with a redirect counts as a move and rebinds views.
		root["ui.target"] = ">/ships.a";
		Assert.Equal(1, r.Rebinds);
		Assert.Equal("A", root.GetValueOrElse("ui.target.name", ""));
		Context.SetContextBinds(ref binds, r, root, "ui", "[target.name]");
		root["ships.a.name"] = "B";
		// A change in ships.a reaches the view through the redirect.
		Assert.Equal(1, r.Updates);
		root["ui.target"] = "none";
		// Switching back to a plain value rebinds again, and the path then holds the string.
		Assert.Equal(2, r.Rebinds);
		Assert.Equal("none", root.GetValueOrElse("ui.target", ""));
		// "B" does not read as an int, so ProcessOrElse returns the fallback 7.
		Assert.Equal(7, root.ProcessOrElse("[ships.a.name]", 7));

		Context scheme = root.Get("input");
		// Bools are written as 1 and 0, nested objects become child nodes, and null fields are not
		// written at all.
		scheme.WriteTypeReflected(new Scheme { inner = new Scheme { touch = false } });
		Assert.Equal("fb", scheme.GetValueOrElse("name", ""));
		Assert.Equal(1, scheme.GetValueOrElse("touch", -1));
		Assert.Equal(0, scheme.GetValueOrElse("inner.touch", -1));
		Assert.False(scheme.ContainsKey("missing"));
	}

	[Fact]
	public void LabelComponentShowsBoundTextAndFollowsChanges()
	{
		Context.Init();
		Context.Root["hud.fleet.name"] = "Alpha";
		Context.Root["hud.fleet.hp"] = 3;

		GameObject panel = new GameObject("panel");
		panel.AddComponent<ContextPathComponent>().Path = "hud.fleet";
		GameObject labelObject = new GameObject("label");
		labelObject.transform.SetParent(panel.transform, false);
		UILabel label = labelObject.AddComponent<UILabel>();
		ContextLabelComponent bound = labelObject.AddComponent<ContextLabelComponent>();
		// The label's context comes from the nearest ContextPathComponent above it, so [name]
		// resolves under hud.fleet.
		bound.SetText("[name]: [hp]");
		bound.SetDynamicBind(true);
		Assert.Equal("Alpha: 3", label.text);

		// With dynamic binding on, the label follows the change right away.
		Context.Root["hud.fleet.hp"] = 2;
		Assert.Equal("Alpha: 2", label.text);

		UnityEngine.Object.Destroy(panel);
		// The destroy takes effect on the next frame. After that the label is no longer updated.
		EngineLoop.RunFrame(0.016f);
		Context.Root["hud.fleet.hp"] = 1;
		Assert.Equal("Alpha: 2", label.text);
	}

	[Fact]
	public void ViewsBoundWhileANoticeRunsAndListsThatGrowStayCurrent()
	{
		Context.Init();
		Context root = Context.Root;
		root["fleet.hp"] = 1;
		Recorder joiner = new Recorder(), other = new Recorder(), late = new Recorder();
		IBind[] joinerBinds = null, otherBinds = null, lateBinds = null;
		Context.SetContextBinds(ref joinerBinds, joiner, root, "fleet", "[hp]");
		Context.SetContextBinds(ref otherBinds, other, root, "fleet", "[hp]");
		// The first view binds another one to the same value while it is being told of a change.
		joiner.OnUpdate = () => { if (lateBinds == null) Context.SetContextBinds(ref lateBinds, late, root, "fleet", "[hp]"); };
		root["fleet.hp"] = 2;
		// The bind added during the notice must not stop or repeat the other view's single update.
		Assert.Equal(1, other.Updates);
		root["fleet.hp"] = 3;
		// The view bound during the earlier change gets this change, exactly once.
		Assert.Equal(1, late.Updates);

		ContextList ships = root.Get<ContextList>("fleet.ships", () => new ContextList("ships"));
		Recorder shipsView = new Recorder();
		IBind[] shipsBinds = null;
		Context.SetContextBinds(ref shipsBinds, shipsView, root, "fleet", "[ships.count]");
		ships["NEW"] = "Scout";
		// Appending changes the count, and views bound to it are rebound.
		Assert.Equal(1, shipsView.Rebinds);
		// A position equal to the length appends too, and rebinds the same way.
		Context.SetContextBinds(ref shipsBinds, shipsView, root, "fleet", "[ships.count]");
		// Position 1 equals the list's length of 1, so the write appends.
		ships["1"] = "Frigate";
		Assert.Equal(2, shipsView.Rebinds);

		// A typed list takes a position equal to its length, and turns one past it away.
		ContextStaticIntList ids = root.Get<ContextStaticIntList>("fleet.ids", () => new ContextStaticIntList("ids"));
		ids["0"] = 4;
		// Position 5 lies past the length of 1, so the write is refused and the count stays 1.
		ids["5"] = 9;
		Assert.Equal(1, ids.ListCount);
		Assert.Equal(4, root.GetValueOrElse("fleet.ids.0", 0));
	}

	[Fact]
	public void DataDecimalsReadTheSameUnderACommaLocale()
	{
		Context.Init();
		Context root = Context.Root;
		root["stats.speed"] = "2.5";
		// With these arguments, the first entry is read back under the key row1.
		ContextStaticStringList rows = root.Get<ContextStaticStringList>("stats.rows", () => new ContextStaticStringList("rows", "row", 1));
		rows["NEW"] = "0.75";

		using (new CommaLocale())
		{
			// The stored "2.5" still parses with a decimal point inside the comma locale.
			Assert.Equal(2.5f, root.GetValueOrElse("stats.speed", 0f));
			Assert.Equal(0.75f, root.GetValueOrElse("stats.rows.row1", 0f));
			// A bound view turns the value node into a bound one, which reads the same.
			IBind[] binds = null;
			Context.SetContextBinds(ref binds, new Recorder(), root, "stats", "[speed]");
			// Read as an int, the bound value gives 2.
			Assert.Equal(2, root.GetValueOrElse("stats.speed", 0));
		}
	}
}
