/*
 * Gives the database upgrade code access to one SQLite database file, named by a connection
 * string. The constructor resolves the file path and builds the key, and a SQLiteDatabase made for
 * the same string supplies the connections and update transactions. For an upgrade,
 * CreateTemporaryDatabaseBackup copies the file into the temp directory and returns a second
 * provider for that copy. Once the copy is upgraded, SwitchDatabaseWithTemporaryBackup on the
 * original provider swaps the two files. Version checks and upgrader selection go to
 * SqlUpgradeHelper.
 */
using System;
using System.IO;
using System.Threading;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
    public class SQLiteDatabaseUpdateProvider : IDatabaseUpdaterProvider
    {
        private readonly SQLiteDatabaseUpdateProviderFactory _providerFactory;
        private readonly TempFileHandler _tempFileHandler;
        private readonly ISQLiteDatabaseProvider _provider;
        private readonly SQLiteDatabase _database;
        private readonly string _connectionString;

        public SQLiteDatabaseUpdateProvider(
            SQLiteDatabaseUpdateProviderFactory providerFactory,
            TempFileHandler tempFileHandler,
            ISQLiteDatabaseProvider provider, SQLiteDatabaseProvider databaseProvider, string connectionString)
        {
            _providerFactory = providerFactory;
            _tempFileHandler = tempFileHandler;
            _provider = provider;
            // The SQLiteDatabase is made once here and reused for every connection and update
            // transaction this provider hands out.
            _database = databaseProvider.GetDatabase(connectionString, false);
            _connectionString = connectionString;

            DatabasePath = provider.GetDatabasePath(_connectionString);
            // The key is the connection string with a "sqlite:" prefix, so two providers built
            // from the same string share a key.
            DatabaseKey = "sqlite:" + connectionString;
            DatabaseName = DatabasePath;
        }

        public string DatabaseKey { get; private set; }
        public string DatabaseName { get; }
        public string DatabasePath { get; private set; }

        public IDatabaseConnection OpenConnection()
        {
            // Blocks on the asynchronous open, and with .Result any failure arrives wrapped in an
            // AggregateException.
            return _database.OpenConnectionAsync(CancellationToken.None).Result;
        }

        public IDatabaseQueryable StartUpdate()
        {
            return _database.StartTransactionAsync(CancellationToken.None).Result;
        }

        /// <summary>
        /// Only queryables from StartUpdate work here; any other type fails the cast with
        /// InvalidCastException.
        /// </summary>
        public void CommitUpdate(IDatabaseQueryable queryable)
        {
            ((SQLiteDatabaseTransaction)queryable).Commit();
        }

        public virtual bool DatabaseExists()
        {
            return File.Exists(DatabasePath);
        }

        public virtual void CreateDatabase()
        {
            // Refusing an existing file means an existing database is never replaced by a fresh
            // one.
            if (DatabaseExists())
            {
                throw new InvalidOperationException($"Database file '{DatabasePath}' already exists.");
            }

            _provider.CreateDatabase(DatabasePath);

            ApplicationLog.WriteInfo($"Database file '{DatabasePath}' created.");
        }

        public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
        {
            // PathGenerator.GetNextFreeFilePath builds the copy's path inside the temp directory
            // from the database path and ".Upgrade".
            var backupPath = PathGenerator.GetNextFreeFilePath(
                _tempFileHandler.GetFullPath(DatabasePath), ".Upgrade");

            // File.Copy does not create missing directories, so the temp directory must exist
            // first.
            _tempFileHandler.EnsureTempDirectoryExists();

            File.Copy(DatabasePath, backupPath);

            // The new provider points at the copy, so upgrade steps run against it while the
            // original file stays as it was.
            return _providerFactory.Create(_provider.GetConnectionStringWithNewPath(_connectionString, backupPath));
        }

        public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
        {
            // The backup must be an SQLiteDatabaseUpdateProvider, such as the one from
            // CreateTemporaryDatabaseBackup; its DatabasePath is the upgraded copy.
            var backupProvider = (SQLiteDatabaseUpdateProvider)backup;
            var backupDatabasePath = backupProvider.DatabasePath;
                
            var originalBackup = PathGenerator.GetNextFreeFilePath(
                _tempFileHandler.GetFullPath(backupDatabasePath), ".Backup");

            // The current file is moved aside to a ".Backup" path rather than deleted, so it can
            // be put back if the swap fails; this method leaves it there on success.
            File.Move(DatabasePath, originalBackup);

            try
            {
                File.Move(backupDatabasePath, DatabasePath);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);

                // Moves the original file back to its path before rethrowing, so the old database
                // is in place again after a failed swap.
                File.Move(originalBackup, DatabasePath);

                throw;
            }
        }

        #region IDatabaseUpdaterProvider members

        public DatabaseVersionCheckResult CheckDatabaseVersion(
            DatabaseVersionRow latestVersionRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, updaters);
        }

        public ISqlDatabaseVersionUpdater[] GetUpgraders(
            DatabaseVersionRow latestVersionRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            return SqlUpgradeHelper.GetUpgraders(latestVersionRow, updaters);
        }

        #endregion
    }
}
