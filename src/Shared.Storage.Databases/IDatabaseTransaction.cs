/*
 * A queryable connection that adds an explicit Commit for the work done through it.
 */
namespace Shared.Storage.Databases
{
    public interface IDatabaseTransaction : IDatabaseConnection
    {
        void Commit();
    }
}
