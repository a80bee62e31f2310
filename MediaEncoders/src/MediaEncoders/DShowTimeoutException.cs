using System;

namespace MediaEncoders
{
    /// <summary>
    /// A DirectShow graph did not answer in time (rendering, or an export that did not finish).
    /// </summary>
    public class DShowTimeoutException : Exception
    {
        public DShowTimeoutException(string message) : base(message)
        {
        }
    }
}
