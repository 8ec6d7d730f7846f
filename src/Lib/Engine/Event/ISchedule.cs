/*
 * Declares a scheduled task with a time-stepped update returning a flag, and a completion
 * callback.
 */
namespace Lib.Engine.Event
{
    public interface ISchedule
    {
        bool OnUpdate(float dt);
        void OnDone();
    }
}
