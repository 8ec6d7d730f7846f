using System;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;

namespace Lib.Core.Logging
{
	/// <summary>
	/// log class holds logging enums, as well as a static instance for convenience. 
	/// it can allow users to enable or disable various logging levels, as well as add
	/// log target outputs
	/// </summary>
	public static class Log
	{
	    /// <summary>
	    /// A builder that grew past this capacity for one long message is replaced after the
	    /// message, so its memory is not held afterwards.
	    /// </summary>
	    private const int MAX_CHARACTERS_LOG_LINE = 256;
	    
		/// <summary>
		/// enum containing log level descriptions as used by the logging api
		/// </summary>
		public enum LogLevels
		{
			TRACE,
			INFO,
			DEBUG,
			WARN,
			ERROR,
			FATAL,
			/// <summary>
			/// Sentinel sizing the per-level lookup tables in LogImpl; any new level must be added
			/// above it, and the tables are indexed by the enum's integer value.
			/// </summary>
			LOG_LEVEL_MAX,
		};

		// static access to a core logger. To assign logging targets, users should either use automatic 
		// logger instances with targets added statically
		private static LogImpl mLogImpl = new LogImpl();

		/// <summary>
		/// RemoteGameError in ClassLogger prefixes its key with this value and a dot, so "Load"
		/// becomes "GAME.Error.Load".
		/// </summary>
		public const string GameError = "GAME.Error";
		public const string KeyUncaughtError = "CRITICAL.UncaughtError";

		/// <summary>
		/// setter to override the log timestamp of all the currrently injected
		/// loggers
		/// </summary>
		/// <param name="included">new log timestamp value</param>
		public static void SetTimestampIncluded(bool included)
		{
			mLogImpl.EnableTimestamp(included);
		}

		/// <summary>
		/// gets a logger for a specified type. uses the reflection to determine the
		/// name of the class to be used in the log prefix
		/// </summary>
		/// <param name="classType">class type to use as log prefix</param>
		/// <returns>logger instance targeting the class type specified</returns>
		public static Logger GetLoggerForClass(Type classType)
		{
			// A new ClassLogger is built on each call, so callers usually keep the result in a
			// static field rather than asking again.
			return new ClassLogger(classType.Name, mLogImpl);
		}

		/// <summary>
		/// creates a null logger. this is useful if class loggers are not desired,
		/// and this result should cut out the targets and log levels of the system
		/// </summary>
		/// <returns>a logger instance which performs no logging</returns>
		public static Logger GetNullLogger()
		{
		    return new NullLogger();
		}

		/// <summary>
		/// gets a level logger for a specified type. uses the reflection to determine
		/// the name of the class to be used in the log prefix. this level of logger
		/// has log level checks inline, preventing overhead of unnecessary string
		/// generation and concatenation
		/// </summary>
		/// <param name="classType">class type to use as log prefix</param>
		/// <returns>logger instance targeting the class type specified</returns>
		public static LevelLogger GetLevelLoggerForClass(Type classType)
		{
			return new LevelLogger(classType.Name, mLogImpl);
		}

		/// <summary>
		/// adds a target to the log implementation singleton
		/// </summary>
		/// <param name="target">target to add to singleton log</param>
		public static void AddTarget(ILogTarget target)
		{
			mLogImpl.AddTarget(target);
		}

		/// <summary>
		/// Clears old target instances of the given type and adds this new targets.
		/// This protects against having multiple instances of the same target type
		/// hooked up inadvertently.
		/// </summary>
		/// <param name="target">target to add to singleton log</param>
		public static void AddUniqueTarget<T>(T target) where T : class, ILogTarget
		{
			mLogImpl.AddUniqueTarget<T>(target);
		}

		/// <summary>
		/// removes a target from the log implementation
		/// </summary>
		/// <param name="target">target to remove from singleton log</param>
		public static void RemoveTarget(ILogTarget target)
		{
			mLogImpl.RemoveTarget(target);
		}

		public static void ClearAllTargets()
		{
			mLogImpl.ClearAllTargets();
		}

		/// <summary>
		/// the core log implementation, which handles setting prefixes idnividual
		/// strings for each log level, and passing new log messages to each target.
		/// </summary>
		public class LogImpl : SyviTia
		{
			private bool mAddTimestamp = true;
			private List<ILogTarget> mTargets = new List<ILogTarget>();

			private StringBuilder mStringBuffer = new StringBuilder(Log.MAX_CHARACTERS_LOG_LINE);
			private object mStringBufferThreadLock = new object();
			
			private string[] mLogLevelToPrefix;
			private string[] mLogLevelToString;

