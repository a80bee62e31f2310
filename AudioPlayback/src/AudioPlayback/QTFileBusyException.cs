/*
 * Error type derived from NormalError whose two constructors forward the message, and optionally
 * an inner exception, to the base.
 */
using System;

namespace AudioPlayback
{
    /// <summary>
    /// QuickTimeFileOutCombo.exeに対して同時にリクエストが来た時にthrowされる型
    /// </summary>
    public class QTFileBusyException : NormalError
    {
        public QTFileBusyException(string message, Exception exp) : base(message, exp) { }
        public QTFileBusyException(string message) : base(message) { }
    }
}
