/*
 * Assertion helpers that report failures instead of halting: AssertNotNull, both Assert overloads
 * and Break all build a message through ReportFailure, which sends it to the remote log under the
 * "GAME.ASSERT" tag. None of them throws, so code after a failed check keeps running.
 */
using System;
using System.Linq;
using System.Text;
using Lib.Core.Logging;

namespace Lib.Core.Utils
{
    public static class DebugUtils
    {
        private static Logger log = Log.GetLoggerForClass(typeof(DebugUtils));
        /// <summary>
        /// One static counter for the whole process, never reset here.
        /// </summary>
        private static int NumRemotelyLoggedAsserts = 0;
        private const int MaxRemotelyLoggedAsserts = 3;

        /// <summary>
        /// obj is System.Object here, so any reference or boxed value can be checked; varName is
        /// appended to the message.
        /// </summary>
        public static void AssertNotNull(Object obj, string varName)
        {
            if (obj == null)
            {
                ReportFailure("Assertion failed: Variable is null ", varName, null);
            }
        }

        public static void Assert(bool expression, object message)
        {
            if (!expression)
            {
                ReportFailure("Assertion failed: ", message, null);
            }
        }

        public static void Assert(bool expression, object message, params object[] rest)
        {
            if (!expression)
            {
                ReportFailure("Assertion failed: ", message, rest);
            }
        }

        /// <summary>
        /// Always reports; there is no condition to test.
        /// </summary>
        public static void Break(object message, params object[] rest)
        {
            ReportFailure("DebugBreak: ", message, rest);
        }

        /// <summary>
        /// Builds the message and sends it to the remote log; it never throws. Only the first 3
        /// failures of the session are sent, so a repeated assert cannot flood the log.
        /// </summary>
        private static void ReportFailure(string initialMessage, object message, object[] rest)
        {
            StringBuilder builder = new StringBuilder(initialMessage);
            builder.Append(message);

            if (rest != null)
            {

                foreach (var param in rest)
                {
                    // Parts are appended with no separator, e.g. Assert(false, "x=", 1, 2) yields
                    // "Assertion failed: x=12".
                    builder.Append(param);
                }
            }

            initialMessage = builder.ToString();

            if (NumRemotelyLoggedAsserts < MaxRemotelyLoggedAsserts)
            {
                ++NumRemotelyLoggedAsserts;
                log.Remote("GAME.ASSERT", initialMessage);
            }
        }

    }
}
