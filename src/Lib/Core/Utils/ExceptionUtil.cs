/*
 * Shortens an exception's stack trace to its first frame for a compact log line.
 */
using System;
using System.Linq;

namespace Lib.Core.Utils
{
    public static class ExceptionUtil
    {
        public static string GetTopLineForLog(this Exception ex)
        {
            if (ex == null || ex.StackTrace == null)
            {
                return "null";
            }

            // just top line
            string topLine = ex.StackTrace.Split('\n').First().Trim();

            if (topLine.StartsWith("at "))
            {
                topLine = topLine.Remove(0, 3);
            }

            // Cuts from the "[0x" marker onward, e.g. "Foo.Bar () [0x0000c] in x.cs:10" becomes
            // "Foo.Bar ()"; a marker at index 0 is left in place.
            int idxHex = topLine.IndexOf("[0x");
            if (idxHex > 0)
            {
                topLine = topLine.Substring(0, idxHex);
            }

            return topLine.Trim();
        }
    }
}
