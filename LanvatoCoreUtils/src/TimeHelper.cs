using System;

namespace Lanvato.Core.Utils
{
    public class TimeHelper
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static long GetUNIXTimeStamp()
        {
            // The cast truncates toward zero, so 1.9 elapsed seconds gives 1.
            return (long)(DateTime.UtcNow - UnixEpoch).TotalSeconds;
        }

        public static long GetUNIXMilliseconds()
        {
            return (long)(DateTime.UtcNow - UnixEpoch).TotalMilliseconds;
        }

        public static long GetUNIXTimeStampFromLocalDateTime(DateTime localTime)
        {
            // ToUniversalTime treats an Unspecified kind as local and leaves a Utc value
            // unchanged.
            return (long)(localTime.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }
    }
}
