/*
 * Drives registered processes through Scheduler.Update with fixed step sizes and checks when their
 * calls fire and when they leave the scheduler. Progress variants also publish duration, cur and
 * rem into a Context node. Each test recreates the Scheduler singleton, and those that publish
 * re-init Context, so no process carries over between tests.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Tests.LibEngine;

public class SchedulerTests
{
	[Fact]
	public void ProgressTimerPublishesItsStateAndCompletesOnce()
	{
		Singleton<Scheduler>.RecreateSingleton();
		Context.Init();
		Context timer = Context.Root.Get("mission.timer");
		int done = 0;
		ProgressProcess process = new ProgressProcess();
		// This is a 10 s timer with 0.2 as the starting fraction, so 2 s count as done. After 3 s,
		// cur is 0.5 and rem is 5. A further 6 s reaches 11 s, which completes it once,
		// unregisters it and sets rem to 0. The last Update then must not call again.
		process.Init(Call.Make(() => done++), 10f, 0.2f, timer);
		Scheduler.Inst.Register(process);

		Scheduler.Inst.Update(3f);
		Assert.Equal(10f, timer.GetValueOrElse("duration", 0f));
		Assert.Equal(0.5f, timer.GetValueOrElse("cur", 0f), 3);
		Assert.Equal(5f, timer.GetValueOrElse("rem", 0f), 3);

		Scheduler.Inst.Update(6f);
		Assert.Equal(1, done);
		Assert.False(Scheduler.Inst.IsRegistered(process));
		Assert.Equal(0f, timer.GetValueOrElse("rem", -1f));
		Scheduler.Inst.Update(1f);
		Assert.Equal(1, done);
	}

	[Fact]
	public void TimerRulesPauseHoldResetAndInstantCompletion()
	{
		Singleton<Scheduler>.RecreateSingleton();
		int done = 0;
		Process process = new Process();
		process.Init(Call.Make(() => done++), 4f);
		Scheduler.Inst.Register(process);

		process.Pause(true);
		// While paused, a 5 s step adds nothing to Elapsed.
		Scheduler.Inst.Update(5f);
		Assert.Equal(0f, process.Elapsed);
		process.Pause(false);

		// With complete-and-reset disabled, a step past the 4 s duration does not fire the call,
		// and the Reset to 100 s is ignored, so Duration stays 4.
		process.DisableCompleteAndReset(true);
		Scheduler.Inst.Update(5f);
		process.Reset(100f, 0f, true);
		Assert.Equal(0, done);
		Assert.Equal(4f, process.Duration);
		process.DisableCompleteAndReset(false);

		// Resetting to fraction 1 completes at once, with done at 1. The next zero-length Update
		// only removes the process and does not call it again.
		process.Reset(8f, 1f, true);
		Assert.Equal(1, done);
		Scheduler.Inst.Update(0f);
		Assert.False(Scheduler.Inst.IsRegistered(process));
		Assert.Equal(1, done);
	}

	[Fact]
	public void CallsRunAfterTheirDelayRepeatAndStopWhenDisposed()
	{
		Singleton<Scheduler>.RecreateSingleton();
		int once = 0, repeats = 0;
		ScheduledCall later = new ScheduledCall(Call.Make(() => once++), 2f);
		RepeatingProcess every = new RepeatingProcess(Call.Make(() => repeats++), 1f);
		ScheduledCall dropped = new ScheduledCall(Call.Make(() => once += 100), 0.5f);
		Scheduler.Inst.Register(later);
		Scheduler.Inst.Register(every);
		Scheduler.Inst.Register(dropped);
		// The ref is set to null, and the +100 call never runs.
		Scheduler.Inst.SafeUnregisterAndDispose(ref dropped);
		Assert.Null(dropped);

		// This traces the three schedules. After 1 s, the 2 s call has not fired. After 2 s it
		// fires once, and the 1 s repeater has fired twice. A single 5 s step then adds only one
		// repeat, giving 3, not five.
		Scheduler.Inst.Update(1f);
		Assert.Equal(0, once);
		Scheduler.Inst.Update(1f);
		Assert.Equal(1, once);
		Assert.Equal(2, repeats);
		Scheduler.Inst.Update(5f);
		Assert.Equal(1, once);
		Assert.Equal(3, repeats);

		// The disposed repeater is dropped on the next Update without firing.
		every.Dispose();
		Scheduler.Inst.Update(1f);
		Assert.False(Scheduler.Inst.IsRegistered(every));
		Assert.Equal(3, repeats);
	}

	[Fact]
	public void SteppedAndSecondTimersWriteOnlyOnChange()
	{
		Singleton<Scheduler>.RecreateSingleton();
		Context.Init();
		Context stepped = Context.Root.Get("stepped");
		DiscreteProgressProcess discrete = new DiscreteProgressProcess();
		// Eight seconds in four steps advance 2 s at a time. After 3 s only one step is complete,
		// so cur is 0.25 and rem is 6.
		discrete.Init(null, 8f, 0f, stepped, 4);
		Scheduler.Inst.Register(discrete);
		Scheduler.Inst.Update(3f);
		Assert.Equal(0.25f, stepped.GetValueOrElse("cur", 0f));
		Assert.Equal(6f, stepped.GetValueOrElse("rem", 0f));

		Context seconds = Context.Root.Get("seconds");
		SecondsProgressProcess process = new SecondsProgressProcess();
		process.Init(null, 10f, 0f, seconds);
		Scheduler.Inst.Register(process);
		// The seconds timer keeps rem at 10 until elapsed time crosses a whole second. At 1.1 s it
		// writes the exact 8.9.
		Scheduler.Inst.Update(0.5f);
		Assert.Equal(10f, seconds.GetValueOrElse("rem", 0f));
		Scheduler.Inst.Update(0.6f);
		Assert.Equal(8.9f, seconds.GetValueOrElse("rem", 0f), 3);

		MultiProgressProcess multi = new MultiProgressProcess();
		Context a = Context.Root.Get("multi.a");
		int finished = 0;
		// The 2 s entry writes into context a, and the 1 s entry has only an id. After 1.5 s the
		// short one has finished (+10) and a shows 0.5 left. After 2.5 s the long one adds 1, and
		// the multi process stays registered.
		multi.AddProcess(a, 2f, Call.Make(() => finished++));
		multi.AddProcess("id", 1f, Call.Make(() => finished += 10));
		Scheduler.Inst.Register(multi);
		Scheduler.Inst.Update(1.5f);
		Assert.Equal(10, finished);
		Assert.Equal(0.5f, a.GetValueOrElse("rem", 0f));
		Scheduler.Inst.Update(1f);
		Assert.Equal(11, finished);
		Assert.True(Scheduler.Inst.IsRegistered(multi));
	}
}
