/*
 * Feeds server script messages to ScriptManager as token arrays through Dispatch and checks its
 * replies, which ScriptServer records as strings. An "nsc" message starts a script by id, "crs"
 * messages carry commands for it, and "rasc" ends it. Update advances sleeps and timeouts. Each
 * test re-inits Context and recreates the ScriptManager singleton, because script state and
 * context values would otherwise carry over.
 */
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Script;

namespace Game.Tests.LibEngine;

public class ScriptTests
{
	/// <summary>
	/// Records each outgoing call as one space-joined string so tests can check both order and
	/// arguments.
	/// </summary>
	private class ScriptServer : IScriptComms
	{
		public readonly List<string> Calls = new List<string>();
		public void SkipTutorial() { Calls.Add("skip"); }
		public void ResumeScript(string id, string responseId) { Calls.Add("resume " + id + " " + responseId); }
		public void ReturnScriptVariable(string id, string responseId, string data) { Calls.Add("return " + id + " " + responseId + " " + data); }
		public void SendClientScriptVersion(string id, int version) { Calls.Add("version " + id + " " + version); }
	}

	private static string[] Command(string id, string responseId, string cmd, params string[] args)
	{
		// The server's "crs" message: id, response id, block, line, command, then each argument after a backtick.
		List<string> tokens = new List<string> { "crs", id, responseId, "intro", "4", cmd };
		// The command's response id is what a later resume echoes back to the server.
		tokens.AddRange(args.Select(a => "`" + a));
		return tokens.ToArray();
	}

	[Fact]
	public void ServerScriptRunsLibraryCommandsAndSleepsBeforeResuming()
	{
		Context.Init();
		Singleton<ScriptManager>.RecreateSingleton();
		ScriptServer server = new ScriptServer();
		ScriptManager scripts = ScriptManager.Inst;
		scripts.Init(server);

		// Starting script 7 reports the client script version straight away and sets the active
		// flag in the root context.
		Assert.True(scripts.Dispatch(new[] { "nsc", "7" }));
		Assert.Equal("version 7 21", server.Calls[0]);
		Assert.Equal(1, Context.Root.GetValueOrElse(ScriptManager.CONTEXT_SCRIPT_ACTIVE, 0));

		Assert.True(scripts.Dispatch(Command("7", "r1", "setContextInt", "tut.step", "5")));
		// "a,b" arrives whole, since arguments are split on the backtick and not on commas.
		Assert.True(scripts.Dispatch(Command("7", "r2", "setContextString", "tut.text", "a,b")));
		Assert.Equal(5, Context.Root.GetValueOrElse("tut.step", 0));
		Assert.Equal("a,b", Context.Root.GetValueOrElse("tut.text", ""));

		Assert.True(scripts.Dispatch(Command("7", "r3", "sleep", "0.5")));
		// After 0.3 s only the version call exists, which shows the earlier context commands sent
		// nothing back. After 0.6 s the 0.5 s sleep ends and resumes with its own response id r3.
		scripts.Update(0.3f);
		Assert.Single(server.Calls);
		scripts.Update(0.3f);
		Assert.Equal("resume 7 r3", server.Calls[1]);

		// An unknown command and a command for a script id that is not running are both refused.
		Assert.False(scripts.Dispatch(Command("7", "r4", "noSuchCommand")));
		Assert.False(scripts.Dispatch(Command("9", "r5", "ping")));
		Assert.True(scripts.Dispatch(new[] { "rasc", "7" }));
		Assert.Equal(0, Context.Root.GetValueOrElse(ScriptManager.CONTEXT_SCRIPT_ACTIVE, 1));
		Assert.False(scripts.HasRunningScript);
	}

