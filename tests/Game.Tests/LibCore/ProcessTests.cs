/*
 * Checks the process utilities: Call delegates that skip disposed or destroyed targets,
 * MultiStageCallback trees that fire their root callback once when every handle is disposed,
 * delayed disposal of game objects, SafeDispose, main-thread queues fed from worker threads, and
 * Function's parsing of script string arguments. Unity destruction only takes effect when an
 * engine frame runs, so the tests run one after each destroy.
 */
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Tests.LibCore;

public class ProcessTests
{
	private sealed class Owner : Disposable
	{
		public readonly List<string> Calls = new List<string>();
		public void Hit(string what) { Calls.Add(what); }
		/// <summary>
		/// Records the processed object together with the arguments bound at Make, which shows
		/// their order.
		/// </summary>
		public void Loaded(object obj, string path, int tries) { Calls.Add(obj + "@" + path + "#" + tries); }
	}

	private sealed class View : TaldevexBehaviour
	{
		public int Destroys;
		public int Hits;
		public void Hit() { Hits++; }
		protected override void OnTaldevexDestroy() { Destroys++; base.OnTaldevexDestroy(); }
	}

	private sealed class Receiver : MonoBehaviour, IReceivesDelayedDisposeEnqueue
	{
		public int Enqueued;
		public void OnDelayedDisposeEnqueue() { Enqueued++; }
	}

	[Fact]
	public void CallRunsBoundDelegateUntilItsTargetIsDisposedOrDestroyed()
	{
		var owner = new Owner();
		Call call = Call.Make<string>(owner.Hit, "a");
		// The processed value comes first and the bound arguments follow, so tex, ui/x.png and 2
		// give tex@ui/x.png#2.
		Call<object> onLoad = Call<object>.Make<string, int>(owner.Loaded, "ui/x.png", 2);
		call.Process();
		call.Process();
		onLoad.Process("tex");
		Assert.Equal(new[] { "a", "a", "tex@ui/x.png#2" }, owner.Calls);

		owner.Dispose();
		call.Process();
		onLoad.Process("tex");
		Assert.True(call.IsCallbackTargetDisposed());
		// Still three calls: both delegates were skipped once owner was disposed.
		Assert.Equal(3, owner.Calls.Count);

		// A behaviour whose object was destroyed is skipped as well, and is torn down once.
		var go = new GameObject("view");
		var view = go.AddComponent<View>();
		Call viewCall = Call.Make(view.Hit);
		viewCall.Process();
		UnityEngine.Object.Destroy(go);
		EngineLoop.RunFrame(0.02f);
		viewCall.Process();
		Assert.Equal(1, view.Hits);
		// The frame after Destroy runs OnTaldevexDestroy once, and the later Process finds the
		// target destroyed and skips Hit.
		Assert.Equal(1, view.Destroys);
		Assert.True(view.IsDisposed);

		// A closure is neither disposable nor a Unity object, so it always runs.
		int statics = 0;
		Call.Make(() => statics++).Process();
		Assert.Equal(1, statics);
	}

	[Fact]
	public void MultiStageCallbackFiresOnceWhenRootAndAllChildrenAreDisposed()
	{
		var done = new List<string>();
		MultiStageCallback a, b;
		using (var root = MultiStageCallback.Create<string>("ProcessTestInit", done.Add, "ready"))
		{
			a = root.CreateChildCall("OnFxManagerLoaded");
			b = root.CreateChildCall("OnGameStateLoaded");
			// Two children were made yet three are listed, so the root's own handle is among them;
			// the using block disposes it.
			Assert.Contains(MultiStageCallback.GetDebugInfo(), i => i.RootCallName == "ProcessTestInit" && i.Children.Length == 3);
		}
		a.Dispose();
		Assert.Empty(done);
		var grandChild = b.CreateChildCall("GameStatePack");
		b.Dispose();
		Assert.Empty(done);
		// Disposing the last open handle fires the root callback once, and the repeated Dispose
		// adds nothing.
		grandChild.Dispose();
		grandChild.Dispose();
		Assert.Equal(new[] { "ready" }, done);
		Assert.DoesNotContain(MultiStageCallback.GetDebugInfo(), i => i.RootCallName == "ProcessTestInit");
	}

	[Fact]
	public void MultiStageCallbackSkipsSuppressedAndStaleRoots()
	{
		int calls = 0;
		var root = MultiStageCallback.Create("Suppressed", () => calls++);
		var child = root.CreateChildCall("OnABDataLoaded");
		root.Dispose();
		// Closing the last handle this way completes the tree without running the callback.
		child.DisposeWithoutCalling();
		Assert.Equal(0, calls);
		// A disposed handle has no root any more.
		Assert.Throws<NullReferenceException>(() => child.CreateChildCall("late"));

		// A root made before a reload completes silently.
		var stale = MultiStageCallback.Create("Stale", () => calls++);
		MultiStageCallback.IncrementReloadCount();
		stale.Dispose();
		Assert.Equal(0, calls);

		var fresh = MultiStageCallback.Create("Fresh", () => calls++);
		fresh.Dispose();
		// A root created after the reload calls back as usual.
		Assert.Equal(1, calls);
	}

