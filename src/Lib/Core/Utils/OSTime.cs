/*
 * Converts between the system clock and seconds or milliseconds since the Unix epoch in UTC, and
 * formats local times. CurrentLocalTime goes through a whole-second timestamp, so its result has
 * no sub-second part.
 */
namespace Lib.Core.Utils
{
	using System;

    public static class OSTime
    {
        static readonly System.DateTime StartOfEpoch = new System.DateTime( 1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc );

        public static ulong GetTicks()
        {
            // The cast to ulong drops the fractional milliseconds.
            return (ulong) (DateTime.UtcNow - StartOfEpoch).TotalMilliseconds;
        }

        public static long GetUTCTime()
        {
            TimeSpan t = System.DateTime.Now.ToUniversalTime() - new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );
            return (long) t.TotalSeconds;
        }

        public static long GetUTCTimeMilli()
        {
            TimeSpan t = System.DateTime.Now.ToUniversalTime() - new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );
            return (long) t.TotalMilliseconds;
        }

        public static string LocalTimeInHoursAndMinutes( DateTime datetime )
        {
            // Zero-padded 24-hour form, e.g. 9:05 gives "09:05".
            return datetime.Hour.ToString( "00" ) + ":" + datetime.Minute.ToString( "00" );
        }

        public static DateTime CurrentLocalTime()
        {
            return UnixTimeStampToDateTime( GetUTCTime() );
        }

        public static System.DateTime UnixTimeStampToDateTime( double unixTimeStamp )
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime( 1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc );
            // ToLocalTime shifts the UTC instant into the machine's time zone, so the returned
            // value has Kind Local.
            dtDateTime = dtDateTime.AddSeconds( unixTimeStamp ).ToLocalTime();
            return dtDateTime;
        }
    }
}
