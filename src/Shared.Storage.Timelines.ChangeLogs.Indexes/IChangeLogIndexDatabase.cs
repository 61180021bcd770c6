/*
 * Starts a database transaction asynchronously and returns it; the call takes a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    public interface IChangeLogIndexDatabase
    {
        Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);
    }
}
