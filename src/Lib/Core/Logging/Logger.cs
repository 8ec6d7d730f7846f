using System;
using System.Text;
using System.Diagnostics;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Core.Logging
{
    /// <summary>
    /// base logger class, defining the features that logging instances should
    /// be capable of, along with some static helper functions for certain useful
    /// commands
    /// </summary>
    public abstract class Logger
    {
		// Conditional directive indicates that this method is only 
		// called if the FALSE symbol has been defined. This symbol
		// is never defined in published code.
		[Conditional("FALSE")]
		public abstract void Debug(object message, params object[] rest);

        public abstract void Trace(object message, params object[] rest);

        public abstract void Info(object message, params object[] rest);

        public abstract void Warn(object message, params object[] rest);

        // indicates a non fatal error in the app. normal error logging scenarios
        public abstract void Error(object message, params object[] rest);

        // indicates an unrecoverable error
        public abstract void Fatal(object message, params object[] rest);

        public abstract void Remote(string key, object message, params object[] rest);

        public abstract void RemoteGameError(string key, string text, string stack = null);

        public abstract string ClassName();

        /// <summary>
        /// Logs an error when obj is a real null or a destroyed Unity object. Unity objects compare
        /// equal to null after Destroy, so the second branch catches them.
        /// </summary>
        public void ErrorIfNull(object obj, string parameterName, GameObject container = null)
        {
            if (obj == null)
            {
                // free string, only used for error report
                string hierarchy = string.Empty;
                if (container != null)
                {
                    hierarchy = new StringBuilder().Append(", Container: ").AppendHierarchy(container).ToString();
                }
                // Environment.StackTrace is passed in rest, so its text follows the message
                // straight after the newline character.
                this.Error("Null object: ", parameterName, hierarchy, '\n', Environment.StackTrace);
            }
            else if (obj is UnityEngine.Object && ((UnityEngine.Object)obj) == null)
            {
                // free string, only used for error report
                string hierarchy = string.Empty;
                if (container != null)
                {
                    hierarchy = new StringBuilder().Append(", Container: ").AppendHierarchy(container).ToString();
                }
                this.Error("Unity object disposed: ", parameterName, hierarchy, '\n', Environment.StackTrace);
            }
        }
        /// <summary>
        /// Same checks as ErrorIfNull, but sent as a remote log keyed by this logger's class name,
        /// so it also produces a bug report.
        /// </summary>
        public void RemoteIfNull(object obj, string parameterName, GameObject container = null)
        {
            if (obj == null)
            {
                // free string, only used for error report
                string hierarchy = string.Empty;
                if (container != null)
                {
                    hierarchy = new StringBuilder().Append(", Container: ").AppendHierarchy(container).ToString();
                }
                // The key reads "ERROR.<class name>.NullObject", which lets reports be grouped per
                // class.
                this.Remote("ERROR." + ClassName() + ".NullObject", "Null object: ", parameterName, hierarchy, '\n', Environment.StackTrace);
            }
            else if (obj is UnityEngine.Object && ((UnityEngine.Object)obj) == null)
            {
                // free string, only used for error report
                string hierarchy = string.Empty;
                if (container != null)
                {
                    hierarchy = new StringBuilder().Append(", Container: ").AppendHierarchy(container).ToString();
                }
                this.Remote("ERROR." + ClassName() + ".NullUnityObject", "Unity object disposed: ", parameterName, hierarchy, '\n', Environment.StackTrace);
            }
        }
    }
}