	[Fact]
	public void DelayedDisposalParksObjectsAndDestroysAFewPerUpdate()
	{
		DisposeDelayedManager.RecreateSingleton();
		var pool = new GameObject("DisposePool");
		DisposeDelayedManager.Inst.SetDisposePoolObject(pool.transform);
		var cards = new List<GameObject>();
		Receiver receiver = null;
		for (int i = 0; i < 5; i++)
		{
			var card = new GameObject("card" + i);
			var child = new GameObject("label");
			child.transform.SetParent(card.transform, false);
			if (i == 0)
			{
				receiver = child.AddComponent<Receiver>();
			}
			cards.Add(card);
			// DisposeObject deactivates the card and parents it under the pool at once, while
			// destruction waits for Update.
			DisposeDelayedManager.Inst.DisposeObject(card);
		}
		// Only card0's child holds a Receiver, and it is told once, so the children of a disposed
		// object are searched.
		Assert.Equal(1, receiver.Enqueued);
		Assert.All(cards, c => Assert.False(c.activeSelf));
		Assert.All(cards, c => Assert.Same(pool.transform, c.transform.parent));

		DisposeDelayedManager.Inst.Update(0.02f);
		EngineLoop.RunFrame(0.02f);
		// The first Update destroys four of the five cards, and the last goes on the next Update.
		Assert.Equal(4, cards.Count(c => c == null));
		DisposeDelayedManager.Inst.Update(0.02f);
		EngineLoop.RunFrame(0.02f);
		Assert.All(cards, c => Assert.True(c == null));
		UnityEngine.Object.Destroy(pool);
		EngineLoop.RunFrame(0.02f);
	}

	[Fact]
	public void SafeDisposeDisposesAndClearsReferences()
	{
		var single = new Owner();
		var list = new List<Owner> { new Owner(), null, new Owner() };
		var kept = list.ToArray();
		Disposable.SafeDispose(ref single);
		// The second call gets null and does nothing.
		Disposable.SafeDispose(ref single);
		// Disposes each non-null item, skips the null entry, then nulls the variable; kept still
		// holds the items.
		Disposable.SafeDispose(ref list);
		Assert.Null(single);
		Assert.Null(list);
		Assert.True(kept[0].IsDisposed && kept[2].IsDisposed);
		Assert.True(Disposable.IsNullOrDisposed(kept[0]));
	}

	[Fact]
	public void ThreadManagerRunsQueuedWorkOnTheMainThreadAtItsUpdate()
	{
		ThreadManager.RecreateSingleton();
		ThreadManager.Inst.Init();
		var ran = new List<string>();
		Task.Run(() =>
		{
			ThreadManager.Inst.RunInMainThread(() => throw new InvalidOperationException("upload failed"));
			ThreadManager.Inst.RunInMainThread(() =>
			{
				ran.Add("first:" + ThreadManager.Inst.IsMainThread);
				ThreadManager.Inst.RunInMainThreadOnNextFrame(() => ran.Add("next"));
			});
		}).Wait();
		Assert.Empty(ran);
		ThreadManager.Inst.UpdateMainThread();
		// The throwing item does not stop the queue, and the item queued for the next frame waits
		// for the following update.
		Assert.Equal(new[] { "first:True" }, ran);
		ThreadManager.Inst.UpdateMainThread();
		Assert.Equal(new[] { "first:True", "next" }, ran);
	}

	[Fact]
	public void FunctionParsesStringArgumentsForScriptCalls()
	{
		var got = new List<object>();
		Function f = Function.Make((int count, float scale, string name, bool on, Log.LogLevels level) =>
			got.AddRange(new object[] { count, scale, name, on, level }));
		// The extra argument is ignored, the enum name matches regardless of case, and an action
		// returns null.
		Assert.Null(f.Invoke(new[] { "3", "1.5", "ship", "True", "warn", "extra" }));
		Assert.Equal(new object[] { 3, 1.5f, "ship", true, Log.LogLevels.WARN }, got);

		Assert.Equal(5, Function.Make((int a, int b) => a + b).Invoke(new[] { "2", "3" }));
		Assert.Equal(new Vector2(1.5f, 2f), Function.Make((Vector2 v) => v).Invoke(new[] { "1.5,2" }));

		// The same script text on a machine whose locale writes decimals with a comma.
		using (new CommaLocale())
		{
			// Parsing ignores the current culture, so 1.5 still reads as one and a half.
			Assert.Equal(1.5f, Function.Make((float scale) => scale).Invoke(new[] { "1.5" }));
			Assert.Equal(new Vector2(1.5f, 2f), Function.Make((Vector2 v) => v).Invoke(new[] { "1.5,2" }));
		}

		// A bad or missing argument throws before the action runs.
		got.Clear();
		Assert.Throws<FormatException>(() => f.Invoke(new[] { "x", "1", "a", "true", "INFO" }));
		// Two arguments for five parameters fail when the third is read.
		Assert.Throws<IndexOutOfRangeException>(() => f.Invoke(new[] { "1", "1" }));
		Assert.Empty(got);
	}
}
