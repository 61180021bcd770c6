/*
 * True when the type can be assigned to T but is not T itself. That includes subclasses when T is
 * a class.
 */
using System;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class TypeExtensions
    {
        public static bool ImplementsInterface<T>(this Type type)
        {
            return typeof(T).IsAssignableFrom(type) && type != typeof(T);
        }
    }
}
