/*
 * Declares the base exception for writer errors, with a settable cancellation flag, and the repeat
 * modes that setupLinks reads.
 */
using System;
using Microsoft.VisualC;

namespace melvimex.BDWriter
{
    public class BDWriterException : System.Exception
    {
        public BDWriterException(string msg) : base(msg) { }
        public bool IsCancelled { get; set; }
    }

    public enum RepeatMode
    {
        None = 0,
        RepeatEach = 1,
        RepeatAll = 2,
    }
}
