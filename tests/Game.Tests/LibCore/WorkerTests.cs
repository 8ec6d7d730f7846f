/*
 * Tests the worker combinators. Each DoWork call moves a worker on by one step and returns
 * Running, Completed or Failed, and composite workers combine their children's results. Run
 * records the results of a fixed number of steps. ThrowingWorker throws from DoWork so that
 * exception handling can be checked. SkipWorker(n) reports Running n - 1 times and Completed on
 * its nth call, which is where the expected sequences come from.
 */
using Lib.Core.Process;
using Lib.Core.Worker;
using Lib.Engine.Workers;

namespace Game.Tests.LibCore;

public class WorkerTests
{
	private sealed class ThrowingWorker : Worker
	{
		public override WorkResult DoWork() { throw new InvalidOperationException("view missing"); }
	}

	private static List<WorkResult> Run(IWorker worker, int steps)
	{
		var results = new List<WorkResult>();
		for (int i = 0; i < steps; i++)
		{
			results.Add(worker.DoWork());
		}
		return results;
	}

	[Fact]
	public void SequentialWorkerStepsOneChildAtATimeInOrder()
	{
		var log = new List<string>();
		var worker = new SequentialWorker(
			new RunCallWorker(Call.Make(() => log.Add("switch"))),
			new SkipWorker(2),
			new RunCallWorker(Call.Make(() => log.Add("spawn"))));

		// Step 1 runs "switch", steps 2 and 3 use up SkipWorker(2), and the sequence stays Running
		// because a child remains. A single call never moves on to the next child.
		Assert.Equal(new[] { WorkResult.Running, WorkResult.Running, WorkResult.Running }, Run(worker, 3));
		Assert.Equal(new[] { "switch" }, log);
		Assert.Equal(WorkResult.Completed, worker.DoWork());
		Assert.Equal(new[] { "switch", "spawn" }, log);
		// Once it has finished, the sequence keeps returning Completed and does not run "spawn"
		// again.
		Assert.Equal(WorkResult.Completed, worker.DoWork());
	}

	[Fact]
	public void ParallelWorkersCompleteOnAllOrFirstAndFailOnAnyFailure()
	{
		Assert.Equal(new[] { WorkResult.Running, WorkResult.Running, WorkResult.Completed },
			Run(new ParallelWorker(new SkipWorker(1), new SkipWorker(3), new SkipWorker(2)), 3));

		var failing = new ParallelWorker(new SkipWorker(5), new FailWorker("no target"));
		// The failure shows on the first step, while SkipWorker(5) is still running. The next call
		// returns Completed.
		Assert.Equal(new[] { WorkResult.Failed, WorkResult.Completed }, Run(failing, 2));

		// The default view fallback: the view worker races a timer and the first to finish wins.
		int fallbacks = 0;
		var timeout = new TerminatingParallelWorker(new SkipWorker(100),
			new SequentialWorker(new SkipWorker(2), new RunCallWorker(Call.Make(() => fallbacks++))));
		// The timer chain needs three steps (two skips, then the call), well before the 100-step
		// view worker. Its completion ends the whole worker, and later calls stay Completed.
		Assert.Equal(new[] { WorkResult.Running, WorkResult.Running, WorkResult.Completed, WorkResult.Completed }, Run(timeout, 4));
		Assert.Equal(1, fallbacks);
		// A failure from any child fails the worker on that step.
		Assert.Equal(WorkResult.Failed, new TerminatingParallelWorker(new SkipWorker(3), new FailWorker("x")).DoWork());
	}

	[Fact]
	public void TryWorkersTurnExceptionsAndFailuresIntoTheirFallback()
	{
		Exception caught = null;
		var tryCatch = new TryCatchWorker(new ThrowingWorker(), e => caught = e);
		// The exception reaches the handler and the step reports Failed. The next call returns
		// Completed.
		Assert.Equal(new[] { WorkResult.Failed, WorkResult.Completed }, Run(tryCatch, 2));
		Assert.IsType<InvalidOperationException>(caught);
		// With no exception and no handler, the child's Running passes through unchanged.
		Assert.Equal(WorkResult.Running, new TryCatchWorker(new SkipWorker(2)).DoWork());

		int fallbacks = 0;
		var tryOrFail = new TryOrFailWorker(new FailWorker("locate failed"), new RunCallWorker(Call.Make(() => fallbacks++)));
		// The child fails, so the fallback runs on the same call and its Completed is returned.
		Assert.Equal(WorkResult.Completed, tryOrFail.DoWork());
		Assert.Equal(1, fallbacks);
		Assert.Equal(new[] { WorkResult.Running, WorkResult.Completed },
			Run(new TryOrFailWorker(new SkipWorker(2), new FailWorker("unused")), 2));
		// With no fallback, a failure still counts as Completed. Only a failing fallback gives
		// Failed.
		Assert.Equal(WorkResult.Completed, new TryOrFailWorker(new FailWorker("no fallback")).DoWork());
		Assert.Equal(WorkResult.Failed, new TryOrFailWorker(new FailWorker("a"), new FailWorker("b")).DoWork());
	}
}
