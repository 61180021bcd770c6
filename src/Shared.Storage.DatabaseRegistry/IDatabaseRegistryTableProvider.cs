/*
 * Supplies the SQL text to create, check, write and read a database registry table.
 */
namespace Shared.Storage.DatabaseRegistry
{
    public interface IDatabaseRegistryTableProvider
    {
        string CreateScript();

        string TableExistsSql();

        string CreateSql();

        string UpdateSql();

        string GetByKeySql();
    }
}
