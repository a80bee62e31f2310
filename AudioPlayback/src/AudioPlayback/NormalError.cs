/*
 * Exception type that carries a message and, optionally, the exception that caused it.
 */
using System;

namespace AudioPlayback
{
    public class NormalError : Exception
    {
        public NormalError(string message, Exception inner) : base(message, inner) { }
        public NormalError(string message) : base(message) { }
    }
}
