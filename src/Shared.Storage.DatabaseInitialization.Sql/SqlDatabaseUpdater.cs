/*
 * Brings one named database's schema up to its newest version step. A missing database is created
 * and upgraded in place. For an existing database, the stored version is read from a registry
 * table and nothing happens if the provider reports it current. Otherwise a temporary backup copy
 * is upgraded and then switched in. Upgrade creates the registry table if needed, runs the chosen
 * steps and writes the version row inside one transaction that the provider commits.
 */
using System;
using System.Globalization;
using System.Linq;
using Oblatix.ManicTime.Shared.Logging;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public class SqlDatabaseUpdater
    {
        private readonly ISqlDatabaseUpdaterProviderFactory _providerFactory;
        private readonly IDatabaseRegistryTableProvider _registryTableProvider;
        private readonly string _connectionString;
        private readonly string _databaseName;
        private readonly ISqlDatabaseVersionUpdater[] _updaters;

        public SqlDatabaseUpdater(ISqlDatabaseUpdaterProviderFactory providerFactory, IDatabaseRegistryTableProvider registryTableProvider,
            string connectionString, string databaseName, ISqlDatabaseVersionUpdater[] updaters)
        {
            _providerFactory = providerFactory;
            _registryTableProvider = registryTableProvider;
            _connectionString = connectionString;
            _databaseName = databaseName;
            _updaters = updaters;
        }

        /// <summary>
        /// Each database has its own registry row, keyed by this prefix plus the database name.
        /// </summary>
        private string VersionKey => "DatabaseVersion." + _databaseName;

        public void Update()
        {
            var provider = _providerFactory.Create(_connectionString);
            if (!provider.DatabaseExists())
            {
                provider.CreateDatabase();
                // A new database has no version row, so the steps are chosen from a null version
                // and the registry row is inserted rather than updated.
                Upgrade(provider, null);
                return;
            }

            DatabaseVersionRow versionRow;
            using (var connection = provider.OpenConnection())
            {
                versionRow = GetVersionRow(connection);
            }

            if (provider.CheckDatabaseVersion(versionRow, _updaters) == DatabaseVersionCheckResult.UpToDate)
            {
                return;
            }

            // Only the copy is upgraded, and an exception in Upgrade skips the switch.
            var backup = provider.CreateTemporaryDatabaseBackup();
            Upgrade(backup, versionRow);
            provider.SwitchDatabaseWithTemporaryBackup(backup);
        }

        private void Upgrade(IDatabaseUpdaterProvider provider, DatabaseVersionRow versionRow)
        {
            using (var transaction = (IDatabaseTransaction)provider.StartUpdate())
            {
                // The registry table is created in the same transaction as the steps, before them.
                if (transaction.ExecuteScalar(_registryTableProvider.TableExistsSql()) == null)
                {
                    transaction.ExecuteNonQuery(_registryTableProvider.CreateScript());
                }

                // The step list must not be empty, because the last step's version is stored and
                // Last throws on an empty sequence.
                var upgraders = provider.GetUpgraders(versionRow, _updaters);
                foreach (var upgrader in upgraders)
                {
                    upgrader.Update(transaction);
                }

                // Timestamp counts version writes: a stored 4 becomes 5, and a first write gets 1.
                // CurrentTimestamp carries the old value, which is null for a first write.
                var parameters = new[]
                {
                    DbQueryParameter.Create("RegistryKey", VersionKey),
                    DbQueryParameter.Create("Value", upgraders.Last().Version.ToString()),
                    DbQueryParameter.Create("Timestamp", (versionRow?.Timestamp ?? 0) + 1),
                    DbQueryParameter.Create("UpdatedUtcTime", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)),
                    DbQueryParameter.Create("CurrentTimestamp", versionRow?.Timestamp)
                };
                transaction.ExecuteNonQuery(versionRow == null ? _registryTableProvider.CreateSql() : _registryTableProvider.UpdateSql(), parameters);

                provider.CommitUpdate(transaction);
            }

            // The log reports the highest version among all steps, not only the ones just run.
            ApplicationLog.WriteInfo($"Database '{provider.DatabaseName}' updated: {_databaseName} {_updaters.Max(u => u.Version)}.");
        }

        private DatabaseVersionRow GetVersionRow(IDatabaseConnection connection)
        {
            // No registry table means no stored version, so null is returned.
            if (connection.ExecuteScalar(_registryTableProvider.TableExistsSql()) == null)
            {
                return null;
            }

            // Column 1 holds the version text and column 2 the timestamp. No row gives null, and
            // more than one row throws.
            return connection.Query(_registryTableProvider.GetByKeySql(),
                    r => new DatabaseVersionRow(Version.Parse(r.GetString(1)), r.GetInt64(2)),
                    DbQueryParameter.Create("RegistryKey", VersionKey))
                .SingleOrDefault();
        }
    }
}
