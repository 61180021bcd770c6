/*
 * Exception type whose only constructor requires both a message and an inner exception.
 */
using System;

namespace Oblatix.ManicTime.Shared.Exceptions
{
    public class EnsureException : Exception
    {
        public EnsureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
