using System;

namespace QuataTra.Common
{
    public static class DateHelper
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC, with fractions cut toward zero. Local and
        /// Unspecified dates are treated as local time before conversion.
        /// </summary>
        public static long ToUnixTime(DateTime date)
        {
            return (long)(date.ToUniversalTime() - Epoch).TotalSeconds;
        }
    }
}
