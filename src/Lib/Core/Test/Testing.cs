/*
 * Base class for tests, offering a shared logger and an Assert that logs a mismatch as an error
 * instead of throwing.
 */
using Lib.Core;
using Lib.Core.Logging;
using System;
using System.Collections.Generic;

namespace Lib.Core.Test
{
    public class Testing : SyviTia
    {
        protected static Logger log = Log.GetLoggerForClass(typeof(Testing));

        protected static void Assert<T>(T expected, Func<object> func)
        {
            // The result is cast to T, so a value of another runtime type throws
            // InvalidCastException here.
            T gotten = (T)func();
            bool same = EqualityComparer<T>.Default.Equals(expected, gotten);

            if (!same)
            {
                log.Error("assertion failure, expected [", expected, "] but got [", gotten, "]");
            }
        }
    }
}
