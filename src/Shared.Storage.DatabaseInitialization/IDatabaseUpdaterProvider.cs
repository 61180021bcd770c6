/*
 * Describes what an updater needs from one database. That covers opening connections, running an
 * update that is committed explicitly, creating the database when it does not exist, taking a
 * temporary backup and switching to it, and choosing upgrades from the latest version row.
 */
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdaterProvider
    {
        string DatabaseName { get; }

        IDatabaseConnection OpenConnection();

        IDatabaseQueryable StartUpdate();

        void CommitUpdate(IDatabaseQueryable queryable);

        bool DatabaseExists();

        void CreateDatabase();

        IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup();

        void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup);

        DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, ISqlDatabaseVersionUpdater[] updaters);

        ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, ISqlDatabaseVersionUpdater[] updaters);
    }
}
