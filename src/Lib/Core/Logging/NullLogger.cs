namespace Lib.Core.Logging
{
    /// <summary>
    /// A logger that drops every message, for code that wants no class logging. It bypasses the
    /// log levels and targets of the system entirely.
    /// </summary>
    public class NullLogger : Logger
    {
        public override void Debug(object message, params object[] rest) {}

        public override void Trace(object message, params object[] rest) {}

        public override void Info(object message, params object[] rest) {}

        public override void Warn(object message, params object[] rest) {}

        public override void Error(object message, params object[] rest) {}

        public override void Fatal(object message, params object[] rest) {}

        public override void Remote(string key, object message, params object[] rest) {}

        public override void RemoteGameError(string key, string text, string stack = null) {}

        public override string ClassName()
        {
            return string.Empty;
        }
    }
}
