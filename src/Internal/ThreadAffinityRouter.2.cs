using Amazon.DAX.Utils;
using System;
using System.Threading;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Routes each thread to a fixed slot, so the same thread keeps reaching the same node while
    /// the arrays stay unchanged.
    /// </summary>
    internal class ThreadAffinityRouter<T> : IRouter<T> where T : class
    {
        private readonly T[] _values;
        private readonly T[] _leaderValues;

        public int Count { get { return _values.Length; } }

        public int LeadersCount { get { return _leaderValues.Length; } }

        public ThreadAffinityRouter(T[] values, int leadersCount)
        {
            ArgumentValidator.ValidateNotNull(values, nameof(values));
            if (leadersCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(leadersCount), "Leader count cannot be negative.");
            }

            if (leadersCount > values.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(leadersCount), "Leader count cannot be greater than the number of values.");
            }

            // The caller's array is kept and shuffled in place, not copied. Leaders are the first
            // leadersCount entries, taken before the shuffle.
            _values = values;
            _leaderValues = new T[leadersCount];
            Array.Copy(_values, 0, _leaderValues, 0, leadersCount);

            ShuffleArray(_values);
            ShuffleArray(_leaderValues);
        }

        public T Next(T prev)
        {
            return Next(_values, _values.Length, prev);
        }

        public T NextLeader(T prev)
        {
            return Next(_leaderValues, _leaderValues.Length, prev);
        }

        /// <summary>
        /// When the chosen entry equals prev, the next slot is used instead, wrapping to 0; for
        /// example, with len 4, index 3 moves to 0.
        /// </summary>
        private T Next(T[] values, int len, T prev)
        {
            if (len == 0)
            {
                return null;
            }
            if (len == 1)
            {
                return values[0];
            }

            var index = RandomByThreadId() % len;
            if (values[index] == prev)
            {
                if ((index += 1) >= len)
                {
                    index -= len;
                }
            }

            return values[index];
        }

        /// <summary>
        /// Xorshift of the managed thread id; the mask keeps the result non-negative so the modulo
        /// gives a valid index.
        /// </summary>
        private int RandomByThreadId()
        {
            ulong x = (ulong)Thread.CurrentThread.ManagedThreadId;
            x ^= x << 13;
            x ^= x >> 7;
            x ^= x << 17;
            return (int)x & int.MaxValue;
        }

        private static void ShuffleArray(T[] values)
        {
            var randomGenerator = ThreadStaticRandom.GetInstance();
            for (int i = values.Length - 1; i > 0; i--)
            {
                int swapIndex = randomGenerator.Next(i + 1);
                var tmp = values[swapIndex];
                values[swapIndex] = values[i];
                values[i] = tmp;
            }
        }
    }
}
