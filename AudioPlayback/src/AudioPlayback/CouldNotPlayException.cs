/*
 * Defines an exception type that carries only a message string.
 */
using System;

namespace AudioPlayback
{
    public class CouldNotPlayException : Exception
    {
        public CouldNotPlayException(string message) : base(message) { }
    }
}
