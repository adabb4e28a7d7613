/*
 * Converts between Unix-epoch milliseconds and DateTimeOffset; the result has zero offset, and
 * round-tripping drops sub-millisecond ticks.
 */
using System;

namespace DaltaNia.Utilities
{
    internal static class DateTimeHelper
    {
        public static DateTimeOffset ToDateTimeOffset(this long ts)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(ts);
        }

        public static long ToUnixTimestamp(this DateTimeOffset datetime)
        {
            return datetime.ToUnixTimeMilliseconds();
        }
    }
}
