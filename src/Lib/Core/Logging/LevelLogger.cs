namespace Lib.Core.Logging
{
    /// <summary>
    /// A class logger handed out by Log.GetLevelLoggerForClass. It logs through the same log
    /// implementation and targets as ClassLogger.
    /// </summary>
    public class LevelLogger : ClassLogger
    {
        public LevelLogger(string name, Log.LogImpl log) : base(name, log)
        {
        }
    }
}