		    public LogImpl()
			{
				// fill in the log level indexed lookup tables, avoiding multiple string 
		        // concatenations during the logging phase
				mLogLevelToPrefix = new string[(int)LogLevels.LOG_LEVEL_MAX];
				mLogLevelToString = new string[(int)LogLevels.LOG_LEVEL_MAX];

				// Names come from Enum.GetName, so DEBUG becomes the string "DEBUG" and the prefix
				// "[DEBUG] ", built once instead of on every message.
				for (int i = 0; i < (int)LogLevels.LOG_LEVEL_MAX; ++i)
				{
					mLogLevelToString[i] = Enum.GetName(typeof(LogLevels), (LogLevels)i);
					mLogLevelToPrefix[i] = "[" + mLogLevelToString[i] + "] ";
				}
			}

            /// <summary>
            /// sets wether to enable timestamp
            /// </summary>
            /// <param name="enabled">new log timestamp value</param>
            internal void EnableTimestamp(bool enabled)
			{
				mAddTimestamp = enabled;
			}

			/// <summary>
			/// removes all targets from the log
			/// </summary>
			internal void ClearAllTargets()
			{
				lock (mStringBufferThreadLock) { mTargets.Clear(); }
			}

			/// <summary>
			/// adds a target to the singleton log
			/// </summary>
			/// <param name="target">target to add to log implementation</param>
			internal void AddTarget(ILogTarget target)
			{
				lock (mStringBufferThreadLock) { mTargets.Add(target); }
			}

			/// <summary>
			/// adds the target, clearing any old targets of the same type.
			/// </summary>
			/// <param name="target">target to add to the log implementation</param>
			internal void AddUniqueTarget<T>(T target) where T : class, ILogTarget
			{
				lock (mStringBufferThreadLock)
				{
				// The index goes back one after each removal so the element that shifts into slot
				// i is still checked; without it, two adjacent old targets would leave one behind.
				for (int i = 0; i < mTargets.Count; ++i)
				{
					// The "as T" test also matches subclasses of T, so they are removed and
					// disposed too.
					var oldTarget = mTargets[i] as T;
					if (oldTarget != null)
					{
						// this target is of the same type. go ahead and remove it.
						mTargets.RemoveAt(i--);

						// if our target is IDisposable, go ahead and dispose it on removal
						var disposableTarget = oldTarget as IDisposable;
						if (disposableTarget != null)
						{
							disposableTarget.Dispose();
						}
					}
				}

				// the old targets are gone, so the new one must be uniquie
				mTargets.Add(target);
				}
			}

			/// <summary>
			/// removes a target from the log implementation
			/// </summary>
			/// <param name="target">target to remove from singleton log</param>
			internal void RemoveTarget(ILogTarget target)
			{
				lock (mStringBufferThreadLock) { mTargets.Remove(target); }
			}

		    /// <summary>
		    /// Clears the shared buffer and, if one long message grew it past
		    /// MAX_CHARACTERS_LOG_LINE, swaps in a fresh builder of that size.
		    /// </summary>
		    private void ResetStringBuilder()
		    {
		        mStringBuffer.Length = 0;
		        if (mStringBuffer.Capacity > MAX_CHARACTERS_LOG_LINE)
		            mStringBuffer = new StringBuilder(MAX_CHARACTERS_LOG_LINE);
		    }

			/// <summary>
			/// builds the log string and passes it to all referenced log targets
			/// </summary>
			public void AddLogMessage(LogLevels level, string prefix, object message, object[] rest)
			{
				// The shared builder and target list are used only inside this lock, so messages
				// from several threads cannot mix in the buffer. A target that logs from inside
				// LogMessage re-enters the same lock on this thread.
				lock (mStringBufferThreadLock)
				{
					// With no targets nothing is built, so logging before setup costs only this
					// check.
					if (mTargets.Count == 0)
						return;

					mStringBuffer.Length = 0;

					// add timestamp
					if (mAddTimestamp)
					{
						mStringBuffer.Append(DateTime.Now.ToString("[HH:mm:ss.fff] "));
					}

					// add log // timestamp prefix
					mStringBuffer.Append(mLogLevelToPrefix[(int)level]);

					mStringBuffer.Append(prefix);
					mStringBuffer.Append(message);

					// build the log message from the rest arguments
					Exception ex = null;

					// Rest items are appended one after another with no separator, so callers add
					// their own spaces or punctuation. A null rest array throws here.
					foreach (var item in rest)
					{
						// Only the last exception in rest supplies the stack trace below; its
						// message is used, or the full ToString when the message is empty.
						if (item is Exception)
						{
						    ex = item as Exception;
							if (!string.IsNullOrEmpty(ex.Message))
							{
							    mStringBuffer.Append(ex.Message);
							}
						    else
						    {
						        mStringBuffer.Append(ex.ToString());
						    }
						}
						else if (item == null)
						{
							mStringBuffer.Append("null");
						}
						else
						{
							mStringBuffer.Append(item); 
						}
					}

					// add a line giving an overview of the
					// callstack if the messages being logged
					// are an error
					if (level == LogLevels.FATAL || ex != null)
					{
					    mStringBuffer.AppendLine();
					    mStringBuffer.AppendLine("Callstack:");

					    if (ex != null)
					    {
					        mStringBuffer.Append(ex.StackTrace);
					    }
					    else
					    {
					        // Skips two frames so the trace starts in the code that called the
					        // logger rather than in the logging methods.
					        mStringBuffer.Append(new StackTrace(2));
					    }

					    mStringBuffer.AppendLine();
					}

					// The finished text is kept as a string because the loop below clears the
					// builder and lends it to each target as scratch space.
					var logMessage = mStringBuffer.ToString();

					// for each log target, run log
					for (int i = 0; i < mTargets.Count; ++i)
					{
						// Each target gets an empty builder. It may append to it but must not keep
						// it, because it is reset after every target.
						mStringBuffer.Length = 0;
                        mTargets[i].LogMessage(level, mLogLevelToString[(int)level], logMessage, mStringBuffer);
					}
                    
                    // Runs before the lock is released, so the next message starts with an empty
                    // builder of normal capacity.
                    this.ResetStringBuilder();
                }
			}