	[Fact]
	public void QueuedCallsTimeoutsPausesAndDisconnectsFollowTheScriptRules()
	{
		Context.Init();
		Singleton<ScriptManager>.RecreateSingleton();
		global::Game.Game game = EngineScene.StartGame();
		try
		{
			ScriptServer server = new ScriptServer();
			ScriptManager scripts = ScriptManager.Inst;
			scripts.Init(server);
			scripts.Dispatch(new[] { "nsc", "1" });

			scripts.Dispatch(Command("1", "r1", "callOnResume", "setContextInt", "s.resumed", "1"));
			scripts.Dispatch(Command("1", "r2", "callOnDestroy", "setContextInt", "s.destroyed", "1"));
			// The timeout guards the next suspension, the 100 s sleep. After 0.6 s it fires: it
			// sets s.timedOut, resumes with r4 and runs the command queued by callOnResume.
			scripts.Dispatch(Command("1", "r3", "setNextCallTimeoutOrCall", "0.5", "setContextInt", "s.timedOut", "1"));
			scripts.Dispatch(Command("1", "r4", "sleep", "100"));
			scripts.Update(0.3f);
			Assert.Equal(0, Context.Root.GetValueOrElse("s.timedOut", 0));
			scripts.Update(0.3f);
			Assert.Equal(1, Context.Root.GetValueOrElse("s.timedOut", 0));
			Assert.Equal(1, Context.Root.GetValueOrElse("s.resumed", 0));
			Assert.Equal("resume 1 r4", server.Calls.Last());

			scripts.Dispatch(Command("1", "r5", "setCanBePaused", "true"));
			scripts.Pause();
			// When the script may be paused, a command dispatched during the pause is accepted but
			// runs only on UnPause.
			Assert.True(scripts.Dispatch(Command("1", "r6", "setContextInt", "s.paused", "1")));
			Assert.Equal(0, Context.Root.GetValueOrElse("s.paused", 0));
			scripts.UnPause();
			Assert.Equal(1, Context.Root.GetValueOrElse("s.paused", 0));

			// The destroy command queued earlier runs only on the next Update. After that the
			// script is inactive and further commands are refused.
			scripts.OnGameDisconnect();
			Assert.Equal(0, Context.Root.GetValueOrElse("s.destroyed", 0));
			scripts.Update(0.1f);
			Assert.Equal(1, Context.Root.GetValueOrElse("s.destroyed", 0));
			Assert.Equal(0, Context.Root.GetValueOrElse(ScriptManager.CONTEXT_SCRIPT_ACTIVE, 1));
			Assert.False(scripts.Dispatch(Command("1", "r7", "ping")));
		}
		finally
		{
			// Recreated before the game is destroyed, so no running script outlives this test.
			Singleton<ScriptManager>.RecreateSingleton();
			EngineScene.Destroy(game);
		}
	}

	[Fact]
	public void ATimeoutQueuedToRunOnResumeGuardsTheNextSuspension()
	{
		Context.Init();
		Singleton<ScriptManager>.RecreateSingleton();
		ScriptServer server = new ScriptServer();
		ScriptManager scripts = ScriptManager.Inst;
		scripts.Init(server);
		scripts.Dispatch(new[] { "nsc", "1" });

		// The queued timeout runs at the first resume, after the 0.1 s sleep, so it guards the
		// following 100 s sleep, which it cuts short 0.5 s later.
		scripts.Dispatch(Command("1", "r1", "callOnResume", "setNextCallTimeoutOrCall", "0.5", "setContextInt", "s.timedOut", "1"));
		scripts.Dispatch(Command("1", "r2", "sleep", "0.1"));
		scripts.Update(0.2f);
		Assert.Equal("resume 1 r2", server.Calls.Last());

		scripts.Dispatch(Command("1", "r3", "sleep", "100"));
		scripts.Update(0.3f);
		scripts.Update(0.3f);
		Assert.Equal(1, Context.Root.GetValueOrElse("s.timedOut", 0));
		Assert.Equal("resume 1 r3", server.Calls.Last());
		Singleton<ScriptManager>.RecreateSingleton();
	}
}
