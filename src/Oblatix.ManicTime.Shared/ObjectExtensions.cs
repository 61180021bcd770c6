/*
 * Converts database-style values to int. The nullable form maps null and DBNull to null, while
 * AsInt32 turns null into 0 and throws on DBNull.
 */
using System;

namespace Oblatix.ManicTime.Shared
{
    public static class ObjectExtensions
    {
        public static int? AsNullableInt32(this object value)
        {
            return value == null || value is DBNull ? (int?)null : Convert.ToInt32(value);
        }

        public static int AsInt32(this object value)
        {
            return Convert.ToInt32(value);
        }
    }
}
