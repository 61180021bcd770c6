/*
 * Wraps the timeline synchronization controller in the application's service start/stop contract.
 * Stopping returns the controller's stop task directly, so the host awaits it.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Services;

namespace ManicTime.Client.Synchronization {
    public class SynchronizationService : IService {
        private readonly TimelineSynchronizationController _timelineSynchronizationController;

        public SynchronizationService(TimelineSynchronizationController timelineSynchronizationController) {
            _timelineSynchronizationController = timelineSynchronizationController;
        }

        /// <summary>
        /// Success is reported only after the controller's start completes; an exception from the
        /// controller reaches the caller instead of becoming a failure result.
        /// </summary>
        public async Task<ServiceStartResult> StartAsync(CancellationToken cancellationToken) {
            await _timelineSynchronizationController.StartAsync(cancellationToken);
            return ServiceStartResult.Success;
        }

        public Task StopAsync(CancellationToken cancellationToken) {
            return _timelineSynchronizationController.StopAsync(cancellationToken);
        }
    }
}
