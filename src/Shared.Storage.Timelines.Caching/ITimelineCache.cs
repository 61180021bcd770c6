/*
 * Returns all timelines asynchronously as an array; the call takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.Caching
{
    public interface ITimelineCache
    {
        Task<Timeline[]> GetAllTimelinesAsync(CancellationToken cancellationToken);
    }
}
