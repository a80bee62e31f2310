using System;

namespace AudioPlayback
{
    /// <summary>
    /// The engine's clock, in nanoseconds.
    /// </summary>
    public static class NanoClock
    {
        static readonly double s_nanosecondsPerTick = 1000000000.0 / System.Diagnostics.Stopwatch.Frequency;

        public static long Now
        {
            get { return (long)(System.Diagnostics.Stopwatch.GetTimestamp() * s_nanosecondsPerTick); }
        }

        /// <summary>
        /// Nanoseconds to DirectShow REFERENCE_TIME (100 ns units).
        /// </summary>
        public static long toREFERENCE_TIME(long nano_time)
        {
            return nano_time / 100L;
        }
    }
}
