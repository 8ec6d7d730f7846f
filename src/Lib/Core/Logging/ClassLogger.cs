using Lib.Core.Utils;

namespace Lib.Core.Logging
{
    /// <summary>
    /// class logger instance is a fully featured yet simple class logger. A
    /// class logger instance can then be targeted by or assigned a variety of
    /// different log implementation backing them, with the abstract interface
    /// provided by Logger, unifying the behavior between the two
    /// </summary>
    public class ClassLogger : Logger
    {
        // member variables
        private readonly string mName;
        private readonly string mPrefix;
        private readonly Log.LogImpl mLog;
 
        /// <summary>
        /// default constructor for the class logger, specifying the name of
        /// the class using the object, along with the base log implementation
        /// it is referring to
        /// </summary>
        /// <param name="name">class name (substring to appear in each log)</param>
        /// <param name="log">base log class to custom name</param>
        public ClassLogger(string name, Log.LogImpl log)
        {
            this.mName = name;
            // Built once so each message adds the class name without concatenating it again, for
            // example "[Player] ".
            this.mPrefix = "[" + this.mName + "] ";
            this.mLog = log;
        }

        /// <summary>
        /// log level debug message. This type of message is meant to be very
        /// verbose and provides entirely free formatting for the given class.
        /// details on this level are up to usages to determine
        /// </summary>
        /// <param name="message">debug message to log</param>
        /// <param name="rest">list of additonal items to appends to the log</param>
        public override void Debug(object message, params object[] rest)
        {
            // DEBUG calls are removed at compile time through the Conditional attribute on the
            // base declaration, so this body runs only when FALSE is defined.
            this.mLog.AddLogMessage(Log.LogLevels.DEBUG, this.mPrefix, message, rest);
        }

        /// <summary>
        /// log level trace message. This type of message is meant to be moderately
        /// verbose, but not as excessive as debug logs. These logging statements
        /// are suitable for tracing the program while still being human readable
        /// </summary>
        /// <param name="message">trace message to log</param>
        /// <param name="rest">list of additonal items to appends to the log</param>
        public override void Trace(object message, params object[] rest)
        {
            this.mLog.AddLogMessage(Log.LogLevels.TRACE, this.mPrefix, message, rest);
        }

        /// <summary>
        /// log level info message. This type of message is the standard
        /// log level and should be used to log events of what the app is doing
        /// </summary>
        /// <param name="message">info message to log</param>
        /// <param name="rest">list of additonal items to appends to the log</param>
        public override void Info(object message, params object[] rest)
        {
            this.mLog.AddLogMessage(Log.LogLevels.INFO, this.mPrefix, message, rest);
        }

        /// <summary>
        /// log level warn message. Warn messages are typically strange events 
        /// that heredly bring attention to a problem or issue occuring in the
        /// application, but which do not produce fatal errors or cripple the game
        /// entirely. Warn logs should also help to diagnose and point the developer
        /// in the right direction, as well as to help support customer service by
        /// allowing users to post the last warn or error in the logs to bugsense.
        /// </summary>
        /// <param name="message">warn message to log</param>
        /// <param name="rest">list of additonal items to appends to the log</param>
        public override void Warn(object message, params object[] rest)
        {
            this.mLog.AddLogMessage(Log.LogLevels.WARN, this.mPrefix, message, rest);
        }

        /// <summary>
        /// log level error message. Error messages are typically associated with
        /// possible invalid data, network or disk errors and unexpected events.
        /// Errors are meant to be informative for returning the player to a good
        /// state, but should not be logged quite as often as warn logs. The error
        /// type should always contain an exception object, as a good error message
        /// will produce a callstack in the log.
        /// </summary>
        /// <param name="message">error message to log</param>
        /// <param name="rest">list of additonal items to appends to the log</param>
        public override void Error(object message, params object[] rest)
        {
            // log the local log message
            this.mLog.AddLogMessage(Log.LogLevels.ERROR, this.mPrefix, message, rest);
        }

        /// <summary>
        /// log level fatal message. Fatal error messages should occur when something
        /// seriously wrong with the way the code is acting (such as divide by zero),
        /// and a crash is expected to have occured.
        /// 
        /// the fatal message produces a callstack and logs out to all the same targets
        /// as the error and warn messages do.
        /// </summary>
        /// <param name="message">fatal message to log</param>
        /// <param name="rest">list of additonal items to appends to the log</param>
        public override void Fatal(object message, params object[] rest)
        {
            // FATAL always gets a callstack attached in AddLogMessage, even when no exception is
            // passed.
            this.mLog.AddLogMessage(Log.LogLevels.FATAL, this.mPrefix, message, rest);
        }
        
        /// <summary>
		/// log level remote message. Remote messages are special, and are meant to 
		/// be logged remotely to servers via a KEY value. The collected log will be
		/// piped remotely, and should populate records in the associated database. 
		/// Uploading these logs should occur immediately, and a retry system should
		/// try to remove these logs as they continue to correctly upload with each
		/// app launch until they are successfully uploaded. This log level is useful
		/// for analytics and exploit tracking
		/// </summary>
		/// <param name="key">key associated with remote log</param>
		/// <param name="message">message to add to remote log</param>
		/// <param name="rest">additional logs to add to remote log</param>
		public override void Remote(string key, object message, params object[] rest)
		{
			// log the local log message
			this.mLog.LogRemote(true, key, message, rest);
		}

        /// <summary>
        /// log level remote message. Remote messages are special, and are meant to 
        /// be logged remotely to servers via a KEY value. The collected log will be
        /// piped remotely, and should populate records in the associated database. 
        /// Uploading these logs should occur immediately, and a retry system should
        /// try to remove these logs as they continue to correctly upload with each
        /// app launch until they are successfully uploaded. This log level is useful
        /// for analytics and exploit tracking
        /// </summary>
        /// <param name="message">message to add to remote log</param>
        public override void RemoteGameError(string key, string text, string stack = null)
        {
            // This builds a report through HockeyApp targets only, and nothing goes to the console
            // or the in-memory history.
            this.mLog.RemoteGameError(Log.GameError + "." + key, text, stack);
        }

        /// <summary>
        /// getter for the name of the class object
        /// </summary>
        /// <returns>log class name</returns>
        public override string ClassName()
        {
            return this.mName;
        }
    }
}
