/*
 * Wraps one SQL script as a versioned updater: Update runs the whole script as a single non-query,
 * and Version names the version it brings the database to.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public class SqlScriptDatabaseVersionUpdater : ISqlDatabaseVersionUpdater
    {
        private readonly string _script;

        public SqlScriptDatabaseVersionUpdater(Version version, string script)
        {
            Version = version;
            _script = script;
        }

        public Version Version { get; }

        public void Update(IDatabaseQueryable queryable)
        {
            queryable.ExecuteNonQuery(_script);
        }
    }
}
