/*
 * Lets callers that saw a leader change wait, for at most a set window, until the gate records a
 * different leader session, while starting at most one caller-supplied refresh per threshold
 * window. Waiters check the state and launch the refresh under one lock. SetNewLeader records the
 * new session ID and wakes waiters in two ways: it pulses that lock for blocked callers, and it
 * completes a TaskCompletionSource, which it then replaces, for async callers. Both wait methods
 * share the rate-limit timestamp, the running refresh task and the leader and generation pair, so
 * a refresh started by a blocking caller also ends async waits, and the other way round.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Coordinates callers waiting for an updated DAX leader endpoint.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This helper centralizes blocking-style waits used when a request observes leader churn.
    /// Callers wait up to the configured maximum delay for a leader session ID that differs from
    /// the leader that triggered the wait.
    /// </para>
    /// <para>
    /// A shared refresh is run by only one waiter at a time. That refresh updates the router/leader
    /// state through <c>SetNewLeader</c>, which releases all waiters by pulsing the lock.
    /// </para>
    /// </remarks>
    internal class ClusterHealthGate
    {
        // Sentinel session IDs reported by DAX cluster topology/health updates.
        private const int ReplicationNotEnabled = -1;
        /// <summary>
        /// Zero keeps callers waiting so they can see a leader being elected; -1 ends every wait at
        /// once (see ShouldContinueWaiting).
        /// </summary>
        private const int NoLeader = 0;

        // Minimum interval between refresh attempts, and the maximum caller wait window.
        private readonly TimeSpan _updateThresholdTime;
        private readonly TimeSpan _maxRetryDelayTime;

        // UTC timestamp used to rate-limit refresh attempts.
        private DateTime _lastUpdatedTime;

        // Incremented for same-session leader updates so in-flight waiters can detect supersession.
        private volatile int _generation;
        /// <summary>
        /// Written only under _lockObject in SetNewLeader, and read outside the lock through
        /// Volatile.Read. It starts at 0, the no-leader value, so before any SetNewLeader every
        /// waiter keeps waiting until it times out or a leader appears.
        /// </summary>
        private long _leaderSessionId;

        /// <summary>
        /// Guards _currentJob, _lastUpdatedTime, _leaderSignal and the leader and generation pair;
        /// it is also the monitor that blocking waiters sleep on and that SetNewLeader pulses.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Refresh launched by some waiter. While it is still running, later waiters only wait;
        /// once it is null or finished, the next waiter may launch another if the threshold allows.
        /// </summary>
        private Task _currentJob;
        /// <summary>
        /// Completed and replaced on each SetNewLeader. RunContinuationsAsynchronously stops
        /// awaiting continuations from running inline inside SetNewLeader while it still holds the
        /// lock.
        /// </summary>
        private TaskCompletionSource<bool> _leaderSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Initializes a new <see cref="ClusterHealthGate"/>.
        /// </summary>
        /// <param name="updateThresholdTime">
        /// Minimum amount of time that must elapse before starting another refresh.
        /// </param>
        /// <param name="maxRetryDelayTime">
        /// Maximum amount of time a caller will wait for a leader update before returning.
        /// </param>
        public ClusterHealthGate(TimeSpan updateThresholdTime, TimeSpan maxRetryDelayTime)
        {
            _updateThresholdTime = updateThresholdTime;
            _maxRetryDelayTime = maxRetryDelayTime;
            // Backdates the last update to just over one threshold ago so the first waiter can
            // start a refresh at once. With a 1 s threshold, now minus the stored time is 1 s plus
            // one tick, which passes the strict greater-than test.
            _lastUpdatedTime = DateTime.UtcNow - (_updateThresholdTime + TimeSpan.FromTicks(1));
        }

        /// <summary>
        /// Gets the latest observed leader session ID.
        /// </summary>
        public long LeaderSessionId => Volatile.Read(ref _leaderSessionId);

        /// <summary>
        /// Blocks until a newer leader session is available, bounded by the configured delay.
        /// </summary>
        /// <param name="refreshAction">
        /// Refresh action run by one waiter to update cluster health and leader state.
        /// </param>
        /// <param name="leaderSessionId">
        /// Leader session ID currently observed by the caller. Callers wait while the gate still
        /// reports this value, or while it explicitly reports the no-leader/unknown sentinel.
        /// </param>
        public void WaitForNewLeader(Action refreshAction, long leaderSessionId)
        {
            // A zero retry window returns here, before the lock is taken or any refresh is
            // launched.
            if (!ShouldWaitForNewLeader(out var localLeaderSessionId))
            {
                return;
            }

            var startTime = DateTime.UtcNow;
            lock (_lockObject)
            {
                // The generation is captured once for the whole call. A SetNewLeader that repeats
                // the same session bumps it and ends this loop even though the ID did not change.
                int arrivalGeneration = _generation;
                localLeaderSessionId = _leaderSessionId;

                // For example, with a caller ID of 5, a gate showing 5 or 0 keeps the loop going,
                // and a gate showing 7 or -1 ends it.
                while (ShouldContinueWaiting(startTime, localLeaderSessionId, leaderSessionId, arrivalGeneration))
                {
                    // Only one refresh runs at a time; a job still running means this waiter just
                    // waits on the monitor.
                    if (_currentJob == null || _currentJob.IsCompleted)
                    {
                        _currentJob = null;
                        var dateTimeNow = DateTime.UtcNow;

                        // Start at most one cluster-health update per threshold window.
                        if (dateTimeNow - _lastUpdatedTime > _updateThresholdTime)
                        {
                            _currentJob = Task.Run(refreshAction);

                            // The threshold is measured from refresh launch time, so concurrent callers do not
                            // relaunch the same refresh merely because the original caller is still waiting.
                            _lastUpdatedTime = DateTime.UtcNow;
                        }
                    }

                    // Monitor.Wait releases the lock so SetNewLeader can enter and pulse. False
                    // means no pulse came within what is left of the window, so the caller returns
                    // without a new leader. After a pulse the lock is reacquired and the loop
                    // re-checks the fresh ID, the elapsed time and the generation.
                    var remainingDelayTime = _maxRetryDelayTime - (DateTime.UtcNow - startTime);
                    if (remainingDelayTime <= TimeSpan.Zero || !Monitor.Wait(_lockObject, remainingDelayTime))
                    {
                        return;
                    }
                    localLeaderSessionId = _leaderSessionId;
                }
            }
        }

        /// <summary>
        /// Asynchronously waits until a newer leader session is available, a timeout occurs, or the
        /// operation is cancelled.
        /// </summary>
        /// <param name="refreshAction">
        /// Refresh action run by one waiter to update cluster health and leader state.
        /// </param>
        /// <param name="leaderSessionId">
        /// Leader session ID currently observed by the caller. Callers wait while the gate still
        /// reports this value, or while it explicitly reports the no-leader/unknown sentinel.
        /// </param>
        /// <param name="cancellationToken">
        /// Token used to cancel the wait. The token is also passed to the refresh action when one runs.
        /// </param>
        public async Task WaitForNewLeaderAsync(Func<Task> refreshAction, long leaderSessionId, CancellationToken cancellationToken)
        {
            if (!ShouldWaitForNewLeader(out var localLeaderSessionId))
            {
                return;
            }

            var startTime = DateTime.UtcNow;
            int arrivalGeneration = _generation;

            while (true)
            {
                // Cancellation is checked only at the top of each pass, so it throws only if the
                // token was cancelled before a pass begins.
                cancellationToken.ThrowIfCancellationRequested();

                Task waitSignal;
                Task delayTask;

                lock (_lockObject)
                {
                    // As on the blocking path, the generation is captured once for the whole call;
                    // the leader ID is re-read after each wake-up.
                    localLeaderSessionId = _leaderSessionId;

                    if (!ShouldContinueWaiting(startTime, localLeaderSessionId, leaderSessionId, arrivalGeneration))
                    {
                        return;
                    }

                    if (_currentJob == null || _currentJob.IsCompleted)
                    {
                        _currentJob = null;
                        var dateTimeNow = DateTime.UtcNow;

                        // Start at most one cluster-health update per threshold window.
                        if (dateTimeNow - _lastUpdatedTime > _updateThresholdTime)
                        {
                            _currentJob = Task.Run(refreshAction, cancellationToken);

                            // The threshold is measured from refresh launch time, so concurrent callers do not
                            // relaunch the same refresh merely because the original caller is still waiting.
                            _lastUpdatedTime = DateTime.UtcNow;
                        }
                    }

                    // The signal is captured under the same lock as the state check. A
                    // SetNewLeader that runs after the lock is released therefore completes this
                    // very task, so the wake-up cannot be missed.
                    waitSignal = _leaderSignal.Task;
                }

                // Each pass waits only for what is left of the window. With a 5 s window and 3.2 s
                // already gone, the delay is 1.8 s.
                var remainingDelayTime = _maxRetryDelayTime - (DateTime.UtcNow - startTime);
                if (remainingDelayTime <= TimeSpan.Zero)
                {
                    return;
                }

                delayTask = Task.Delay(remainingDelayTime, cancellationToken);
                // If the leader signal completes first, the loop goes back and re-checks the state
                // under the lock. If the delay ends first, whether by timeout or by the token
                // being cancelled, the wait ends without throwing.
                var completedTask = await Task.WhenAny(waitSignal, delayTask).ConfigureAwait(false);
                if (completedTask == delayTask)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Stores the latest leader session ID and wakes all current waiters.
        /// </summary>
        public void SetNewLeader(long leaderSessionId)
        {
            lock (_lockObject)
            {
                var currentLeaderSessionId = _leaderSessionId;

                // The same ID bumps the generation, so blocking callers that captured the old
                // value stop waiting. A new ID is stored and the generation is reset to 0.
                if (currentLeaderSessionId == leaderSessionId)
                {
                    _generation++;
                }
                else
                {
                    _leaderSessionId = leaderSessionId;
                    _generation = 0;
                }

                // The signal is swapped before the old one completes, so async waiters that loop
                // back pick up a fresh, uncompleted task.
                var previousSignal = _leaderSignal;
                _leaderSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Wake all synchronous waiters so each can re-evaluate its own leader baseline.
                Monitor.PulseAll(_lockObject);

                // Wake async waiters; they first re-check the leader state under the lock.
                previousSignal.TrySetResult(true);
            }
        }

        /// <summary>
        /// Returns false only for a zero retry window; otherwise it hands back a lock-free read of
        /// the current leader ID.
        /// </summary>
        private bool ShouldWaitForNewLeader(out long localLeaderSessionId)
        {
            // A zero retry window disables waiting entirely.
            if (_maxRetryDelayTime == TimeSpan.Zero)
            {
                localLeaderSessionId = 0;
                return false;
            }

            localLeaderSessionId = Volatile.Read(ref _leaderSessionId);
            return true;
        }

        /// <summary>
        /// Waiting continues only while all four conditions hold: time remains, replication is
        /// enabled, the gate shows no leader or the caller's leader, and the generation is
        /// unchanged.
        /// </summary>
        private bool ShouldContinueWaiting(DateTime startTime, long localLeaderSessionId, long leaderSessionId, int arrivalGeneration)
        {
            return DateTime.UtcNow - startTime < _maxRetryDelayTime
                   && localLeaderSessionId != ReplicationNotEnabled

                   // Continue while the gate still reports the same known leader as the caller.
                   // Zero means no leader is known right now, so waiting can observe a leader election.
                   // Replication-not-enabled is intentionally excluded by the guard above.
                   && (localLeaderSessionId == NoLeader || localLeaderSessionId == leaderSessionId)
                   && arrivalGeneration == _generation;
        }
    }
}
