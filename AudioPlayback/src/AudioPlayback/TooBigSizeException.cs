using System;

namespace AudioPlayback
{
    /// <summary>
    /// Thrown when an image is larger than the engine can take; keeps the image's own size.
    /// </summary>
    public class TooBigSizeException : Exception
    {
        public readonly int originalWidth;
        public readonly int originalHeight;

        public TooBigSizeException(string message, int width, int height) : base(message)
        {
            originalWidth = width;
            originalHeight = height;
        }
    }
}
