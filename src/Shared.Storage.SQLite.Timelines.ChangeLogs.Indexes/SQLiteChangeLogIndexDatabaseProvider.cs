/*
 * Manages change-log index tables in SQLite. It takes the connection string from app settings and
 * derives table names through SqlChangeLogIndexTableNameGenerator. It also builds SQL that checks
 * a table for rows, lists the tables by name prefix, or drops one.
 */
using System.Data.Common;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes
{
	public class SQLiteChangeLogIndexDatabaseProvider : ISqlChangeLogIndexDatabaseProvider
	{
		public SQLiteChangeLogIndexDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
            ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString("ChangeLogIndex", DatabaseTypes.Other, "ManicTimeCore.db");
		}

        public string ConnectionString { get; private set; }

        public string GetChangeLogIndexTableName(string changeLogKey, string indexName)
        {
            return SqlChangeLogIndexTableNameGenerator.GetChangeLogIndexTableName(changeLogKey, indexName);
        }

        public string ChangeLogIndexRowsExistSql(string changeLogKey, string indexName)
        {
            // Returns a single row holding 1 if the table has any rows, and no rows otherwise.
            return string.Format("select 1 from {0} limit 1", GetChangeLogIndexTableName(changeLogKey, indexName));
        }

        public string GetChangeLogIndexTablesSql()
        {
            // In LIKE, an underscore matches any single character. Each underscore in the prefix
            // is therefore backslash-escaped, using the declared escape character, so it matches
            // literally.
            return string.Format("select name from sqlite_master where type='table' AND name like '{0}%' escape '\\'", 
                SqlChangeLogIndexTableNameGenerator.TableNamePrefix.Replace("_", @"\_"));
        }

        public string DeleteTableSql(string tableName)
        {
            // With "if exists", dropping a table that is absent does nothing instead of raising an
            // error.
            return "drop table if exists " + tableName;
        }
    }
}
