/*
 * Contract for fetching activity updates for one timeline. It takes an update-data string and a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication.Resources;

namespace ManicTime.Client.ServerActivityUpdating
{
    public interface IActivityUpdateProvider
    {
        Task<ActivityUpdates> GetActivityUpdatesAsync(string timelineKey, string updateData, CancellationToken cancellationToken);
    }
}
