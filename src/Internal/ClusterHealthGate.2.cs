using System;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Holds back requests after a leader failure until a new leader session id is seen, the gate
    /// is reset, or the maximum delay passes. At most one refresh runs per update threshold,
    /// whatever the number of waiters.
    /// </summary>
    internal class ClusterHealthGate
    {
        /// <summary>
        /// A leader session id of -1 means replication is off, and the gate never waits.
        /// </summary>
        private const int ReplicationNotEnabled = -1;
        private const int NoLeader = 0;

        private readonly TimeSpan _updateThresholdTime;
        private readonly TimeSpan _maxRetryDelayTime;
        private readonly object _lockObject = new object();

        private DateTime _lastUpdatedTime;
        private volatile int _generation;
        private long _leaderSessionId; // Session id of the leader node.
        private Task _currentJob;

        /// <summary>
        /// Exchanging the field with its own value gives an atomic 64-bit read, which matters on
        /// 32-bit runtimes.
        /// </summary>
        public long LeaderSessionId => Interlocked.Exchange(ref _leaderSessionId, _leaderSessionId);

        public ClusterHealthGate(TimeSpan updateThresholdTime, TimeSpan maxRetryDelayTime)
        {
            _updateThresholdTime = updateThresholdTime;
            _maxRetryDelayTime = maxRetryDelayTime;
            // Initialize _lastUpdatedTime to be far back enough that the first refresh will succeed
            _lastUpdatedTime = DateTime.UtcNow - (_updateThresholdTime + TimeSpan.FromTicks(1));
        }

        // Wait for a new leader triggers a refresh and waits for a new leader for a specified
        // time. If a leader is found within the time, it is used, or cached cluster state is used for the request.
        public void WaitForNewLeader(Action refreshAction, long leaderSessionId)
        {
            // A delay of zero turns the gate off entirely.
            if (_maxRetryDelayTime == TimeSpan.Zero)
            {
                return;
            }
            long leaderSessionIdNow = Interlocked.Exchange(ref _leaderSessionId, _leaderSessionId);
            if (leaderSessionIdNow != LeaderSessionId)
            {
                return;
            }

            var currentWaitTime = DateTime.UtcNow;

            // Copy private members in local that are required to be read in while condition in sync block.
            // We can re-read later, however to minimize syncronization copying it in local variables.
            lock (_lockObject)
            {
                var generation = _generation;
                leaderSessionIdNow = _leaderSessionId;

                // The total wait is capped at _maxRetryDelayTime measured from entry, even across
                // several wakeups.
                while (DateTime.UtcNow - currentWaitTime < _maxRetryDelayTime
                       // Replication is not enabled, so serve original request.
                       && leaderSessionIdNow != ReplicationNotEnabled
                       // No leader is known yet, or the leader session id is still the one the caller saw.
                       && (leaderSessionIdNow == NoLeader || leaderSessionIdNow == leaderSessionId)
                       // The gate has been reset and the cluster is now healthy.
                       && generation == _generation)
                {
                    if (_currentJob == null || _currentJob.IsCompleted)
                    {
                        // Nullify reference to the job
                        _currentJob = null;

                        var now = DateTime.UtcNow;
                        // Refreshes started from here are throttled by the threshold, shared
                        // across all waiting threads.
                        if (now - _lastUpdatedTime > _updateThresholdTime)
                        {
                            // Let only one thread hit the endpoint as required
                            // Scheduling this task and setting refresh job will prevent any other thread to submit a refresh job,
                            // and ensure no duplicate refresh requests are made.
                            _currentJob = Task.Run(refreshAction);
                            _lastUpdatedTime = DateTime.UtcNow;
                        }
                    }

                    // Wait for a new leader to be discovered. We could be waked up at random.
                    if (!Monitor.Wait(_lockObject, _maxRetryDelayTime))
                    {
                        // Timeout, should return to cached endpoints.
                        return;
                    }

                    leaderSessionIdNow = _leaderSessionId;
                }
            }
        }

        // Sets a new leader session id and resets the health gate. This should be called once
        // after discovering a new leader.
        public void SetNewLeader(long leaderSessionId)
        {
            lock (_lockObject)
            {
                var oldLeaderSessionId = _leaderSessionId;
                if (oldLeaderSessionId == leaderSessionId)
                {
                    // We can reach this case if we did a refresh and found that we are currently
                    // connected to the leader endpoint. We should still bump the generation
                    // because we want to reset the cluster health gate. It's possible that we
                    // just scaled down the number of endpoints so we still connected to the
                    // leader, but the other endpoints are no longer healthy.
                    _generation++;
                }
                else
                {
                    _leaderSessionId = leaderSessionId;
                    // The generation resets to 0 with a new leader, but waiters still leave
                    // because the leader id differs from the one they captured.
                    _generation = 0;
                }

                Monitor.PulseAll(_lockObject);
            }
        }
    }
}
