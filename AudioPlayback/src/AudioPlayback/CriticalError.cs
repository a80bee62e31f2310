/*
 * Exception with a message and an optional inner exception; DirectSound setup failures are thrown
 * as it.
 */
using System;

namespace AudioPlayback
{
    public class CriticalError : Exception
    {
        public CriticalError(string message, Exception inner) : base(message, inner) { }
        public CriticalError(string message) : base(message) { }
    }
}
