namespace PostSharp.Patterns.Utilities
{
    using ExplicitCrossPackageInternal;
    using System;
    using Microsoft.Win32;

    [ExplicitCrossPackageInternal]
    static class DateTimeHelper
    {
        // The cached offset of the local system time, to avoid calling TimeZoneInfo.GetUtcOffset too often.
        private static TimeSpan offset;

        // The next sync will be at the hour after the current UTC hour.
        private static DateTime nextSync;

        static DateTimeHelper()
        {
            // Subscribe to the event that makes the cached offset stale.
            SystemEvents.TimeChanged += (sender, args) => Sync();
        }

        /// <summary>
        /// Gets a <see cref="DateTimeOffset"/>, consistent with <see cref="DateTimeOffset.Now"/>, but faster to obtain.
        /// </summary>
        /// <returns>The current local time and its offset.</returns>
        public static DateTimeOffset GetCurrentDateTimeOffset()
        {
            var utcNow = DateTime.UtcNow;

            // nextSync starts at DateTime.MinValue, so the first call always synchronizes.
            if (utcNow >= nextSync)
            {
                // Time to resynchronize. This occurs rarely.
                Sync();
            }

            // Compute a local time faster than DateTimeOffset.Now.
            return new DateTimeOffset(utcNow.Ticks + offset.Ticks, offset);
        }

        /// <summary>
        /// Reads the offset once via DateTimeOffset.Now; called hourly and whenever the system time
        /// changes.
        /// </summary>
        private static void Sync()
        {
            var now = DateTimeOffset.Now;                             

            // Cache the offset to avoid TimeZone.CurrentTimeZone.GetUtcOffset, which is slow.
            offset = now.Offset;

            // The next resynchronization will be at the next hour.
            var utcNow = now.ToUniversalTime();
            // Truncates to the hour, then adds one: at 14:37 UTC the next sync is at 15:00 UTC.
            nextSync = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, utcNow.Hour, 0, 0, DateTimeKind.Utc).AddHours(1);
        }
    }
}
