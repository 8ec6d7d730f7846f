/*
 * Checks the static log: messages go out to registered targets with level and class prefixes,
 * exceptions are expanded with a callstack, remote logs are routed by key, and a unique target
 * replaces others of its type. WithTarget registers a RecordingTarget around each body and removes
 * it even if the body throws. Timestamps stay off meanwhile so the messages compare exactly.
 */
using Lib.Core.Logging;

namespace Game.Tests.LibCore;

public class LoggingTests
{
	private static void WithTarget(RecordingTarget target, System.Action body)
	{
		Log.AddTarget(target);
		Log.SetTimestampIncluded(false);
		try
		{
			body();
		}
		finally
		{
			Log.RemoveTarget(target);
			Log.SetTimestampIncluded(true);
		}
	}

	[Fact]
	public void ClassLoggerSendsEachLevelToEveryTargetWithItsPrefix()
	{
		var target = new RecordingTarget();
		var log = Log.GetLoggerForClass(typeof(LoggingTests));
		WithTarget(target, () =>
		{
			// Arguments are joined with no separators, and a null argument is written as null.
			log.Info("Loaded ", 3, " packs ", null);
			log.Warn("slow");
			log.Error("bad");
			Log.GetLevelLoggerForClass(typeof(string)).Trace("t");
			// The null logger drops this error, so four messages are recorded rather than five.
			Log.GetNullLogger().Error("dropped");
		});
		Assert.Equal(new[] { "[INFO] [LoggingTests] Loaded 3 packs null", "[WARN] [LoggingTests] slow", "[ERROR] [LoggingTests] bad", "[TRACE] [String] t" }, target.Messages);
		Assert.Equal(new[] { Log.LogLevels.INFO, Log.LogLevels.WARN, Log.LogLevels.ERROR, Log.LogLevels.TRACE }, target.Levels);

		log.Info("after removal");
		Assert.Equal(4, target.Messages.Count);
	}

	[Fact]
	public void ErrorsCarryCallstacksAndRemoteLogsReachTargetsByKey()
	{
		var target = new RecordingTarget();
		var log = Log.GetLoggerForClass(typeof(LoggingTests));
		Exception thrown;
		try { throw new InvalidOperationException("socket closed"); }
		catch (Exception e) { thrown = e; }
		WithTarget(target, () =>
		{
			log.Error("Connect failed: ", thrown);
			log.Fatal("dead");
			log.Remote("CRITICAL.Test.Key", "Remote ", 1, thrown);
		});
		// An exception argument adds its message, a newline and a callstack that names the test
		// method that threw it.
		Assert.StartsWith("[ERROR] [LoggingTests] Connect failed: socket closed" + Environment.NewLine + "Callstack:", target.Messages[0]);
		Assert.Contains(nameof(ErrorsCarryCallstacksAndRemoteLogsReachTargetsByKey), target.Messages[0]);
		Assert.Contains("Callstack:", target.Messages[1]);
		Assert.Single(target.Remotes);
		// The key comes before the bar, then the joined arguments, then the exception's message
		// and stack with no separators between them.
		Assert.StartsWith("CRITICAL.Test.Key|Remote 1Internal Exception: socket closedInternal stack: ", target.Remotes[0]);
		Assert.Contains("Callstack:", target.Remotes[0]);
	}

	[Fact]
	public void AddUniqueTargetReplacesAndDisposesTargetsOfItsType()
	{
		var first = new RecordingTarget();
		var second = new RecordingTarget();
		var third = new RecordingTarget();
		Log.AddTarget(first);
		Log.AddTarget(second);
		// Adding a unique RecordingTarget disposes and removes both earlier ones, so only third
		// hears the message.
		Log.AddUniqueTarget(third);
		try
		{
			Log.GetLoggerForClass(typeof(LoggingTests)).Info("once");
		}
		finally
		{
			Log.RemoveTarget(third);
		}
		Assert.True(first.Disposed && second.Disposed);
		Assert.False(third.Disposed);
		Assert.Empty(first.Messages);
		Assert.Single(third.Messages);
	}
}
