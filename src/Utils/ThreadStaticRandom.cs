/*
 * Gives each thread its own Random behind one shared instance, because a single Random instance is
 * not safe to use from several threads at once.
 */
using System;

namespace Amazon.DAX.Utils
{
    public class ThreadStaticRandom
    {

        [ThreadStatic]
        static Random _rnd;

        private static readonly Random _global = new Random();

        private static readonly ThreadStaticRandom _instance = new ThreadStaticRandom();

        private ThreadStaticRandom() { }
        public static ThreadStaticRandom GetInstance()
        {
            return _instance;
        }

        public int Next()
        {
            SetRandom();
            return _rnd.Next();
        }
        public  int Next(int maxVal)
        {
            SetRandom();
            return _rnd.Next(maxVal);
        }
        public int Next (int minVal, int maxVal)
        {
            SetRandom();
            return _rnd.Next(minVal, maxVal);
        }

        private void SetRandom()
        {
            // Runs once per thread, since the ThreadStatic field starts null on each thread; seeds
            // come from the shared generator under a lock, so threads created together get
            // different sequences.
            if (_rnd == null)
            {
                lock (_global)
                {
                    _rnd = new Random(_global.Next());
                }
            }
        }
    }
}
