using System;

namespace AudioPlayback
{
    /// <summary>
    /// Thrown when the video memory is used up (D3DERR_OUTOFVIDEOMEMORY).
    /// </summary>
    public class VRAMOutOfMemoryException : OutOfMemoryException
    {
        public VRAMOutOfMemoryException(string message, Exception inner) : base(message, inner) { }
    }
}
