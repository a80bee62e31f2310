/*
 * Defines another exception type that carries just a message string.
 */
using System;

namespace AudioPlayback
{
    public class CreateResourceAbortException : Exception
    {
        public CreateResourceAbortException(string message) : base(message) { }
    }
}
