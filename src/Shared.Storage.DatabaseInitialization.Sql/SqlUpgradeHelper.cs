/*
 * Chooses which version updaters still have to run by comparing each updater's version with the
 * latest recorded database version.
 */
using System;
using System.Linq;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public static class SqlUpgradeHelper
    {
        public static DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            return GetUpgraders(latestVersionRow, updaters).Any()
                ? DatabaseVersionCheckResult.UpgradeRequired
                : DatabaseVersionCheckResult.UpToDate;
        }

        public static ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            // A missing version row counts as 0.0, so on a database with no row every updater
            // above 0.0 is returned.
            var currentVersion = latestVersionRow?.Version ?? new Version(0, 0);
            // Example: at current 1.2 with updaters 1.1, 1.3 and 1.2.5, the result is 1.2.5 then
            // 1.3, sorted ascending so they apply in order.
            return updaters.Where(u => u.Version > currentVersion).OrderBy(u => u.Version).ToArray();
        }
    }
}
