/*
 * Chooses a value for the calling thread by hashing its managed thread id into an index, so
 * repeated requests from one thread keep landing on the same value. When that value was the
 * previous choice, the next slot is used instead. Leader choices come from a separate array
 * holding the first leadersCount input values.
 */
using System;
using System.Threading;
using Amazon.DAX.Utils;

namespace Amazon.DAX.Internal
{
    internal class ThreadAffinityRouter<T> : IRouter<T> where T : class
    {
        private readonly T[] _values;
        private readonly T[] _leaderValues;
        public int Count { get { return _values.Length; } }
        public int LeadersCount { get { return _leaderValues.Length; } }

        public ThreadAffinityRouter(T[] values, int leadersCount)
        {
            ArgumentValidator.ValidateNotNull(values, "values");
            if (leadersCount < 0)
            {
                throw new ArgumentOutOfRangeException("leadersCount", "Leader count cannot be negative.");
            }
            if (leadersCount > values.Length)
            {
                throw new ArgumentOutOfRangeException("leadersCount", "Leader count cannot be greater than the number of values.");
            }

            _values = values;
            _leaderValues = new T[leadersCount];
            // Copied before the shuffle, so the leaders are the first leadersCount entries as
            // passed in; the shuffle then reorders the caller's own array, since _values refers to
            // that same array.
            Array.Copy(_values, 0, _leaderValues, 0, leadersCount);

            // pre-shuffle the arrays since we'll pick the first element initially
            // this doesn't use routeTable seed for reproducible sequence since 1) TA is only used in larger sizes
            // and 2) making it reproducible doesn't make a difference since thread to array element sequence is not
            // deterministic to begin with.
            ShuffleArray(_values);
            ShuffleArray(_leaderValues);
        }

        public T Next(T prev)
        {
            return Next(_values, _values.Length, prev);
        }

        public T NextLeader(T prev)
        {
            // With no leaders, leader requests fall back to all values.
            if (_leaderValues.Length != 0)
            {
                return Next(_leaderValues, _leaderValues.Length, prev);
            }
            return Next(_values, _values.Length, prev);
        }

        private T Next(T[] values, int len, T prev)
        {
            if (len == 0)
            {
                return default(T);
            }
            if (len == 1)
            {
                return values[0];
            }
            // compute thread-affine index and try it first
            int index = RandomByThreadId() % len;
            // prev is compared by reference. For example, thread id 1 hashes to 1,082,269,761, so
            // with 8 values it picks index 1, or index 2 when the value at index 1 was prev; a
            // clash at index 7 would wrap to 0.
            if (values[index] == prev)
            {
                if (++index >= len) index -= len;
            }
            return values[index];
        }

        private int RandomByThreadId()
        {
            // From "Xorshift RNGs" by George Marsaglia (https://doi.org/10.18637/jss.v008.i14)
            ulong z = (ulong)Thread.CurrentThread.ManagedThreadId;
            z ^= z << 13;
            z ^= z >> 7;
            z ^= z << 17;
            // The cast keeps the low 32 bits and the mask clears the sign bit, so the modulo in
            // Next never yields a negative index.
            return (int)z & 0x7FFFFFFF;
        }

        private static void ShuffleArray(T[] values)
        {
            var randomGenerator = ThreadStaticRandom.GetInstance();
            for (int i = values.Length - 1; i > 0; i--)
            {
                int n = randomGenerator.Next(i + 1);
                var temp = values[n];
                values[n] = values[i];
                values[i] = temp;
            }
        }
    }
}
