using System;
using System.Collections.Generic;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Thread-safe store of a pool's idle tubes and its current session. Tubes are handed out
    /// newest first so rarely needed ones stay idle and get reaped.
    /// </summary>
    internal class IdleTubeQueue
    {
        private readonly object _lock = new object();
        // Oldest entry first; a null IdleSince means the idle time has not been stamped yet.
        private readonly List<KeyValuePair<IClientTube, DateTime?>> _entries = new List<KeyValuePair<IClientTube, DateTime?>>();
        private Guid _session;
        private bool _closed;

        /// <summary>
        /// Seeds the queue with an already connected tube (may be null), e.g. the health-check
        /// tube that proved the node reachable.
        /// </summary>
        public IdleTubeQueue(Guid session, IClientTube tube)
        {
            _session = session;
            if (tube != null)
            {
                _entries.Add(new KeyValuePair<IClientTube, DateTime?>(tube, null));
            }
        }

        public Guid Session
        {
            get { lock (_lock) { return _session; } }
        }

        /// <summary>
        /// Takes the most recently returned tube, or null when none is idle.
        /// </summary>
        public IClientTube TryTake()
        {
            lock (_lock)
            {
                if (_closed || _entries.Count == 0)
                {
                    return null;
                }

                var tube = _entries[_entries.Count - 1].Key;
                _entries.RemoveAt(_entries.Count - 1);
                return tube;
            }
        }

        /// <summary>
        /// Stores the tube as idle since now; false when the queue is closed or the tube belongs
        /// to another session, and the caller must then close it.
        /// </summary>
        public bool TryPut(IClientTube tube, DateTime now)
        {
            lock (_lock)
            {
                if (_closed || tube.Session != _session)
                {
                    return false;
                }

                _entries.Add(new KeyValuePair<IClientTube, DateTime?>(tube, now));
                return true;
            }
        }

        /// <summary>
        /// Starts a new session if the given one is still current, so tubes of the old session
        /// are not reused; returns the idle tubes the caller must close.
        /// </summary>
        public List<IClientTube> RenewSession(Guid session)
        {
            lock (_lock)
            {
                if (_closed || session != _session)
                {
                    return new List<IClientTube>();
                }

                _session = Guid.NewGuid();
                return TakeAll();
            }
        }

        /// <summary>
        /// Removes the tubes idle since before the cutoff. A tube not yet stamped starts its idle
        /// time now.
        /// </summary>
        public List<IClientTube> TakeIdleSince(DateTime cutoff, DateTime now)
        {
            lock (_lock)
            {
                var expired = new List<IClientTube>();
                for (var i = _entries.Count - 1; i >= 0; i--)
                {
                    var idleSince = _entries[i].Value;
                    if (idleSince == null)
                    {
                        _entries[i] = new KeyValuePair<IClientTube, DateTime?>(_entries[i].Key, now);
                    }
                    else if (idleSince.Value < cutoff)
                    {
                        expired.Add(_entries[i].Key);
                        _entries.RemoveAt(i);
                    }
                }

                return expired;
            }
        }

        /// <summary>
        /// Refuses any further tube and returns the idle ones for the caller to close.
        /// </summary>
        public List<IClientTube> Close()
        {
            lock (_lock)
            {
                _closed = true;
                return TakeAll();
            }
        }

        private List<IClientTube> TakeAll()
        {
            var tubes = new List<IClientTube>(_entries.Count);
            foreach (var entry in _entries)
            {
                tubes.Add(entry.Key);
            }

            _entries.Clear();
            return tubes;
        }
    }
}
