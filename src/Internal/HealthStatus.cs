/*
 * Tracks one client's health with a failure counter and a 0/1 unhealthy flag, both changed through
 * Interlocked so concurrent callers need no lock. Swapping the flag lets only the caller that
 * flips it run the handler, so each change of state fires its handler once. A successful read
 * clears only the counter, so only a passing health check or Reset clears the flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Health of one client for the route manager. The failure handler runs once when read
    /// failures reach the threshold or a health check fails, and the success handler runs once
    /// when a health check passes again.
    /// </summary>
    internal class HealthStatus
    {
        private readonly int _threshold;
        private int _consecutiveFailures;
        /// <summary>
        /// 1 while unhealthy, 0 otherwise.
        /// </summary>
        private int _unhealthy;

        public HealthStatus(int threshold)
        {
            _threshold = threshold;
        }

        public void OnReadSuccess()
        {
            Interlocked.Exchange(ref _consecutiveFailures, 0);
        }

        public Task OnReadSuccessAsync()
        {
            OnReadSuccess();
            return Task.CompletedTask;
        }

        public void OnReadFailure(Action failureHandler)
        {
            // With a threshold of 3 the third consecutive failure runs the handler; later failures
            // do not run it again, because the flag is already 1.
            if (Interlocked.Increment(ref _consecutiveFailures) >= _threshold && MarkUnhealthy())
            {
                failureHandler();
            }
        }

        public async Task OnReadFailureAsync(Func<Task> failureHandler)
        {
            if (Interlocked.Increment(ref _consecutiveFailures) >= _threshold && MarkUnhealthy())
            {
                await failureHandler().ConfigureAwait(false);
            }
        }

        public async Task OnHealthCheckFailureAsync(Func<Task> failureHandler)
        {
            if (MarkUnhealthy())
            {
                await failureHandler().ConfigureAwait(false);
            }
        }

        public async Task OnHealthCheckSuccessAsync(Func<Task> successHandler)
        {
            Interlocked.Exchange(ref _consecutiveFailures, 0);
            // The handler runs only when this call clears a flag that was set.
            if (Interlocked.Exchange(ref _unhealthy, 0) == 1)
            {
                await successHandler().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Clears both counters without running any handler.
        /// </summary>
        public void Reset()
        {
            Interlocked.Exchange(ref _consecutiveFailures, 0);
            Interlocked.Exchange(ref _unhealthy, 0);
        }

        private bool MarkUnhealthy()
        {
            return Interlocked.Exchange(ref _unhealthy, 1) == 0;
        }
    }
}
