/*
 * Outcome of comparing a database's recorded version with the available updaters.
 */
namespace Shared.Storage.DatabaseVersioning
{
    public enum DatabaseVersionCheckResult
    {
        UpToDate,
        UpgradeRequired
    }
}