			/// <summary>
			/// builds the log from inputs and passes to all referenced log targets.
			/// remote log event will be sent through the HockeyAppLogTarget.
			/// </summary>
			/// <param name="includeCallstack">whether the log has its callstack attached</param>
			/// <param name="key">key associated with remote log if any</param>
			/// <param name="message">message to add to remote log</param>
			/// <param name="rest">outer args passed to remote log, additions to the remote log</param>
			public void LogRemote(bool includeCallstack, string key, object message, object[] rest) 
			{
				// Set inside the lock and read after it, so RemoteGameError runs without holding
				// the lock.
				string logMessage;
				string callstackText = null;
				lock (mStringBufferThreadLock)
				{
					// With no targets the method returns here, so RemoteGameError is not reached
					// either and no bug report is made.
					if (mTargets.Count == 0)
						return;

					mStringBuffer.Length = 0;

					mStringBuffer.Append(message);

					Exception ex = null;
					// build the log message from the rest arguments
					
					foreach (object item in rest)
					{
						if (item is Exception)
						{
						    ex = item as Exception;
                            if(!string.IsNullOrEmpty(ex.Message))
							{
								// Message and stack are appended with no newline between them, so
								// this text runs straight into "Internal stack: ".
								mStringBuffer.Append("Internal Exception: ").Append(ex.Message);
								mStringBuffer.Append("Internal stack: ").Append(ex.StackTrace);
							}
						    else
						    {
						        mStringBuffer.Append(ex.ToString());
						    }
						}
						else if (item == null)
						{
							mStringBuffer.Append("null");
						}
						else
						{
							mStringBuffer.Append(item); 
						}
					}

					// Taken before the callstack is added, so the bug report text holds only the
					// message and rest items, while the stack travels separately as callstackText.
					logMessage = mStringBuffer.ToString();

					// add a line giving an overview of the
					// callstack if the messages being logged
					// are an error
					if (includeCallstack)
					{
						mStringBuffer.AppendLine();
						mStringBuffer.AppendLine("Callstack:");

						// An exception that was never thrown has a null StackTrace, so the current
						// stack is captured instead, skipping two logging frames.
						if(ex != null 
							&& ex.StackTrace != null)
						{
							callstackText = ex.StackTrace;
							mStringBuffer.Append(callstackText);
						}
						else
						{
							callstackText = new StackTrace(2).ToString();
							mStringBuffer.Append(callstackText);
						}
						

						mStringBuffer.AppendLine();
					}

					string compiledLogMessage = mStringBuffer.ToString();

					// for each log target, run log
					for (int count = mTargets.Count, i = 0; i < count; ++i)
					{
						mStringBuffer.Length = 0;

						mTargets[i].LogRemote(key, compiledLogMessage, mStringBuffer);
					}

				    this.ResetStringBuilder();
				}

				// Only HockeyAppLogTarget entries receive this. With several of them, each builds
				// and uploads its own report.
				if (logMessage != null)
				{
					RemoteGameError(key, logMessage, callstackText);
				}
			}


			/// <summary>
			/// Builds and uploads a bug report through every HockeyAppLogTarget; other targets are
			/// skipped. The key is passed on unchanged.
			/// </summary>
			public void RemoteGameError(string key, string text, string stack = null)
			{
				ILogTarget[] targets;
				lock (mStringBufferThreadLock) { targets = mTargets.ToArray(); }
				// for each log target, run log
				for (int count = targets.Length, i = 0; i < count; ++i)
				{
					if (targets[i] is Lib.Core.Logging.Targets.HockeyAppLogTarget)
					{
						// found the remote log access
						var target = targets[i] as Lib.Core.Logging.Targets.HockeyAppLogTarget;
						target.RemoteGameError(key, text, stack);
					}
				}
			}
		}
	};
}
