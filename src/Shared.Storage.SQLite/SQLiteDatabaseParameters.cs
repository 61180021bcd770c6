/*
 * Holds a connection string and a flag that says whether to use connection pooling. Both values
 * are set in the constructor and cannot be changed from outside.
 */
namespace Shared.Storage.SQLite
{
    /// <summary>
    /// SQLite database connection string parameters holder
    /// </summary>
    public class SQLiteDatabaseParameters
    {
        public SQLiteDatabaseParameters(string connectionString, bool useConnectionPool)
        {
            ConnectionString = connectionString;
            UseConnectionPool = useConnectionPool;
        }

        public string ConnectionString { get; private set; }
        public bool UseConnectionPool { get; private set; }
    }
}
