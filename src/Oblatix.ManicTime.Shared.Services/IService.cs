/*
 * Start and stop contract for long-running components. Program starts them in order and stops them
 * in reverse.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Services
{
    public interface IService
    {
        Task<ServiceStartResult> StartAsync(CancellationToken cancellationToken);

        Task StopAsync(CancellationToken cancellationToken);
    }
}
