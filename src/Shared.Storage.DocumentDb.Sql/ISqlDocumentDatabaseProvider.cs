/*
 * Produces the SQL text used to query, create, update and delete documents, each returned as a
 * string for the caller to run.
 */
namespace Shared.Storage.DocumentDb.Sql
{
    public interface ISqlDocumentDatabaseProvider
    {
        string QuerySql(DocumentQuery query);

        string CreateDocumentSql();

        string UpdateDocumentSql(bool key, bool timestamp);

        string DeleteDocumentSql(DocumentQuery query);
    }
}
