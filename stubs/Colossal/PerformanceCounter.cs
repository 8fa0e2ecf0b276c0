// Stand-in for the maker's core library (Colossal.PerformanceCounter): a stopwatch started at construction.
using System;
using System.Diagnostics;

namespace Colossal
{
    public class PerformanceCounter
    {
        private readonly Stopwatch m_Stopwatch = Stopwatch.StartNew();

        /// <summary>Time since construction or the last restart.</summary>
        public TimeSpan result => m_Stopwatch.Elapsed;

        /// <summary>Time since construction or the last restart, then counts again from zero.</summary>
        public TimeSpan resultAndRestart
        {
            get
            {
                TimeSpan elapsed = m_Stopwatch.Elapsed;
                m_Stopwatch.Restart();
                return elapsed;
            }
        }
    }
}
