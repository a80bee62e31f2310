/*
 * Passes the engine's assertions and messages through to System.Diagnostics: Assert and
 * DebugAssert behave alike, Log writes to Trace listeners and Print to Debug listeners.
 */
using System;

namespace AudioPlayback
{
    /// <summary>
    /// The engine's debug output and assertions.
    /// </summary>
    public static class Debug
    {
        public static void Assert(bool condition)
        {
            System.Diagnostics.Debug.Assert(condition);
        }

        public static void DebugAssert(bool condition)
        {
            System.Diagnostics.Debug.Assert(condition);
        }

        public static void Log(string message)
        {
            // Unlike Debug.WriteLine in Print, this call stays in builds that define TRACE but not
            // DEBUG.
            System.Diagnostics.Trace.WriteLine(message);
        }

        public static void Print(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }
    }
}
