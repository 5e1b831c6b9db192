using Amazon.DAX.Utils;
using System;
using System.Collections.Concurrent;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Expects the leaders in the first leadersCount slots of values, as RebuildRoutesCoreAsync
    /// arranges them.
    /// </summary>
    internal class RandomRouter<T> : IRouter<T> where T : class
    {
        public int Count => _values.Length;

        public int LeadersCount { get; }

        private readonly T[] _values;

        public RandomRouter(T[] values, int leadersCount)
        {
            _values = ArgumentValidator.ValidateNotNull(values, nameof(values));
            if (leadersCount < 0)
            {
                throw new ArgumentOutOfRangeException("leadersCount", "Leader count cannot be negative.");
            }
            if (leadersCount > _values.Length)
            {
                throw new ArgumentOutOfRangeException("leadersCount", "Leader count cannot be greater than the number of values.");
            }
            LeadersCount = leadersCount;
        }

        public T Next(T prev)
        {
            return Next(prev, Count);
        }
        
        public T NextLeader(T prev)
        {
            return Next(prev, LeadersCount);
        }

        /// <summary>
        /// Picks uniformly from the first len values and avoids repeating prev by moving to the
        /// next slot, wrapping to zero. For example, with len 3, a draw of 2 that matches prev
        /// becomes 0. Returns null when len is 0.
        /// </summary>
        private T Next(T prev, int len)
        {
            if (len == 0)
            {
                // No values.
                return default(T);
            }
            // With a single candidate, that candidate is returned even if it equals prev.
            if (len == 1)
            {
                // Doesn't matter which is first.
                return _values[0];
            }

            var random = ThreadStaticRandom.GetInstance();
            var value = random.Next(len);
            if (_values[value] == prev)
            {
                // Pick another at random.
                if (++value >= len)
                {
                    value -= len;
                }
            }
            return _values[value];
        }
    }
}
