/*
 * Picks entries at random from a fixed array. The first LeadersCount entries serve as leaders for
 * writes, and when the draw lands on the entry used last time, it steps to the next one.
 */
using System;
using Amazon.DAX.Utils;

namespace Amazon.DAX.Internal
{
    internal class RandomRouter<T> : IRouter<T> where T : class
    {
        private readonly T[] _values = null;

        public int Count => _values.Length;

        public int LeadersCount { get; }

        public RandomRouter(T[] values, int leadersCount)
        {
            _values = ArgumentValidator.ValidateNotNull(values, nameof(values));
            if (leadersCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(leadersCount), "Leader count cannot be negative.");
            }

            if (leadersCount > _values.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(leadersCount), "Leader count cannot be greater than the number of values.");
            }

            LeadersCount = leadersCount;
        }

        public T Next(T prev)
        {
            return Next(prev, Count);
        }

        public T NextLeader(T prev)
        {
            // With no leaders, writes fall back to choosing from all entries.
            return Next(prev, (LeadersCount == 0) ? Count : LeadersCount);
        }

        private T Next(T prev, int len)
        {
            if (len == 0)
                return null;
            // With one candidate it is returned even when it equals prev.
            if (len == 1)
                return _values[0];
            var r = ThreadStaticRandom.GetInstance();
            var i = r.Next(len);
            // On a hit on prev the index moves forward, wrapping within len. With len 3, a draw of
            // 2 that equals prev becomes 3 and then wraps to 0.
            if (ReferenceEquals(_values[i], prev))
            {
                if (++i >= len)
                    i -= len;
            }
            return _values[i];
        }
    }
}
