/*
 * Exception type that carries only a message, with no inner exception.
 */
using System;

namespace AudioPlayback
{
    public class NotSupportedFileException : Exception
    {
        public NotSupportedFileException(string message) : base(message) { }
    }
}
