/*
 * Returns the current system time as a UTC DateTime.
 */
using System;

namespace Oblatix.ManicTime.Shared.Clock
{
    public static class DateTimeUtcNow
    {
        public static DateTime Invoke()
        {
            return DateTime.UtcNow;
        }
    }
}
