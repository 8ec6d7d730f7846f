/*
 * Wraps view-switch workers so that they fall back to DefaultViewSwitchWorker, either after a
 * timeout, on failure, or both.
 */
using Lib.Core;
using Lib.Core.Worker;

using Lib.Engine.Workers;

using Game.Workers.ViewSwitch.Default;

namespace Game.Workers.ViewSwitch.Utils
{
    public static class ViewSwitchWorkerUtils
    {
        public static IWorker CreateDefaultFallback(this IWorker worker, float timeout = 5f)
        {
            // The worker runs inside a TerminatingParallelWorker beside a branch that sleeps for
            // timeout seconds (5 by default) and then runs the default view switch.
            return new TerminatingParallelWorker(worker,
                                new SequentialWorker(
                                    new SleepWorker(timeout),
                                    new DefaultViewSwitchWorker()
                                )
                            );
        }

        public static IWorker CreateDefaultTryOrFail(IWorker worker)
        {
            return new TryOrFailWorker(worker, new DefaultViewSwitchWorker());
        }

        public static IWorker CreateDefaultTimeoutOrFail(IWorker worker, float timeout = 5f)
        {
            // The timed fallback pair is itself wrapped in TryOrFailWorker with a second
            // DefaultViewSwitchWorker.
            return CreateDefaultTryOrFail(CreateDefaultFallback(worker, timeout));
        }
    }
}
