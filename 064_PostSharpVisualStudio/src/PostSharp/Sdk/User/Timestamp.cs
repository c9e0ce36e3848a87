/*
 * Converts a DateTime to and from whole UTC milliseconds since the epoch both methods build, and
 * returns local time when converting back.
 */
using System;

namespace PostSharp.Sdk.User
{
    static class Timestamp
    {
        public static long ToTimestamp(this DateTime dateTime)
        {
            return (long)dateTime.ToUniversalTime().Subtract(new DateTime(2000, 1, 1)).TotalMilliseconds;
        }

        public static DateTime FromTimestamp(long timestamp)
        {
            // Zero, negative values and anything of 365000 days or more come back as
            // DateTime.MinValue.
            if (timestamp <= 0 || timestamp >= 31536000000000) // Year 3000
                return DateTime.MinValue;
            // ToLocalTime treats this unspecified-kind value as UTC.
            return new DateTime(2000, 1, 1).AddMilliseconds(timestamp).ToLocalTime();
        }
    }
}
