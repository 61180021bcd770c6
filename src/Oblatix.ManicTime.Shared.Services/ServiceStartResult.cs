/*
 * Result of a service start; Success is its only value.
 */
namespace Oblatix.ManicTime.Shared.Services
{
    public enum ServiceStartResult
    {
        Success
    }
}
