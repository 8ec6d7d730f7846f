/*
 * Converts JavaScript millisecond timestamps to UTC DateTime values.
 */
using System;
namespace Lib.Core.Data
{
    public static class JsonConvertInternal
    {
        internal static readonly long InitialJavaScriptDateTicks = 621355968000000000L;

        internal static DateTime ConvertJavaScriptTicksToDateTime(long javaScriptTicks)
        {
            // Milliseconds times 10000 gives 100-ns ticks, and adding the epoch ticks maps 0 to
            // the Unix epoch.
            return new DateTime(javaScriptTicks * 10000L + InitialJavaScriptDateTicks, DateTimeKind.Utc);
        }
    }
}
